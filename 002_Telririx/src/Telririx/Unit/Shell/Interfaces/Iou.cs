/*
 * Records an IOU for one transaction: the amount and money type owed when it is created, then the
 * settlement time, type and amount, plus a hash.
 */
using System;

namespace Telririx.Unit.Shell.Interfaces
{
  public class Iou
  {
    public string Version { get; set; }
    public DateTimeOffset WhenCreated { get; set; }
    public string UnitGuid { get; set; }
    public string TransactionGuid { get; set; }
    public MoneyType MoneyType { get; set; }
    public int Amount { get; set; }
    /// <summary>
    /// Nullable, so an unsettled IOU can carry no settlement time.
    /// </summary>
    public DateTimeOffset? WhenSettled { get; set; }
    public SettlementType SettlementType { get; set; }
    public int SettledAmount { get; set; }
    public string Hash { get; set; }
  }
}
