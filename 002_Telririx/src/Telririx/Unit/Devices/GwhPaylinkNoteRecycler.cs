/*
 * Runs a note acceptor and recycler through its parent GwhPaylink device and static GwhImhei
 * calls, as a state machine that Pump advances only once the TickCount stored in nextTick has come
 * due. Start moves Stopped to Starting. The machine then goes through Opened, Initializing and
 * Initialized to Idle. Starting builds channels for the values 500, 1000 and 2000 and seeds their
 * counts from the parent. Idle pushes enable changes to the hardware, turns rises in acceptor
 * counts into store updates and ItemAccepted events, and passes any pending payout to the Dispense
 * or Dump states. Dispense blocks its caller while the pump thread reads and clears the shared
 * fields paying, itemstopay, paid and empty, so Dispense and Pump must run on different threads.
 */
using Telririx.Unit.Library;
using Telririx.Unit.Shell.Interfaces;
using System;
using System.Collections.Generic;
using System.Threading;


namespace Telririx.Unit.Devices
{
    public class GwhPaylinkNoteRecycler : Device, IAcceptor, IDispenser
	{
		/// <summary>
		/// One entry per accepted note value: itemId holds the value, and each *Required field is
		/// the wanted setting, which the Idle pass copies into its partner field. A fresh channel
		/// has enable at -1, so the first Idle pass always sees a change and sends NotesAccept.
		/// </summary>
		private class CoinChannel {
			public int itemId;
			public int enable;
			public int enableRequired;
			public int path;
			public int pathRequired;
			public int count;
			public int countRequired;
		}

		private Logger logger;
		/// <summary>
		/// Set by Dispense and polled by it while it waits; the PleaseTake and Dumping states clear
		/// it to release the waiting caller, and Dispense's finally clears it as well.
		/// </summary>
		private bool paying = false;
        /// <summary>
        /// Notes counted out during Dispensing; Dispense compares it with the requested note count
        /// once the wait ends.
        /// </summary>
        private int paid = 0;
        /// <summary>
        /// Requested note count, or 9999 to make Idle go to Dump instead of Dispense.
        /// </summary>
        private int itemstopay = 0;
        private int valuetopay = 0;
        /// <summary>
        /// Set only in PleaseTake when the payout status is PAY_EMPTY; reset by Dispense and copied
        /// into its result.
        /// </summary>
        private bool empty = false;

        private int lastTick = 0;
        /// <summary>
        /// Set by Enable and never cleared here; it gates the Initialized to Idle step and the
        /// Missing to Initializing step.
        /// </summary>
        private bool enabled = false;
		/// <summary>
		/// Address parsed from the configuration string in Initialize; a failed parse leaves the
		/// device Fatal.
		/// </summary>
		private int slave = 0;
		/// <summary>
		/// TickCount at or after which the next state step runs; each state sets it to now for an
		/// immediate next step or to now plus a delay.
		/// </summary>
		private int nextTick = 0;
        /// <summary>
        /// Delay between Idle passes, set to 500 ms in Initializing.
        /// </summary>
        private int pollInterval;

		private CoinChannel[] coinChannels = null;
        /// <summary>
        /// Master acceptance as last applied (mask) and as requested (required). Initializing
        /// resets both to 0, so a ConfigureMasterEnable call made before the device reaches
        /// Initialized is lost.
        /// </summary>
        private int masterAcceptMask = 0;
        private int masterAcceptRequired = 0;
        private int acceptorIndex = 0;
        private int dispenserIndex = 0;

        /// <summary>
        /// Baseline for CurrentPaidNotes readings. The counting loops advance it by one note value
        /// per note, so they treat the reading as a running value total rather than a note count.
        /// </summary>
        private int lastCount = 0;
        /// <summary>
        /// Deadline, 20 s after PayOut, after which Dispensing gives up waiting for the full count
        /// and moves to PleaseTake.
        /// </summary>
        private int dispenseTick = 0;

		private DeviceStatus lastStatus = DeviceStatus.Stopped;

        /// <summary>
        /// Both figures are recycler-wide. The max comes from the first dispenser item's store in
        /// Initializing. The count is set from the CurrentPaidNotes reading when a dump ends.
        /// rc_itemId holds the dispenser id last matched by note value.
        /// </summary>
        int rc_max_bills_in_recycler = 0;
        int rc_num_bills_in_recycler = 0;
        int rc_itemId;

		public event ItemEscrowedHandler ItemEscrowed;
		public event ItemAcceptedHandler ItemAccepted;
		public event ItemDispensedHandler ItemDispensed;

		public GwhPaylinkNoteRecycler()
		{
            // The lists exist before Initialize, so items can be created and configured as soon as
            // the object is built.
            AcceptorItems = new List<AcceptorItem>();
            DispenserItems = new List<DispenserItem>();
        }

        /// <summary>
        /// The configuration must be a string holding an integer address. A null configuration
        /// fails the parse and leaves the device Fatal, while a non-string object makes the cast
        /// throw before any status is set.
        /// </summary>
        public override void Initialize(int id, DeviceType type, DeviceModel model, string name, IDevice parentDevice, object configuration)
		{
			logger = new Logger();
			// The logger is opened before anything else, because the payout paths write to it
			// throughout.
			logger.Open(string.Empty, "notelog.txt");

			base.Initialize(id, type, model, name, parentDevice, configuration);

            if (int.TryParse((string)configuration, out slave))
			{
				UpdateStatus(DeviceStatus.Stopped, string.Empty);
			}
			else
			{
				UpdateStatus(DeviceStatus.Fatal, "Cannot parse address");
			}
		}

		public override void Dispose()
		{
			logger.Close();
			logger = null;
			// Clearing the events drops the references to subscribers, so no handler runs from a
			// later Pump.
			ItemEscrowed = null;
			ItemAccepted = null;
			ItemDispensed = null;
		}

		/// <summary>
		/// Initialized and Busy count as functional, but only Idle makes the device usable.
		/// Dispense depends on that, so it is refused while any payout or dump state is active.
		/// </summary>
		public override bool IsFunctional()
		{
			DeviceStatus status = Status;
			if (status == DeviceStatus.Idle ||
				status == DeviceStatus.Initialized ||
				status == DeviceStatus.Busy)
			{
				return true;
			}
			return false;
		}

		public override bool IsUsable()
		{
			if (Status == DeviceStatus.Idle)
			{
				return true;
			}
			return false;
		}

		private void printf(string format, params object[] args) { }

		public List<AcceptorItem> AcceptorItems { get; set; }

		/// <summary>
		/// Only records the request; the next Idle pass compares it with the applied mask and
		/// resends acceptance if they differ.
		/// </summary>
		public void ConfigureMasterEnable(bool enable)
		{
			masterAcceptRequired = enable ? 1 : 0;
		}

        /// <summary>
        /// The item is appended without any check on its id. The Idle pass finds acceptor items by
        /// Value and takes the first match, so with two items of the same value the later one never
        /// receives counts.
        /// </summary>
        public AcceptorItem CreateAcceptorItem(AcceptorItemType type, int id, int value, int credit, int cashboxPath, int dispenserPath, bool disabled, IItemStore cashboxItemStore, IItemStore dispenserItemStore)
		{
			AcceptorItem item = new AcceptorItem(type, id, value, credit, cashboxPath, dispenserPath, disabled, cashboxItemStore ,dispenserItemStore);
			AcceptorItems.Add(item);
			return item;
		}

        /// <summary>
        /// Both settings are stored as wanted values and reach the hardware on the next Idle pass.
        /// </summary>
        public void ConfigureAcceptorItem(AcceptorItem item, bool enable, int path)
		{
			ConfigureAcceptorItemEnable(item, enable);
			ConfigureAcceptorItemPath(item, path);
		}

        /// <summary>
        /// Matches channels by note value and has no effect until Start has built the channels.
        /// </summary>
        public void ConfigureAcceptorItemEnable(AcceptorItem item, bool enable)
		{
			if (coinChannels != null)
			{
				for (int n = 0; n < coinChannels.Length; n++)
				{
					if (coinChannels[n].itemId == item.Value)
					{
						coinChannels[n].enableRequired = enable ? 1 : 0;
					}
				}
			}
		}

        /// <summary>
        /// The path is cast to byte before it is stored, so values above 255 wrap: 257 is stored as
        /// 1. Like the enable setting, it has no effect until Start has built the channels. The
        /// Idle pass compares the channel path with an acceptor item's DispenserPath to choose
        /// which store gets the note.
        /// </summary>
        public void ConfigureAcceptorItemPath(AcceptorItem item, int path)
		{
			if (coinChannels != null)
			{
				for (int n = 0; n < coinChannels.Length; n++)
				{
					if (coinChannels[n].itemId == item.Value)
					{
						coinChannels[n].pathRequired = (byte)path;
					}
				}
			}
		}

		/// <summary>
		/// Returns true only when the parent's SetDeviceKey returns a positive number. Any
		/// exception, including a failed cast when the parent is not a GwhPaylink, yields false.
		/// </summary>
		public bool SetEncryptionKey(string key)
		{
            try
            {
                return ((GwhPaylink)ParentDevice).SetDeviceKey(key) > 0;
            }
            catch (Exception)
            {
            }
            return false;
        }

        public void SetEscrowMode(bool enabled)
        {
        }
        
        public List<DispenserItem> DispenserItems { get; set; }

        public DispenserItem CreateDispenserItem(DispenserItemType type, int id, int value, IItemStore itemStore)
		{
            DispenserItem item = new DispenserItem(type, id, value, itemStore);
            DispenserItems.Add(item);
			return item;
		}

        /// <summary>
        /// dispenseArgs.Data must hold a boxed int amount in value units, or 9999 to empty the
        /// recycler. It is turned into a note count, published to the pump thread through the
        /// shared fields, and then waited on. The result is built once Idle has gone back through
        /// Dispense, Dispensing and PleaseTake, or through Dump and Dumping.
        /// </summary>
        public DispenseResult Dispense(DispenseArgs dispenseArgs)
		{
            logger.Write(string.Format("Dispense type: {0}", this.GetType().ToString()));
            logger.Write(string.Format("Dispense arg: {0}", dispenseArgs.itemId));

            DispenseResult result = new DispenseResult();
            // Set only after the paying check, so a call refused because another payout is running
            // does not clear that payout's flag in its finally.
            bool claimed = false;

            try
			{
				if (paying)
				{
					logger.Write("already paying");
					throw new Exception("Already paying");
				}
				claimed = true;
				if (!IsUsable())
				{
					logger.Write("device not ready");
					throw new Exception("Device not ready");
				}

                logger.Write(string.Format("Starting payout: itemId {0}, data {1}", dispenseArgs.itemId, dispenseArgs.Data));

                DispenserItem dispenserItem = null;
                for (int n = 0; n < DispenserItems.Count; n++)
				{
                    DispenserItem item = DispenserItems[n];
                    if (dispenseArgs.itemId == item.Id)
					{
						dispenserItem = item;
						break;
					}
				}
				if (dispenserItem == null)
				{
                    logger.Write(string.Format("Unable to find itemId {0}", dispenseArgs.itemId));
					throw new Exception(string.Format("Unable to find itemId {0}", dispenseArgs.itemId));
				}

                // Integer division drops any remainder. With Data 2500 and an item value of 1000
                // this gives 2 notes, and valuetopay becomes 2000. A count of 0 passes both range
                // checks.
                int itemsToPay = (int)dispenseArgs.Data;
                // 9999 passes through undivided as the dump marker, and the 0 to 255 range check
                // applies only to real note counts.
                if (itemsToPay != 9999)
                {
                    itemsToPay /= dispenserItem.Value;
                    if (itemsToPay > 255)
                    {
                        logger.Write(string.Format("ItemsToPay too large: {0}", itemsToPay));
                        throw new Exception(string.Format("ItemsToPay too large: {0}", itemsToPay));
                    }
                    if (itemsToPay < 0)
                    {
                        logger.Write(string.Format("ItemsToPay invalid: {0}", itemsToPay));
                        throw new Exception(string.Format("ItemsToPay invalid: {0}", itemsToPay));
                    }
                }

                logger.Write("Starting payout");

                paid = 0;
                empty = false;

                itemstopay = itemsToPay;
                valuetopay = itemsToPay * dispenserItem.Value;
                // paying is set last, after the other shared fields, because the Idle pass on the
                // pump thread starts a payout as soon as it sees the flag.
                paying = true;
                // Makes the next Pump run its step at once instead of waiting for the rest of the
                // Idle interval.
                nextTick = System.Environment.TickCount;

                // The calling thread blocks until the pump thread clears paying or the device goes
                // Fatal or is stopped. Dispense must therefore never be called from the thread that
                // calls Pump, or it never returns.
                do
                {
                    System.Threading.Thread.Sleep(100);                    
                }
                while (paying && !this.IsStoppedOrFatal());

                logger.Write(string.Format("Dropping out of loop: paying {0}, paid {1}", paying, paid));

                // The wait also ends when the device is stopped or goes Fatal, and then paying is
                // still set. That case is reported as an interrupted payout, and the finally
                // clears the flag.
                if (paying)
                {
                    throw new Exception("Payout interrupted");
                }

                result.Empty = empty;

                if (itemsToPay != 9999)
                {
                    // A short payout, such as 2 notes paid out of 3 requested, reports failure.
                    // Whether the recycler ran empty is carried separately in result.Empty.
                    if (paid != itemsToPay)
                    {
                        result.Success = false;
                        result.ResultText = "TBA";
                    }
                    else
                    {
                        result.Success = true;
                        result.ResultText = "OK";
                    }
                }
                else
                {
                    // A dump always counts as a success; its text reports the paid counter.
                    result.Success = true;
                    result.ResultText = string.Format("Dumped {0} items", paid);
                }
            }
            catch (Exception x)
			{
				result.Success = false;
				result.ResultText = "Exception: " + x.Message;
			}
			finally
			{
				if (claimed)
				{
					paying = false;
				}
			}
			return result;
		}

        /// <summary>
        /// The itemId is ignored, and the recycler-wide figures are returned for any item.
        /// </summary>
        public int GetMaxItems(int itemId)
        {
            return rc_max_bills_in_recycler;
        }

        public int GetNumItems(int itemId)
        {
            return rc_num_bills_in_recycler;
        }

        public void SetNumItems(int itemId, int nitems)
        {
        }

        /// <summary>
        /// Only a Stopped device can start. The rest of the start-up happens in later Pump calls,
        /// and the first of them is due at once.
        /// </summary>
        public override void Start()
		{
            if (Status == DeviceStatus.Stopped)
			{
				nextTick = System.Environment.TickCount;
				UpdateStatus(DeviceStatus.Starting, string.Empty);
			}
		}

		public override void Stop()
		{
			// Stopping becomes Stopped on the next due Pump step. A Dispense caller waiting at
			// that moment ends with "Payout interrupted".
			if (Status != DeviceStatus.Stopped)
			{
				UpdateStatus(DeviceStatus.Stopping, string.Empty);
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

        private void PumpOne()
		{
			// The time of this pump pass is recorded before any state work is done.
			lastTick = System.Environment.TickCount;

			try {
				if (Status != lastStatus)
				{
					lastStatus = Status;
				}

				// The unchecked subtraction keeps the due-time test correct when TickCount wraps
				// from int.MaxValue to negative values, provided the due time is less than about
				// 24.8 days away.
				if (unchecked(System.Environment.TickCount - nextTick) >= 0)
				{
					// Every state starts from a 5 s default and overrides it where it needs a
					// shorter delay.
					nextTick = System.Environment.TickCount + 5000;

					switch (Status)
					{
						case DeviceStatus.Starting:
							// The step waits for the parent board and checks it again every 500 ms
							// until it is functional.
							if (ParentDevice.IsFunctional() == true)
							{
								// The three channels are fixed at 500, 1000 and 2000, each with
								// enableRequired 0 and pathRequired 0. Enable and path settings
								// made before this point had no channels to land on and must be
								// repeated.
								coinChannels = new CoinChannel[3];
								coinChannels[0] = new CoinChannel();
								coinChannels[0].itemId = 500;
								coinChannels[0].count = 0;
								coinChannels[0].enable = -1;
								coinChannels[0].enableRequired = 0;
								coinChannels[1] = new CoinChannel();
								coinChannels[1].itemId = 1000;
								coinChannels[1].count = 0;
								coinChannels[1].enable = -1;
								coinChannels[1].enableRequired = 0;
								coinChannels[2] = new CoinChannel();
								coinChannels[2].itemId = 2000;
								coinChannels[2].count = 0;
								coinChannels[2].enable = -1;
								coinChannels[2].enableRequired = 0;
								// Counting starts from the board's counts now, so notes it counted
								// before this start are not reported again.
								foreach (CoinChannel coinChannel in coinChannels)
									coinChannel.count = ((GwhPaylink)ParentDevice).GetAcceptorItemCount(coinChannel.itemId);
								UpdateStatus(DeviceStatus.Opened, string.Empty);
								nextTick = System.Environment.TickCount;
							}
							else
							{
								nextTick = System.Environment.TickCount + 500;
							}
							break;
						case DeviceStatus.Opened:
							UpdateStatus(DeviceStatus.Initializing, string.Empty);
							nextTick = System.Environment.TickCount;
							break;
						case DeviceStatus.Initializing:
							// Both acceptance masks are reset here. On the first Idle pass the
							// channel enables (-1) differ from the required 0, so changed is true,
							// and with a master mask of 0 that pass sends NotesAccept(0).
							pollInterval = 500;
							masterAcceptMask = masterAcceptRequired = 0;
							GwhImhei.NotesAccept(1);

                            foreach (CoinChannel coinChannel in coinChannels)
                            {
                                GwhImhei.NoteValueInhibit(coinChannel.itemId, 1);
                            }

                            // With no dispenser items, the recycler maximum keeps its earlier
                            // value.
                            if(DispenserItems.Count > 0)
                            {
                                if (DispenserItems[0].ItemStore != null)
                                    this.rc_max_bills_in_recycler = DispenserItems[0].ItemStore.MaxItems;
                                else
                                    this.rc_max_bills_in_recycler = 0;
                            }

                            // Initialized waits until Enable has been called, checking every 5 s
                            // after this first 500 ms step.
                            nextTick = System.Environment.TickCount + 500;
                            UpdateStatus(DeviceStatus.Initialized, string.Empty);
							break;
						case DeviceStatus.Initialized:
							if (enabled == true)
							{
								nextTick = System.Environment.TickCount;
								UpdateStatus(DeviceStatus.Idle, string.Empty);
							}
							break;
						case DeviceStatus.Idle:
							nextTick = System.Environment.TickCount + pollInterval;

							// Bit n of acceptMask is set for each enabled channel: enabling 1000
							// and 2000 gives 0b110, or 6.
							int acceptMask = 0;
							int retractMask = 0;
							bool changed = false;
							bool changed2 = false;

                            for (int n = 0; n < coinChannels.Length; n++)
                            {
                                if (coinChannels[n].itemId > 0)
                                {
                                    if (coinChannels[n].enable != coinChannels[n].enableRequired)
                                    {
                                        changed = true;
                                        coinChannels[n].enable = coinChannels[n].enableRequired;
                                    }
                                    if (coinChannels[n].enable > 0)
                                    {
                                        acceptMask |= (1 << n);
                                    }
                                    // A path change is copied into the channel; the path then
                                    // decides which store takes each later note on that channel.
                                    if (coinChannels[n].path != coinChannels[n].pathRequired)
                                    {
                                        changed2 = true;
                                        int itemId = coinChannels[n].itemId;
                                        int path = coinChannels[n].pathRequired;
                                        coinChannels[n].path = path;
                                        if (path != 1)
                                        {
                                            retractMask |= (1 << n);
                                        }
                                    }
                                }
                            }

                            // A change to the master setting alone also makes the pass resend
                            // acceptance.
                            if (masterAcceptMask != masterAcceptRequired)
                            {
                                masterAcceptMask = masterAcceptRequired;
                                changed = true;
                            }

							// Notes are accepted only when master acceptance is on and at least
							// one channel is enabled. The hardware call is made only on a pass
							// where something changed.
							if (changed)
							{
								bool active;
								if (masterAcceptMask == 0)
								{
									active = false;
								}
								else
								{
									if (acceptMask == 0)
									{
										active = false;
									}
									else
									{
										active = true;
									}
								}

                                GwhImhei.NotesAccept(active ? 1 : 0);
							}

							GwhPaylink gwhPaylink = (GwhPaylink)ParentDevice;
							for (int n = 0; n < coinChannels.Length; n++)
							{
								if (coinChannels[n].itemId > 0)
								{
									// Each channel's count from the parent is compared with the
									// last one seen. A rise from 3 to 5 becomes two accepted
									// notes, and each note bumps a store and raises one event.
									int count = gwhPaylink.GetAcceptorItemCount(coinChannels[n].itemId);
									if(count != coinChannels[n].count)
									{
										// Only a rise in the acceptor count is treated as that
										// many newly accepted notes; a drop counts none.
										int coinDelta = Math.Max(0, count - coinChannels[n].count);
										coinChannels[n].count = count;
										// The baseline has already moved to the new count, so
										// stores are updated only while an ItemAccepted handler is
										// subscribed. Notes counted with no handler are not
										// counted again later.
										if(ItemAccepted != null)
										{
											int coinValue = coinChannels[n].itemId;
											int coinPath = coinChannels[n].path;
                                            AcceptorItem acceptorItem = null; 
                                            foreach (AcceptorItem item in AcceptorItems)
                                            {
												if (item.Value == coinValue)
												{
													acceptorItem = item;
													break;
												}
											}
											if (acceptorItem != null)
											{
                                                while (coinDelta > 0)
                                                {
                                                    coinDelta--;

                                                    // A note goes to the dispenser store when the
                                                    // channel path equals the item's DispenserPath, and
                                                    // to the cashbox store otherwise. The cashbox store
                                                    // is used without a null check, so it must be set
                                                    // for every value that can arrive on another path.
                                                    if (coinPath == acceptorItem.DispenserPath)
                                                    {
                                                        if (acceptorItem.DispenserItemStore != null)
                                                            acceptorItem.DispenserItemStore.NumItems++;
                                                    }
                                                    else
                                                    {
                                                        acceptorItem.CashboxItemStore.NumItems++;
                                                    }

                                                    if (this.ItemAccepted != null)
                                                    {
                                                        ItemAcceptedArgs eventArg = new ItemAcceptedArgs(this, acceptorItem.Id);
                                                        eventArg.Type = acceptorItem.Type;
                                                        eventArg.Value = acceptorItem.Value;
                                                        eventArg.Path = coinPath;
                                                        ItemAccepted(this, eventArg);
                                                    }
                                                }
											}
										}
									}
								}
							}

							// A payout requested by Dispense is taken up only here. The acceptor
							// counting above has already run on this pass.
							if (paying)
							{
                                logger.Write(string.Format("paying: itemstopay {0}", itemstopay));
                                if (itemstopay == 9999)
                                {
                                    UpdateStatus(DeviceStatus.Dump, string.Empty);
                                }
                                else
                                {
                                    UpdateStatus(DeviceStatus.Dispense, string.Empty);
                                }
                                nextTick = System.Environment.TickCount;
							}
                            break;

                        case DeviceStatus.Dispense:
                            {
                                logger.Write(string.Format("Dispense: itemstopay {0}", itemstopay));
                                // If there are no dispenser items, or the board's payout value
                                // differs from the first item's value, the step does nothing and
                                // runs again after the 5 s default. Meanwhile the Dispense caller
                                // keeps waiting.
                                if (DispenserItems.Count < 1)
                                {
                                    logger.Write("Dispense: No items defined");
                                    break;
                                }
                                uint rc_itemValue = GwhImhei.NotePayoutValue();
                                if (DispenserItems[0].Value != rc_itemValue)
                                {
                                    logger.Write(string.Format("Dispense: Dispense item value != NotePayoutValue {0}", rc_itemValue));
                                    break;
                                }
                                lastCount = (int)GwhImhei.CurrentPaidNotes();
                                logger.Write(string.Format("Dispense: lastCount {0}", lastCount));
                                logger.Write(string.Format("Dispense: rc_itemValue {0}", rc_itemValue));
                                GwhImhei.NotePayoutEnable(1);
                                // The payout is requested as a value: 3 notes at 1000 asks for
                                // 3000.
                                GwhImhei.PayOut((int)rc_itemValue * itemstopay);
                                nextTick = System.Environment.TickCount + 500;
                                dispenseTick = System.Environment.TickCount + 20000;
                                UpdateStatus(DeviceStatus.Dispensing, string.Empty);
                            }
                            break;
                        case DeviceStatus.Dispensing:
                            {
                                logger.Write(string.Format("Dispensing"));

                                nextTick = System.Environment.TickCount + 500;
                                int rc_itemValue = (int)GwhImhei.NotePayoutValue();
                                logger.Write(string.Format("Dispensing: rc_itemValue {0}", rc_itemValue));
                                DispenserItem dispenserItem = null;
                                // The store to decrement and the id to report are found by the
                                // board's current payout value. rc_itemId keeps its earlier value
                                // when nothing matches.
                                foreach (DispenserItem di in DispenserItems)
                                {
                                    if (di.Value == rc_itemValue)
                                    {
                                        this.rc_itemId = di.Id;
                                        dispenserItem = di;
                                        break;
                                    }
                                }
                                logger.Write(string.Format("Dispensing: rc_itemId {0}", this.rc_itemId));


                                int thisCount = (int)GwhImhei.CurrentPaidNotes();
                                logger.Write(string.Format("Dispensing: thisCount {0}, lastCount {1}", thisCount, lastCount));
                                while (lastCount < thisCount)
                                {
                                    lastCount += rc_itemValue;
                                    paid++;
                                    logger.Write(string.Format("Dispensing: thisCount {0}, lastCount {1}, paid {2}", thisCount, lastCount, paid));

                                    if (dispenserItem != null)
                                    {
                                        // The store count never goes below zero; a note paid out
                                        // of an empty store leaves it at 0.
                                        if (dispenserItem.ItemStore.NumItems >= 1)
                                        {
                                            dispenserItem.ItemStore.NumItems -= 1;
                                        }
                                        else
                                        {
                                            dispenserItem.ItemStore.NumItems = 0;
                                        }
                                    }

                                    if (this.ItemDispensed != null)
                                    {
                                        logger.Write(string.Format("Dispensing: callback"));

                                        ItemDispensedArgs cb = new ItemDispensedArgs(this, this.rc_itemId);
                                        cb.Device = this;
                                        cb.Path = 1;		// dispensepath
                                        ItemDispensed(this, cb);
                                    }
                                }

                                PayStatus payStatus = (PayStatus)GwhImhei.LastPayStatus();
                                logger.Write(string.Format("Dispensing: payStatus {0}, paid {1}, itemstopay {2}", payStatus, paid, itemstopay));
                                // Counting stops once the full count is paid or the 20 s deadline
                                // passes. PleaseTake then waits for the board's final status.
                                if (paid == itemstopay || unchecked(System.Environment.TickCount - dispenseTick) >= 0)
                                {
                                    logger.Write(string.Format("Dispensing: ending"));
                                    UpdateStatus(DeviceStatus.PleaseTake, "Please Take");
                                }
                            }
                            break;
                        case DeviceStatus.PleaseTake:
                            {
                                logger.Write(string.Format("PleaseTake"));

                                nextTick = System.Environment.TickCount + 500;
                                PayStatus rc_payStatus = (PayStatus)GwhImhei.LastPayStatus();
                                logger.Write(string.Format("PleaseTake: payStatus {0}", rc_payStatus));

                                // PAY_NONE means the board has no final result yet, so the step
                                // checks again in 500 ms.
                                if (rc_payStatus == PayStatus.PAY_NONE)
                                {
                                    break;
                                }
                                if (rc_payStatus == PayStatus.PAY_EMPTY)
                                {
                                    logger.Write(string.Format("PleaseTake: empty"));
                                    empty = true;
                                }
                                // Clearing paying is what releases the waiting Dispense call.
                                // Payout is switched off before the device returns to Idle.
                                paying = false;
                                GwhImhei.NotePayoutEnable(0);
                                logger.Write(string.Format("Dispensing: finished paying, paid {0}", paid));
                                nextTick = System.Environment.TickCount;
                                UpdateStatus(DeviceStatus.Idle, string.Empty);
                            }
                            break;
                        case DeviceStatus.Dump:
                            {
                                // Applies the same value check as Dispense, then asks the board to
                                // empty the recycler instead of paying a set amount.
                                if (DispenserItems.Count < 1)
                                {
                                    logger.Write("Dump: No items defined");
                                    break;
                                }
                                uint rc_itemValue = GwhImhei.NotePayoutValue();
                                if (DispenserItems[0].Value != rc_itemValue)
                                {
                                    logger.Write(string.Format("Dump: Dispense item value != NotePayoutValue {0}", rc_itemValue));
                                    break;
                                }
                                lastCount = (int)GwhImhei.CurrentPaidNotes();
                                GwhImhei.NotePayoutEnable(1);
                                GwhImhei.NotePayoutStackNotes();
                                nextTick = System.Environment.TickCount + 500;
                                UpdateStatus(DeviceStatus.Dumping, string.Empty);
                            }
                            break;
                        case DeviceStatus.Dumping:
                            {
                                nextTick = System.Environment.TickCount + 500;

                                int rc_itemValue = (int)GwhImhei.NotePayoutValue();
                                int count = (int)GwhImhei.CurrentPaidNotes();
                                // While the paid reading keeps changing, the step reports one
                                // ItemDispensed event per note value. When there is no handler,
                                // the baseline advances and nothing is reported.
                                if (count != lastCount)
                                {
                                    while (lastCount < count)
                                    {
                                        lastCount += rc_itemValue;
                                        if (this.ItemDispensed != null)
                                        {
                                            this.rc_itemId = 0;
                                            foreach (DispenserItem di in DispenserItems)
                                            {
                                                if (di.Value == rc_itemValue)
                                                {
                                                    this.rc_itemId = di.Id;
                                                    break;
                                                }
                                            }

                                            ItemDispensedArgs cb = new ItemDispensedArgs(this, this.rc_itemId);
                                            cb.Device = this;
                                            cb.Path = 1;		// dispensepath
                                            ItemDispensed(this, cb);
                                        }
                                    }
                                }
                                else
                                {
                                    // The dump counts as finished once the reading stays the same
                                    // on a pass and the board reports a status other than
                                    // PAY_NONE.
                                    if ((PayStatus)GwhImhei.LastPayStatus() != PayStatus.PAY_NONE)
                                    {
                                        paying = false;

                                        DispenserItem dispenserItem = null;
                                        foreach (DispenserItem di in DispenserItems)
                                        {
                                            if (di.Id == this.rc_itemId)
                                            {
                                                dispenserItem = di;
                                                break;
                                            }
                                        }

                                        // The recycler count is set from the last CurrentPaidNotes
                                        // reading. The store updated is the one whose id matches
                                        // rc_itemId as last set.
                                        this.rc_num_bills_in_recycler = count;
                                        if (dispenserItem != null)
                                            dispenserItem.ItemStore.NumItems = this.rc_num_bills_in_recycler;

                                        nextTick = System.Environment.TickCount;

                                        UpdateStatus(DeviceStatus.Idle, string.Empty);
                                    }
                                }
                            }
                            break;
                        case DeviceStatus.Stopping:
							nextTick = System.Environment.TickCount + 100;
							UpdateStatus(DeviceStatus.Stopped, string.Empty);
							break;
						case DeviceStatus.Fatal:
							// Fatal only reschedules itself every 10 s; nothing here leaves this
							// state.
							nextTick = System.Environment.TickCount + 10000;
							break;
						case DeviceStatus.Missing:
							// A missing device goes back to Initializing, but only after Enable
							// has been called.
							if(enabled)
							{
								UpdateStatus(DeviceStatus.Initializing, "Initialize after missing");
							}
							break;
					}
				}
			}
			catch(Exception x)
			{
				// Any exception in a step makes the device Fatal, which also ends a waiting
				// Dispense call as interrupted.
				UpdateStatus(DeviceStatus.Fatal, x.Message);
			}
		}

		#region IAcceptor Members
		public void AcceptItem() { }
		public void ReturnItem() { }
		#endregion

        public void SetTicketValue(decimal value)
        {
        }
        #region IDispenser Members

        /// <summary>
        /// Only an int request is handled; any other object gets a result with only ResultText set.
        /// </summary>
        public DispensabilityResult DetermineDispensability(object dispensabilityObject)
        {
            if (dispensabilityObject is int)
            {
                int coinsToDispense = (int)dispensabilityObject;

                // What the notes in the recycler's store cover, up to the value asked for in whole notes.
                int coinsAvailable = DispenserItems.Count == 0 ? 0 : Math.Min(DispenserItems[0].Value * DispenserItems[0].ItemStore.NumItems, coinsToDispense / DispenserItems[0].Value * DispenserItems[0].Value);

                return new DispensabilityResult() { IsDispensable = (coinsAvailable > 0), DispensableValue = coinsAvailable};
            }
            return new DispensabilityResult() { ResultText = "Invalid parameter" };
        }

        #endregion
    }
}
