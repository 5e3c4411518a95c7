using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Devices
{
    /// <summary>
    /// Represents an MCL SCH3 ccTalk coin hopper on a ccTalk bus. Pump advances a poll-driven
    /// state machine (Stopped, Starting, Opened, Initializing, Initialized, Idle, Dispense,
    /// Dispensing, Stopping), and Dispense blocks its caller until that machine clears the paying
    /// flag.
    /// </summary>
    public class MclSch3 : Dispenser, IDispenser
    {
        #region c# headers and Methods
        [DllImport("cctalk.dll")]
        static extern int cctalk_Poll(ref IntPtr bus, int slave, int encryption);
        [DllImport("cctalk.dll")]
        static extern int cctalk_RequestSerialNumber(ref IntPtr bus, int slave, ref ulong serialNumber, int encryption);
        [DllImport("cctalk.dll")]
        static extern int cctalk_TestHopper(ref IntPtr bus, int slave, out byte status1, out byte status2, int encryption);
        [DllImport("cctalk.dll")]
        static extern int cctalk_EnableHopper(ref IntPtr bus, int slave, byte enableCode, int encryption);
        [DllImport("cctalk.dll")]
        static extern int cctalk_DispenseHopperCoins(ref IntPtr bus, int slave, ulong serialNumber, byte coins, int encryption);
        [DllImport("cctalk.dll")]
        static extern int cctalk_RequestHopperStatus(ref IntPtr bus, int slave, out byte eventCounter, out byte coinsRemaining, out byte coinsPaid, out byte coinsUnpaid, int encryption);
        [DllImport("cctalk.dll")]
        static extern int cctalk_EmergencyStop(ref IntPtr bus, int slave, out byte coinsUnpaid, int encryption);
        #endregion

        /// <summary>
        /// The data byte of Enable hopper that enables payouts; any other value disables them.
        /// </summary>
        private const byte EnableCode = 165;

        /// <summary>
        /// Test hopper, first status byte: the last payout stopped because no coin came out in
        /// time, which is how a hopper without level sensors reports that it ran dry.
        /// </summary>
        private const byte PayoutTimeout = 0x02;

        /// <summary>
        /// Coins asked for in one Dispense hopper coins command. Larger payouts go in batches.
        /// </summary>
        private const int MaxBatch = 200;

        /// <summary>
        /// Failed commands in a row before start-up gives up or a payout is abandoned.
        /// </summary>
        private const int MaxFailures = 10;

        private bool enabled;
        private int slave;
        private int nextTick;
        private IntPtr bus;
        private int enc;
        private int pollInterval = 500; // ms
        private int failCount;

        /// <summary>
        /// Sent with every Dispense hopper coins command; read once at initialisation.
        /// </summary>
        private ulong serialNumber;

        /// <summary>
        /// The hopper's event counter before the last dispense command. A status reply that still
        /// shows it means the hopper has not taken the command yet, and its paid and unpaid counts
        /// belong to the payout before.
        /// </summary>
        private byte lastEventCounter;

        private DispenserItem dispenserItem;
        private int lastCurrentPaid;

        /// <summary>
        /// Set by Dispense and cleared by the pump when payout ends. Dispense spins on it, so Pump
        /// must keep being called from another thread while a payout runs.
        /// </summary>
        private volatile bool paying;
        private readonly object dispenseLock = new object();
        private int paid;
        private int itemstopay;
        private bool empty;
        private string payoutText;

        public event ItemDispensedHandler ItemDispensed;

        public List<DispenserItem> DispenserItems { get; set; }

        public MclSch3()
            : base()
        {
            DispenserItems = new List<DispenserItem>();
        }

        /// <summary>
        /// Initializes the hopper.
        /// </summary>
        /// <param name="configuration">The slave address as a string, e.g. "3".</param>
        public override void Initialize(int id, DeviceType type, DeviceModel model, string name, IDevice parentDevice, object configuration)
        {
            base.Initialize(id, type, model, name, parentDevice, configuration);
            if (int.TryParse(configuration as string, out slave))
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
            ItemDispensed = null;
        }

        public override bool IsFunctional()
        {
            switch (Status)
            {
                case DeviceStatus.Idle:
                case DeviceStatus.Dispense:
                case DeviceStatus.Dispensing:
                    return true;
                default:
                    return false;
            }
        }

        public override bool IsUsable()
        {
            return (Status == DeviceStatus.Idle);
        }

        /// <summary>
        /// Creates an item that can be dispensed. The hopper pays the first item created.
        /// </summary>
        public DispenserItem CreateDispenserItem(DispenserItemType type, int id, int value, IItemStore itemStore)
        {
            DispenserItem item = new DispenserItem(type, id, value, itemStore);
            DispenserItems.Add(item);
            return item;
        }

        /// <summary>
        /// Starts the device.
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
        /// Stops the device. A payout in flight is halted by the next pump.
        /// </summary>
        public override void Stop()
        {
            if (Status != DeviceStatus.Stopped)
            {
                nextTick = Environment.TickCount;
                UpdateStatus(DeviceStatus.Stopping, string.Empty);
            }
        }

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

        private void PumpOne()
        {
            int r;

            try
            {
                if (unchecked(Environment.TickCount - nextTick) >= 0)
                {
                    // Default back-off of five seconds; a state that wants a faster next poll
                    // overwrites it.
                    nextTick = Environment.TickCount + 5000;

                    switch (Status)
                    {
                        case DeviceStatus.Stopped:
                            break;

                        case DeviceStatus.Starting:
                            if (ParentDevice.IsFunctional())
                            {
                                failCount = 0;
                                bus = ((ICctalkInterfacer)ParentDevice).GetBus();
                                UpdateStatus(DeviceStatus.Opened, string.Empty);
                                nextTick = Environment.TickCount;
                            }
                            else
                            {
                                nextTick = Environment.TickCount + 500;
                            }
                            break;

                        case DeviceStatus.Opened:
                            UpdateStatus(DeviceStatus.Initializing, string.Empty);
                            nextTick = Environment.TickCount;
                            break;

                        case DeviceStatus.Initializing:
                            {
                                // A hopper that does not answer is polled again in five seconds;
                                // the tenth failure in a row is Fatal.
                                r = cctalk_Poll(ref bus, slave, enc);
                                if (r != 0)
                                {
                                    if (++failCount >= MaxFailures)
                                    {
                                        throw new Exception(string.Format("No response from poll: {0:X}", r));
                                    }
                                    break;
                                }
                                failCount = 0;

                                r = cctalk_RequestSerialNumber(ref bus, slave, ref serialNumber, enc);
                                if (r != 0)
                                {
                                    throw new Exception("RequestSerialNumber Failed");
                                }

                                // Reading the test flags also clears them in the hopper, so a
                                // payout timeout seen later belongs to a payout of this run.
                                byte status1, status2;
                                r = cctalk_TestHopper(ref bus, slave, out status1, out status2, enc);
                                if (r != 0)
                                {
                                    throw new Exception("TestHopper Failed");
                                }

                                byte coinsRemaining, coinsPaid, coinsUnpaid;
                                r = cctalk_RequestHopperStatus(ref bus, slave, out lastEventCounter, out coinsRemaining, out coinsPaid, out coinsUnpaid, enc);
                                if (r != 0)
                                {
                                    throw new Exception("RequestHopperStatus Failed");
                                }

                                r = cctalk_EnableHopper(ref bus, slave, EnableCode, enc);
                                if (r != 0)
                                {
                                    throw new Exception("EnableHopper Failed");
                                }

                                // Only the first item is paid. CreateDispenserItem must have been
                                // called before start, or this indexing throws and the device
                                // goes Fatal.
                                dispenserItem = DispenserItems[0];

                                Version = "1.0";
                                UpdateStatus(DeviceStatus.Initialized, string.Format("Serial {0}", serialNumber));
                                nextTick = Environment.TickCount;
                                break;
                            }

                        case DeviceStatus.Initialized:
                            // Only once enabled do we become idle
                            if (enabled)
                            {
                                UpdateStatus(DeviceStatus.Idle, string.Empty);
                                nextTick = Environment.TickCount;
                            }
                            break;

                        case DeviceStatus.Idle:
                            if (paying)
                            {
                                UpdateStatus(DeviceStatus.Dispense, string.Empty);
                                nextTick = Environment.TickCount;
                            }
                            else
                            {
                                nextTick = Environment.TickCount + pollInterval;
                            }
                            break;

                        case DeviceStatus.Dispense:
                            {
                                failCount = 0;

                                if (itemstopay == 0)
                                {
                                    EndPayout("OK");
                                    break;
                                }

                                // The hopper may have been reset since start-up, which leaves it
                                // disabled, so it is enabled again before every payout.
                                r = cctalk_EnableHopper(ref bus, slave, EnableCode, enc);
                                if (r != 0)
                                {
                                    EndPayout("EnableHopper Failed");
                                    break;
                                }

                                if (!StartBatch())
                                {
                                    EndPayout("DispenseHopperCoins Failed");
                                    break;
                                }

                                nextTick = Environment.TickCount + pollInterval;
                                UpdateStatus(DeviceStatus.Dispensing, string.Empty);
                                break;
                            }

                        case DeviceStatus.Dispensing:
                            {
                                nextTick = Environment.TickCount + pollInterval;

                                byte eventCounter, coinsRemaining, coinsPaid, coinsUnpaid;
                                r = cctalk_RequestHopperStatus(ref bus, slave, out eventCounter, out coinsRemaining, out coinsPaid, out coinsUnpaid, enc);

                                // No answer, or the hopper has not taken the command yet: ask
                                // again, and give the payout up after ten tries.
                                if (r != 0 || eventCounter == lastEventCounter)
                                {
                                    if (++failCount >= MaxFailures)
                                    {
                                        EndPayout(r != 0 ? "No response from hopper" : "Payout not started");
                                    }
                                    break;
                                }
                                failCount = 0;

                                CountCoinsPaid(coinsPaid);

                                // Coins are still going out.
                                if (coinsRemaining > 0)
                                {
                                    break;
                                }

                                if (coinsUnpaid > 0)
                                {
                                    // The batch stopped short. A payout timeout means no coin came
                                    // out: the hopper is empty. Anything else is a fault.
                                    byte status1, status2;
                                    r = cctalk_TestHopper(ref bus, slave, out status1, out status2, enc);
                                    if (r == 0 && (status1 & PayoutTimeout) != 0)
                                    {
                                        empty = true;
                                        EndPayout("Empty");
                                    }
                                    else
                                    {
                                        EndPayout(string.Format("Payout stopped, status {0:X2} {1:X2}", status1, status2));
                                    }
                                    break;
                                }

                                // A batch finished short of the total, so the next batch is
                                // requested. For example, 450 coins go as 200, 200 and 50.
                                if (paid < itemstopay)
                                {
                                    if (!StartBatch())
                                    {
                                        EndPayout("DispenseHopperCoins Failed");
                                    }
                                    break;
                                }

                                // finished dispensing
                                EndPayout("OK");
                                break;
                            }

                        case DeviceStatus.Stopping:
                            if (paying)
                            {
                                // Halt the motor, count what went out before it stopped, and
                                // release the caller blocked in Dispense.
                                byte coinsUnpaid;
                                cctalk_EmergencyStop(ref bus, slave, out coinsUnpaid, enc);

                                byte eventCounter, coinsRemaining, coinsPaid;
                                r = cctalk_RequestHopperStatus(ref bus, slave, out eventCounter, out coinsRemaining, out coinsPaid, out coinsUnpaid, enc);
                                if (r == 0 && eventCounter != lastEventCounter)
                                {
                                    CountCoinsPaid(coinsPaid);
                                }

                                payoutText = "Stopped";
                                paying = false;
                            }
                            nextTick = Environment.TickCount + 100;
                            UpdateStatus(DeviceStatus.Stopped, string.Empty);
                            break;

                        case DeviceStatus.Fatal:
                            nextTick = Environment.TickCount + 10000;
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a failed ccTalk call during start-up, leaves the device
                // Fatal, which only re-polls every ten seconds and never recovers by itself. A
                // caller blocked in Dispense is released.
                payoutText = ex.Message;
                paying = false;
                UpdateStatus(DeviceStatus.Fatal, ex.Message);
            }
        }

        /// <summary>
        /// Asks the hopper for the next batch of at most 200 coins. The event counter is read
        /// first, so that the status polls can tell this batch from the one before.
        /// </summary>
        /// <returns>False when the hopper refused or did not answer.</returns>
        private bool StartBatch()
        {
            byte coinsRemaining, coinsPaid, coinsUnpaid;
            if (cctalk_RequestHopperStatus(ref bus, slave, out lastEventCounter, out coinsRemaining, out coinsPaid, out coinsUnpaid, enc) != 0)
            {
                return false;
            }

            // Paid counts from the hopper are per command, so the baseline restarts at zero.
            lastCurrentPaid = 0;

            int batch = Math.Min(itemstopay - paid, MaxBatch);
            return cctalk_DispenseHopperCoins(ref bus, slave, serialNumber, (byte)batch, enc) == 0;
        }

        /// <summary>
        /// Takes the coins reported paid by the current batch that were not counted yet off the
        /// item store and raises ItemDispensed once for each. For example, reports of 3 then 7
        /// give 3 then 4 events.
        /// </summary>
        private void CountCoinsPaid(int count)
        {
            if (count <= lastCurrentPaid)
            {
                return;
            }

            int itemsPaid = count - lastCurrentPaid;
            lastCurrentPaid = count;

            // The store never goes below zero. If more coins are reported than recorded, count
            // and value are both set to zero.
            if (dispenserItem.ItemStore.NumItems >= itemsPaid)
            {
                dispenserItem.ItemStore.NumItems -= itemsPaid;
                dispenserItem.ItemStore.ValItems -= (itemsPaid * dispenserItem.Value);
            }
            else
            {
                dispenserItem.ItemStore.NumItems = 0;
                dispenserItem.ItemStore.ValItems = 0;
            }

            while (itemsPaid-- >= 1)
            {
                paid++;

                if (ItemDispensed != null)
                {
                    ItemDispensed(this, new ItemDispensedArgs(this, dispenserItem.Id));
                }
            }
        }

        /// <summary>
        /// Ends the payout: clearing paying releases the thread blocked in Dispense.
        /// </summary>
        private void EndPayout(string text)
        {
            payoutText = text;
            paying = false;
            nextTick = Environment.TickCount;
            UpdateStatus(DeviceStatus.Idle, string.Empty);
        }

        /// <summary>
        /// Blocks the caller until the pump finishes. Data is an int value in currency units, or
        /// 9999 to empty the hopper. At most 600 coins are paid in one call.
        /// </summary>
        public override DispenseResult Dispense(DispenseArgs dispenseArgs)
        {
            DispenseResult dispenseResult = new DispenseResult();
            bool started = false;

            try
            {
                DispenserItem item = null;

                if (dispenseArgs.itemId == 0)
                {
                    // An itemId of 0 selects the first item, the one the hopper pays.
                    item = DispenserItems.Count > 0 ? DispenserItems[0] : null;
                }
                else
                {
                    item = DispenserItems.Find(i => i.Id == dispenseArgs.itemId);
                }

                if (item == null)
                {
                    throw new Exception(string.Format("Unable to find itemId {0}", dispenseArgs.itemId));
                }

                int dispenseValue = (int)dispenseArgs.Data;
                int numItemsToDispense;

                // If a magic value of 9999 is passed in we empty the hopper
                if (dispenseValue == 9999)
                {
                    numItemsToDispense = 9999;
                }
                else
                {
                    // Integer division drops any remainder smaller than one coin. For example, 250
                    // with a coin value of 100 pays 2 coins.
                    numItemsToDispense = dispenseValue / item.Value;

                    if (numItemsToDispense > 600)
                    {
                        throw new Exception(string.Format("ItemsToPay too large: {0}", numItemsToDispense));
                    }

                    if (numItemsToDispense < 0)
                    {
                        throw new Exception(string.Format("ItemsToPay invalid: {0}", numItemsToDispense));
                    }
                }

                // Checking and setting paying under one lock lets only one caller start a payout;
                // a second caller is refused and leaves the first one's payout alone.
                lock (dispenseLock)
                {
                    if (paying)
                    {
                        throw new Exception("Already paying");
                    }

                    if (!IsUsable())
                    {
                        throw new Exception("Device not ready");
                    }

                    paid = 0;
                    empty = false;
                    payoutText = string.Empty;
                    itemstopay = numItemsToDispense;
                    started = true;
                    paying = true;
                    nextTick = Environment.TickCount;
                }

                while (paying)
                {
                    Thread.Sleep(100);
                }

                dispenseResult.Empty = empty;

                // Success requires an exact coin count. An empty hopper or a stopped payout gives
                // false, with Empty telling the two apart.
                if (paid != numItemsToDispense)
                {
                    dispenseResult.Success = false;
                    dispenseResult.ResultText = payoutText;
                }
                else
                {
                    dispenseResult.Success = true;
                    dispenseResult.ResultText = "OK";
                }
            }
            catch (Exception ex)
            {
                dispenseResult.Success = false;
                dispenseResult.ResultText = "Exception: " + ex.Message;
            }
            finally
            {
                // Only the call that started the payout clears the flag.
                if (started)
                {
                    paying = false;
                }
            }

            return dispenseResult;
        }

        /// <summary>
        /// Returns -1 when no item has this id.
        /// </summary>
        public int GetMaxItems(int itemId)
        {
            foreach (DispenserItem item in DispenserItems)
            {
                if (item.Id == itemId)
                {
                    return item.ItemStore.MaxItems;
                }
            }
            return -1;
        }

        /// <summary>
        /// Returns -1 when no item has this id.
        /// </summary>
        public int GetNumItems(int itemId)
        {
            foreach (DispenserItem item in DispenserItems)
            {
                if (item.Id == itemId)
                {
                    return item.ItemStore.NumItems;
                }
            }
            return -1;
        }

        /// <summary>
        /// Sets the count and value of every item with a matching id. A ccTalk hopper keeps no
        /// coin count of its own, so nothing is sent to it.
        /// </summary>
        public void SetNumItems(int itemId, int nitems)
        {
            foreach (DispenserItem item in DispenserItems)
            {
                if (item.Id == itemId)
                {
                    item.ItemStore.NumItems = nitems;
                    item.ItemStore.ValItems = nitems * item.Value;
                }
            }
        }

        /// <summary>
        /// Uses only the first item. The request is rounded down to whole coins and capped by the
        /// stored value. For example, 370 with coin value 50 and 200 stored gives 200.
        /// </summary>
        public DispensabilityResult DetermineDispensability(object dispensabilityObject)
        {
            if (dispensabilityObject is int)
            {
                int dispenseValue = (int)dispensabilityObject;

                DispenserItem item = DispenserItems[0];

                dispenseValue = (dispenseValue / item.Value) * item.Value;

                int dispensableValue = Math.Min(item.ItemStore.NumItems * item.Value, dispenseValue);

                return new DispensabilityResult
                {
                    IsDispensable = dispensableValue > 0,
                    DispensableValue = dispensableValue,
                };
            }

            return new DispensabilityResult
            {
                ResultText = "Invalid parameter",
            };
        }
    }
}
