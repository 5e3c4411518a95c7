namespace Telririx.Unit.Shell.Interfaces
{
    /// <summary>
    /// Maps a board's input bit to the bit of the cabinet switch it carries.
    /// </summary>
    public class InputMapping
    {
        public uint RealInputBit { get; private set; }

        public uint MappedInputBit { get; private set; }

        public InputMapping(uint realInputBit, uint mappedInputBit)
        {
            this.RealInputBit = realInputBit;
            this.MappedInputBit = mappedInputBit;
        }
    }
}
