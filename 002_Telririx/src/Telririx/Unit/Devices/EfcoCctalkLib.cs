/*
 * Gives the cashless device and its tester their calls into the native ccTalk library. The ten
 * calls declared here bind to their exports directly. LibVersion, Initialise, GetData and
 * PayStatus reuse EfcoLib's internal declarations, so one module serves both classes. Each public
 * member passes its arguments and result through unchanged.
 */
using System;
using System.Runtime.InteropServices;
using Telririx.Unit.Shell.Interfaces;
using static Telririx.Unit.Shell.Interfaces.EfcoCctalkLibTypes;

namespace Telririx.Unit.Devices
{
    /// <summary>
    /// P/Invoke wrapper of Efco's native ccTalk library for the cashless device: one export per
    /// member, with the same name. The calls it shares with EfcoLib go to the same exports. Its
    /// tester hooks drive the cashless device from the Cashless Tester.
    /// </summary>
    public class EfcoCctalkLib : IEfcoCctalkLib, IEfcoCctalkLibTester
    {
        /// <summary>
        /// Must name the same module as EfcoLib's Library constant, since the four forwarded calls
        /// go through EfcoLib's declarations; were the two names to differ, those four calls and
        /// the ten here would reach different files.
        /// </summary>
        private const string Library = "EfcoCctalkLib.dll";

        /// <summary>
        /// EntryPoint binds each private extern to the export with the unprefixed name, so the
        /// underscore only keeps the extern apart from the public member.
        /// </summary>
        [DllImport(Library, EntryPoint = "CashlessCounterSet")]
        private static extern void _CashlessCounterSet(int value);
        [DllImport(Library, EntryPoint = "Deinitialise")]
        private static extern void _Deinitialise();
        [DllImport(Library, EntryPoint = "RescanForDevices")]
        private static extern void _RescanForDevices();
        [DllImport(Library, EntryPoint = "DevicesFound")]
        private static extern short _DevicesFound();
        [DllImport(Library, EntryPoint = "EMoneyPayout")]
        private static extern void _EMoneyPayout(int amount);
        [DllImport(Library, EntryPoint = "CashlessStateUpdate")]
        private static extern void _CashlessStateUpdate(ref EMONEY_STATE emoneyState);
        /// <summary>
        /// UnmanagedType.Bool sends the flag as a four-byte Win32 BOOL, zero for false and one for
        /// true.
        /// </summary>
        [DllImport(Library, EntryPoint = "EmoneyAccept")]
        private static extern void _EmoneyAccept([MarshalAs(UnmanagedType.Bool)] bool accept);
        [DllImport(Library, EntryPoint = "EfcoLibInitialise")]
        private static extern int _EfcoLibInitialise();
        [DllImport(Library, EntryPoint = "AcceptEMoney")]
        private static extern void _AcceptEMoney(int amount);
        [DllImport(Library, EntryPoint = "DispenseEMoney")]
        private static extern void _DispenseEMoney([MarshalAs(UnmanagedType.Bool)] bool isSuccessful);

        /// <summary>
        /// LibVersion, Initialise, GetData and PayStatus go through EfcoLib's internal externs, so
        /// their struct signatures are declared once.
        /// </summary>
        public void LibVersion(ref CCTVERSION cctVersion) { EfcoLib._LibVersion(ref cctVersion); }
        public void CashlessCounterSet(int value) { _CashlessCounterSet(value); }
        public short Initialise(ref CCTALKLIB_INIT cctalklibInit) { return EfcoLib._Initialise(ref cctalklibInit); }
        public void Deinitialise() { _Deinitialise(); }
        public void RescanForDevices() { _RescanForDevices(); }
        public short DevicesFound() { return _DevicesFound(); }
        public void GetData(ref CCTALKDATA cctalkData) { EfcoLib._GetData(ref cctalkData); }
        public void EMoneyPayout(int amount) { _EMoneyPayout(amount); }
        public void PayStatus(ref PAY_STATUS payStatus) { EfcoLib._PayStatus(ref payStatus); }
        public void CashlessStateUpdate(ref EMONEY_STATE emoneyState) { _CashlessStateUpdate(ref emoneyState); }
        public void EmoneyAccept(bool accept) { _EmoneyAccept(accept); }
        public int EfcoLibInitialise() { return _EfcoLibInitialise(); }
        public void AcceptEMoney(int amount) { _AcceptEMoney(amount); }
        public void DispenseEMoney(bool isSuccessful) { _DispenseEMoney(isSuccessful); }
    }
}
