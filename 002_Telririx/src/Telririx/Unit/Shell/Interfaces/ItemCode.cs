namespace Telririx.Unit.Shell.Interfaces
{
    /// <summary>
    /// Codes of the items in ItemService.
    /// </summary>
    public enum ItemCode
    {
        Unused,
        GB000001,
        GB000002,
        GB000005,
        GB000010,
        GB000020,
        GB000050,
        GB000100,
        GB000200,
        GB000500,
        GB001000,
        GB002000
    }
}
