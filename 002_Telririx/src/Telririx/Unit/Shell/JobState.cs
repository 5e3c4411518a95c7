namespace Telririx.Unit.Shell
{
    /// <summary>
    /// A job's state as the unit and the server exchange it: the server hands out Pending jobs,
    /// the unit reports them Running until the server completes them.
    /// </summary>
    public enum JobState
    {
        Pending = 0,
        Running = 1,
        Completed = 2
    }
}
