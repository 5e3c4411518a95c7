/*
 * Drives a coin acceptor behind a parent Paylink device as a timed state machine that advances
 * only inside Pump. Initialize parses the configuration into an address. Start moves Stopped to
 * Starting, and each due Pump step then walks Starting, Opened, Initializing and Initialized to
 * Idle; the last move needs Enable to have been called. Initializing maps up to 16 acceptor
 * channels to registered AcceptorItems by value, so CreateAcceptorItem calls must come before it.
 * In Idle, each poll pushes the wanted enable and path settings to the device and turns rises in
 * per-channel counts into ItemAccepted events and item store updates. Any exception thrown inside
 * a step moves the device to Fatal.
 */
using System;
using System.Collections.Generic;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Devices
{
    // DEVICE COIN ACCEPTOR
    public class PaylinkCoinAcceptor : Device, IAcceptor
    {
        // STATE

        private int lastTick;
        /// <summary>
        /// Set only by Enable and never cleared here. It gates the move from Initialized to Idle
        /// and the retry out of Missing.
        /// </summary>
        private bool enabled;

        // CONFIGURATION

        private Int32 slave;
        /// <summary>
        /// Tick count at or after which PumpOne runs its next state step. Each step first pushes it
        /// 5000 ms ahead, and the case that runs may then set a shorter delay.
        /// </summary>
        private Int32 nextTick;
        /// <summary>
        /// Delay between Idle polls, set to 500 ms when Initializing runs.
        /// </summary>
        private Int32 pollInterval;
        /// <summary>
        /// One entry per acceptor channel, indexed by channel number. It is null until the Starting
        /// step allocates it, and each time Starting runs it is allocated again, which drops all
        /// earlier settings.
        /// </summary>
        private CoinChannel[] coinChannels;
        /// <summary>
        /// Bit n is set when channel n was mapped to an item during Initializing. Bits are only
        /// ever added, so a repeated initialisation keeps the old ones.
        /// </summary>
        private Int32 masterAcceptMask;

        /// <summary>
        /// Index returned by the parent's FindAcceptor; a negative value means not found. Idle
        /// passes it to every read, configure and write call.
        /// </summary>
        private Int32 acceptorIndex;

        ///////////////////////////////////////////////////////////////////////////////////
        // Paylink Device

        // SIGNALLING
        private DeviceStatus lastStatus;

        /// <summary>
        /// Per-channel state. enable and path hold what was last written to the device, the
        /// Required fields hold what is wanted, and count is the last item count read, so that
        /// rises can be turned into accepted coins. A channel takes part in Idle polling only when
        /// itemId is above zero.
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

        private enum MessageSource
        {
            PaylinkCoinAcceptor = 0
        };

        ///////////////////////////////////////////////////////////////////////////////////

        public event ItemEscrowedHandler ItemEscrowed;
        public event ItemAcceptedHandler ItemAccepted;

        ///////////////////////////////////////////////////////////////////////////////////

        // Constructor

        public PaylinkCoinAcceptor()
        {
            // The list starts empty. Items must be added with CreateAcceptorItem before
            // Initializing runs, or they are never mapped to channels.
            this.AcceptorItems = new List<AcceptorItem>();
        }

        /// <summary>
        /// The configuration must be a string holding an integer address. Any other non-null type
        /// makes the cast throw. Null or non-numeric text leaves slave at 0 and sets Fatal, which
        /// is left only through Stop and then Start.
        /// </summary>
        public override void Initialize(Int32 id, DeviceType type, DeviceModel model, String name, IDevice parentDevice, object configuration)
        {
            base.Initialize(id, type, model, name, parentDevice, configuration);

            // Get configuration
            if (Int32.TryParse((string)configuration, out this.slave))
            {
                // Ready
                UpdateStatus(DeviceStatus.Stopped, String.Empty);
            }
            else
            {
                // Bad address
                UpdateStatus(DeviceStatus.Fatal, "Cannot parse address");
            }
        }

        /// <summary>
        /// Drops all event subscribers, so no further ItemEscrowed or ItemAccepted calls reach
        /// them.
        /// </summary>
        public override void Dispose()
        {
            this.ItemEscrowed = null;
            this.ItemAccepted = null;
        }

        #region Device

        /// <summary>
        /// True only in Initialized, Idle and Busy; start-up, transaction and fault statuses all
        /// count as not functional.
        /// </summary>
        public override bool IsFunctional()
        {
            switch (Status)
            {
                case DeviceStatus.Initialized:
                case DeviceStatus.Idle:
                case DeviceStatus.Busy:
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Only Idle counts as usable, so an acceptor that is initialised but not yet enabled is
        /// functional yet not usable.
        /// </summary>
        public override bool IsUsable()
        {
            if (Status == DeviceStatus.Idle)
                return true;

            return false;
        }

        #endregion

        private void printf(string format, params object[] args)
        {
        }

        // PROPERTIES

        public List<AcceptorItem> AcceptorItems { get; set; }

        public void ConfigureMasterEnable(bool enable)
        {
        }

        /// <summary>
        /// Appends without checking for a duplicate Id or value. Initializing maps a channel to the
        /// first item in list order whose Value matches, so a later duplicate value is never
        /// mapped.
        /// </summary>
        public AcceptorItem CreateAcceptorItem(AcceptorItemType type, 
                                               Int32 id, 
                                               Int32 value, 
                                               Int32 credit,
                                               Int32 cashboxPath, 
                                               Int32 dispenserPath, 
                                               bool disabled,
                                               IItemStore cashboxItemStore,
                                               IItemStore dispenserItemStore)
        {
            AcceptorItem item = new AcceptorItem(type, id, value, credit, cashboxPath, dispenserPath, disabled, cashboxItemStore, dispenserItemStore);
            this.AcceptorItems.Add(item);
            return item;
        }

        /// <summary>
        /// Sets the wanted enable first and then the wanted path. Neither reaches the device until
        /// an Idle poll that reads the acceptor successfully sees the difference.
        /// </summary>
        public void ConfigureAcceptorItem(AcceptorItem item, bool enable, int path)
        {
            ConfigureAcceptorItemEnable(item, enable);
            ConfigureAcceptorItemPath(item, path);
        }

        /// <summary>
        /// Only channels already carrying this item's Id are affected. Before Starting allocates
        /// the channels the call does nothing, and a later Starting step resets enableRequired to
        /// 0.
        /// </summary>
        public void ConfigureAcceptorItemEnable(AcceptorItem item, bool enable)
        {
            if (this.coinChannels != null)
            {
                for (int i = 0; i < this.coinChannels.Length; i++)
                {
                    if (this.coinChannels[i].itemId == item.Id)
                        this.coinChannels[i].enableRequired = enable ? 1 : 0;
                }
            }
        }

        /// <summary>
        /// The path is cast to byte before it is stored, so only its low eight bits are kept; for
        /// example, a path of 258 is stored as 2.
        /// </summary>
        public void ConfigureAcceptorItemPath(AcceptorItem item, int path)
        {
            if (this.coinChannels != null)
            {
                for (int i = 0; i < this.coinChannels.Length; i++)
                {
                    if (this.coinChannels[i].itemId == item.Id)
                        this.coinChannels[i].pathRequired = (byte)path;
                }
            }
        }

        public bool SetEncryptionKey(string key)
        {
            return false;
        }

        public void SetEscrowMode(bool enabled)
        {
        }

        #region Controls

        /// <summary>
        /// Has an effect only from Stopped. nextTick is set to now so the Starting step runs on the
        /// next Pump.
        /// </summary>
        public override void Start()
        {
            if (this.Status == DeviceStatus.Stopped)
            {
                this.nextTick = System.Environment.TickCount;
                // Start driving
                UpdateStatus(DeviceStatus.Starting, String.Empty);
            }
        }

        /// <summary>
        /// Any status other than Stopped, including Fatal, moves to Stopping. The pump completes
        /// the move to Stopped on its next due step.
        /// </summary>
        public override void Stop()
        {
            if (this.Status != DeviceStatus.Stopped)
            {
                UpdateStatus(DeviceStatus.Stopping, String.Empty);
            }
        }

        /// <summary>
        /// Sets the flag only; the move to Idle, or out of Missing, happens on a later pump step.
        /// </summary>
        public override void Enable()
        {
            this.enabled = true;
        }

        #endregion

        #region Pump

        /// <summary>
        /// Must be called repeatedly by the owner, because every state change and all device
        /// polling happen only inside these calls.
        /// </summary>
        public override void Pump()
        {
            PumpOne();
        }

        private void PumpOne()
        {
            int now = System.Environment.TickCount;
            if (lastTick != 0)
            {
                int delta = now - this.lastTick;
            }
            this.lastTick = now;

            try
            {
                if (Status != lastStatus)
                {
                    lastStatus = Status;
                }

                // Subtracting before comparing keeps the due test right when TickCount wraps to
                // negative values. With nextTick at int.MaxValue - 10 and TickCount wrapped to
                // int.MinValue + 5, the difference is 16, so the step runs.
                if (unchecked(System.Environment.TickCount - this.nextTick) >= 0)
                {
                    // Default delay for whichever case runs below; cases that want a shorter or
                    // immediate next step overwrite it.
                    this.nextTick = System.Environment.TickCount + 5000;

                    switch (Status)
                    {
                        // Transaction statuses take no action in this pump and are only rechecked
                        // every 5000 ms.
                        case DeviceStatus.Accepting:
                        case DeviceStatus.Escrowed:
                        case DeviceStatus.Stacking:
                        case DeviceStatus.Returning:
                        case DeviceStatus.Stacked:
                        case DeviceStatus.Returned:
                            break;


                        case DeviceStatus.Starting:
                            {
                                // Check connection

                                if (ParentDevice.IsFunctional())
                                {
                                    // Presume 16 coin channels.
                                    this.coinChannels = new CoinChannel[16];

                                    for (int cIndx = 0; cIndx < 16; ++cIndx)
                                    {
                                        // enable starts at -1, a value enableRequired never takes,
                                        // so the first Idle poll finds a difference on every
                                        // mapped channel and writes the whole configuration.
                                        // enableRequired starts at 0, so mapped channels stay
                                        // disabled until ConfigureAcceptorItemEnable asks
                                        // otherwise.
                                        this.coinChannels[cIndx].enable = -1;
                                        this.coinChannels[cIndx].enableRequired = 0;
                                    }

                                    IPaylink paylink = (IPaylink)ParentDevice;
                                    UpdateStatus(DeviceStatus.Opened, String.Empty);
                                    this.nextTick = System.Environment.TickCount;
                                }
                                else
                                {
                                    // The parent is not ready yet, so the connection check is
                                    // retried in 500 ms instead of the default 5000.
                                    this.nextTick = System.Environment.TickCount + 500;
                                }
                            }
                            break;

                        case DeviceStatus.Opened:
                            // Initialise
                            UpdateStatus(DeviceStatus.Initializing, String.Empty);
                            this.nextTick = System.Environment.TickCount;
                            break;

                        case DeviceStatus.Initializing:
                            {
                                // Up and running
                                this.pollInterval = 500;

                                bool found = false;
                                Paylink paylink = (Paylink)ParentDevice;
                                // A negative index means no acceptor was found; found then stays
                                // false and the device goes Missing below.
                                this.acceptorIndex = paylink.FindAcceptor(this, "GB");
                                if (this.acceptorIndex >= 0)
                                {
                                    // Read acceptor
                                    Int32 result = paylink.ReadAcceptor(this.acceptorIndex);
                                    if (result >= 0)
                                    {
                                        found = true;
                                        Version = paylink.GetAcceptorVersion(this.acceptorIndex);

                                        // For each of the 16 channels, the item id the device
                                        // reports is compared with each registered item's Value,
                                        // and the first match maps the channel.
                                        for (int cIndx = 0; cIndx < 16; ++cIndx)
                                        {
                                            // A negative result leaves the channel unmapped, with
                                            // itemId still 0.
                                            Int32 tableCoinValue = paylink.GetAcceptorItemId(this.acceptorIndex, cIndx);
                                            if (tableCoinValue >= 0)
                                            {
                                                for (int x = 0; x < this.AcceptorItems.Count; ++x)
                                                {
                                                    if (this.AcceptorItems[x].Value == tableCoinValue)
                                                    {
                                                        Int32 tableCount = paylink.GetAcceptorItemCount(this.acceptorIndex, cIndx);

                                                        this.coinChannels[cIndx].itemId = this.AcceptorItems[x].Id;
                                                        // path 0 differs from pathRequired whenever the
                                                        // cashbox path is non-zero, so the first Idle poll
                                                        // writes the path as well.
                                                        this.coinChannels[cIndx].path = 0;
                                                        this.coinChannels[cIndx].pathRequired = (byte)(this.AcceptorItems[x].CashboxPath);
                                                        // The current device count becomes the channel's
                                                        // baseline, so coins counted before this point never
                                                        // turn into ItemAccepted events.
                                                        this.coinChannels[cIndx].count = tableCount;
                                                        this.masterAcceptMask |= 1 << cIndx;
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }

                                // Initialized is reached only if the acceptor was found and
                                // read. Otherwise the device goes Missing and retries.
                                this.nextTick = System.Environment.TickCount + 500;
                                if (found)
                                    UpdateStatus(DeviceStatus.Initialized, String.Empty);
                                else
                                    UpdateStatus(DeviceStatus.Missing, "Acceptor not found");
                            }
                            break;

                        // Without Enable, the status stays Initialized and this case runs again on
                        // every Pump, since nextTick is set to now.
                        case DeviceStatus.Initialized:

                            ////////////////////////////////////////////////////////////////////////
                            // Start polling

                            if (this.enabled)
                            {
                                UpdateStatus(DeviceStatus.Idle, String.Empty);
                            }

                            this.nextTick = System.Environment.TickCount;
                            break;

                        case DeviceStatus.Idle:
                            {
                                int enablemask = 0;
                                bool change = false;         // something has changed.
                                bool pathChange = false;

                                // check if we need to enable / disable.
                                for (int ctIndex = 0; ctIndex < this.coinChannels.Length; ++ctIndex)
                                {
                                    // Channels with itemId 0 or below were not mapped and are
                                    // skipped here and in both loops below.
                                    if (this.coinChannels[ctIndex].itemId > 0)
                                    {
                                        if (this.coinChannels[ctIndex].enable != this.coinChannels[ctIndex].enableRequired)
                                        {
                                            change = true;
                                            // Wanted state is copied into enable and path only after
                                            // the device read below succeeds, so if that read
                                            // fails the change is retried on the next poll.
                                        }

                                        if (this.coinChannels[ctIndex].enable > 0)
                                            enablemask = enablemask | (1 << ctIndex);

                                        if (this.coinChannels[ctIndex].path != this.coinChannels[ctIndex].pathRequired)
                                        {
                                            pathChange = true;
                                        }
                                    }
                                }

                                Paylink paylink = (Paylink)ParentDevice;
                                
                                // read the coin acceptor device status.
                                if (paylink.ReadAcceptor(this.acceptorIndex) >= 0)
                                {
                                    if (change || pathChange)
                                    {
                                        // configure the coin acceptor device.
                                        for (int ctIndex = 0; ctIndex < this.coinChannels.Length; ++ctIndex)
                                        {
                                            if (this.coinChannels[ctIndex].itemId > 0)
                                            {
                                                this.coinChannels[ctIndex].enable = this.coinChannels[ctIndex].enableRequired;
                                                this.coinChannels[ctIndex].path = this.coinChannels[ctIndex].pathRequired;
                                                paylink.ConfigureAcceptorItem(this.acceptorIndex, ctIndex, this.coinChannels[ctIndex].enable, this.coinChannels[ctIndex].path);
                                            }
                                        }

                                        // write the coin acceptor device status.
                                        paylink.WriteAcceptor(this.acceptorIndex);
                                    }

                                    for (int ctIndex = 0; ctIndex < this.coinChannels.Length; ++ctIndex)
                                    {
                                        if (this.coinChannels[ctIndex].itemId > 0)
                                        {
                                            // For example, a stored count of 10 and a new count of
                                            // 13 give a delta of 3, so three ItemAccepted events
                                            // fire and the chosen store rises by 3. A new count of
                                            // 7 gives a delta of 0 and only lowers the baseline.
                                            int newCount = paylink.GetAcceptorItemCount(this.acceptorIndex, ctIndex);

                                            if (newCount != this.coinChannels[ctIndex].count)
                                            {
                                                // Only an increase is counted, so a count that
                                                // goes down, for example after the controller resets
                                                // it, is not counted as accepted coins.
                                                int delta = Math.Max(0, newCount - this.coinChannels[ctIndex].count);
                                                // The baseline moves even when no ItemAccepted
                                                // handler is attached, so coins counted at that time
                                                // never update the stores or raise events later.
                                                this.coinChannels[ctIndex].count = newCount;

                                                if (this.ItemAccepted != null)
                                                {
                                                    int itemid = this.coinChannels[ctIndex].itemId;
                                                    int path = this.coinChannels[ctIndex].path;

                                                    AcceptorItem coinItem = null;

                                                    // Looks up the item by Id to get its value, paths
                                                    // and stores. If no item has this Id, the delta is
                                                    // dropped.
                                                    foreach (AcceptorItem ai in this.AcceptorItems)
                                                    {
                                                        if (ai.Id == itemid)
                                                        {
                                                            coinItem = ai;
                                                            break;
                                                        }
                                                    }

                                                    if (coinItem != null)
                                                    {
                                                        // Each unit of delta is one coin. It goes to the
                                                        // dispenser store only when the channel's path
                                                        // equals the dispenser path and differs from the
                                                        // cashbox path, and to the cashbox store otherwise.
                                                        // A null dispenser store skips the count, while a
                                                        // null cashbox store throws and the catch below
                                                        // turns that into Fatal.
                                                        while (delta-- > 0)
                                                        {
                                                            // increment the number accepted.
                                                            if (path == coinItem.DispenserPath && path != coinItem.CashboxPath)
                                                            {
                                                                if (coinItem.DispenserItemStore != null)
                                                                    coinItem.DispenserItemStore.NumItems += 1;
                                                            }
                                                            else
                                                            {
                                                                coinItem.CashboxItemStore.NumItems += 1;
                                                            }

                                                            // to be safe.
                                                            if (this.ItemAccepted != null)
                                                            {
                                                                // send the event.
                                                                ItemAcceptedArgs arg = new ItemAcceptedArgs(this, itemid);
                                                                arg.Type = AcceptorItemType.Coin;
                                                                arg.Value = coinItem.Value;
                                                                arg.Path = path;
                                                                // Raised once per coin, on the thread calling Pump,
                                                                // carrying the channel's current path.
                                                                this.ItemAccepted(this, arg);
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }


                                this.nextTick = System.Environment.TickCount + this.pollInterval;
                            }
                            break;

                        case DeviceStatus.Stopping:
                            {
                                // Stopping completes in a single step and makes no device call.
                                this.nextTick = System.Environment.TickCount + 100;
                                UpdateStatus(DeviceStatus.Stopped, String.Empty);
                            }
                            break;

                        case DeviceStatus.Fatal:
                            // The pump never leaves Fatal; it only rechecks every 10000 ms until
                            // Stop is called.
                            this.nextTick = System.Environment.TickCount + 10000;
                            break;

                        // The Missing case runs 500 ms after a failed Initializing and keeps the
                        // 5000 ms default delay, so the acceptor is searched for again about every
                        // 5.5 seconds, and not at all until Enable has been called.
                        case DeviceStatus.Missing:

                            if (this.enabled)
                                UpdateStatus(DeviceStatus.Initializing, "Initialize after missing");

                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from parent device calls, casts or item store access all end here,
                // with the message kept as the status text.
                UpdateStatus(DeviceStatus.Fatal, ex.Message);
            }
        }

        #endregion

        #region Accept IO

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

        #region Log

        private void LogMessage(MessageSource messageSource, string description)
        {
        }
        #endregion

    }
}
