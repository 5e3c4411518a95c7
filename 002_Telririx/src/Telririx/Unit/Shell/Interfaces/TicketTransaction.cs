/*
 * Serializable record of one issued ticket: its number and unit, issue and redemption details,
 * amount, validation number, barcode, hash code and expiry period.
 */
using System;

namespace Telririx.Unit.Shell.Interfaces
{
  [Serializable]
  public class TicketTransaction
  {
    public int TicketNo { get; set; }
    public string UnitId { get; set; }
    public DateTime WhenIssued { get; set; }
    public bool IsRedeemed { get; set; }
    /// <summary>
    /// Non-nullable, so an unredeemed ticket holds the default DateTime here; IsRedeemed is what
    /// tells the cases apart.
    /// </summary>
    public DateTime WhenRedeemed { get; set; }
    public decimal Amount { get; set; }
    public string ValidationNo { get; set; }
    public string Barcode { get; set; }
    public int HashCode { get; set; }
    public int ExpiryPeriodInDays { get; set; }
  }
}
