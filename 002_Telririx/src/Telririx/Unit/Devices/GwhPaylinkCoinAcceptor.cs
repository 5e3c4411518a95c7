/*
 * Runs a coin acceptor as a timed state machine that advances one step per Pump call once nextTick
 * has passed. It goes from Starting through Opened, Initializing and Initialized to Idle. Starting
 * waits for the parent device to work, builds six fixed coin channels and takes the parent's
 * current counts as a baseline. The Configure methods only record requested enables, paths and a
 * master enable in shared fields. Each Idle poll pushes any change to the hardware, then turns
 * rises in the parent's per-value counts into item-store increments and one ItemAccepted event per
 * coin. An exception in any step moves the device to Fatal.
 */
using System;
using System.Collections.Generic;

using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Devices
{
    public class GwhPaylinkCoinAcceptor : Device, IAcceptor
    {
        /// <summary>
        /// Tick of the previous pump call; it is refreshed on every Pump.
        /// </summary>
        int                     lastTick;
        bool                    enabled;
        int                     slave;
        /// <summary>
        /// TickCount at or after which the next state step runs. It is compared by unchecked
        /// subtraction, so scheduling keeps working when TickCount wraps from int.MaxValue to
        /// int.MinValue.
        /// </summary>
        int                     nextTick;
        /// <summary>
        /// Idle poll period in milliseconds; Initializing sets it to 500 before the first Idle
        /// pass.
        /// </summary>
        int                     pollInterval;

        //Particular
        class CoinChannel
        {
            /// <summary>
            /// Coin value for this channel, matched against AcceptorItem.Value and passed to the
            /// parent as the count key.
            /// </summary>
            public int itemId;
            /// <summary>
            /// Enable state last applied. Starting sets it to -1, which differs from any required
            /// value of 0 or 1, so the first Idle pass always sends CoinsAccept.
            /// </summary>
            public int enable;
            public int enableRequired;
            /// <summary>
            /// Path last applied; pathRequired is written by ConfigureAcceptorItemPath and copied
            /// here on the next Idle pass.
            /// </summary>
            public int path;
            public int pathRequired;
            /// <summary>
            /// Parent count last seen for this value; an increase over it is reported as that many
            /// accepted coins.
            /// </summary>
            public int count;
            public int countRequired;
        }
        CoinChannel[] coinChannels;
        /// <summary>
        /// Master enable last applied to the hardware. The Idle pass compares it with
        /// masterAcceptRequired and sends CoinsAccept when they differ.
        /// </summary>
        int masterAcceptMask;
        /// <summary>
        /// Requested master enable. Initializing resets it to 0, so ConfigureMasterEnable must be
        /// called after that state for the request to take effect.
        /// </summary>
        int masterAcceptRequired;
        int acceptorIndex;

        public event ItemEscrowedHandler ItemEscrowed;
        public event ItemAcceptedHandler ItemAccepted;

        DeviceStatus lastStatus;

        /// <summary>
        /// AcceptorItems starts empty and is filled by CreateAcceptorItem; Idle looks up items in
        /// it by value.
        /// </summary>
        public GwhPaylinkCoinAcceptor()
        {
            this.AcceptorItems = new List<AcceptorItem>();
        }

        /// <summary>
        /// The configuration must be a string holding an integer address, or the cast throws. A
        /// parsed value such as "3" leaves the device Stopped and ready for Start. A failed parse
        /// leaves it Fatal, and Start does nothing from Fatal.
        /// </summary>
        public override void Initialize(int id, DeviceType type, DeviceModel model, string name, IDevice parentDevice, object configuration)
        {
            base.Initialize(id, type, model, name, parentDevice, configuration);

            if (Int32.TryParse((string)configuration, out slave))
                UpdateStatus(DeviceStatus.Stopped, string.Empty);
            else
                UpdateStatus(DeviceStatus.Fatal, "Cannot parse address");
        }
        /// <summary>
        /// Clears every subscriber to both events, so the device stops raising to and referencing
        /// the handlers.
        /// </summary>
        public override void Dispose()
        {
            this.ItemEscrowed = null;
            this.ItemAccepted = null;
        }
        /// <summary>
        /// Busy counts as functional here, although IsUsable accepts only Idle.
        /// </summary>
        public override bool IsFunctional()
        {
            switch (this.Status)
            {
                case DeviceStatus.Idle:
                case DeviceStatus.Dispensing:
                case DeviceStatus.Busy:
                    return true;
            }
            return false;
        }
        public override bool IsUsable()
        {
            if (this.Status == DeviceStatus.Idle)
                return true;
            return false;
        }

        void printf(String format, params Object[] args)
        {
        }

        #region IAcceptor
        public List<AcceptorItem> AcceptorItems { get; set; }
        /// <summary>
        /// Only records the request; the next Idle poll compares it with masterAcceptMask and sends
        /// it to the hardware.
        /// </summary>
        public void ConfigureMasterEnable(bool enable)
        {
            masterAcceptRequired = enable ? 1 : 0;
        }
        /// <summary>
        /// Items are appended without a duplicate check. Idle uses the first item whose Value
        /// matches a channel, so a later item with the same value never receives coins or events.
        /// </summary>
        public AcceptorItem CreateAcceptorItem(AcceptorItemType type, int id, int value, int credit, int cashboxPath, int dispenserPath, bool disabled, IItemStore cashboxItemStore, IItemStore dispenserItemStore)
        {
            AcceptorItem acceptorItem = new AcceptorItem(type, id, value, credit, cashboxPath, dispenserPath, disabled, cashboxItemStore, dispenserItemStore);
            AcceptorItems.Add(acceptorItem);
            return acceptorItem;
        }
        public void ConfigureAcceptorItem(AcceptorItem item, bool enable, int path)
        {
            ConfigureAcceptorItemEnable(item, enable);
            ConfigureAcceptorItemPath(item, path);
        }
        /// <summary>
        /// Finds channels by coin value, so an item with Value 50 sets channel index 3. Before
        /// Starting has built the channels the call has no effect, and Starting rebuilds them with
        /// enableRequired 0, which drops any earlier requests.
        /// </summary>
        public void ConfigureAcceptorItemEnable(AcceptorItem item, bool enable) 
        {
            if (coinChannels != null)
            {
                for (int i = 0; i < coinChannels.Length; i++)
                {
                    if (coinChannels[i].itemId == item.Value)
                    {
                        coinChannels[i].enableRequired = enable ? 1 : 0;
                    }
                }
            }
        }
        /// <summary>
        /// The path is cast to byte before it is stored, so 257 becomes 1 and is then treated as
        /// the cashbox path by the divert check.
        /// </summary>
        public void ConfigureAcceptorItemPath(AcceptorItem item, int path) 
        {
            if (coinChannels != null)
            {
                for (int i = 0; i < coinChannels.Length; i++)
                {
                    if (coinChannels[i].itemId == item.Value)
                    {
                        coinChannels[i].pathRequired = (byte)path;
                    }
                }
            }
        }
        /// <summary>
        /// Always reports failure; this acceptor takes no encryption key.
        /// </summary>
        public bool SetEncryptionKey(string key)
        {
            return false;
        }
        public void SetEscrowMode(bool enabled) 
        {
        }

        /// <summary>
        /// Acts only from Stopped. Setting nextTick to now makes the next Pump run the Starting
        /// step at once.
        /// </summary>
        public override void Start()
        {
            if (Status == DeviceStatus.Stopped)
            {
                nextTick = Environment.TickCount;
                UpdateStatus(DeviceStatus.Starting, string.Empty);
            }
        }
        /// <summary>
        /// Only marks Stopping; the next Pump whose nextTick has passed completes the move to
        /// Stopped.
        /// </summary>
        public override void Stop()
        {
            if (Status != DeviceStatus.Stopped)
                UpdateStatus(DeviceStatus.Stopping, string.Empty);
        }
        /// <summary>
        /// Only sets the flag. Initialized waits for it before going Idle, and Missing checks it
        /// before reinitializing.
        /// </summary>
        public override void Enable()
        {
            enabled = true;
        }
        public override void Pump()
        {
            PumpOne();
        }

        void PumpOne()
        {
            int tick = Environment.TickCount;
            if (lastTick != 0)
            {
                int diff = tick - lastTick;
            }
            lastTick = Environment.TickCount;

            try
            {

                if (Status != lastStatus)
                {
                    lastStatus = Status;
                }

                // Wrap-safe due test. With nextTick at int.MaxValue-100 and TickCount wrapped to
                // int.MinValue+50, the unchecked difference is 151, so the step still runs.
                if (unchecked(Environment.TickCount - nextTick) >= 0)
                {
                    // Default
                    nextTick = Environment.TickCount + 5000;

                    switch (Status)
                    {
                        case DeviceStatus.Starting:
                            // Starting casts the parent to GwhPaylink, so any other parent type
                            // throws here and the device goes Fatal. While the parent is not yet
                            // functional, the check repeats every 500 ms.
                            if (ParentDevice.IsFunctional())
                            {
                                // Configure coinChannels
                                coinChannels = new CoinChannel[]
                                    {
                                        new CoinChannel() { itemId = 5, count = 0, enable = -1, enableRequired = 0},
                                        new CoinChannel() { itemId = 10, count = 0, enable = -1, enableRequired = 0},
                                        new CoinChannel() { itemId = 20, count = 0, enable = -1, enableRequired = 0},
                                        new CoinChannel() { itemId = 50, count = 0, enable = -1, enableRequired = 0},
                                        new CoinChannel() { itemId = 100, count = 0, enable = -1, enableRequired = 0},
                                        new CoinChannel() { itemId = 200, count = 0, enable = -1, enableRequired = 0},
                                    };
                                // Counting starts from the board's counts now, so coins it counted
                                // before this start are not reported again.
                                foreach (CoinChannel coinChannel in coinChannels)
                                    coinChannel.count = ((GwhPaylink)ParentDevice).GetAcceptorItemCount(coinChannel.itemId);
                                
                                UpdateStatus(DeviceStatus.Opened, string.Empty);
                                nextTick = Environment.TickCount;
                            }
                            else
                                nextTick = Environment.TickCount + 500;
                            break;

                        case DeviceStatus.Opened:
                            // Opened only advances to Initializing, with no delay.
                            UpdateStatus(DeviceStatus.Initializing, string.Empty);
                            nextTick = Environment.TickCount;
                            break;

                        case DeviceStatus.Initializing:
                        {
                            // Resets both the master state and the master request to 0 and writes
                            // 0 to the hardware, so coins are refused until an Idle pass enables
                            // them.
                            pollInterval = 500;
                            GwhPaylink paylink = (GwhPaylink)this.ParentDevice;
                            masterAcceptMask = masterAcceptRequired = 0;
                            GwhImhei.CoinsAccept(masterAcceptMask != 0 ? 1 : 0);
                            nextTick = Environment.TickCount + 500;
                            UpdateStatus(DeviceStatus.Initialized, string.Empty);
                            break;
                        }
                        case DeviceStatus.Initialized:
                            // Moves to Idle only after Enable has been called.
                            if (enabled)
                            {
                                nextTick = Environment.TickCount;
                                UpdateStatus(DeviceStatus.Idle, string.Empty);
                            }
                            // Overrides the 5 s default either way, so while the device is not
                            // enabled the check runs again on every pump.
                            nextTick = Environment.TickCount;
                            break;

                        case DeviceStatus.Idle:
                        {
                            // Each Idle pass schedules the next poll pollInterval ms ahead.
                            nextTick = Environment.TickCount + pollInterval;

                            int enableMask = 0;
                            int divertMask = 0;
                            bool enableChanged = false;
                            bool divertChanged = false;

                            // Determine enableMask and divertMask
                            for (int i = 0; i < coinChannels.Length; i++)
                            {
                                if (coinChannels[i].itemId > 0)
                                {
                                    // Check enable
                                    if (coinChannels[i].enable != coinChannels[i].enableRequired)
                                    {
                                        enableChanged = true;
                                        coinChannels[i].enable = coinChannels[i].enableRequired;
                                    }
                                    // Builds a bit per enabled channel; channels 0 and 3 enabled
                                    // give 9. Only whether the mask is zero reaches CoinsAccept.
                                    if (coinChannels[i].enable > 0)
                                        enableMask |= (1 << i);

                                    // Check path
                                    if (coinChannels[i].path != coinChannels[i].pathRequired)
                                    {
                                        divertChanged = true;
                                        int itemValue = coinChannels[i].itemId;
                                        int path = coinChannels[i].pathRequired;
                                        coinChannels[i].path = path;
                                    }
                                    // Routes other than Cashbox divert; divertMask collects every
                                    // channel's route, not only those changed on this pass.
                                    if (coinChannels[i].path != 1) // 1 is the cashbox path
                                        divertMask |= (1 << i);
                                }
                            }
                            // A change to the master request also forces CoinsAccept. The call
                            // sends 1 only when the master is on and at least one channel is
                            // enabled.
                            if (masterAcceptMask != masterAcceptRequired)
                            {
                                masterAcceptMask = masterAcceptRequired;
                                enableChanged = true;
                            }

                            // Set acceptor enables
                            if (enableChanged)
                                GwhImhei.CoinsAccept(masterAcceptMask != 0 && enableMask != 0 ? 1 : 0);
                            // SetCoinDivert is sent only when some channel's path changed on this
                            // pass, even though divertMask reflects every channel.
                            if (divertChanged)
                                GwhImhei.SetCoinDivert(divertMask != 0 ? 1 : 0);

                            // Check coinage counts
                            GwhPaylink paylink = (GwhPaylink)this.ParentDevice;
                            for (int i = 0; i < coinChannels.Length; i++)
                            {
                                if (coinChannels[i].itemId > 0)
                                {
                                    // Reads the parent's count for this coin value on every poll;
                                    // a count that has not changed is skipped.
                                    int count = paylink.GetAcceptorItemCount(coinChannels[i].itemId);
                                    if (count != coinChannels[i].count)
                                    {
                                        // Only an increase is counted, so a drop in the count, such
                                        // as a counter reset, is not counted as new coins.
                                        int newCount = Math.Max(0, count - coinChannels[i].count);
                                        // The baseline always moves to the new count. A previous 4
                                        // and a current 7 give three coins, while a drop from 7 to
                                        // 2 gives none and later rises are measured from 2.
                                        coinChannels[i].count = count;

                                        // Store increments and events both sit inside this check,
                                        // so with no handler attached the counts still advance but
                                        // the item stores are not updated.
                                        if (ItemAccepted != null)
                                        {
                                            int itemValue = coinChannels[i].itemId;
                                            int path = coinChannels[i].path;
                                            AcceptorItem item = null;
                                            // The first item with a matching value wins.
                                            foreach (AcceptorItem ai in this.AcceptorItems)
                                            {
                                                if (ai.Value == itemValue)
                                                {
                                                    item = ai;
                                                    break;
                                                }
                                            }

                                            // Without a matching item, the counted coins produce
                                            // neither a store update nor an event.
                                            if (item != null)
                                            {
                                                while (newCount > 0)
                                                {
                                                    newCount--;

                                                    // A coin goes to the dispenser store only when the
                                                    // path equals DispenserPath and differs from
                                                    // CashboxPath. With DispenserPath 2 and CashboxPath
                                                    // 1, path 2 goes to the dispenser, but if both paths
                                                    // are 2 the coin goes to the cashbox.
                                                    if (path == item.DispenserPath && path != item.CashboxPath)
                                                    {
                                                        // In the item store
                                                        if (item.DispenserItemStore != null)
                                                            item.DispenserItemStore.NumItems += 1;
                                                    }
                                                    else
                                                    {
                                                        // In the box
                                                        item.CashboxItemStore.NumItems += 1;
                                                    }

                                                    // Send event
                                                    if (ItemAccepted != null)
                                                    {
                                                        // One event is raised per coin, carrying the item
                                                        // id, value and path that applied at the time of
                                                        // counting.
                                                        ItemAcceptedArgs eventArgs = new ItemAcceptedArgs(this, item.Id);
                                                        eventArgs.Type = AcceptorItemType.Coin;
                                                        eventArgs.Value = item.Value;
                                                        eventArgs.Path = path;
                                                        ItemAccepted(this, eventArgs);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            break;
                        }
                        case DeviceStatus.Stopping:
                            // Completes a Stop; Start can run again from Stopped.
                            nextTick = Environment.TickCount + 100;
                            UpdateStatus(DeviceStatus.Stopped, string.Empty);
                            break;

                        case DeviceStatus.Fatal:
                            // Fatal has no exit of its own here; Stop followed by Start is the way
                            // back, since Stop accepts any state other than Stopped.
                            nextTick = Environment.TickCount + 10000;
                            break;

                        case DeviceStatus.Missing:
                            // Missing is only left when the device is enabled, and then it goes
                            // straight to Initializing.
                            if (enabled)
                            {
                                UpdateStatus(DeviceStatus.Initializing, "Initialize after missing");
                            }
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception in a step, such as a null item store or a failed parent cast, ends
                // in Fatal with the exception message.
                UpdateStatus(DeviceStatus.Fatal, ex.Message);
            }
        }

        /// <summary>
        /// Escrow accept, return and ticket value have no effect on this acceptor.
        /// </summary>
        public void AcceptItem()
        {
        }
        public void ReturnItem() 
        { 
        }
        public void SetTicketValue(decimal value) 
        { 
        }

        #endregion
    }
}
