namespace Telririx.Unit.Shell.Interfaces
{
    /// <summary>
    /// The owner of an IIO.
    /// </summary>
    public interface IIOHost
    {
    }
}
