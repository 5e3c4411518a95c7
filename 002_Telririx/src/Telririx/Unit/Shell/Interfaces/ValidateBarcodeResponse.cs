using System;

namespace Telririx.Unit.Shell.Interfaces
{
    /// <summary>
    /// Whether a ticket's barcode may be paid: its amount in pounds, when it was issued and, for a
    /// ticket kept locally, its file.
    /// </summary>
    public class ValidateBarcodeResponse
    {
        public bool Success { get; set; }
        public string ResultText { get; set; }
        public decimal Amount { get; set; }
        public DateTime WhenIssued { get; set; }
        public string FileName { get; set; }
    }
}
