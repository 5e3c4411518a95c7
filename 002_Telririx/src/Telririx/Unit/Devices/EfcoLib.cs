/*
 * Binds each call the Efco driver makes on the board to its export in the native ccTalk library,
 * with one extern and one public forwarding member per export. Efco calls LibVersion and
 * DeviceInit when starting. It then fills the init struct through the three Initialise lists
 * before Initialise opens the bus. After that, each Idle pass reads GetData and the switch counts
 * and switches outputs. The four struct calls are internal, so EfcoCctalkLib reuses them. Only
 * BarcodeGet does more than forward: it fills a buffer and returns its text.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Devices
{
    /// <summary>
    /// P/Invoke wrapper of Efco's native ccTalk library for the Efco board: one export per member,
    /// with the same name.
    /// </summary>
    public class EfcoLib : IEfcoLib
    {
        /// <summary>
        /// The module is found by the usual DLL search when the first extern is called. If it
        /// cannot be found, that call throws DllNotFoundException, which Efco's Pump turns into
        /// Fatal.
        /// </summary>
        private const string Library = "EfcoCctalkLib.dll";

        [DllImport(Library, EntryPoint = "DeviceInit")]
        private static extern void _DeviceInit();
        /// <summary>
        /// Efco reads both counts for switches 0 to 31 on every Idle pass and hands them to
        /// CountSwitch.
        /// </summary>
        [DllImport(Library, EntryPoint = "SwitchOpens")]
        private static extern Int32 _SwitchOpens(Int32 switchNumber);
        [DllImport(Library, EntryPoint = "SwitchCloses")]
        private static extern Int32 _SwitchCloses(Int32 switchNumber);
        /// <summary>
        /// Efco calls these only for output numbers 0 to 31 whose bit in its output word differs
        /// from the word last written.
        /// </summary>
        [DllImport(Library, EntryPoint = "OutputOn")]
        private static extern void _OutputOn(Int32 outputNumber);
        [DllImport(Library, EntryPoint = "OutputOff")]
        private static extern void _OutputOff(Int32 outputNumber);
        /// <summary>
        /// The struct is filled in place; Efco reads VersionString from it afterwards.
        /// </summary>
        [DllImport(Library, EntryPoint = "LibVersion")]
        internal static extern void _LibVersion(ref EfcoCctalkLibTypes.CCTVERSION cctVersion);
        /// <summary>
        /// Efco calls this only after the three lists below are set into the same struct. It treats
        /// a negative result as failure and tries again five seconds later.
        /// </summary>
        [DllImport(Library, EntryPoint = "Initialise")]
        internal static extern Int16 _Initialise(ref EfcoCctalkLibTypes.CCTALKLIB_INIT cctalklibInit);
        /// <summary>
        /// The array is marshalled as a pointer to its first element, so the library is given no
        /// length; Efco ends each value list with a 0 entry.
        /// </summary>
        [DllImport(Library, EntryPoint = "InitialiseCoinValues")]
        private static extern void _InitialiseCoinValues(ref EfcoCctalkLibTypes.CCTALKLIB_INIT cctalklibInit, Int32[] coinValues);
        [DllImport(Library, EntryPoint = "InitialiseNoteValues")]
        private static extern void _InitialiseNoteValues(ref EfcoCctalkLibTypes.CCTALKLIB_INIT cctalklibInit, Int32[] noteValues);
        /// <summary>
        /// Efco adds one path per coin value, with byte 0 set to 1 for the coin the hopper pays
        /// out. It then adds one path with every field zero, to match the 0 that ends the coin
        /// values.
        /// </summary>
        [DllImport(Library, EntryPoint = "InitialiseCoinPaths")]
        private static extern void _InitialiseCoinPaths(ref EfcoCctalkLibTypes.CCTALKLIB_INIT cctalklibInit, EfcoCctalkLibTypes.COIN_PATH[] coinPaths);
        /// <summary>
        /// Efco adds each call's CoinsIn and NotesIn to its running totals and tests Events for the
        /// two barcode flags.
        /// </summary>
        [DllImport(Library, EntryPoint = "GetData")]
        internal static extern void _GetData(ref EfcoCctalkLibTypes.CCTALKDATA cctalkData);
        [DllImport(Library, EntryPoint = "PayStatus")]
        internal static extern void _PayStatus(ref EfcoCctalkLibTypes.PAY_STATUS payStatus);
        /// <summary>
        /// As for every Boolean parameter here, UnmanagedType.Bool sends a four-byte Win32 BOOL.
        /// </summary>
        [DllImport(Library, EntryPoint = "CoinsAccept")]
        private static extern void _CoinsAccept([MarshalAs(UnmanagedType.Bool)] Boolean accept);
        [DllImport(Library, EntryPoint = "CoinsTestSet")]
        private static extern void _CoinsTestSet([MarshalAs(UnmanagedType.Bool)] Boolean enable);
        [DllImport(Library, EntryPoint = "CoinsTestDiverts")]
        private static extern void _CoinsTestDiverts([MarshalAs(UnmanagedType.Bool)] Boolean hopper);
        [DllImport(Library, EntryPoint = "CoinAcceptorAddress")]
        private static extern Int32 _CoinAcceptorAddress();
        [DllImport(Library, EntryPoint = "HopperAddress")]
        private static extern Int32 _HopperAddress(Int32 hopperIndex);
        [DllImport(Library, EntryPoint = "HopperPayoutValue")]
        private static extern void _HopperPayoutValue(Int32 hopperIndex, Int32 itemValue);
        [DllImport(Library, EntryPoint = "HopperPayout")]
        private static extern void _HopperPayout(Int32 hopperIndex, Int32 numItems);
        /// <summary>
        /// Efco calls this once the bus is initialised, for hopper 0, with the MaxItems of the
        /// first coin dispenser item's store, and does not use the result.
        /// </summary>
        [DllImport(Library, EntryPoint = "HopperFloatMaxSet")]
        private static extern Int32 _HopperFloatMaxSet(Int32 hopperIndex, Int32 maxLevel);
        [DllImport(Library, EntryPoint = "HopperFloatSet")]
        private static extern Int32 _HopperFloatSet(Int32 hopperIndex, Int32 currentLevel);
        [DllImport(Library, EntryPoint = "HopperFloat")]
        private static extern Int32 _HopperFloat(Int32 hopperIndex);
        [DllImport(Library, EntryPoint = "HopperFloatMax")]
        private static extern Int32 _HopperFloatMax(Int32 hopperIndex);
        [DllImport(Library, EntryPoint = "NoteAcceptorAddress")]
        private static extern Int32 _NoteAcceptorAddress();
        [DllImport(Library, EntryPoint = "NotesAccept")]
        private static extern void _NotesAccept([MarshalAs(UnmanagedType.Bool)] Boolean accept);
        [DllImport(Library, EntryPoint = "EscrowModeSet")]
        private static extern void _EscrowModeSet([MarshalAs(UnmanagedType.Bool)] Boolean escrowOn, [MarshalAs(UnmanagedType.Bool)] Boolean autoNoteAccept);
        [DllImport(Library, EntryPoint = "NoteInEscrow")]
        private static extern Int32 _NoteInEscrow();
        [DllImport(Library, EntryPoint = "NoteAcceptEscrow")]
        private static extern void _NoteAcceptEscrow([MarshalAs(UnmanagedType.Bool)] Boolean accept);
        /// <summary>
        /// DllImport's default CharSet is Ansi, so the StringBuilder is passed as a buffer of
        /// single-byte characters. The library writes into it and the marshaller converts it back
        /// on return.
        /// </summary>
        [DllImport(Library, EntryPoint = "BarcodeGet")]
        private static extern Int32 _BarcodeGet(StringBuilder buffer, Int32 size);
        [DllImport(Library, EntryPoint = "NotePayoutValue")]
        private static extern void _NotePayoutValue(Int32 noteValue);
        [DllImport(Library, EntryPoint = "PayoutNoteValue")]
        private static extern Int32 _PayoutNoteValue();
        [DllImport(Library, EntryPoint = "NoteRecycleCount")]
        private static extern void _NoteRecycleCount(Int32 maxNotes);
        [DllImport(Library, EntryPoint = "NoteFloat")]
        private static extern Int32 _NoteFloat();
        [DllImport(Library, EntryPoint = "NotesStored")]
        private static extern Int32 _NotesStored(Int32 noteValue);
        [DllImport(Library, EntryPoint = "NotePayoutAvailable")]
        private static extern Int32 _NotePayoutAvailable();
        [DllImport(Library, EntryPoint = "NotePayoutPossibleValue")]
        private static extern Int32 _NotePayoutPossibleValue(Int32 payValue);
        [DllImport(Library, EntryPoint = "NotePayout")]
        private static extern void _NotePayout(Int32 amount);
        [DllImport(Library, EntryPoint = "NotesStoreToCashbox")]
        private static extern void _NotesStoreToCashbox();
        /// <summary>
        /// The return attribute reads a four-byte BOOL, with any nonzero value read as true.
        /// </summary>
        [DllImport(Library, EntryPoint = "NoteAcceptorBusy")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern Boolean _NoteAcceptorBusy();

        /// <summary>
        /// Each public member passes its arguments and result through unchanged and adds no checks
        /// of its own.
        /// </summary>
        public void DeviceInit() { _DeviceInit(); }
        public Int32 SwitchOpens(Int32 switchNumber) { return _SwitchOpens(switchNumber); }
        public Int32 SwitchCloses(Int32 switchNumber) { return _SwitchCloses(switchNumber); }
        public void OutputOn(Int32 outputNumber) { _OutputOn(outputNumber); }
        public void OutputOff(Int32 outputNumber) { _OutputOff(outputNumber); }
        public void LibVersion(ref EfcoCctalkLibTypes.CCTVERSION cctVersion) { _LibVersion(ref cctVersion); }
        public Int16 Initialise(ref EfcoCctalkLibTypes.CCTALKLIB_INIT cctalklibInit) { return _Initialise(ref cctalklibInit); }
        /// <summary>
        /// The array is taken by ref, but only its contents reach the library; the caller's array
        /// variable is not reassigned.
        /// </summary>
        public void InitialiseCoinValues(ref EfcoCctalkLibTypes.CCTALKLIB_INIT cctalklibInit, ref Int32[] coinValues) { _InitialiseCoinValues(ref cctalklibInit, coinValues); }
        public void InitialiseNoteValues(ref EfcoCctalkLibTypes.CCTALKLIB_INIT cctalklibInit, ref Int32[] noteValues) { _InitialiseNoteValues(ref cctalklibInit, noteValues); }
        public void InitialiseCoinPaths(ref EfcoCctalkLibTypes.CCTALKLIB_INIT cctalklibInit, ref EfcoCctalkLibTypes.COIN_PATH[] coinPaths) { _InitialiseCoinPaths(ref cctalklibInit, coinPaths); }
        public void GetData(ref EfcoCctalkLibTypes.CCTALKDATA cctalkData) { _GetData(ref cctalkData); }
        public void PayStatus(ref EfcoCctalkLibTypes.PAY_STATUS payStatus) { _PayStatus(ref payStatus); }
        public void CoinsAccept(Boolean accept) { _CoinsAccept(accept); }
        public void CoinsTestSet(Boolean enable) { _CoinsTestSet(enable); }
        public void CoinsTestDiverts(Boolean hopper) { _CoinsTestDiverts(hopper); }
        public Int32 CoinAcceptorAddress() { return _CoinAcceptorAddress(); }
        public Int32 HopperAddress(Int32 hopperIndex) { return _HopperAddress(hopperIndex); }
        public void HopperPayoutValue(Int32 hopperIndex, Int32 itemValue) { _HopperPayoutValue(hopperIndex, itemValue); }
        public void HopperPayout(Int32 hopperIndex, Int32 numItems) { _HopperPayout(hopperIndex, numItems); }
        public Int32 HopperFloatMaxSet(Int32 hopperIndex, Int32 maxLevel) { return _HopperFloatMaxSet(hopperIndex, maxLevel); }
        public Int32 HopperFloatSet(Int32 hopperIndex, Int32 currentLevel) { return _HopperFloatSet(hopperIndex, currentLevel); }
        public Int32 HopperFloat(Int32 hopperIndex) { return _HopperFloat(hopperIndex); }
        public Int32 HopperFloatMax(Int32 hopperIndex) { return _HopperFloatMax(hopperIndex); }
        public Int32 NoteAcceptorAddress() { return _NoteAcceptorAddress(); }
        public void NotesAccept(Boolean accept) { _NotesAccept(accept); }
        public void EscrowModeSet(Boolean escrowOn, Boolean autoNoteAccept) { _EscrowModeSet(escrowOn, autoNoteAccept); }
        public Int32 NoteInEscrow() { return _NoteInEscrow(); }
        public void NoteAcceptEscrow(Boolean accept) { _NoteAcceptEscrow(accept); }
        public void NotePayoutValue(Int32 noteValue) { _NotePayoutValue(noteValue); }
        public int PayoutNoteValue() { return _PayoutNoteValue(); }
        public void NoteRecycleCount(Int32 maxNotes) { _NoteRecycleCount(maxNotes); }
        public int NoteFloat() { return _NoteFloat(); }
        public Int32 NotesStored(Int32 noteValue) { return _NotesStored(noteValue); }
        public int NotePayoutAvailable() { return _NotePayoutAvailable(); }
        public Int32 NotePayoutPossibleValue(Int32 payValue) { return _NotePayoutPossibleValue(payValue); }
        public void NotePayout(int amount) { _NotePayout(amount); }
        public void NotesStoreToCashbox() { _NotesStoreToCashbox(); }
        public Boolean NoteAcceptorBusy() { return _NoteAcceptorBusy(); }

        /// <summary>
        /// Efco calls this when GetData reports EVENT_BARCODE_ESCROW and keeps the text as
        /// LastBarcode.
        /// </summary>
        public String BarcodeGet()
        {
            // The capacity, 64, is also passed as the buffer size, so the library is told how many
            // characters it may write.
            StringBuilder barcode = new StringBuilder(64);
            // The call's own result is not used; the text is whatever the buffer holds up to its
            // first null after the call.
            _BarcodeGet(barcode, barcode.Capacity);
            return barcode.ToString();
        }
    }
}
