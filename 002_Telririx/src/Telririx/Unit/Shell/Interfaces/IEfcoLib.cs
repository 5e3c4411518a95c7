using System;

namespace Telririx.Unit.Shell.Interfaces
{
    /// <summary>
    /// The Efco board's library: its switches and outputs, and the coin acceptor, hoppers and note
    /// recycler on its ccTalk bus. GetData and the switch counts report what happened since the
    /// previous call.
    /// </summary>
    public interface IEfcoLib
    {
        void DeviceInit();

        Int32 SwitchOpens(Int32 switchNumber);

        Int32 SwitchCloses(Int32 switchNumber);

        void OutputOn(Int32 outputNumber);

        void OutputOff(Int32 outputNumber);

        void LibVersion(ref EfcoCctalkLibTypes.CCTVERSION cctVersion);

        /// <summary>
        /// Returns the devices found, or less than zero on error.
        /// </summary>
        Int16 Initialise(ref EfcoCctalkLibTypes.CCTALKLIB_INIT cctalklibInit);

        /// <summary>
        /// The value lists end with 0; the coin paths end with a Coin of 0.
        /// </summary>
        void InitialiseCoinValues(ref EfcoCctalkLibTypes.CCTALKLIB_INIT cctalklibInit, ref Int32[] coinValues);

        void InitialiseNoteValues(ref EfcoCctalkLibTypes.CCTALKLIB_INIT cctalklibInit, ref Int32[] noteValues);

        void InitialiseCoinPaths(ref EfcoCctalkLibTypes.CCTALKLIB_INIT cctalklibInit, ref EfcoCctalkLibTypes.COIN_PATH[] coinPaths);

        void GetData(ref EfcoCctalkLibTypes.CCTALKDATA cctalkData);

        void CoinsAccept(Boolean accept);

        void PayStatus(ref EfcoCctalkLibTypes.PAY_STATUS payStatus);

        void NotesAccept(Boolean accept);

        int NotePayoutAvailable();

        int PayoutNoteValue();

        /// <summary>
        /// The number of notes in the recycler.
        /// </summary>
        int NoteFloat();

        void NotePayout(int amount);

        void NotesStoreToCashbox();

        Boolean NoteAcceptorBusy();

        Int32 CoinAcceptorAddress();

        Int32 NoteAcceptorAddress();

        /// <summary>
        /// Less than zero when there is no such hopper.
        /// </summary>
        Int32 HopperAddress(Int32 hopperIndex);

        void HopperPayoutValue(Int32 hopperIndex, Int32 itemValue);

        void HopperPayout(Int32 hopperIndex, Int32 numItems);

        void CoinsTestDiverts(Boolean hopper);

        Int32 HopperFloatMaxSet(Int32 hopperIndex, Int32 maxLevel);

        Int32 HopperFloatSet(Int32 hopperIndex, Int32 currentLevel);

        Int32 HopperFloat(Int32 hopperIndex);

        Int32 HopperFloatMax(Int32 hopperIndex);

        void CoinsTestSet(Boolean enable);

        void NoteRecycleCount(Int32 maxNotes);

        void NotePayoutValue(Int32 noteValue);

        void EscrowModeSet(Boolean escrowOn, Boolean autoNoteAccept);

        void NoteAcceptEscrow(Boolean accept);

        /// <summary>
        /// The value of the note held in escrow, or 0.
        /// </summary>
        Int32 NoteInEscrow();

        String BarcodeGet();

        Int32 NotesStored(Int32 noteValue);

        Int32 NotePayoutPossibleValue(Int32 payValue);
    }
}
