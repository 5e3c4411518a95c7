/*
 * Drives a coin hopper on a parent Efco device through a timed state machine advanced by Pump, and
 * runs blocking payouts requested through Dispense. Pump moves the device from Starting through
 * Opened, Initializing and Initialized to Idle. From Idle it goes into Dispense and Dispensing
 * whenever the paying flag is set, and back to Idle when the hopper reports the payout finished or
 * empty. Dispense and PumpOne share paying, paid, itemstopay and empty: Dispense sets them and
 * then sleeps until the state machine clears paying, so Pump has to keep being called elsewhere
 * while Dispense waits. The first entry of DispenserItems is the one the hopper pays out, and its
 * item store is kept in step with the hopper float.
 */
namespace Telririx.Unit.Devices
{
    using System;
    using System.Collections.Generic;
    using Telririx.Unit.Shell.Interfaces;


    /// <summary>
    /// DispenserItems needs at least one item, created through CreateDispenserItem, before the pump
    /// reaches Initializing, since that step and Dispense with itemId 0 both read
    /// DispenserItems[0].
    /// </summary>
    public class EfcoCoinDispenser : Dispenser, IDispenser
    {
        bool run;
        int lastTick = 0;
        bool enabled;

        /// <summary>
        /// Tick count of next eg. poll
        /// </summary>
        int nextTick;
        /// <summary>
        /// Delay between Idle polls; starts at 200 and is set to 500 once the device reaches
        /// Initializing.
        /// </summary>
        int pollInterval = 200; // ms

        IntPtr bus;
        int enc;

        /// <summary>
        /// Item picked in Initializing, always DispenserItems[0]; Dispensing counts paid coins
        /// against its store and raises ItemDispensed with its Id.
        /// </summary>
        DispenserItem dispenserItem;
        /// <summary>
        /// Hopper index parsed from the configuration string and passed to every EfcoLib hopper
        /// call.
        /// </summary>
        int dispenserIndex;
        /// <summary>
        /// Paid count already credited within the current payout batch; it is reset to 0 whenever a
        /// new HopperPayout batch starts, so payStatus.Paid is read as a count within one batch.
        /// </summary>
        int lastCurrentPaid = 0;

        /// <summary>
        /// NumItems last sent to the hopper with HopperFloatSet; Idle resends whenever the store
        /// differs, for example after SetNumItems.
        /// </summary>
        int lastFloatValue = 0;

        /// <summary>
        /// Filled by reference from EfcoLib.PayStatus in the Dispense and Dispensing steps.
        /// </summary>
        EfcoCctalkLibTypes.PAY_STATUS payStatus;

        /// <summary>
        /// Set by Dispense to request a payout; cleared by the Dispensing step when done and by
        /// Dispense's finally block.
        /// </summary>
        bool paying;
        /// <summary>
        /// Coins counted so far for the current request, summed over all batches.
        /// </summary>
        int paid;
        int itemstopay;
        int valuetopay;

        /// <summary>
        /// Set when the hopper ends a payout with PayoutResult -1; copied into
        /// DispenseResult.Empty.
        /// </summary>
        bool empty;

        public event ItemDispensedHandler ItemDispensed;

        public EfcoCoinDispenser()
        {
            this.DispenserItems = new List<DispenserItem>();
        }

        /// <summary>
        /// Initialize
        /// </summary>
        /// <param name="id">unique id of the device</param>
        /// <param name="type">internal type of device</param>
        /// <param name="model">internal model of the device</param>
        /// <param name="name">name of device</param>
        /// <param name="parentDevice">parent device of this device</param>
        /// <param name="configuration">configuration info for the device</param>
        public override void Initialize(int id, DeviceType type, DeviceModel model, string name,
            IDevice parentDevice, object configuration)
        {
            base.Initialize(id, type, model, name, parentDevice, configuration);

            // The configuration is cast to string and parsed as the hopper index; an unparseable
            // value leaves the device Fatal, and Start, which needs Stopped, then never starts it.
            if (int.TryParse((string)configuration, out this.dispenserIndex))
            {
                this.UpdateStatus(DeviceStatus.Stopped, string.Empty);
            }
            else
            {
                this.UpdateStatus(DeviceStatus.Fatal, "Cannot parse address");
            }
        }

        public override void Dispose()
        {
            this.ItemDispensed = null;
        }

        /// <summary>
        /// Dispense counts as functional as well as Idle, while Dispensing does not.
        /// </summary>
        public override bool IsFunctional()
        {
            switch (this.Status)
            {
                case DeviceStatus.Idle:
                case DeviceStatus.Dispense:
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Dispense requires this, so a new payout is refused while an earlier one is in Dispense
        /// or Dispensing.
        /// </summary>
        public override bool IsUsable()
        {
            return (this.Status == DeviceStatus.Idle);
        }

        void printf(string format, params object[] args)
        {
        }

        public List<DispenserItem> DispenserItems { get; set; }

        /// <summary>
        /// Create a specific item that can be dispensed
        /// </summary>
        /// <param name="type">type of item</param>
        /// <param name="id">unique id of the item</param>
        /// <param name="value">value of the item to dispense</param>
        /// <param name="itemStore">number of items in the floats</param>
        public DispenserItem CreateDispenserItem(DispenserItemType type, int id, int value, IItemStore itemStore)
        {
            // Order matters: the item at index 0 is the one the hopper pays out.
            DispenserItem dispenserItem = new DispenserItem(type, id, value, itemStore);
            this.DispenserItems.Add(dispenserItem);
            return dispenserItem;
        }

        /// <summary>
        /// Start devices
        /// </summary>
        public override void Start()
        {
            // Only a Stopped device starts; nextTick is set to now so the next Pump handles
            // Starting at once.
            if (this.Status == DeviceStatus.Stopped)
            {
                this.nextTick = Environment.TickCount;
                this.UpdateStatus(DeviceStatus.Starting, string.Empty);
            }
        }

        /// <summary>
        /// Stop devices
        /// </summary>
        public override void Stop()
        {
            // The pump completes the move to Stopped on its next due tick.
            if (this.Status != DeviceStatus.Stopped)
            {
                this.UpdateStatus(DeviceStatus.Stopping, string.Empty);
            }
        }

        /// <summary>
        /// Enable the dispenser
        /// </summary>
        public override void Enable()
        {
            // Only read by the Initialized step, which waits for this before going Idle.
            this.enabled = true;
        }

        public override void Pump()
        {
            this.PumpOne();
        }


        enum MessageSource
        {
            EfcoCoinDispenser,
        }

        void LogMessage(MessageSource messageSource, string description)
        {
        }

        /// <summary>
        /// Runs at most one state step per call, and only once nextTick is due; each step sets when
        /// the next one is due, 5000 ms later unless the case overrides it. Any exception in a step
        /// moves the device to Fatal with the exception message.
        /// </summary>
        void PumpOne()
        {
            int startingTick = Environment.TickCount;

            if (this.lastTick != 0)
            {
                int processTime = this.lastTick;
            }

            this.lastTick = Environment.TickCount;

            try
            {
                // Unchecked subtraction keeps the due check right across the wrap of
                // Environment.TickCount: with nextTick at int.MaxValue - 10 and the count wrapped
                // to int.MinValue + 5, the difference is 16, so the step is due.
                if (unchecked(Environment.TickCount - this.nextTick) >= 0)
                {
                    this.nextTick = Environment.TickCount + 5000;

                    switch (this.Status)
                    {
                        case DeviceStatus.Stopped:
                            break;
                        case DeviceStatus.Starting:
                            // Waits for the parent Efco device, rechecking every 500 ms.
                            if (this.ParentDevice.IsFunctional())
                            {
                                this.UpdateStatus(DeviceStatus.Opened, string.Empty);
                                this.nextTick = Environment.TickCount;
                            }
                            else
                            {
                                this.nextTick = Environment.TickCount + 500;
                            }
                            break;
                        case DeviceStatus.Opened:
                            this.UpdateStatus(DeviceStatus.Initializing, string.Empty);
                            this.nextTick = Environment.TickCount;
                            break;

                        case DeviceStatus.Initializing:

                            this.pollInterval = 500;

                            Efco efcoParent = (Efco)(this.ParentDevice);

                            LogMessage(MessageSource.EfcoCoinDispenser, string.Format("dispenserIndex: {0}", this.dispenserIndex));

                            int dispenserAddress = efcoParent.EfcoLib.HopperAddress(this.dispenserIndex);
                            LogMessage(MessageSource.EfcoCoinDispenser, string.Format("dispenserAddress: {0}", dispenserAddress));

                            // A negative address leaves the device in Initializing, retried after
                            // the default 5000 ms.
                            if (dispenserAddress < 0)
                            {
                                break;
                            }

                            // Throws if no item was created, which the catch turns into Fatal.
                            this.dispenserItem = this.DispenserItems[0];
                            // Records the current store count as already synced so Idle does not
                            // resend it at once.
                            this.lastFloatValue = this.dispenserItem.ItemStore.NumItems;

                            // Now we're ready
                            this.Version = "1.0";
                            this.UpdateStatus(DeviceStatus.Initialized, string.Empty);
                            this.nextTick = Environment.TickCount;
                            break;

                        case DeviceStatus.Initialized:
                            // Only once enabled do we become idle
                            if (this.enabled)
                            {
                                this.UpdateStatus(DeviceStatus.Idle, string.Empty);
                                this.nextTick = Environment.TickCount;
                            }
                            // Until Enable is called, this check repeats after the default 5000
                            // ms.
                            break;

                        case DeviceStatus.Idle:
                            // Ready...
                            if (this.dispenserItem.ItemStore.NumItems != this.lastFloatValue)
                            {
                                ((Efco)(this.ParentDevice)).EfcoLib.HopperFloatSet(this.dispenserIndex, this.dispenserItem.ItemStore.NumItems);
                                // Remembered so the hopper float is only set again when the store
                                // count changes.
                                this.lastFloatValue = this.dispenserItem.ItemStore.NumItems;
                            }

                            // A request from Dispense moves to the Dispense step after 100 ms;
                            // otherwise Idle polls again after pollInterval.
                            if (this.paying)
                            {
                                this.UpdateStatus(DeviceStatus.Dispense, string.Empty);
                                this.nextTick = Environment.TickCount + 100;
                            }
                            else
                            {
                                this.nextTick = Environment.TickCount + this.pollInterval;
                            }
                            break;

                        case DeviceStatus.Dispense:
                            {
                                Efco efco = (Efco)(this.ParentDevice);

                                // Status is read before the batch starts; lastCurrentPaid is then
                                // zeroed because the new batch's Paid count starts from nothing.
                                efco.EfcoLib.PayStatus(ref this.payStatus);

                                this.lastCurrentPaid = 0;

                                // At most 200 coins are asked for per HopperPayout batch and
                                // Dispensing issues the rest: 450 coins go out as batches of 200,
                                // 200 and 50.
                                if (this.itemstopay > 200)
                                {
                                    efco.EfcoLib.HopperPayout(this.dispenserIndex, 200);
                                }
                                else
                                {
                                    efco.EfcoLib.HopperPayout(this.dispenserIndex, this.itemstopay);
                                }

                                this.nextTick = Environment.TickCount + 500;
                                this.UpdateStatus(DeviceStatus.Dispensing, string.Empty);
                            }
                            break;
                        case DeviceStatus.Dispensing:
                            {
                                // Set first so every exit from this case, including the early
                                // break while coins are still moving, polls again in 500 ms.
                                this.nextTick = Environment.TickCount + 500;

                                Efco efco = (Efco)(this.ParentDevice);
                                efco.EfcoLib.PayStatus(ref this.payStatus);

                                LogMessage(MessageSource.EfcoCoinDispenser, string.Format("payStatus ..."));
                                LogMessage(MessageSource.EfcoCoinDispenser, string.Format("... Denomination: {0}", this.payStatus.Denomination));
                                LogMessage(MessageSource.EfcoCoinDispenser, string.Format("... ToPay: {0}", this.payStatus.ToPay));
                                LogMessage(MessageSource.EfcoCoinDispenser, string.Format("... LeftToPay: {0}", this.payStatus.LeftToPay));
                                LogMessage(MessageSource.EfcoCoinDispenser, string.Format("... Paid: {0}", this.payStatus.Paid));
                                LogMessage(MessageSource.EfcoCoinDispenser, string.Format("... PayType: {0}", this.payStatus.PayType));
                                LogMessage(MessageSource.EfcoCoinDispenser, string.Format("... Status: {0}", this.payStatus.Status));
                                LogMessage(MessageSource.EfcoCoinDispenser, string.Format("... PayoutResult: {0}", this.payStatus.PayoutResult));
                                LogMessage(MessageSource.EfcoCoinDispenser, string.Format("... PayoutInProgress: {0}", this.payStatus.PayoutInProgress));
                                LogMessage(MessageSource.EfcoCoinDispenser, string.Format("lastCount ...{0}", this.lastCurrentPaid));

                                bool breakWhile = false;

                                // Only the rise in Paid since the last poll is credited: if Paid
                                // reads 3 and then 7, the two polls credit 3 and then 4 coins.
                                int count = this.payStatus.Paid;
                                if (count > this.lastCurrentPaid)
                                {
                                    int newPaidToUpdate = count - this.lastCurrentPaid;
                                    this.lastCurrentPaid = count;

                                    if (this.dispenserItem != null)
                                    {
                                        int itemsPaid = newPaidToUpdate;

                                        // The store loses the coins paid and their value; if it
                                        // holds fewer than that, both counts are set to 0 instead
                                        // of going negative.
                                        if (this.dispenserItem.ItemStore.NumItems >= itemsPaid)
                                        {
                                            this.dispenserItem.ItemStore.NumItems -= itemsPaid;
                                            this.dispenserItem.ItemStore.ValItems -= (itemsPaid * this.dispenserItem.Value);
                                        }
                                        else
                                        {
                                            this.dispenserItem.ItemStore.NumItems = 0;
                                            this.dispenserItem.ItemStore.ValItems = 0;
                                        }

                                        // One paid increment and one ItemDispensed event per coin,
                                        // each carrying the Id of the pumped item.
                                        while (itemsPaid-- >= 1)
                                        {
                                            this.paid++;

                                            if (this.ItemDispensed != null)
                                            {
                                                ItemDispensedArgs itemDispensedArgs = new ItemDispensedArgs(this, this.dispenserItem.Id);
                                                this.ItemDispensed(this, itemDispensedArgs);
                                            }
                                        }
                                    }
                                }

                                // Nothing further is decided until the hopper reports the batch is
                                // no longer in progress.
                                if (!this.payStatus.PayoutInProgress)
                                {
                                    // A PayoutResult of -1 ends the request and marks it empty,
                                    // however many coins were paid.
                                    if (this.payStatus.PayoutResult == -1)
                                    {
                                        // Dispenser empty
                                        breakWhile = true;
                                        this.empty = true;
                                    }
                                    else
                                    {
                                        // Short of the total, a new batch of up to 200 coins
                                        // starts, the next poll waits 1000 ms, and the state stays
                                        // Dispensing.
                                        if (this.paid < this.itemstopay)
                                        {
                                            // need to pay some more
                                            this.lastCurrentPaid = 0;
                                            int change = this.itemstopay - this.paid;
                                            if (change > 200)
                                            {
                                                efco.EfcoLib.HopperPayout(this.dispenserIndex, 200);
                                            }
                                            else
                                            {
                                                efco.EfcoLib.HopperPayout(this.dispenserIndex, change);
                                            }

                                            this.nextTick = Environment.TickCount + 1000;
                                            break;
                                        }

                                        // finished dispensing
                                        breakWhile = true;
                                    }
                                }

                                // While the batch is still running, the state stays Dispensing.
                                if (!breakWhile)
                                {
                                    break;
                                }

                                // Clearing paying releases the waiting Dispense call.
                                this.paying = false;
                                this.nextTick = Environment.TickCount;
                                this.UpdateStatus(DeviceStatus.Idle, string.Empty);
                            }
                            break;

                        case DeviceStatus.Stopping:
                            this.nextTick = Environment.TickCount + 100;
                            this.UpdateStatus(DeviceStatus.Stopped, string.Empty);
                            break;
                        case DeviceStatus.Fatal:
                            // Fatal has no exit in the pump; it only slows the checks to every 10
                            // s.
                            this.nextTick = Environment.TickCount + 10000;
                            break;
                    }
                }

            }
            catch (Exception ex)
            {
                this.UpdateStatus(DeviceStatus.Fatal, ex.Message);
            }
        }


        /// <summary>
        /// Blocks the calling thread until the pump ends the payout, then reports whether the coins
        /// counted match the request; errors come back in ResultText instead of being thrown.
        /// </summary>
        public override DispenseResult Dispense(DispenseArgs dispenseArgs)
        {
            DispenseResult dispenseResult = new DispenseResult();
            // Set only after the Already paying check, so a call refused for that reason leaves
            // the flag of the payout in progress untouched.
            bool claimed = false;

            try
            {
                if (this.paying)
                {
                    throw new Exception("Already paying");
                }

                claimed = true;

                if (!this.IsUsable())
                {
                    throw new Exception("Device not ready");
                }

                DispenserItem dispenserItem = null;

                // itemId 0 selects the first item; any other id must match an item's Id, or the
                // call fails.
                if (dispenseArgs.itemId == 0)
                {
                    dispenserItem = this.DispenserItems[0];
                }
                else
                {
                    foreach (DispenserItem item in this.DispenserItems)
                    {
                        if (dispenseArgs.itemId == item.Id)
                        {
                            dispenserItem = item;
                            break;
                        }
                    }
                }

                if (dispenserItem == null)
                {
                    throw new Exception(string.Format("Unable to find itemId {0}", dispenseArgs.itemId));
                }

                // Data must box an int, since the cast throws otherwise and the catch reports it.
                int dispenseValue = (int)dispenseArgs.Data;
                int numItemsToDispense = dispenseValue;

                // If a magic value of 9999 is passed in we empty the hopper
                //
                if (dispenseValue == 9999)
                { 
                    // 9999 is taken as a coin count, not a value, and bypasses the 0 to 600 limit;
                    // numItemsToDispense stays 9999, so Success is true only if exactly 9999 coins
                    // were counted.
                    paid = 0;
                    empty = false;
                    itemstopay = 9999;
                    valuetopay = 9999 * dispenserItem.Value;
                    paying = true;
                    this.nextTick = Environment.TickCount;
                }
                else
                {
                    // Truncates to whole coins: 275 with a coin value of 50 gives 5 coins, so 250
                    // is paid.
                    numItemsToDispense = dispenseValue / dispenserItem.Value;

                    if (numItemsToDispense > 600)
                    {
                        throw new Exception(string.Format("ItemsToPay too large: {0}", numItemsToDispense));
                    }

                    if (numItemsToDispense < 0)
                    {
                        throw new Exception(string.Format("ItemsToPay invalid: {0}", numItemsToDispense));
                    }

                    paid = 0;
                    empty = false;
                    itemstopay = numItemsToDispense;
                    valuetopay = numItemsToDispense * dispenserItem.Value;
                    // paying is set after the counters it guards, and nextTick is set to now so
                    // the Idle step acts on the next Pump.
                    paying = true;
                    this.nextTick = Environment.TickCount;
                }

                int dispenseStarted = Environment.TickCount;

                // Rechecked every 100 ms; the pump, called elsewhere, clears paying, and the wait
                // also ends once IsStoppedOrFatal returns true.
                while (paying && !this.IsStoppedOrFatal())
                {
                    System.Threading.Thread.Sleep(100);
                }

                dispenseResult.Empty = empty;

                // Any shortfall is reported as a failure; Empty shows whether the hopper ran out.
                if (paid != numItemsToDispense)
                {
                    dispenseResult.Success = false; // jam
                    dispenseResult.ResultText = "TBA";
                }
                else
                {
                    dispenseResult.Success = true;  // success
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
                // The finally block clears paying once this call has claimed it, including after
                // the early "Device not ready" throw.
                if (claimed)
                {
                    this.paying = false;
                }
            }

            return dispenseResult;
        }


        public int GetMaxItems(int itemId)
        {
            // Stays -1 when no item has the id.
            int maxItems = -1;

            foreach (DispenserItem item in this.DispenserItems)
            {
                if (item.Id == itemId)
                {
                    maxItems = item.ItemStore.MaxItems;
                    break;
                }
            }

            return maxItems;
        }

        public int GetNumItems(int itemId)
        {
            // Returns the first match's count, or -1 when no item has the id.
            foreach (DispenserItem item in this.DispenserItems)
            {
                if (item.Id == itemId)
                {
                    return item.ItemStore.NumItems;
                }
            }
            return -1;
        }

        public void SetNumItems(int itemId, int nitems)
        {
            foreach (DispenserItem item in this.DispenserItems)
            {
                if (item.Id == itemId)
                {
                    // Every item with the id is updated and its ValItems recomputed; for the
                    // pumped item, the Idle step then pushes the new count to the hopper through
                    // HopperFloatSet.
                    item.ItemStore.NumItems = nitems;
                    item.ItemStore.ValItems = nitems * item.Value;
                }
            }
        }

        public DispensabilityResult DetermineDispensability(object dispensabilityObject)
        {
            // Only an int is accepted; other input returns a result with just ResultText set.
            if (dispensabilityObject is int)
            {
                int dispenseValue = (int)dispensabilityObject;

                DispenserItem dispenserItem = this.DispenserItems[0];

                // Rounds down to whole coins of the first item and caps at its stored value: with
                // a coin value of 100, a request of 350 and 200 in store, the result is 200 and
                // dispensable.
                dispenseValue = (dispenseValue / dispenserItem.Value) * dispenserItem.Value;

                int dispensableValue = Math.Min(dispenserItem.ItemStore.ValItems, dispenseValue);

                return
                    new DispensabilityResult
                    {
                        IsDispensable = dispensableValue > 0,
                        DispensableValue = dispensableValue,
                    };
            }

            return
                new DispensabilityResult
                {
                    ResultText = "Invalid parameter",
                };
        }
    }
}
