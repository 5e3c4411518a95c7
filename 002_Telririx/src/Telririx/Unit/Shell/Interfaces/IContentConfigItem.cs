namespace Telririx.Unit.Shell.Interfaces
{
    /// <summary>
    /// One of the configurations a game can run with.
    /// </summary>
    public interface IContentConfigItem
    {
        int Id { get; }
    }
}
