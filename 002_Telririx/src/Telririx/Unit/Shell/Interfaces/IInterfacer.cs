namespace Telririx.Unit.Shell.Interfaces
{
    /// <summary>
    /// A board or bus that other devices are attached to.
    /// </summary>
    public interface IInterfacer : IDevice
    {
    }
}
