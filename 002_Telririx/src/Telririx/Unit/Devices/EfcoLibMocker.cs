using System;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Devices
{
    public class EfcoLibMocker : IEfcoLib
    {
        /// <summary>
        /// Per-switch values indexed by switch number, 32 entries each; both arrays stay null until
        /// DeviceInit runs.
        /// </summary>
        private Int32[] switchOpens;
        private Int32[] switchCloses;
        /// <summary>
        /// Running e-money totals that GetData reports and then resets to zero.
        /// </summary>
        private Int32 emoneyIn;
        private Int32 emoneyOut;

        /// <summary>
        /// Allocates 32 zero-filled entries per array, so switch numbers 0 to 31 are valid and any
        /// other index throws IndexOutOfRangeException. Switches 9 and 10 are the only ones given a
        /// close value of 1; the explicit open values of 0 match the array default.
        /// </summary>
        public void DeviceInit()
        {
            this.switchOpens = new Int32[32];
            this.switchCloses = new Int32[32];
            this.switchOpens[9] = 0;
            this.switchCloses[9] = 1;
            this.switchOpens[10] = 0;
            this.switchCloses[10] = 1;
        }

        /// <summary>
        /// Before DeviceInit the array is null, so this throws NullReferenceException; there are no
        /// bounds checks beyond those the array makes.
        /// </summary>
        public Int32 SwitchOpens(Int32 switchNumber)
        {
            return this.switchOpens[switchNumber];
        }

        public Int32 SwitchCloses(Int32 switchNumber)
        {
            return this.switchCloses[switchNumber];
        }

        public void OutputOn(Int32 outputNumber)
        {
        }

        public void OutputOff(Int32 outputNumber)
        {
        }

        /// <summary>
        /// Writes fixed text into the two string fields and leaves the struct's other fields as the
        /// caller passed them.
        /// </summary>
        public void LibVersion(ref EfcoCctalkLibTypes.CCTVERSION cctVersion)
        {
            cctVersion.VersionString = "Tester";
            cctVersion.DateString = "01-JAN-2020";
        }

        /// <summary>
        /// Always reports 0 and leaves the init struct unchanged.
        /// </summary>
        public Int16 Initialise(ref EfcoCctalkLibTypes.CCTALKLIB_INIT cctalklibInit)
        {
            return 0x0000;
        }

        public void InitialiseCoinValues(ref EfcoCctalkLibTypes.CCTALKLIB_INIT cctalklibInit, ref Int32[] coinValues)
        {
        }

        public void InitialiseNoteValues(ref EfcoCctalkLibTypes.CCTALKLIB_INIT cctalklibInit, ref Int32[] noteValues)
        {
        }

        public void InitialiseCoinPaths(ref EfcoCctalkLibTypes.CCTALKLIB_INIT cctalklibInit, ref EfcoCctalkLibTypes.COIN_PATH[] coinPaths)
        {
        }

        public void RescanForDevices()
        {
        }

        /// <summary>
        /// Reports zero devices, whatever RescanForDevices did before.
        /// </summary>
        public Int16 DevicesFound()
        {
            return 0x0000;
        }

        /// <summary>
        /// Read-and-clear. If emoneyIn holds 500, the first call writes 500 into EMoneyIn and the
        /// next call writes 0. Only the two e-money fields of cctalkData are written.
        /// </summary>
        public void GetData(ref EfcoCctalkLibTypes.CCTALKDATA cctalkData)
        {
            cctalkData.EMoneyIn = this.emoneyIn;
            cctalkData.EMoneyOut = this.emoneyOut;
            this.emoneyIn = 0;
            this.emoneyOut = 0;
        }

        public void EmoneyAccept(Boolean accept)
        {
        }

        public void CoinsAccept(Boolean accept)
        {
        }

        public void CoinsSetDiverts(Boolean divert)
        {
        }

        /// <summary>
        /// Returns a null pointer and does not read the array; CoinPathsSet ignores the pointer it
        /// is given.
        /// </summary>
        public IntPtr CreateCoinPaths(ref EfcoCctalkLibTypes.COIN_PATH[] coinPaths)
        {
            return IntPtr.Zero;
        }

        public void CoinPathsSet(IntPtr coinPaths)
        {
        }

        /// <summary>
        /// Explicit interface implementations can be reached only through an IEfcoLib reference,
        /// and each one throws.
        /// </summary>
        void IEfcoLib.PayStatus(ref EfcoCctalkLibTypes.PAY_STATUS payStatus)
        {
            throw new NotImplementedException();
        }

        void IEfcoLib.NotesAccept(Boolean accept)
        {
            throw new NotImplementedException();
        }

        int IEfcoLib.NotePayoutAvailable()
        {
            throw new NotImplementedException();
        }

        int IEfcoLib.PayoutNoteValue()
        {
            throw new NotImplementedException();
        }

        int IEfcoLib.NoteFloat()
        {
            throw new NotImplementedException();
        }

        void IEfcoLib.NotePayout(int amount)
        {
            throw new NotImplementedException();
        }

        void IEfcoLib.NotesStoreToCashbox()
        {
            throw new NotImplementedException();
        }

        Boolean IEfcoLib.NoteAcceptorBusy()
        {
            throw new NotImplementedException();
        }

        Int32 IEfcoLib.CoinAcceptorAddress()
        {
            throw new NotImplementedException();
        }

        Int32 IEfcoLib.NoteAcceptorAddress()
        {
            throw new NotImplementedException();
        }

        Int32 IEfcoLib.HopperAddress(Int32 hopperIndex)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// A public HopperPayoutValue with the same signature exists as well. Calls through
        /// IEfcoLib reach this explicit version, and calls on an EfcoLibMocker reference reach the
        /// public one, but both throw.
        /// </summary>
        void IEfcoLib.HopperPayoutValue(Int32 hopperIndex, Int32 itemValue)
        {
            throw new NotImplementedException();
        }

        void IEfcoLib.HopperPayout(Int32 hopperIndex, Int32 numItems)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Every public member from here to the end of the class throws NotImplementedException.
        /// </summary>
        public EfcoApiTypes.EfcoApiInitialisationParameters CreateBlankInitialisationParameters()
        {
            throw new NotImplementedException();
        }

        public EfcoApiTypes.EfcoApiCoinPath[] CreateBlankCoinPaths(Int32 numberOfCoinPaths)
        {
            throw new NotImplementedException();
        }

        public Int32 EfcoApiInitialise(EfcoApiTypes.EfcoApiInitialisationParameters initialisationParameters)
        {
            throw new NotImplementedException();
        }

        public Int32 EfcoApiCoinPathsSet(EfcoApiTypes.EfcoApiCoinPath[] coinPaths)
        {
            throw new NotImplementedException();
        }

        public void CoinsTestDiverts(Boolean hopper)
        {
            throw new NotImplementedException();
        }

        public Int32 HopperFloatMaxSet(Int32 hopperIndex, Int32 maxLevel)
        {
            throw new NotImplementedException();
        }

        public Int32 HopperFloatSet(Int32 hopperIndex, Int32 currentLevel)
        {
            throw new NotImplementedException();
        }

        public void HopperPayoutValue(Int32 hopperIndex, Int32 itemValue)
        {
            throw new NotImplementedException();
        }

        public Int32 HopperFloat(Int32 hopperIndex)
        {
            throw new NotImplementedException();
        }

        public Int32 HopperFloatMax(Int32 hopperIndex)
        {
            throw new NotImplementedException();
        }

        public void CoinsTestSet(Boolean enable)
        {
            throw new NotImplementedException();
        }

        public void NoteRecycleCount(Int32 maxNotes)
        {
            throw new NotImplementedException();
        }

        public void NotePayoutValue(Int32 noteValue)
        {
            throw new NotImplementedException();
        }

        public void EscrowModeSet(Boolean escrowOn, Boolean autoNoteAccept)
        {
            throw new NotImplementedException();
        }

        public void NoteAcceptEscrow(Boolean accept)
        {
            throw new NotImplementedException();
        }

        public Int32 NoteInEscrow()
        {
            throw new NotImplementedException();
        }

        public String BarcodeGet()
        {
            throw new NotImplementedException();
        }

        public void Deinitialise()
        {
            throw new NotImplementedException();
        }

        public Int32 NotesStored(Int32 noteValue)
        {
            throw new NotImplementedException();
        }

        public Int32 NotePayoutPossibleValue(Int32 payValue)
        {
            throw new NotImplementedException();
        }

        public void NoteStoreToCashbox()
        {
            throw new NotImplementedException();
        }

        public void NoteBezelColour(Byte red, Byte green, Byte blue)
        {
            throw new NotImplementedException();
        }
    }
}
