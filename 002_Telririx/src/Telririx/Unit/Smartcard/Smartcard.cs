using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Telririx.Unit.Smartcard
{
    /// <summary>
    /// The licence card in the first reader of the system's PC/SC service (pcsclite): a memory
    /// card of 256 bytes whose writes are unlocked by a three-byte PIN, driven with the memory-card
    /// commands of the reader (class FF). With no PC/SC library, no service or no reader it
    /// reports no reader and no card.
    /// </summary>
    public class Smartcard
    {
        // pcsclite's LONG and DWORD are C longs: IntPtr has their size on Linux.
        private const string Library = "libpcsclite.so.1";

        [DllImport(Library)]
        private static extern IntPtr SCardEstablishContext(IntPtr scope, IntPtr reserved1, IntPtr reserved2, out IntPtr context);
        [DllImport(Library)]
        private static extern IntPtr SCardReleaseContext(IntPtr context);
        [DllImport(Library)]
        private static extern IntPtr SCardListReaders(IntPtr context, string groups, byte[] readers, ref IntPtr readersLength);
        [DllImport(Library)]
        private static extern IntPtr SCardGetStatusChange(IntPtr context, IntPtr timeout, [In, Out] ReaderState[] readerStates, IntPtr readers);
        [DllImport(Library)]
        private static extern IntPtr SCardConnect(IntPtr context, string reader, IntPtr shareMode, IntPtr preferredProtocols, out IntPtr card, out IntPtr activeProtocol);
        [DllImport(Library)]
        private static extern IntPtr SCardDisconnect(IntPtr card, IntPtr disposition);
        [DllImport(Library)]
        private static extern IntPtr SCardTransmit(IntPtr card, ref IoRequest sendPci, byte[] send, IntPtr sendLength, IntPtr receivePci, byte[] receive, ref IntPtr receiveLength);

        [StructLayout(LayoutKind.Sequential)]
        private struct ReaderState
        {
            public string Reader;
            public IntPtr UserData;
            public IntPtr CurrentState;
            public IntPtr EventState;
            public IntPtr AtrLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 33)]
            public byte[] Atr;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct IoRequest
        {
            public IntPtr Protocol;
            public IntPtr Length;
        }

        private const int ScopeSystem = 2;
        private const int ShareShared = 2;
        private const int ShareDirect = 3;
        private const int ProtocolT0T1 = 3;
        private const int LeaveCard = 0;
        private const int StateEmpty = 0x10;
        private const int StatePresent = 0x20;
        private const uint NoSmartcard = 0x8010000C;
        private const uint RemovedCard = 0x80100069;
        private const uint NoReaders = 0x8010002E;

        private IntPtr context;
        private bool hasContext;
        private IntPtr card;
        private IntPtr protocol;

        public int NumOfReaders { get; private set; }

        /// <summary>
        /// The first reader's name; null when there is none.
        /// </summary>
        public string ReaderName { get; private set; }

        public bool Connected { get; private set; }

        /// <summary>
        /// Opens the PC/SC service and finds its readers. Returns 0 when a reader is there, else
        /// the PC/SC error (-1 when the library is missing).
        /// </summary>
        public int CardInit()
        {
            NumOfReaders = 0;
            ReaderName = null;
            if (hasContext)
                Release();
            try
            {
                uint result = Code(SCardEstablishContext((IntPtr)ScopeSystem, IntPtr.Zero, IntPtr.Zero, out context));
                if (result != 0)
                    return unchecked((int)result);
                hasContext = true;

                IntPtr length = IntPtr.Zero;
                result = Code(SCardListReaders(context, null, null, ref length));
                byte[] readers = new byte[(int)length];
                if (result == 0)
                    result = Code(SCardListReaders(context, null, readers, ref length));

                // A list of zero-terminated names, ended by an empty one.
                string[] names = (result == 0) ? Encoding.UTF8.GetString(readers, 0, (int)length).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries) : new string[0];
                if (names.Length == 0)
                {
                    Release();
                    return unchecked((int)(result == 0 ? NoReaders : result));
                }
                NumOfReaders = names.Length;
                ReaderName = names[0];
                return 0;
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                return -1;
            }
        }

        /// <summary>
        /// 2 while a card is in the reader, 1 while it is empty, 0 with no reader or on an error.
        /// </summary>
        public int CardStatus()
        {
            if (!hasContext || ReaderName == null)
                return 0;

            ReaderState[] states = { new ReaderState { Reader = ReaderName, Atr = new byte[33] } };
            if (Code(SCardGetStatusChange(context, IntPtr.Zero, states, (IntPtr)1)) != 0)
                return 0;

            long state = states[0].EventState.ToInt64();
            if ((state & StatePresent) != 0)
                return 2;
            if ((state & StateEmpty) != 0)
                return 1;
            return 0;
        }

        /// <summary>
        /// Connects to the card; with no card, to the reader alone, so that CardStatus tells the
        /// card is missing.
        /// </summary>
        public void CardConnect()
        {
            if (!hasContext || ReaderName == null)
                return;

            uint result = Code(SCardConnect(context, ReaderName, (IntPtr)ShareShared, (IntPtr)ProtocolT0T1, out card, out protocol));
            if (result == NoSmartcard || result == RemovedCard)
                result = Code(SCardConnect(context, ReaderName, (IntPtr)ShareDirect, IntPtr.Zero, out card, out protocol));
            Connected = (result == 0);

            if (Connected && protocol != IntPtr.Zero)
            {
                // Selects the memory card type (the 256-byte card with a three-byte PIN); readers
                // that find the type themselves refuse it, which does no harm.
                Transmit(new byte[] { 0xFF, 0xA4, 0x00, 0x00, 0x01, 0x06 }, 0);
            }
        }

        /// <summary>
        /// Leaves the card and closes the PC/SC service.
        /// </summary>
        public void CardDisconnect()
        {
            if (Connected)
                SCardDisconnect(card, (IntPtr)LeaveCard);
            Connected = false;
            if (hasContext)
                Release();
        }

        /// <summary>
        /// Presents the PIN that unlocks writing; throws when the card refuses it.
        /// </summary>
        public void SubmitPin(byte[] pin)
        {
            byte[] command = new byte[5 + pin.Length];
            new byte[] { 0xFF, 0x20, 0x00, 0x00, (byte)pin.Length }.CopyTo(command, 0);
            pin.CopyTo(command, 5);

            byte[] reply = Transmit(command, 0);
            // The card answers 90 with the count of tries left: all three (07) once accepted.
            if (reply == null || reply.Length != 2 || reply[0] != 0x90 || reply[1] != 0x07)
                throw new Exception("PIN refused");
        }

        /// <summary>
        /// Writes data at address; throws when the card does not take it.
        /// </summary>
        public void CardWrite(int address, byte[] data)
        {
            byte[] command = new byte[5 + data.Length];
            new byte[] { 0xFF, 0xD0, 0x00, (byte)address, (byte)data.Length }.CopyTo(command, 0);
            data.CopyTo(command, 5);

            if (!Succeeded(Transmit(command, 0)))
                throw new Exception("Card write failed at " + address);
        }

        /// <summary>
        /// Reads length bytes at address; throws, with data null, when the card cannot be read.
        /// </summary>
        public void CardRead(int address, int length, out byte[] data)
        {
            data = null;
            byte[] reply = Transmit(new byte[] { 0xFF, 0xB0, 0x00, (byte)address, (byte)length }, length);
            if (!Succeeded(reply) || reply.Length != length + 2)
                throw new Exception("Card read failed at " + address);

            data = new byte[length];
            Array.Copy(reply, data, length);
        }

        /// <summary>
        /// Sends a command to the connected card; its reply with the two status bytes, or null.
        /// </summary>
        private byte[] Transmit(byte[] command, int replyLength)
        {
            if (!Connected)
                return null;

            IoRequest sendPci = new IoRequest { Protocol = protocol, Length = (IntPtr)Marshal.SizeOf(typeof(IoRequest)) };
            byte[] reply = new byte[replyLength + 2];
            IntPtr length = (IntPtr)reply.Length;
            if (Code(SCardTransmit(card, ref sendPci, command, (IntPtr)command.Length, IntPtr.Zero, reply, ref length)) != 0)
                return null;

            Array.Resize(ref reply, (int)length);
            return reply;
        }

        private static bool Succeeded(byte[] reply)
        {
            return reply != null && reply.Length >= 2 && reply[reply.Length - 2] == 0x90 && reply[reply.Length - 1] == 0x00;
        }

        private void Release()
        {
            SCardReleaseContext(context);
            hasContext = false;
        }

        /// <summary>
        /// A PC/SC result as its 32-bit code.
        /// </summary>
        private static uint Code(IntPtr result)
        {
            return unchecked((uint)result.ToInt64());
        }
    }
}
