namespace Telririx.Unit.Shell.Interfaces
{
    /// <summary>
    /// Whether a ticket was paid, and its amount in pounds.
    /// </summary>
    public class RedeemBarcodeResponse
    {
        public bool Success { get; set; }
        public string ResultText { get; set; }
        public decimal Amount { get; set; }
    }
}
