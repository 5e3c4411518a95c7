// Stand-in for NativeFunctions of the Quixant vendor .NET wrapper (InvokeLibQxt), which drives the
// QXI-200 IO board. It keeps the board's state in memory: the platform id, the driver inventory,
// the input and output dwords, the intrusion sensors and the interrupt handlers that Qxi200
// registers. Only the calls Qxi200 makes are here; each returns 0 for success.
using PInvoker.Marshal;

namespace InvokeLibQxt
{
    /// <summary>
    /// The board's calls, as static members.
    /// </summary>
    public static class NativeFunctions
    {
        /// <summary>
        /// The byte address that holds the platform id.
        /// </summary>
        private const int PlatformIdAddress = 36;

        private static readonly object board = new object();

        /// <summary>
        /// The platform id read at address 36: 4 is a QXi-200 platform.
        /// </summary>
        private static byte platformId = 4;

        /// <summary>
        /// Digital inputs, port 0. A set bit is an open input; all set is every door closed and
        /// every key and button off, as Qxi200 inverts them.
        /// </summary>
        private static int inputs = -1;

        /// <summary>
        /// Digital outputs, port 0, as last written: bit n is output n.
        /// </summary>
        private static int outputs;

        /// <summary>
        /// Intrusion sensors 0 to 7, one bit each; clear when no sensor is active.
        /// </summary>
        private static byte intrusions = 0;

        private static sIntrusionSetup intrusionSetup;

        /// <summary>
        /// Handlers registered for the standard interrupt sources, by source number.
        /// </summary>
        private static readonly qxt_std_interrupts_interruptHandler_Delegate[] stdHandlers =
            new qxt_std_interrupts_interruptHandler_Delegate[8];

        private static qxt_din_interrupts_interruptHandler_Delegate dinHandler;

        /// <summary>
        /// Reads a byte of the board; address 36 is the platform id, any other reads 0.
        /// </summary>
        public static byte qxt_dio_readbyte(int address)
        {
            lock (board)
            {
                return address == PlatformIdAddress ? platformId : (byte)0;
            }
        }

        public static int qxt_device_init()
        {
            return 0;
        }

        /// <summary>
        /// Returns 0: the driver is installed. The inventory is passed by value, so the caller's
        /// copy is left as it was.
        /// </summary>
        public static int qxt_hw_inventory(hw_inventory inventory)
        {
            return 0;
        }

        public static int qxt_int_defineintrusions(sIntrusionSetup setup)
        {
            lock (board)
            {
                intrusionSetup = setup;
                return 0;
            }
        }

        /// <summary>
        /// Registers the handler for one standard interrupt source. Only the source and the
        /// handler are kept.
        /// </summary>
        public static int qxt_std_interrupts(int source, int enable, int period, int flags, qxt_std_interrupts_interruptHandler_Delegate handler)
        {
            lock (board)
            {
                if (source < 0 || source >= stdHandlers.Length)
                {
                    return -1;
                }

                stdHandlers[source] = handler;
                return 0;
            }
        }

        /// <summary>
        /// Registers the handler for digital input changes. Only the handler is kept.
        /// </summary>
        public static int qxt_din_interrupts(int inputMask, int mode, int portMask, qxt_din_interrupts_interruptHandler_Delegate handler)
        {
            lock (board)
            {
                dinHandler = handler;
                return 0;
            }
        }

        /// <summary>
        /// Reads a digital input dword; port 0 holds the inputs, any other reads 0.
        /// </summary>
        public static int qxt_dio_readdword(int port)
        {
            lock (board)
            {
                return port == 0 ? inputs : 0;
            }
        }

        /// <summary>
        /// Writes a digital output dword; port 0 holds the outputs, any other is ignored.
        /// </summary>
        public static int qxt_dio_writedword(int port, int value)
        {
            lock (board)
            {
                if (port == 0)
                {
                    outputs = value;
                }
                return 0;
            }
        }

        /// <summary>
        /// Writes the intrusion sensor bits selected by mask into the first byte of state.
        /// </summary>
        public static int qxt_int_readintrusion(ByteArrayPtr state, int mask)
        {
            lock (board)
            {
                state.Bytes[0] = (byte)(intrusions & mask);
                return 0;
            }
        }
    }
}
