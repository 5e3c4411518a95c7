/*
 * Describes a device that takes in items of the kinds in AcceptorItemType, extending IDevice with
 * accepted and escrowed events, a settable item list, and per-item enable and path settings.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Telririx.Unit.Shell.Interfaces
{
    // For use by service 
    public delegate void CoinRejectedHandler(object sender);
    public delegate void CoinAcceptorStatusHandler(object sender, CoinAcceptorStatusChangedArgs args);

    /// <summary>
    /// Unknown is first, so an unset item type defaults to it.
    /// </summary>
    public enum AcceptorItemType { Unknown, Coin, Note, Barcode, EMoney }

    public interface IAcceptor : IDevice
    {
        event ItemAcceptedHandler ItemAccepted;
        event ItemEscrowedHandler ItemEscrowed;

        List<AcceptorItem> AcceptorItems { get; set; }

        /// <summary>
        /// Builds an item from its type, id, value, credit, cashbox and dispenser paths, a disabled
        /// flag, and the two item stores matching those paths.
        /// </summary>
        AcceptorItem CreateAcceptorItem(
            AcceptorItemType type,
            int id,
            int value, 
            int credit,
            int cashboxPath, 
            int dispenserPath,
            bool disabled,
            IItemStore cashboxItemStore,
            IItemStore dispenserItemStore);

        void ConfigureMasterEnable(bool enable);  
        void ConfigureAcceptorItemEnable(AcceptorItem item, bool enable);
        void ConfigureAcceptorItemPath(AcceptorItem item, int path);
        /// <summary>
        /// Sets enable and path together, covering the two single-setting methods above in one
        /// call.
        /// </summary>
        void ConfigureAcceptorItem(AcceptorItem item, bool enable, int path);
        void AcceptItem();
        void ReturnItem();

        #region Barcode Specific Methods

        /// <summary>
        /// Only meaningful for barcode acceptors, as its region marks.
        /// </summary>
        void SetTicketValue(decimal value);

        #endregion

        #region E-Money Acceptor Specific Methods

        /// <summary>
        /// Returns a bool, unlike the other setters, so the caller can see whether the key was
        /// taken.
        /// </summary>
        bool SetEncryptionKey(string key);

        #endregion

        #region Methods for acceptors supporting escrow functionality
        void SetEscrowMode(bool enabled);
        #endregion
    }
}
