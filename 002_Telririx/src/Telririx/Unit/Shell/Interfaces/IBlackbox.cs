/*
 * Declares a meter store that reports problems through its own error and exception delegates and
 * raises MetersChanged. Init receives a folder path and Save has no arguments. Callers add int
 * amounts through the *Add methods and read long totals back through the Get* methods. Those reads
 * choose a set of totals by Blackbox.Term. Cash stores are handled separately, keyed by integer
 * id.
 */
using System;


namespace Telririx.Unit.Shell.Interfaces
{
    // For use by client and service
    public delegate void BlackboxErrorHandler(object sender, string description);
    public delegate void BlackboxExceptionHandler(object sender, string description, Exception ex);

    public interface IBlackbox
    {
        #region Events
        event BlackboxErrorHandler BlackboxError;
        event BlackboxExceptionHandler BlackboxException;
        event EventHandler MetersChanged;
        #endregion

        #region Methods
        void Init(string bbFolder);
        void Save();
        /// <summary>
        /// Every Get* reading that takes a Blackbox.Term returns the figure for the term it is
        /// given.
        /// </summary>
        DateTime GetWhenStartedUTC(Blackbox.Term term);
        long GetCashIn(Blackbox.Term term);
        long GetCashOut(Blackbox.Term term);
        long GetTicketIn(Blackbox.Term term);
        long GetTicketOut(Blackbox.Term term);
        long GetChange(Blackbox.Term term);
        long GetNoteIn(Blackbox.Term term);
        long GetNoteOut(Blackbox.Term term);
        long GetCashlessIn(Blackbox.Term term);
        long GetCashlessOut(Blackbox.Term term);
        long GetRefill(Blackbox.Term term);
        long GetSpent(Blackbox.Term term);
        long GetWon(Blackbox.Term term);
        long GetPlays(Blackbox.Term term);
        /// <summary>
        /// Cash store limit, value and count are addressed by store id, not by term, and each has a
        /// matching setter below.
        /// </summary>
        long GetCashStoreLimit(int id);
        long GetCashStoreValue(int id);
        long GetCashStoreCount(int id);
        void SetCashStoreLimit(int id, long val);
        void SetCashStoreValue(int id, long val);
        void SetCashStoreCount(int id, long val);
        DateTime StartUTCSinceReboot();
        DateTime GetLastHeartbeatUTC();
        /// <summary>
        /// Adders take int amounts while the getters return long, so running totals can grow past
        /// the int range.
        /// </summary>
        void CashInAdd(int amount);
        void TicketInAdd(int amount);
        void TicketOutAdd(int amount);
        void NoteInAdd(int amount);
        void NoteOutAdd(int amount);
        void EMoneyInAdd(int amount);
        void EMoneyOutAdd(int amount);
        /// <summary>
        /// Changes a store's item count and value in one call; SubCashStore takes the same three
        /// arguments.
        /// </summary>
        void AddCashStore(int cashboxStoreId, int numItems, int valItems);
        void SubCashStore(int cashboxStoreId, int numItems, int valItems);
        void SetLastNote(int val);
        void ChangeAdd(int amount);
        void SetLastChange(int amount);
        void CashOutAdd(int amount);
        void SpentAdd(int amount);
        void WonAdd(int amount);
        void RefillAdd(int amount);
        /// <summary>
        /// A settable heartbeat time, alongside the GetLastHeartbeatUTC method above.
        /// </summary>
        DateTime LastHeartbeatUTC { get; set;} 
        void PlaysAdd(int amount);
        /// <summary>
        /// ClearShort and ClearLong are separate resets taking no term; which totals each one
        /// clears is up to the implementation.
        /// </summary>
        void ClearShort();
        void ClearLong();
        void HandPayAdd(int amount);
        long GetHandPay(Blackbox.Term term);
        /// <summary>
        /// These two return int, unlike the long totals.
        /// </summary>
        int CashInOdd();
        int SpentOdd();
        #endregion
        
    }
}
