/*
 * Drives a ccTalk coin acceptor through native calls into cctalk.dll, on a bus handle taken from
 * its parent interfacer, as a state machine advanced by repeated Pump calls. Initialize parses the
 * slave address, Start begins startup, and each due pump runs one step chosen by Status, with
 * nextTick deciding when the next step may run. The Initializing step reads the acceptor's sixteen
 * coin positions and binds them to AcceptorItems by value, filling the coinChannels table that the
 * Configure methods and the Idle poll share. In Idle, each poll pushes changed inhibit bits and
 * sorter paths to the device, then reads the buffered credit events, updates the matching item
 * stores and raises ItemAccepted. Any exception during a step puts the device into Fatal.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Devices
{
    /// <summary>
    /// Represents an MCL Sr5i Cctalk Coin Acceptor.
    /// </summary>
    public class MclSr5i : Device, IAcceptor
    {
        /// <summary>
        /// Time of the latest PumpOne call, in Environment.TickCount milliseconds.
        /// </summary>
        private int lastTick = 0;

        /// <summary>
        /// Set by Enable; the Initialized and Missing steps wait for it before moving on.
        /// </summary>
        private bool enabled = false;
        /// <summary>
        /// ccTalk slave address parsed from the configuration string in Initialize and passed to
        /// every native call.
        /// </summary>
        private int slave;
        /// <summary>
        /// TickCount at or after which PumpOne runs its next step; each step sets it to choose the
        /// delay before the one after.
        /// </summary>
        private int nextTick;
        /// <summary>
        /// Bus handle taken from the parent interfacer in the Starting step and passed by reference
        /// to every native call.
        /// </summary>
        private IntPtr bus;
        /// <summary>
        /// Passed as the encryption argument to every native call.
        /// </summary>
        private int enc;
        /// <summary>
        /// Delay in milliseconds between Idle polls, derived in Initializing from the device's
        /// polling priority; it stays 0 unless a known unit is reported, and Idle then polls on
        /// every pump.
        /// </summary>
        int pollInterval;
        /// <summary>
        /// Event counter seen on the last buffered credit read; Idle compares against it to find
        /// how many new events arrived.
        /// </summary>
        int last_eventcount;
        #region c# headers and Methods
        /// <summary>
        /// The code treats a return of 0 from each of these imports as success and anything else as
        /// failure.
        /// </summary>
        [DllImport("cctalk.dll")]
        static extern int cctalk_Poll(ref IntPtr bus, int slave, int encryption);

        enum Cmd
        {
            None = 0,
            Poll
        };

		/// <summary>
		/// Mirrors the native event buffer filled by cctalk_ReadBufferedCreditOrErrorCode; Pack = 1
		/// and the fixed arrays keep the layout byte for byte, an int counter followed by five
		/// channel bytes and five result bytes.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1), Serializable]
		public struct cctalk_events
		{
			/// <summary>
			/// Event counter reported by the device; its difference from last_eventcount gives the
			/// number of new events.
			/// </summary>
			public int eventcount;

			/// <summary>
			/// Per event, the coin position that the Idle step maps to a channel.
			/// </summary>
			[MarshalAs( UnmanagedType.ByValArray,
					    SizeConst = 5,
						ArraySubType = UnmanagedType.U1 )]
			public byte[] resulttype;

			/// <summary>
			/// Per event, the value the Idle step reads as the sorter path the coin took.
			/// </summary>
			[MarshalAs( UnmanagedType.ByValArray,
					    SizeConst = 5,
						ArraySubType = UnmanagedType.U1 )]
			public byte[] result;
		}

        [DllImport("cctalk.dll")]
        static extern int cctalk_RequestPollingPriority(ref IntPtr bus, int slave, out byte units, out byte value, int encryption);
        [DllImport("cctalk.dll")]
        static extern int cctalk_RequestStatus(ref IntPtr bus, int slave, out byte status, int encryption);
        [DllImport("cctalk.dll")]
        static extern int cctalk_RequestCoinID(ref IntPtr bus, int slave, int coinposition, byte[] identifier, int encryption);
        [DllImport("cctalk.dll")]
        static extern int cctalk_ModifyInhibitStatus(ref IntPtr bus, int slave, byte BitMaskinhibit1, byte BitMaskinhibit2, int encryption);
        [DllImport("cctalk.dll")]
        static extern int cctalk_ReadBufferedCreditOrErrorCode(ref IntPtr bus, int slave, ref cctalk_events ccevent, int encryption);
        [DllImport("cctalk.dll")]
        static extern int cctalk_ModifySorterPaths(ref IntPtr bus, int slave, byte format, byte coinposition, ulong path, int encryption);


	#endregion

        /// <summary>
        /// Sixteen entries, index i for coin position i + 1; created in Starting and null before
        /// that, so the Configure methods do nothing until then.
        /// </summary>
        MclSr5i.CoinChannel[] coinChannels;

        /// <summary>
        /// Pairs the state last sent to the device (enable, path) with the wanted state
        /// (enableRequired, pathRequired); the Idle step sends only where they differ.
        /// </summary>
        struct CoinChannel
        {
            /// <summary>
            /// Id of the AcceptorItem bound to this position in Initializing; positions with 0 are
            /// skipped by the Idle step.
            /// </summary>
            public int itemId;
            /// <summary>
            /// Inhibit state last applied; Starting sets it to -1 so it differs from any required
            /// value and forces the first inhibit write.
            /// </summary>
            public int enable;
            public int path;
            public int enableRequired;
            public int pathRequired;
        }

        /// <summary>
        /// Bit n - 1 is set for each coin position n bound to an item; it limits the inhibit mask
        /// so unbound positions stay inhibited. Bits are only ever added, by OR.
        /// </summary>
        int masterAcceptMask;
        bool masterEnable;
        /// <summary>
        /// Items created through CreateAcceptorItem; Initializing binds coin positions to them by
        /// Value, and Idle looks them up by Id.
        /// </summary>
        public List<AcceptorItem> AcceptorItems { get; set; }

        public event ItemEscrowedHandler ItemEscrowed;
        /// <summary>
        /// Raised once per accepted coin from the Idle step, after the item store count has been
        /// updated.
        /// </summary>
        public event ItemAcceptedHandler ItemAccepted;

        public MclSr5i()
            : base()
        {
            AcceptorItems = new List<AcceptorItem>();
        }

        /// <summary>
        /// Initializes the Sr5i.
        /// </summary>
        public override void Initialize(int id, DeviceType type, DeviceModel model, string name, IDevice parentDevice, Object configuration)
        {
            base.Initialize(id, type, model, name, parentDevice, configuration);
            // The configuration must be a string holding the slave address: any other non-null
            // object makes the cast throw, while null or non-numeric text leaves the device Fatal.
            if (int.TryParse((string)configuration, out slave))
            {
                UpdateStatus(DeviceStatus.Stopped);
            }
            else
            {
                UpdateStatus(DeviceStatus.Fatal, "Cannot parse address");
            }
        }

        /// <summary>
        /// Only detaches the event handlers; the bus handle is left untouched.
        /// </summary>
        public override void Dispose()
        {
            ItemEscrowed = null;
            ItemAccepted = null;
        }

        /// <summary>
        /// Idle, Busy and Escrowed count as functional; startup, stopping and fault states do not.
        /// </summary>
        public override bool IsFunctional()
        {
            switch (Status)
            {
                case DeviceStatus.Idle:
                case DeviceStatus.Busy:
                case DeviceStatus.Escrowed:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Narrower than IsFunctional: only Idle is usable, so a device that is still starting or
        /// is mid-transaction reports false.
        /// </summary>
        public override bool IsUsable()
        {
            return (Status == DeviceStatus.Idle);
        }

        private void printf(string format, params object[] args)
        {
        }

        public void ConfigureMasterEnable(bool enable)
        {
        }

        /// <summary>
        /// Creates a coin item.
        /// </summary>
        public AcceptorItem CreateAcceptorItem(AcceptorItemType type, int id, int value, int credit, int cashboxPath, int dispenserPath, bool disabled, IItemStore cashboxItemStore, IItemStore dispenserItemStore)
        {
            // The item is kept in AcceptorItems so the next Initializing step can bind a coin
            // position to it; items added after that step stay unbound until the device
            // initializes again.
            AcceptorItem item = new AcceptorItem(type, id, value, credit, cashboxPath, dispenserPath, disabled, cashboxItemStore, dispenserItemStore);
            AcceptorItems.Add(item);
            return item;
        }

        /// <summary>
        /// Sets how a coin item is accepted.
        /// </summary>
        /// <param name="item">The item to configure.</param>
        /// <param name="enable">True to accept the note.</param>
        /// <param name="path">The path.</param>
        public void ConfigureAcceptorItem(AcceptorItem item, bool enable, int path)
        {
            // Both calls only record the wanted state; the device itself is updated on the next
            // Idle poll.
            ConfigureAcceptorItemEnable(item, enable);
            ConfigureAcceptorItemPath(item, path);
        }

        /// <summary>
        /// Sets how a coin item is accepted.
        /// </summary>
        /// <param name="item">The item to configure.</param>
        /// <param name="enable">True to accept the note.</param>
        public void ConfigureAcceptorItemEnable(AcceptorItem item, bool enable)
        {
            // Does nothing before Starting has created coinChannels, and matches only positions
            // bound in Initializing, so an enable set before then has no effect; Starting also
            // resets every enableRequired to 0.
            if (coinChannels != null)
            {
                for (int i = 0; i < coinChannels.Length; i++)
                {
                    // Every position bound to the item is updated, so an item matched to several
                    // positions changes on all of them.
                    if (coinChannels[i].itemId == item.Id)
                    {
                        coinChannels[i].enableRequired = (enable ? 1 : 0);
                    }
                }
            }
        }

        /// <summary>
        /// Configures the path for a given coin item.
        /// </summary>
        public void ConfigureAcceptorItemPath(AcceptorItem item, int path)
        {
            if (coinChannels != null)
            {
                for (int i = 0; i < coinChannels.Length; i++)
                {
                    if (coinChannels[i].itemId == item.Id)
                    {
                        // The cast keeps only the low byte, so a path of 300 is stored as 44.
                        coinChannels[i].pathRequired = (byte)path;
                    }
                }
            }
        }

        /// <summary>
        /// Sets the encryption key for a cctalk bus.
        /// </summary>
        /// <remarks>Not applicable.</remarks>
        public bool SetEncryptionKey(string key)
        {
            // Always reports failure; no key is passed to the device.
            return false;
        }

        /// <summary>
        /// Overriden by individual acceptors if supported.
        /// </summary>
        /// <remarks>Ignored.</remarks>
        public void SetEscrowMode(bool enabled)
        { }

        /// <summary>
        /// Starts the device.
        /// </summary>
        public override void Start()
        {
            // Only a stopped device can start; in any other state the call has no effect.
            if (Status == DeviceStatus.Stopped)
            {
                // Makes the Starting step due on the very next pump.
                nextTick = Environment.TickCount;
                UpdateStatus(DeviceStatus.Starting);
            }        
        }

        /// <summary>
        /// Stops the device.
        /// </summary>
        public override void Stop()
        {
            // The Stopping step then completes on the next due pump, moving to Stopped.
            if (Status != DeviceStatus.Stopped)
            {
                UpdateStatus(DeviceStatus.Stopping);                
            }        
        }

        /// <summary>
        /// Only sets the flag; the Initialized step turns it into Idle when it next runs.
        /// </summary>
        public override void Enable()
        {
            enabled = true;
        }

        /// <summary>
        /// Pumps the device.
        /// </summary>
        public override void Pump()
        {
            PumpOne();
        }

        /// <summary>
        /// Runs at most one state step per call, and only once nextTick has passed, so Pump can be
        /// called often without flooding the bus.
        /// </summary>
        private void PumpOne()
        {
            int r = 0;

            lastTick = Environment.TickCount;


            try
            {
                // Environment.TickCount wraps to negative after about 24.9 days. The difference
                // is compared so that the wrap does not delay or hurry the next step.
                if (unchecked(Environment.TickCount - nextTick) >= 0)
                {
                    // Default wait of five seconds before the next step; cases that want to go on
                    // sooner overwrite it, and cases that leave it, such as the transaction states
                    // and Missing, are revisited after five seconds.
                    nextTick = Environment.TickCount + 5000;

                    switch (Status)
                    {
                        // Transaction states need no work here; they only wait out the default
                        // delay.
                        case DeviceStatus.Accepting:
                        case DeviceStatus.Escrowed:
                        case DeviceStatus.Stacking:
                        case DeviceStatus.Returning:
                        case DeviceStatus.Stacked:
                        case DeviceStatus.Returned:
                            break;

                        #region Startup
                        case DeviceStatus.Starting:
                            // The bus comes from the parent, so startup waits until the parent is
                            // functional, retrying every 500 ms.
                            if (ParentDevice.IsFunctional())
                            {
                                // A fresh table on each start: all sixteen positions unbound, with
                                // enable -1 and required state inhibited (0).
                                coinChannels = new CoinChannel[16];
                                for (int i = 0; i < 16; i++)
                                {
                                    coinChannels[i].enable = -1;
                                    coinChannels[i].enableRequired = 0;
                                }

                                failCount = 0;
                                // The parent must implement ICctalkInterfacer; otherwise the cast
                                // throws and the catch sets Fatal.
                                ICctalkInterfacer interfacer = (ICctalkInterfacer)ParentDevice;
                                bus = interfacer.GetBus();

                                UpdateStatus(DeviceStatus.Opened);
                                nextTick = Environment.TickCount;
                            }
                            else
                            {
                                nextTick = Environment.TickCount + 500;
                            }
                            break;

                        // Opened passes straight on to Initializing on the next pump.
                        case DeviceStatus.Opened:
                            UpdateStatus(DeviceStatus.Initializing);
                            nextTick = Environment.TickCount;
                            break;

                        case DeviceStatus.Initializing:
                            {
                                // A failed poll is retried after the default five seconds; the
                                // tenth failure in a row throws and ends in Fatal.
                                r = cctalk_Poll(ref bus, slave, enc);
                                if (r == 0)
                                    failCount = 0;
                                else
                                {
                                    failCount++;
                                    if (failCount >= 10)
                                        throw new Exception(string.Format("No response from poll: {0:X}", r));
                                    break;
                                }

                                byte units, value;

                                // Each later request that fails throws at once, with no retry.
                                r = cctalk_RequestPollingPriority(ref bus, slave, out units, out value, enc);

                                if (r != 0)
                                    throw new Exception("RequestPollingPriority Failed");

                                // The units scale value to milliseconds: unit 2 with value 20
                                // gives 200 ms, unit 3 with value 2 gives 2000 ms. Any other unit
                                // keeps the previous pollInterval.
                                switch (units)
                                {
                                    case 1:
                                        pollInterval = value;
                                        break;

                                    case 2:
                                        pollInterval = (value * 10);
                                        break;

                                    case 3:
                                        pollInterval = (value * 1000);  //1 sec steps
                                        break;

                                    default:
                                        break;
                                }

                                byte status;

                                // The status byte is read only to check that the request succeeds;
                                // its value is not used.
                                r = cctalk_RequestStatus(ref bus, slave, out status, enc);

                                if (r != 0)
                                    throw new Exception("RequestStatus Failed");

                                // Positions are numbered 1 to 16 on the device and stored at index
                                // n - 1.
                                for (int n = 1; n <= 16; n++)
                                {
                                    byte[] coinID = new byte[100];
                                    r = cctalk_RequestCoinID(ref bus, slave, n, coinID, enc);
                                    if (r != 0)
                                        throw new Exception("RequestCoinID Failed");
                                    // The identifier runs up to its first zero byte, or all 100
                                    // bytes if there is none.
                                    int zpos = 0;
                                    for (zpos = 0; zpos < coinID.Length; zpos++)
                                        if (coinID[zpos] == 0)
                                            break;
                                    string idstring = Encoding.ASCII.GetString(coinID, 0, zpos);
                                    // Only six-character identifiers starting with GB are bound;
                                    // the next three characters are parsed as the value, so an
                                    // identifier such as GB010A gives 10, which is matched against
                                    // AcceptorItem.Value.
                                    if (idstring.Length == 6)
                                        if (idstring.Substring(0, 2) == "GB")
                                        {
                                            int cashValue;
                                            if (int.TryParse(idstring.Substring(2, 3), out cashValue))
                                            {
                                                for (int i = 0; i < AcceptorItems.Count; i++)
                                                {
                                                    // The first item with that value wins; a position
                                                    // with no matching item stays unbound.
                                                    if (AcceptorItems[i].Value == cashValue)
                                                    {
                                                        coinChannels[n - 1].itemId = AcceptorItems[i].Id;
                                                        // Path 0 with the item's cashbox path as the wanted
                                                        // path makes the first Idle poll send the sorter
                                                        // path whenever the cashbox path is not 0.
                                                        coinChannels[n - 1].path = 0;
                                                        coinChannels[n - 1].pathRequired = (byte)AcceptorItems[i].CashboxPath;
                                                        masterAcceptMask |= (1 << (n - 1));
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                }

                                // Reading the buffer once here records the current event counter,
                                // so credits the device already held before startup are not
                                // reported as new coins.
                                cctalk_events events = new cctalk_events();

                                r = cctalk_ReadBufferedCreditOrErrorCode(ref bus, slave, ref events, enc);

                                if (r != 0)
                                    throw new Exception("ReadBufferedCreditOrErrorCode Failed");

                                last_eventcount = events.eventcount;

                                nextTick = Environment.TickCount;
                                UpdateStatus(DeviceStatus.Initialized);
                                break;
                            }

                        // Stays here, checking on every pump, until Enable has been called.
                        case DeviceStatus.Initialized:
                            if (enabled)
                                UpdateStatus(DeviceStatus.Idle);
                            nextTick = Environment.TickCount;
                            break;
                        #endregion

                        case DeviceStatus.Idle:
                            {
                                cctalk_events events = new cctalk_events();
                                // After a failed read, the events struct holds default values and
                                // no coins are processed on this poll.
                                r = cctalk_ReadBufferedCreditOrErrorCode(ref bus, slave, ref events, enc);
                                bool readOk = (r == 0);

                                // Gathers the positions to accept, bit i for index i.
                                int mask=0;
                                bool inhibitChanged=false;
                                for (int i = 0; i < 16; i++)
                                {
                                    // Positions not bound to an item are left out of both the
                                    // inhibit mask and the sorter updates.
                                    if (coinChannels[i].itemId > 0)
                                    {
                                        // INHIBIT BIT HANDLING
                                        if (coinChannels[i].enable != coinChannels[i].enableRequired)
                                        {
                                            inhibitChanged = true;

                                            // MARK IT
                                            coinChannels[i].enable = coinChannels[i].enableRequired;
                                        }

                                        // The bit follows the current enable even when nothing
                                        // changed, because the whole mask is resent whenever any
                                        // position changes.
                                        if (coinChannels[i].enable > 0)
                                            mask |= (1 << i);

                                        // SORTER HANDLING
                                        if (coinChannels[i].path != coinChannels[i].pathRequired)
                                        {
                                            // The result of cctalk_ModifySorterPaths is not
                                            // checked; the path is recorded as applied either way
                                            // and is not sent again.
                                            int neupath = coinChannels[i].pathRequired;
                                            r = cctalk_ModifySorterPaths(ref bus, slave, 0xAA, (byte)(i + 1), (ulong)neupath, enc);
                                            coinChannels[i].path = neupath;
                                        }
                                    }
                                }

                                // The inhibit command is sent only when some position changed, so
                                // a steady poll costs a single read.
                                if (inhibitChanged)
                                {
                                    // Clears every bit not in masterAcceptMask.
                                    mask &= masterAcceptMask;

                                    // Positions 1 to 8 go in the low byte and 9 to 16 in the high
                                    // byte: mask 0x0105 sends low 0x05 and high 0x01.
                                    byte low = (byte)mask;
                                    byte high = (byte)(mask >> 8);

                                    r = cctalk_ModifyInhibitStatus(ref bus, slave, low, high, enc);
                                }

                                // A coin is counted only when the event counter differs from the
                                // last one seen. Every new result slot is examined, oldest first,
                                // so several coins arriving between polls are each counted.
                                if (readOk && events.eventcount != last_eventcount)
                                {
                                    // The count wraps through 255: with last 254 and new 2 the
                                    // difference is -252, and adding 255 gives 3.
                                    int newEvents = events.eventcount - last_eventcount;
                                    if (newEvents < 0)
                                        newEvents += 255;
                                    // The buffer holds five events, so a larger gap is cut to five
                                    // and the rest are not reported.
                                    if (newEvents > events.resulttype.Length)
                                        newEvents = events.resulttype.Length;
                                    // The counter is stored before the loop, so these events count
                                    // as handled even if the loop below does not run.
                                    last_eventcount = events.eventcount;

                                    // With no ItemAccepted subscriber the loop does not run, and
                                    // the item store counts are not updated either.
                                    for (int k = newEvents - 1; k >= 0 && ItemAccepted != null; k--)
                                    {
                                        int chan = events.resulttype[k];
                                        // Channel 0 and values above 16 are skipped, as they name
                                        // no coin position.
                                        if (chan > 0 && chan <= coinChannels.Length)
                                        {
                                            int id = coinChannels[chan - 1].itemId;
                                            int path = events.result[k];
                                            AcceptorItem item = null;
                                            foreach (AcceptorItem acceptorItem in AcceptorItems)
                                                if (acceptorItem.Id == id)
                                                {
                                                    item = acceptorItem; break;
                                                }
                                            // If no item has the position's id, the event is
                                            // dropped without a count or notification.
                                            if (item != null)
                                            {
                                                bool dispenserFloat = false;
                                                // With equal paths the coin always counts to the
                                                // cashbox; otherwise the path in the event decides.
                                                // With CashboxPath 1 and DispenserPath 2, a coin
                                                // reported on path 2 counts to the dispenser store
                                                // and sets WentToDispenserFloat.
                                                if (item.CashboxPath == item.DispenserPath)
                                                    item.CashboxItemStore.NumItems++;
                                                else
                                                {
                                                    if (path == item.DispenserPath)
                                                    {
                                                        dispenserFloat = true;
                                                        // Without a dispenser store the coin is still
                                                        // reported as going to the float, but no count
                                                        // changes.
                                                        if (item.DispenserItemStore != null)
                                                        {
                                                            item.DispenserItemStore.NumItems++;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        item.CashboxItemStore.NumItems++;
                                                    }
                                                }
                                                if (ItemAccepted != null)
                                                    ItemAccepted(this, new ItemAcceptedArgs(this, id) { Type = AcceptorItemType.Coin, Value = (decimal)item.Value, Path = path, WentToDispenserFloat = dispenserFloat });
                                            }
                                        }
                                    }
                                }

                                // The next poll is due after the interval the device asked for in
                                // Initializing.
                                nextTick = Environment.TickCount + pollInterval;
                                break;
                            }

                        case DeviceStatus.Stopping:
                            // Stopped is reached in one step; the bus and channel table stay as
                            // they are until the next Start rebuilds them.
                            nextTick = Environment.TickCount + 100;
                            UpdateStatus(DeviceStatus.Stopped);
                            break;

                        case DeviceStatus.Fatal:
                            // Fatal has no step of its own here; the device is only revisited
                            // every ten seconds.
                            nextTick = Environment.TickCount + 10000;
                            break;

                        case DeviceStatus.Missing:
                            // Goes back to Initializing directly, reusing the existing bus and
                            // channel table; without Enable it is checked again after five
                            // seconds.
                            if (enabled)
                                UpdateStatus(DeviceStatus.Initializing, "Initialize after missing");
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception in a step, from a failed native call check or a failed cast, ends
                // in Fatal with its message.
                UpdateStatus(DeviceStatus.Fatal, e.Message);
            }
        }

        private SlaveStatus slaveStatus;

        /// <summary>
        /// Six status bytes read by UpdateDeviceStatusFromSlaveStatus: status0 picks the state and
        /// status1 the fault flags.
        /// </summary>
        struct SlaveStatus
        {
            public byte status0;
            public byte status1;
            public byte status2;
            public byte unknown;
            public byte make;
            public byte model;
        }

        /// <summary>
        /// Consecutive failed polls in Initializing; reset by Starting and by each successful poll.
        /// </summary>
        int failCount = 0;

        /// <summary>
        /// The lowest set bit of status0 picks the state, so status0 0x06 gives Accepting because
        /// bit 2 is tested before bit 4. With none of the seven bits set the device becomes Faulty,
        /// with the status1 flags listed in the message.
        /// </summary>
        private void UpdateDeviceStatusFromSlaveStatus()
        {
            if ((slaveStatus.status0 & 1) != 0)
                UpdateStatus(DeviceStatus.Idle);
            else if ((slaveStatus.status0 & 2) != 0)
                UpdateStatus(DeviceStatus.Accepting);
            else if ((slaveStatus.status0 & 4) != 0)
                UpdateStatus(DeviceStatus.Escrowed);
            else if ((slaveStatus.status0 & 8) != 0)
                UpdateStatus(DeviceStatus.Stacking);
            else if ((slaveStatus.status0 & 16) != 0)
                UpdateStatus(DeviceStatus.Stacked);
            else if ((slaveStatus.status0 & 32) != 0)
                UpdateStatus(DeviceStatus.Returning);
            else if ((slaveStatus.status0 & 64) != 0)
                UpdateStatus(DeviceStatus.Returned);
            else
            {
                StringBuilder sb = new StringBuilder();
                if ((slaveStatus.status1 & 1) != 0)
                    sb.Append("Cheated ");
                if ((slaveStatus.status1 & 2) != 0)
                    sb.Append("Rejected ");
                if ((slaveStatus.status1 & 4) != 0)
                    sb.Append("Jammed ");
                if ((slaveStatus.status1 & 8) != 0)
                    sb.Append("StackerFull ");
                // This flag is inverted: bit 16 being clear adds CashboxMissing, so a status1 of 0
                // yields a message of just CashboxMissing.
                if ((slaveStatus.status1 & 16) == 0)
                    sb.Append("CashboxMissing ");
                if ((slaveStatus.status1 & 32) != 0)
                    sb.Append("Reserved ");
                if ((slaveStatus.status1 & 64) != 0)
                    sb.Append("Calibrating ");
                UpdateStatus(DeviceStatus.Faulty, sb.ToString());
            }
        }

        public void ConfigureItemEnable(int id, bool enable)
		{
		}

        public void AcceptItem()
        {
        }

        public void ReturnItem()
        {
        }

        public void SetTicketValue(decimal value)
        {
        }
    }
}
