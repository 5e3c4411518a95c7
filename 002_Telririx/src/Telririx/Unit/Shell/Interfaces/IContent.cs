namespace Telririx.Unit.Shell.Interfaces
{
    /// <summary>
    /// The catalogue of games the shell can launch.
    /// </summary>
    public interface IContent
    {
    }
}
