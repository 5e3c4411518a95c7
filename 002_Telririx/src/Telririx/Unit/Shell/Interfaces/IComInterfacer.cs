namespace Telririx.Unit.Shell.Interfaces
{
    /// <summary>
    /// A serial port that other devices are attached to.
    /// </summary>
    public interface IComInterfacer : IInterfacer
    {
    }
}
