/*
 * Drives a coin hopper behind a parent Paylink device as a timed state machine advanced by Pump,
 * moving from Starting through Opened, Initializing and Initialized to Idle. Dispense is meant to
 * run on a thread other than the one calling Pump. It validates the request, stores the item count
 * and sets paying, then blocks. Meanwhile the pump moves Idle to Dispense, starts the payout, and
 * in Dispensing turns rises in the device's paid value into item store decrements and
 * ItemDispensed events until the payout ends. The paying, paid, empty, itemstopay and nextTick
 * fields carry the request between the two threads.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Devices
{
    // DEVICE COIN DISPENSER
    public class PaylinkCoinDispenser : Dispenser, IDispenser
    {
        /// <summary>
        /// Replaced by Initialize with the parsed address, or with 0 when parsing fails.
        /// </summary>
        private int slave = 3;
        /// <summary>
        /// Delay between Idle polls; Initializing sets it to 500 ms.
        /// </summary>
        private int pollInterval = 200;

        /// <summary>
        /// Loop flag for DriveDevice, whose loop runs only while this is true.
        /// </summary>
        private bool run;
        private int lastTick;
        private bool enabled;
        /// <summary>
        /// Tick count at or after which the next state step runs. Each step first pushes it 5000 ms
        /// ahead, and the case that runs may then shorten it.
        /// </summary>
        private int nextTick;

        public event ItemDispensedHandler ItemDispensed;

        private IntPtr bus;

        // DIAGNOSTICS

        private int enc;
        private void printf(string format, params object[] args)
        {
        }

        /////////////////////////////////////////////////////////////////////////////////////////////

        // DevicePaylinkCoinDispenser Constructor

        public PaylinkCoinDispenser()
        {
            this.DispenserItems = new List<DispenserItem>();
        }

        /// <summary>
        /// The configuration must be a string holding an integer address. Null or non-numeric text
        /// sets Fatal, and any other type makes the cast throw.
        /// </summary>
        public override void Initialize(Int32 id, DeviceType type, DeviceModel model, String name, IDevice parentDevice, object configuration)
        {
            base.Initialize(id, type, model, name, parentDevice, configuration);

            // Get configuration

            if (Int32.TryParse((string)configuration, out this.slave))
            {
                // Ready
                UpdateStatus(DeviceStatus.Stopped, string.Empty);
            }
            else
            {
                // Bad address
                UpdateStatus(DeviceStatus.Fatal, "Cannot parse address");
            }
        }

        /// <summary>
        /// Drops all ItemDispensed subscribers.
        /// </summary>
        public override void Dispose()
        {
            this.ItemDispensed = null;
        }

        /// <summary>
        /// Only Initialized and Idle count as functional, so the hopper reports not functional
        /// while in Dispense or Dispensing.
        /// </summary>
        public override bool IsFunctional()
        {
            switch (Status)
            {
                case DeviceStatus.Initialized:
                case DeviceStatus.Idle:
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Dispense refuses any request unless the status is Idle.
        /// </summary>
        public override bool IsUsable()
        {
            return (Status == DeviceStatus.Idle);
        }

        /// <summary>
        /// Paid value read from the device at the last check; any rise above it is turned into
        /// dispensed items.
        /// </summary>
        private int lastCurrentPaid;
        /// <summary>
        /// Set by Dispense to request a payout. It is cleared by the pump when the payout ends and
        /// by Dispense on exit.
        /// </summary>
        private bool paying;
        /// <summary>
        /// Items counted as paid for the current request, compared with the request when Dispense
        /// returns.
        /// </summary>
        private int paid;
        private int itemstopay;
        private int valuetopay;
        /// <summary>
        /// Set when the device reports PAY_EMPTY and returned as DispenseResult.Empty.
        /// </summary>
        private bool empty;

        /// <summary>
        /// Item used by the running payout; the Dispense case always sets it to the first entry in
        /// DispenserItems.
        /// </summary>
        private DispenserItem dispenserItem;
        /// <summary>
        /// Index from FindDispenser, passed to every Paylink call made by the pump.
        /// </summary>
        private int dispenserIndex;

        ///////////////////////////////////////////////////////////////////////

        public List<DispenserItem> DispenserItems { get; set; }

        /// <summary>
        /// Appends without checking the Id. The payout itself only ever uses the first item added.
        /// </summary>
        public DispenserItem CreateDispenserItem(DispenserItemType type,
                                                 Int32 id,
                                                 Int32 value,
                                                 IItemStore itemStore)
        {
            DispenserItem item = new DispenserItem(type, id, value, itemStore);
            this.DispenserItems.Add(item);
            return item;
        }
        /// <summary>
        /// Has an effect only from Stopped. nextTick is set to now so the Starting step runs on the
        /// next Pump.
        /// </summary>
        public override void Start()
        {
            if (this.Status == DeviceStatus.Stopped)
            {
                this.nextTick = System.Environment.TickCount;
                // Starting
                UpdateStatus(DeviceStatus.Starting, String.Empty);
            }
        }

        public override void Stop()
        {
            if (this.Status != DeviceStatus.Stopped)
            {
                // Stopping
                UpdateStatus(DeviceStatus.Stopping, String.Empty);
            }
        }

        /// <summary>
        /// Sets the flag only; the Initialized case picks it up on a later pump step.
        /// </summary>
        public override void Enable()
        {
            this.enabled = true;
        }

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
                // The difference stays non-negative once TickCount has reached nextTick, even
                // across the wrap to negative values, which a plain comparison would get wrong.
                if (unchecked(System.Environment.TickCount - this.nextTick) >= 0)
                {
                    this.nextTick = System.Environment.TickCount + 5000;

                    switch (this.Status)
                    {
                        case DeviceStatus.Stopped:
                            break;

                        case DeviceStatus.Starting:
                            {
                                // Check connection

                                if (ParentDevice.IsFunctional())
                                {
                                    UpdateStatus(DeviceStatus.Opened, String.Empty);
                                    this.nextTick = System.Environment.TickCount;
                                }
                                else
                                {
                                    // The parent is not ready, so the connection check is retried
                                    // in 500 ms.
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



                                Paylink paylink = (Paylink)ParentDevice;
                                // If no dispenser is found or the read fails, the status stays
                                // Initializing and the default 5000 ms delay sets the retry; this
                                // code never moves to a missing status.
                                dispenserIndex = paylink.FindDispenser(this, "GB");
                                if (dispenserIndex >= 0)
                                {
                                    // Read dispenser
                                    int result = paylink.ReadDispenser(this.dispenserIndex);
                                    if (result >= 0)
                                    {
                                        Version = paylink.GetDispenserVersion(dispenserIndex);

                                        UpdateStatus(DeviceStatus.Initialized, String.Empty);
                                        this.nextTick = System.Environment.TickCount;
                                    }
                                }
                            }
                            break;

                        // Without Enable, the break keeps the 5000 ms default, so the flag is
                        // rechecked every 5 seconds.
                        case DeviceStatus.Initialized:

                            ///////////////////////////////////////////////////////////////////////////////
                            // Start polling

                            if (!this.enabled)
                                break;

                            UpdateStatus(DeviceStatus.Idle, String.Empty);
                            this.nextTick = System.Environment.TickCount;
                            break;

                        case DeviceStatus.Idle:
                            // A request from Dispense is seen at once, because Dispense also
                            // resets nextTick to now; the payout then starts 100 ms later.
                            if (paying)
                            {
                                UpdateStatus(DeviceStatus.Dispense, String.Empty);
                                this.nextTick = System.Environment.TickCount + 100;
                                break;                                
                            }

                            this.nextTick = System.Environment.TickCount + this.pollInterval;
                            break;

                        case DeviceStatus.Dispense:
                            {                              
                                // An empty DispenserItems list throws here and moves the device to
                                // Fatal. Otherwise the first item's value goes to PayStart,
                                // whichever item Dispense matched. The paid value read before
                                // PayStart becomes the baseline, so only value paid by this payout
                                // is counted in Dispensing.
                                Paylink paylink = (Paylink)ParentDevice;

                                // we only support one Dispenser Item.
                                dispenserItem = this.DispenserItems[0];

                                // get current value paid.
                                lastCurrentPaid = paylink.GetCurrentPaid(dispenserIndex);

                                int itemstopay = this.itemstopay;

                                paylink.PayStart(dispenserIndex, itemstopay, dispenserItem.Value);

                                this.nextTick = System.Environment.TickCount + 500;
                                UpdateStatus(DeviceStatus.Dispensing, String.Empty);
                            }
                            break;

                        case DeviceStatus.Dispensing:

                            // While the payout lasts, the status and paid value are checked every
                            // 500 ms.
                            this.nextTick = System.Environment.TickCount + 500;

                            Paylink paylink1 = (Paylink)ParentDevice;

                            PayStatus payResult = paylink1.PayStatus(dispenserIndex);
                            bool completed = false;
                            // Any status other than PAY_OK ends the payout after this check. The
                            // paid value is still read below, so coins paid in the last interval
                            // are counted.
                            if (payResult != PayStatus.PAY_OK)
                            {
                                completed = true;
                                if (payResult == PayStatus.PAY_EMPTY)
                                {
                                    this.empty = true;
                                }
                            }

                            int currentpaid = paylink1.GetCurrentPaid(this.dispenserIndex);
                            // For example, with Value 100, lastCurrentPaid 1000 and currentpaid
                            // 1300, valuepaid is 300 and itemspaid is 3. With 1250, itemspaid
                            // would be 2, and the leftover 50 is absorbed into the new baseline
                            // and never counted.
                            if (currentpaid > this.lastCurrentPaid)
                            {                                
                                int valuepaid = currentpaid - this.lastCurrentPaid;

                                // update the last current paid.
                                this.lastCurrentPaid = currentpaid;

                                if (dispenserItem != null)
                                {
                                    int itemspaid = valuepaid / dispenserItem.Value;                                   // remove from Dispenser ItemStore.

                                    // The store is lowered by the items paid, but never below 0.
                                    if (dispenserItem.ItemStore.NumItems >= itemspaid)
                                    {
                                        dispenserItem.ItemStore.NumItems = dispenserItem.ItemStore.NumItems - itemspaid;
                                    }
                                    else
                                    {
                                        dispenserItem.ItemStore.NumItems = 0;
                                    }

                                    // fire an event for each coin paid.

                                    while (itemspaid-- >= 1)
                                    {
                                        // accumulate items paid.
                                        this.paid++;

                                        // fire the ItemDispensed event.
                                        if (ItemDispensed != null)
                                        {
                                            // Each coin adds one to paid and raises ItemDispensed
                                            // once, on the thread calling Pump.
                                            ItemDispensedArgs idArgs = new ItemDispensedArgs(this, dispenserItem.Id);
                                            this.ItemDispensed(this, idArgs);
                                        }
                                    }
                                }
                            }

                            if (completed == true)
                            {
                                // Clearing paying here releases the wait loop in Dispense, and the
                                // status returns to Idle at once.
                                this.paying = false;
                                this.nextTick = System.Environment.TickCount;
                                UpdateStatus(DeviceStatus.Idle, String.Empty);
                            }

                            break;

                        case DeviceStatus.Stopping:
                            {
                                this.nextTick = System.Environment.TickCount + 100;
                                UpdateStatus(DeviceStatus.Stopped, String.Empty);
                            }
                            break;

                        case DeviceStatus.Fatal:
                            // Fatal is only rechecked every 10000 ms. The wait in Dispense ends on
                            // it through IsStoppedOrFatal.
                            this.nextTick = System.Environment.TickCount + 10000;
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions in any step, including an empty DispenserItems list or an item Value
                // of 0 in the division, move the device to Fatal.
                UpdateStatus(DeviceStatus.Fatal, ex.Message);
            }
        }

        private static bool OkToDispense(UInt32 testresult)
        {
            testresult &= (UInt32)4294967293;
            return testresult == 0;
        }



        ///////////////////////////////////////////////////////////////////////

        private void DriveDevice()
        {
            // Pumps every 100 ms on whatever thread calls it, for as long as run stays true.
            while (this.run == true)
            {
                PumpOne();
                Thread.Sleep(100);
            }
        }
        /// <summary>
        /// Dispense blocks the calling thread until the pump thread ends the payout or the device
        /// goes Fatal or is stopped. Another thread must keep calling Pump while it waits, or the
        /// loop below ends only on Stop.
        /// </summary>
        public override DispenseResult Dispense(DispenseArgs dispenseArgs)
        {
            DispenseResult result = new DispenseResult();
            bool claimed = false;
            try
            {
                // A request made while another is running is refused before claimed is set, so the
                // finally block leaves the running payout's flag alone.
                if (this.paying)
                    throw new Exception("Already paying");

                claimed = true;

                // Any status other than Idle is refused. claimed is already true, so finally
                // clears paying, which was false anyway.
                if (!IsUsable())
                    throw new Exception("Device not ready");

                DispenserItem item = null;

                foreach (DispenserItem di in this.DispenserItems)
                {
                    if (dispenseArgs.itemId == di.Id)
                    {
                        item = di;
                        break;
                    }
                }

                if (item == null)
                {
                    throw new Exception(String.Format("Unable to find itemId {0}", dispenseArgs.itemId));
                }

                // Data must be a boxed Int32 holding a value rather than an item count. Any other
                // type makes the unbox throw, and the catch turns that into a failed result.
                Int32 toDispense = (Int32)dispenseArgs.Data;

                // The value 9999 skips the conversion and both limits and is used directly as the
                // item count.
                if (toDispense != 9999)
                {
                    // Integer division drops any part below one item, so 250 with a Value of 100
                    // gives 2 items. A request of more than 600 items, such as 60100 at Value 100,
                    // is refused.
                    toDispense = (toDispense / item.Value);

                    if (toDispense > 600)
                        throw new Exception(String.Format("ItemsToPay too large: {0}", toDispense));

                    if (toDispense < 0)
                        throw new Exception(String.Format("ItemsToPay invalid: {0}", toDispense));
                }

                // set the items to pay.
                this.paid = 0;
                this.empty = false;
                this.itemstopay = toDispense;
                this.valuetopay = toDispense * item.Value;

                // start paying.
                this.paying = true;

                // start tick.
                this.nextTick = System.Environment.TickCount;

                int startTicks = System.Environment.TickCount;

                // Polls every 100 ms with no time limit, ending when the pump clears paying or
                // when IsStoppedOrFatal reports true.
                do
                {
                    Thread.Sleep(100);
                }
                while (this.paying && !this.IsStoppedOrFatal());

                result.Empty = this.empty;

                // Success needs the counted items to equal the request exactly. A request of 5
                // that ends on PAY_EMPTY after 3 coins gives Success false and Empty true.
                if (this.paid != toDispense)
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
            catch (Exception ex)
            {
                result.Success = false;
                // Validation failures and the Data cast end here as Success false, with the
                // exception message as the text.
                result.ResultText = "Exception: " + ex.Message;
            }
            finally
            {
                // paying is cleared on every exit once this call has claimed it, including after
                // an exception, so the next Dispense is not refused.
                if (claimed)
                    this.paying = false;
            }

            return result;
        }

        /// <summary>
        /// Returns -1 when no item has this Id.
        /// </summary>
        public int GetMaxItems(int itemId)
        {
            foreach (DispenserItem di in this.DispenserItems)
            {
                if (di.Id == itemId)
                {
                    return di.ItemStore.MaxItems;
                }
            }

            return -1;
        }

        /// <summary>
        /// Returns -1 when no item has this Id.
        /// </summary>
        public int GetNumItems(int itemId)
        {
            foreach (DispenserItem di in this.DispenserItems)
            {
                if (di.Id == itemId)
                {
                    return di.ItemStore.NumItems;
                }
            }

            return -1;
        }

        /// <summary>
        /// Sets every item with this Id; an unknown Id changes nothing and reports nothing.
        /// </summary>
        public void SetNumItems(int itemId, int nitems)
        {
            foreach (DispenserItem di in this.DispenserItems)
            {
                if (di.Id == itemId)
                {
                    di.ItemStore.NumItems = nitems;
                }
            }
        }


        /// <summary>
        /// Only a boxed Int32 is handled. The request is rounded down to whole items and capped by
        /// what the first item's store holds.
        /// </summary>
        public DispensabilityResult DetermineDispensability(object dispensabilityObject)
        {
            // get an integer from the dispensabilityObject.
            if (dispensabilityObject is Int32)
            {
                // An empty DispenserItems list makes the index below throw straight to the caller,
                // since nothing here catches it.
                Int32 paidValue = (Int32)dispensabilityObject;

                // we only support one Dispenser Item.
                DispenserItem item = DispenserItems[0];

                // For example, 250 with Value 100 rounds to 200. With one coin in store, the
                // available value is min(100, 200) = 100, so IsDispensable is true and
                // DispensableValue is 100. A negative request gives a non-positive value and is
                // not dispensable.
                paidValue = (paidValue / item.Value) * item.Value;

                // What the coins in the store cover, up to the rounded request.
                Int32 valueAvailable = Math.Min(item.ItemStore.NumItems * item.Value, paidValue);

                // only one item!
                return new DispensabilityResult()
                {
                    IsDispensable = valueAvailable > 0,     // we only support one Dispenser Item!
                    DispensableValue = valueAvailable
                };
            }
            // Any other argument type yields a result that carries only the error text.
            return new DispensabilityResult()
            {
                ResultText = "Invalid parameter"
            };

        }
    }
}
