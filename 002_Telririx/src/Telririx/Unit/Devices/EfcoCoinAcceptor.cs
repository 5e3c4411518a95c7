/*
 * Coin acceptor driven through a parent Efco device, which it casts to Efco to read the running
 * coin-in total and hopper state and to send accept and divert settings through EfcoLib. Pump runs
 * a state machine. Starting waits for the parent and creates 16 channel slots, and Initializing
 * maps one slot to each configured AcceptorItem and snapshots the parent's coin total and hopper
 * float. Initialized goes Idle once Enable has been called. Each Idle poll, about every 500 ms,
 * turns a rise in the parent's total into one matched item, counts it in an item store and raises
 * ItemAccepted, then pushes changed enable and path requests. Items must exist before Initializing
 * runs to get channels.
 */
using System;
using System.Collections.Generic;
using Telririx.Unit.Shell.Interfaces;
using System.Runtime.InteropServices;
using static Telririx.Unit.Shell.Interfaces.EfcoApiTypes;

namespace Telririx.Unit.Devices
{
    public class EfcoCoinAcceptor : Device, IAcceptor, IEfcoCoinAcceptor
    {
        /// <summary>
        /// Only tag passed to LogMessage.
        /// </summary>
        private enum MessageSource
        {
            EfcoCoinAcceptor,
        };

        
        private int lastTick;
        private bool enabled;
        private int nextTick;
        /// <summary>
        /// Set to 500 ms in Initializing and used to space Idle polls.
        /// </summary>
        private int pollInterval;

        /// <summary>
        /// enable and path hold the values last applied, and the Required fields hold the wanted
        /// values; an Idle pass copies each differing wanted value over and flags a hardware
        /// update. itemId 0 marks an unused slot.
        /// </summary>
        private struct CoinChannel
        {
            public int itemId;
            public int enable;
            public int path;
            public int enableRequired;
            public int pathRequired;
            public int count;
        }

        /// <summary>
        /// Null until Starting completes, so channel configuration calls made earlier change
        /// nothing.
        /// </summary>
        private CoinChannel[] coinChannels;
        /// <summary>
        /// Last applied master enable; ConfigureMasterEnable sets only the Required field and Idle
        /// copies it across.
        /// </summary>
        private bool masterAcceptEnable;
        private bool masterAcceptEnableRequired;
        private DeviceStatus lastStatus;

        private EfcoApiCoinPath[] CoinPaths;
        /// <summary>
        /// Part of the parent's TotalCoinIn already turned into items, or dropped when no item
        /// matched.
        /// </summary>
        private int totalCoinIn;
        /// <summary>
        /// Hopper float read after the previous coin; it decides where the next coin is routed.
        /// </summary>
        private int lastHopperFloat;
        /// <summary>
        /// Divert changes are sent to the hardware only while this is set.
        /// </summary>
        private bool isTestMode;

        public EfcoCoinAcceptor()
        {
            AcceptorItems = new List<AcceptorItem>();
        }

        // IDevice interface
        public override void Initialize(int id, DeviceType type, DeviceModel model, string name, IDevice parentDevice, object configuration)
        {
            base.Initialize(id, type, model, name, parentDevice, configuration);
            UpdateStatus(DeviceStatus.Stopped, String.Empty);
        }

        /// <summary>
        /// Drops all event subscribers.
        /// </summary>
        public override void Dispose()
        {
            ItemEscrowed = null;
            ItemAccepted = null;
        }

        /// <summary>
        /// Functional in Idle, Active or Busy, while IsUsable accepts only Idle.
        /// </summary>
        public override bool IsFunctional()
        {
            switch (Status)
            {
                case DeviceStatus.Idle:
                case DeviceStatus.Active:
                case DeviceStatus.Busy:
                    return true;
                default:
                    return false;
            }
        }

        public override bool IsUsable()
        {
            switch (Status)
            {
                case DeviceStatus.Idle:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Empty body, so the printf calls here have no effect.
        /// </summary>
        private void printf(string format, params Object[] args)
        {
        }

        //
        //  Local methods not from interface
        //
        public void SetTest (bool enable, bool divertToDispenser)
        {
            // Casting ParentDevice to Efco throws if the parent is of another type. When enabling,
            // the divert direction is set and then CoinsTestSet(true) is called after it, the same
            // order Idle uses when pushing diverts.
            isTestMode = enable;
            Efco efco = (Efco)this.ParentDevice;
            efco.EfcoLib.CoinsTestSet(enable);
            if (enable)
            {
                efco.EfcoLib.CoinsTestDiverts(divertToDispenser);
                efco.EfcoLib.CoinsTestSet(true);
            }
        }
        
        public void SetTestDiverts (bool toDispenser)
        {
        }

        //  IAcceptor members

        #region IAcceptor Members

        public List<Telririx.Unit.Shell.Interfaces.AcceptorItem> AcceptorItems
        {
            // Items in list order map to channel slots 0, 1, 2 and so on when Initializing runs.
            get;
            set;
        }

        /// <summary>
        /// Only records the request; the next Idle poll sends it.
        /// </summary>
        public void ConfigureMasterEnable(bool enable)
        {
            masterAcceptEnableRequired = enable;
        }

        /// <summary>
        /// Appends the item, so creation order decides its channel slot.
        /// </summary>
        public AcceptorItem CreateAcceptorItem(AcceptorItemType type, int id, int value, int credit, int cashboxPath, int dispenserPath, bool disabled, IItemStore cashboxItemStore, IItemStore dispenserItemStore)
        {
            AcceptorItem item = new AcceptorItem(type, id, value, credit, cashboxPath, dispenserPath, disabled, cashboxItemStore, dispenserItemStore);
            AcceptorItems.Add(item);
            return item;
        }

        /// <summary>
        /// Sets enable and then path; both take effect on a later Idle poll.
        /// </summary>
        public void ConfigureAcceptorItem(AcceptorItem item, bool enable, int path)
        {
            printf("ConfigureAcceptorItem({0}, {1}, {2})", item.Id, enable, path);
            ConfigureAcceptorItemEnable(item, enable);
            ConfigureAcceptorItemPath(item, path);
        }

        /// <summary>
        /// Matches channels by itemId, which Initializing fills in, so before then only an item
        /// with Id 0 could match an empty slot.
        /// </summary>
        public void ConfigureAcceptorItemEnable(AcceptorItem item, bool enable)
        {
            printf("ConfigureAcceptorItemEnable({0}, {1})", item.Id, enable);
            if (coinChannels != null)
            {
                for (int i = 0; i < coinChannels.Length; i++)
                {
                    if (coinChannels[i].itemId == item.Id)
                    {
                        coinChannels[i].enableRequired = enable ? 1 : 0;
                    }
                }
            }
        }

        /// <summary>
        /// The byte cast keeps the low 8 bits, so path 300 is stored as 44.
        /// </summary>
        public void ConfigureAcceptorItemPath(AcceptorItem item, int path)
        {
            LogMessage(MessageSource.EfcoCoinAcceptor,
                    String.Format("ConfigureAcceptorItemPath({0}, {1})", item.Id, path));
            if (coinChannels != null)
            {
                for (int i = 0; i < coinChannels.Length; i++)
                {
                    if (coinChannels[i].itemId == item.Id)
                    {
                        coinChannels[i].pathRequired = (byte)path;
                    }
                }
            }
        }

        /// <summary>
        /// Reports false and stores nothing.
        /// </summary>
        public bool SetEncryptionKey(string key)
        {
            return false;
        }

        public void SetEscrowMode(bool enabled)
        {

        }

        /// <summary>
        /// Acts only from Stopped, with nextTick set to now so the first Pump handles Starting at
        /// once.
        /// </summary>
        public override void Start()
        {
            if (Status == DeviceStatus.Stopped)
            {
                nextTick = Environment.TickCount;
                UpdateStatus(DeviceStatus.Starting, String.Empty);
            }
        }

        /// <summary>
        /// Pump turns Stopping into Stopped on its next pass.
        /// </summary>
        public override void Stop()
        {
            if (Status != DeviceStatus.Stopped)
            {
                UpdateStatus(DeviceStatus.Stopping, String.Empty);
            }
        }

        public override void Enable()
        {
            enabled = true;
        }

        public override void Pump()
        {
            PumpOne();
        }

        /// <summary>
        /// The whole pass runs inside a try, and any exception that escapes sets Fatal.
        /// </summary>
        private void PumpOne()
        {
            lastTick = Environment.TickCount;
            try
            {
                // Logs each status change seen between pumps, including ones made by UpdateStatus
                // on the previous pass.
                if (Status != lastStatus)
                {
                    lastStatus = Status;
                    LogMessage(MessageSource.EfcoCoinAcceptor, String.Format("Status changed to {0}", Status.ToString()));
                }
                if (unchecked(Environment.TickCount - nextTick) >= 0)
                {
                    // Default wait of 5 s; cases that must progress sooner overwrite it.
                    nextTick = Environment.TickCount + 5000;
                    switch (Status)
                    {
                        case DeviceStatus.Starting:
                            // A null parent throws here and ends in Fatal through the outer catch.
                            if (ParentDevice.IsFunctional())
                            {
                                LogMessage(MessageSource.EfcoCoinAcceptor, String.Format("Efco interfacer is functional"));

                                // enable starts at -1, so on the first Idle pass every used
                                // channel differs from its enableRequired and an accept update is
                                // sent.
                                coinChannels = new CoinChannel[16];
                                for (int i = 0; i < 16; i++)
                                {
                                    coinChannels[i].enable = -1;
                                    coinChannels[i].enableRequired = 0;
                                }

                                UpdateStatus(DeviceStatus.Opened, String.Empty);
                                nextTick = Environment.TickCount;
                            }
                            else
                            {
                                nextTick = Environment.TickCount + 500;
                            }
                            break;
                        case DeviceStatus.Opened:
                            UpdateStatus(DeviceStatus.Initializing, String.Empty);
                            nextTick = Environment.TickCount;
                            break;
                        case DeviceStatus.Initializing:
                            // Slot i takes AcceptorItems[i]; more than 16 items throws on index
                            // 16, which ends in Fatal. path starts at 0 while pathRequired is the
                            // cashbox path, so any nonzero cashbox path is sent as a change on the
                            // first Idle pass.
                            pollInterval = 500;
                            Efco efco = (Efco)this.ParentDevice;
                            for (int i = 0; i < AcceptorItems.Count; i++)
                            {
                                coinChannels[i].itemId = AcceptorItems[i].Id;
                                coinChannels[i].path = 0;
                                coinChannels[i].pathRequired = (byte)AcceptorItems[i].CashboxPath;
                                coinChannels[i].count = 0;
                            }
                            // Snapshot of the current totals, so coins counted before this point
                            // are never credited.
                            totalCoinIn = efco.TotalCoinIn;
                            this.lastHopperFloat = efco.EfcoLib.HopperFloat(0);
                            nextTick = Environment.TickCount + 500;
                            UpdateStatus(DeviceStatus.Initialized, String.Empty);
                            break;
                        case DeviceStatus.Initialized:
                            // Unlike the interfacer, this state is rechecked on every pump because
                            // nextTick is reset to now.
                            if (enabled)
                            {
                                UpdateStatus(DeviceStatus.Idle, String.Empty);
                            }
                            nextTick = Environment.TickCount;
                            break;
                        case DeviceStatus.Idle:
                            {
                            // Each poll first credits coins, then pushes changed settings; a
                            // failure in crediting is logged and the settings are still pushed.
                            Efco efcoParent = (Efco)this.ParentDevice;
                            AcceptorItem item;

                            // Check coin in accepted items 
                            try
                            {
                                // Each pass compares one total, so two coins within a 500 ms poll
                                // show up as one summed value, for example 50+20=70. A pass takes
                                // the largest item that the rise holds, and leaves the rest of it
                                // to the next pass.
                                if (efcoParent.TotalCoinIn > totalCoinIn)
                                {
                                    int value = efcoParent.TotalCoinIn - totalCoinIn;
                                    LogMessage(MessageSource.EfcoCoinAcceptor, String.Format("Coin In: {0}", value));
                                    item = null;
                                    foreach (AcceptorItem i in this.AcceptorItems)
                                    {
                                        // The first item with the largest value wins, so items
                                        // sharing a value cannot be told apart.
                                        if (i.Value <= value && (item == null || i.Value > item.Value))
                                        {
                                            item = i as AcceptorItem;
                                        }
                                    }
                                    // With no match the whole rise is added to totalCoinIn and
                                    // dropped. For example, with items worth 50 and 20, a rise of
                                    // 10 is logged and raises no event.
                                    if (item != null)
                                        value = item.Value;
                                    // A match advances the total by only the item's value, so a
                                    // rise of 70 becomes 50 now and 20 on the next poll, 500 ms
                                    // later.
                                    totalCoinIn += value;

                                    if (item != null)
                                    {
                                        LogMessage(MessageSource.EfcoCoinAcceptor, String.Format(
                                                    "Processing acceptor item with id {0} and value: {1}", item.Id, item.Value));
                                        int path = item.DispenserPath;
                                        // A coin goes to the dispenser unless the float read after
                                        // the previous coin has reached HopperFloatMax(0). The
                                        // float is read again after the decision, so routing lags
                                        // by one coin.
                                        if (this.lastHopperFloat >= efcoParent.EfcoLib.HopperFloatMax(0))
                                        {
                                            path = item.CashboxPath;
                                        }
                                        this.lastHopperFloat = efcoParent.EfcoLib.HopperFloat(0);

                                        // When DispenserPath equals CashboxPath the coin counts as
                                        // a dispenser coin. A null dispenser store skips counting,
                                        // while a null cashbox store throws, and the inner catch
                                        // logs it after totalCoinIn has already advanced, so that
                                        // coin raises no event.
                                        if (path == item.DispenserPath)
                                        {
                                            if (item.DispenserItemStore != null)
                                            {
                                                item.DispenserItemStore.NumItems++;
                                                item.DispenserItemStore.ValItems += item.Value;
                                            }
                                        }
                                        else
                                        {
                                            item.CashboxItemStore.NumItems++;
                                        }

                                        // Handlers run synchronously inside Pump, and an exception
                                        // from one is caught and logged below.
                                        if (ItemAccepted != null)
                                        {
                                            ItemAcceptedArgs args = new ItemAcceptedArgs(this, item.Id);
                                            args.Type = item.Type;
                                            // Value is the part of the rise that this pass
                                            // took, the matched item's value.
                                            args.Value = value;
                                            args.Path = path;
                                            ItemAccepted(this, args);

                                        }
                                    }
                                    else
                                    {
                                        LogMessage(MessageSource.EfcoCoinAcceptor, String.Format("No item found for value {0}", value));
                                    }



                                }
                            }
                            catch (Exception ex)
                            {
                                LogMessage(MessageSource.EfcoCoinAcceptor, ex.Message);
                            }

                            // inhibit ends up true if any used channel is disabled; it is worked
                            // out on every pass but sent only when setAccept is set.
                            bool inhibit = false;
                            bool divertToDispenser = false;
                            bool setAccept = false;
                            bool setDiverts = false;
                            
                            // A change in the master request forces an accept update, and the
                            // value sent, !inhibit, is then decided by the channel loop.
                            if (masterAcceptEnable != masterAcceptEnableRequired)
                            {
                                setAccept = true;
                                masterAcceptEnable = masterAcceptEnableRequired;
                                if (masterAcceptEnable)
                                {
                                    inhibit = !masterAcceptEnable;
                                }
                            }

                            // Only slots with itemId above 0 count. One disabled item sets
                            // inhibit, so with items A enabled and B disabled, CoinsAccept(false)
                            // stops all coins.
                            for (int i = 0; i < coinChannels.Length; i++)
                            {
                                if (coinChannels[i].itemId > 0)
                                {
                                    if (coinChannels[i].enable != coinChannels[i].enableRequired)
                                    {
                                        setAccept = true;
                                        coinChannels[i].enable = coinChannels[i].enableRequired;
                                    }
                                    if (coinChannels[i].path != coinChannels[i].pathRequired)
                                    {
                                        setDiverts = true;
                                        coinChannels[i].path = coinChannels[i].pathRequired;
                                    }

                                    if (coinChannels[i].enable == 0)
                                    {
                                        inhibit = true;
                                    }


                                    AcceptorItem item2 = null;
                                    // Finds the channel's item by Id to decide the single global
                                    // divert direction.
                                    for (int j = 0; j < AcceptorItems.Count; j++)
                                    {
                                        if (AcceptorItems[j].Id == coinChannels[i].itemId)
                                        {
                                            item2 = (AcceptorItem)AcceptorItems[j];
                                            break;
                                        }
                                    }

                                    // divertToDispenser becomes true if any channel's current path
                                    // is its item's dispenser path and that differs from the
                                    // cashbox path.
                                    if (item2 != null)
                                    {
                                        if ((item2.DispenserPath != item2.CashboxPath) &&
                                            (coinChannels[i].path == item2.DispenserPath))
                                        {
                                            divertToDispenser = true;
                                        }
                                    }
                                    else
                                    {
                                        LogMessage(MessageSource.EfcoCoinAcceptor, String.Format(
                                            "No acceptor item found matching coinChannel.itemdId {0}", coinChannels[i].itemId));
                                    }
                                }
                            }

                            if (setAccept)
                            {
                                LogMessage(MessageSource.EfcoCoinAcceptor, String.Format("Setting accepts to {0}", !inhibit));
                                efcoParent.EfcoLib.CoinsAccept(!inhibit);
                            }
                            // Divert changes reach the hardware only while SetTest has enabled
                            // test mode, although the channel path fields above are updated either
                            // way.
                            if (setDiverts && isTestMode)
                            {
                                LogMessage(MessageSource.EfcoCoinAcceptor, String.Format("Setting diverts to {0}", divertToDispenser));
                                efcoParent.EfcoLib.CoinsTestDiverts(divertToDispenser);
                                efcoParent.EfcoLib.CoinsTestSet(true);
                            }
                            // Next poll after pollInterval, 500 ms once Initializing has run.
                            nextTick = Environment.TickCount + pollInterval;
       
                            break;
                        }
                        // Stopping becomes Stopped on a single pass.
                        case DeviceStatus.Stopping:
                            nextTick = Environment.TickCount + 100;
                            UpdateStatus(DeviceStatus.Stopped, String.Empty);
                            break;
                        // Nothing here leaves Fatal; the state is only rechecked every 10 s.
                        case DeviceStatus.Fatal:
                            nextTick = Environment.TickCount + 10000;
                            break;
                        // Once enabled, Missing goes back to Initializing, which remaps channels
                        // and takes a fresh snapshot of the totals.
                        case DeviceStatus.Missing:
                            if (enabled)
                            {
                                UpdateStatus(DeviceStatus.Initializing, "Initialize after missing");
                            }
                            break;
                        default:
                            break;
                    }
                }
                }
            catch (Exception ex)
            {
                UpdateStatus(DeviceStatus.Fatal, ex.Message);
            }
        }

        #endregion

        #region IAcceptor methods (not used)

        public void AcceptItem() { }

        public void ReturnItem() { }

        public void SetTicketValue(decimal value) { }

        #endregion

        #region IAcceptor events

        /// <summary>
        /// Only ItemAccepted is raised here, once per matched coin, carrying the item id, type,
        /// credited value and chosen path.
        /// </summary>
        public event ItemEscrowedHandler ItemEscrowed;
        public event ItemAcceptedHandler ItemAccepted;

        #endregion

        #region private methods
        /// <summary>
        /// Empty body, so every LogMessage call in this class has no effect.
        /// </summary>
        private void LogMessage(MessageSource messageSource, string description)
        {
        }
        #endregion
    }

}
