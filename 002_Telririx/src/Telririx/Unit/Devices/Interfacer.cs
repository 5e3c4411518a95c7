using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Devices
{
    /// <summary>
    /// Represents a special device that provide interfacing functionality to other devices.
    /// </summary>
    public abstract class Interfacer : Device, IInterfacer
    {
    }
}
