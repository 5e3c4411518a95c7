using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Devices
{
    /// <summary>
    /// Represents a Device that dispenses currency items.
    /// </summary>
    public abstract class Dispenser : Device
    {
        /// <summary>
        /// Dispenses the specified items.
        /// </summary>
        /// <param name="dispenseArgs">A class containing information about the items to dispense.</param>
        public abstract DispenseResult Dispense(DispenseArgs dispenseArgs);
    }
}
