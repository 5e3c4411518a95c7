/*
 * Holds the fields printed on a cashout voucher. Only the value is numeric, in pence; the date,
 * time, amounts and expiry are kept as preformatted strings.
 */
namespace Telririx.Unit.Shell.Interfaces
{
  public class CashoutVoucher
  {
    public int ValueInPence
    {
      get;
      set;
    }
    public string ValidationNumber
    {
      get;
      set;
    }
    public string EstablishmentName
    {
      get; set;
    }
    public string StreetAddress
    {
      get; set;
    }
    public string City
    {
      get; set;
    }
    public string Date
    {
      get; set;
    }
    public string Time
    {
      get; set;
    }
    public string VoucherNumber
    {
      get; set;
    }
    /// <summary>
    /// The amount in words, kept beside NumericAmount as text; neither is derived from ValueInPence
    /// here.
    /// </summary>
    public string AlphabeticAmount
    {
      get; set;
    }
    public string NumericAmount
    {
      get; set;
    }
    public string Expiration
    {
      get; set;
    }
    public string MachineNumber
    {
      get; set;
    }
    public string BarcodeNumber
    {
      get; set;
    }
  }
}
