// Stand-in for NativeFunctions of the Quixant vendor .NET wrapper (InvokeLibQxt), which drives the
// QXI-200 IO board. It keeps the board's state in memory: the platform id, the driver inventory,
// the input and output dwords, the intrusion sensors and the interrupt handlers that Qxi200
// registers. Only the calls Qxi200 makes are here; each returns 0 for success.
//
// The board's inputs and intrusion sensors follow the shared feed (see Stubs.DeviceFeed), read on
// every call; a change raises the interrupt handlers registered for it, as the board does:
//   door cash|service open|close           intrusion sensors 2 and 3 (active while the door is open)
//   key manager on|off                     input 10
//   button test|calibrate press|release    inputs 11 and 12
//   switch <n> on|off                      any input 0-31
// An input that is on (a closed contact) reads 0 in the input dword. Outputs that change are
// written to devices.out, each line starting "quixant:".
using System;
using PInvoker.Marshal;
using Stubs;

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

        private const string Device = "quixant";

        /// <summary>
        /// The intrusion sensors that the cash and service doors are wired to.
        /// </summary>
        private const int CashDoorSensor = 2;
        private const int ServiceDoorSensor = 3;

        private static readonly DeviceFeed feed = new DeviceFeed();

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
                Poll();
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
                Poll();
                if (port == 0)
                {
                    for (int n = 0; n < 32; n++)
                    {
                        int bit = 1 << n;
                        if ((outputs & bit) != (value & bit))
                        {
                            DeviceFeed.Log(Device, "output {0} {1}", n, (value & bit) != 0 ? "on" : "off");
                        }
                    }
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
                Poll();
                state.Bytes[0] = (byte)(intrusions & mask);
                return 0;
            }
        }

        /// <summary>
        /// Takes the feed's new lines, then raises the digital input handler when the input dword
        /// changed and the standard interrupt handlers when the intrusion sensors did.
        /// </summary>
        private static void Poll()
        {
            int inputsBefore = inputs;
            byte intrusionsBefore = intrusions;

            feed.Poll(Handle);

            if (inputs != inputsBefore && dinHandler != null)
            {
                dinHandler(new intHandler { value = inputs ^ inputsBefore, actual1 = inputs });
            }
            if (intrusions != intrusionsBefore)
            {
                for (int source = 0; source < stdHandlers.Length; source++)
                {
                    // A handler registered for several sources is raised once.
                    qxt_std_interrupts_interruptHandler_Delegate handler = stdHandlers[source];
                    if (handler != null && Array.IndexOf(stdHandlers, handler) == source)
                    {
                        handler(new intHandler { value = intrusions ^ intrusionsBefore, actual1 = inputs });
                    }
                }
            }
        }

        private static void Handle(string[] words)
        {
            if (words.Length == 3 && words[0] == "door" && (words[2] == "open" || words[2] == "close"))
            {
                int sensor = words[1] == "cash" ? CashDoorSensor : words[1] == "service" ? ServiceDoorSensor : -1;
                if (sensor >= 0)
                {
                    SetIntrusion(sensor, words[2] == "open");
                }
            }
            else if (words.Length == 3 && words[0] == "key" && words[1] == "manager")
            {
                SetInput(10, words[2] == "on");
            }
            else if (words.Length == 3 && words[0] == "button")
            {
                SetInput(words[1] == "test" ? 11 : words[1] == "calibrate" ? 12 : -1, words[2] == "press");
            }
            else if (words.Length == 3 && words[0] == "switch")
            {
                int n;
                if (int.TryParse(words[1], out n))
                {
                    SetInput(n, words[2] == "on");
                }
            }
        }

        private static void SetInput(int n, bool on)
        {
            if (n < 0 || n >= 32)
            {
                return;
            }
            int bit = 1 << n;
            int value = on ? inputs & ~bit : inputs | bit;
            if (value != inputs)
            {
                inputs = value;
                DeviceFeed.Log(Device, "input {0} {1}", n, on ? "on" : "off");
            }
        }

        private static void SetIntrusion(int sensor, bool active)
        {
            byte bit = (byte)(1 << sensor);
            byte value = active ? (byte)(intrusions | bit) : (byte)(intrusions & ~bit);
            if (value != intrusions)
            {
                intrusions = value;
                DeviceFeed.Log(Device, "intrusion {0} {1}", sensor, active ? "on" : "off");
            }
        }
    }
}
