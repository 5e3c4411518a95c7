namespace Telririx.Unit.Shell.Interfaces
{
    /// <summary>
    /// One event of the shell; the event log sets TransactionId to the id it stored it under.
    /// </summary>
    public class CoreEvent
    {
        public CoreCategory Category { get; set; }

        public CoreSource Source { get; set; }

        public string Message { get; set; }

        public int CompanyId { get; set; }

        public long TransactionId { get; set; }
    }
}
