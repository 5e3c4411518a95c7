/*
 * Reports the outcome of a registration attempt: a success flag, information text and who the unit
 * is registered to, with non-nullable timestamps and ids.
 */
using System;

namespace Telririx.Unit.Shell.Interfaces
{
  public class RegistrationResult
  {
    public DateTimeOffset WhenChanged { get; set; }
    public DateTimeOffset WhenRegistered { get; set; }
    public bool IsSuccessful { get; set; }
    public string Information { get; set; }
    public string RegisteredTo { get; set; }
    public int UnitId { get; set; }
    public int CompanyId { get; set; }
    public int AssetId { get; set; }
    public string AssetNo { get; set; }
  }
}
