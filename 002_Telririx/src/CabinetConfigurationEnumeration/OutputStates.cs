namespace CabinetConfigurationEnumeration
{
    /// <summary>
    /// The states an output is set to: off, flash, flash in the other phase or on in bits 0 and 1,
    /// the fast rate in bit 2.
    /// </summary>
    public class OutputStates
    {
        public enum OutputState : byte
        {
            Off = 0x00,
            On2 = 0x07
        }
    }
}
