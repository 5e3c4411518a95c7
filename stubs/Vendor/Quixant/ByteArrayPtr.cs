// Stand-in for ByteArrayPtr of the PInvoker.Marshal helper library that ships with the Quixant
// vendor .NET wrapper. Qxi200 wraps its intrusion byte in one so that qxt_int_readintrusion can
// fill it in place.
namespace PInvoker.Marshal
{
    /// <summary>
    /// A byte array handed to the board so that a call can write into it.
    /// </summary>
    public class ByteArrayPtr
    {
        public ByteArrayPtr(byte[] bytes)
        {
            Bytes = bytes;
        }

        /// <summary>
        /// The wrapped array; the stand-in board writes straight into it.
        /// </summary>
        internal byte[] Bytes { get; private set; }
    }
}
