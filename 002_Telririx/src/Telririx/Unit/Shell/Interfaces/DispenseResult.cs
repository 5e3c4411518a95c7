namespace Telririx.Unit.Shell.Interfaces
{
    /// <summary>
    /// Outcome of a dispense; Empty is set when the store ran out.
    /// </summary>
    public class DispenseResult
    {
        public bool Success { get; set; }

        public string ResultText { get; set; }

        public bool Empty { get; set; }
    }
}
