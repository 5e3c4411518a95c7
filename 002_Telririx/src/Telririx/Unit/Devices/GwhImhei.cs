/*
 * Declares static P/Invoke entry points into a native interface library for payment hardware. They
 * cover opening and version queries, switches, counters and meter status, coin and note
 * acceptance, coin payout, indicators and lamps, the payout float, and note payout. The class
 * holds no managed state, so any call order and device state live on the native side. In the shown
 * code, the coin acceptor calls CoinsAccept and SetCoinDivert directly, each with a single 1 or 0
 * flag.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Telririx.Unit.Devices
{
    public class GwhImhei
    {
        /// <summary>
        /// Plain holder that pairs a coin value with a count; it has no behaviour of its own.
        /// </summary>
        public class AcceptorCoin
        {
            public int Value;
            public int Count;
        }

        // Protocol
        [DllImport("GwInterface.dll", EntryPoint = "_OpenMHEVersion")]
        public static extern int OpenMHEVersion(int InterfaceVersion);
        [DllImport("GwInterface.dll", EntryPoint = "_OpenMHE")]
        public static extern int OpenMHE();
        /// <summary>
        /// StringBuilder arguments are marshalled as writable character buffers, so each one needs
        /// enough capacity before the call for the native side to write the compile date and time
        /// into it.
        /// </summary>
        [DllImport("GwInterface.dll", EntryPoint = "_FirmwareVersion")]
        public static extern int FirmwareVersion(StringBuilder compileDate, StringBuilder complileTime);
        [DllImport("GwInterface.dll", EntryPoint = "_EnableInterface")]
        public static extern void EnableInterface();
        [DllImport("GwInterface.dll", EntryPoint = "_DisableInterface")]
        public static extern void DisableInterface();
        [DllImport("GwInterface.dll", EntryPoint = "_SwitchOpens")]
        public static extern int SwitchOpens(int switchNumber);
        [DllImport("GwInterface.dll", EntryPoint = "_SwitchCloses")]
        public static extern int SwitchCloses(int switchNumber);
        [DllImport("GwInterface.dll", EntryPoint = "_SetDeviceKey")]
        public static extern void SetDeviceKey(int interfaceNo, int address, int key);
        [DllImport("GwInterface.dll", EntryPoint = "_SerialNumber")]
        public static extern int MeterSerialNo();
        /// <summary>
        /// The counter number is marshalled as a single byte, so only counters 0 to 255 can be
        /// addressed.
        /// </summary>
        [DllImport("GwInterface.dll", EntryPoint = "_CounterRead")]
        public static extern int CounterRead(byte counterNo);
        [DllImport("GwInterface.dll", EntryPoint = "_CounterIncrement")]
        public static extern void CounterIncrement(byte counterNo, int increment);
        [DllImport("GwInterface.dll", EntryPoint = "_MeterStatus")]
        public static extern int MeterStatus();
        /// <summary>
        /// Returned as uint, so a value above int.MaxValue stays positive here and turns negative
        /// if a caller casts it to int.
        /// </summary>
        [DllImport("GwInterface.dll", EntryPoint = "_CurrentValue")]
        public static extern uint CurrentValue();

        // Coins
        [DllImport("GwInterface.dll", EntryPoint = "_CoinsAccept")]
        public static extern void CoinsAccept(int flag);
        [DllImport("GwInterface.dll", EntryPoint = "_NotesAccept")]
        public static extern void NotesAccept(int flag);
        /// <summary>
        /// One flag covers every coin. The acceptor passes 1 when any channel is routed to a path
        /// other than 1, so diverting is all or nothing rather than per channel.
        /// </summary>
        [DllImport("GwInterface.dll", EntryPoint = "_SetCoinDivert")]
        public static extern void SetCoinDivert(int flag);
        /// <summary>
        /// Takes a note value and an accept flag, so each note value is inhibited or allowed by its
        /// own call.
        /// </summary>
        [DllImport("GwInterface.dll", EntryPoint = "_NoteValueInhibit")]
        public static extern void NoteValueInhibit(int value, int accept);

        // Paycoin
        [DllImport("GwInterface.dll", EntryPoint = "_CurrentPaid")]
        public static extern uint CurrentPaid();
        [DllImport("GwInterface.dll", EntryPoint = "_PayOut")]
        public static extern void PayOut(int amount);
        [DllImport("GwInterface.dll", EntryPoint = "_LastPayStatus")]
        public static extern int LastPayStatus();

        // Indicator
        [DllImport("GwInterface.dll", EntryPoint = "_IndicatorOn")]
        public static extern void IndicatorOn(int number);
        [DllImport("GwInterface.dll", EntryPoint = "_IndicatorOff")]
        public static extern void IndicatorOff(int number);
        [DllImport("GwInterface.dll", EntryPoint = "_IndicatorFlash")]
        public static extern void IndicatorFlash(int number);
        /// <summary>
        /// Unlike the other imports, these three lamp entry points have no leading underscore and
        /// take a 16-bit number. Both must match the library's exports exactly, or the call fails
        /// at runtime with EntryPointNotFoundException.
        /// </summary>
        [DllImport("GwInterface.dll", EntryPoint = "LampOn")]
        public static extern void LampOn(Int16 number);
        [DllImport("GwInterface.dll", EntryPoint = "LampOff")]
        public static extern void LampOff(Int16 number);

        [DllImport("GwInterface.dll", EntryPoint = "LampFlash")]
        public static extern void LampFlash(Int16 number);

        /// <summary>
        /// Takes the maximum float first and the current float second.
        /// </summary>
        [DllImport("GwInterface.dll", EntryPoint = "_SetFloat")]
        public static extern void SetFloat(int maxFloat, int curentFloat);

        // Notes
        [DllImport("GwInterface.dll", EntryPoint = "_CurrentPaidNotes")]
        public static extern uint CurrentPaidNotes();

        // Notepayout
        [DllImport("GwInterface.dll", EntryPoint = "_NotePayoutFitted")]
        public static extern uint NotePayoutFitted();

        /// <summary>
        /// The enable flag is passed as an int rather than a bool, so the native side receives a
        /// plain 32-bit value.
        /// </summary>
        [DllImport("GwInterface.dll", EntryPoint = "_NotePayoutEnable")]
        public static extern void NotePayoutEnable(int enable);

        [DllImport("GwInterface.dll", EntryPoint = "_NotePayoutStackNotes")]
        public static extern uint NotePayoutStackNotes();

        [DllImport("GwInterface.dll", EntryPoint = "_NotePayoutTest")]
        public static extern uint NotePayoutTest();

        [DllImport("GwInterface.dll", EntryPoint = "_NotePayoutValue")]
        public static extern uint NotePayoutValue();
    }
}
