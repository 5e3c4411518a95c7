/*
 * Drives a coin payout unit through the parent board as a timed state machine advanced by Pump,
 * using the same Starting to Idle sequence as the acceptor. Dispense runs on the caller's thread:
 * it checks the request, fills the shared payout fields, sets paying and then sleeps until paying
 * clears. Pump must therefore run on another thread meanwhile. Idle sees paying and moves to
 * Dispense, which records a paid-value baseline and starts the payout on the parent. Dispensing
 * polls the payout status and paid total, turns each rise into whole coins, lowers the item store,
 * resyncs the float and raises ItemDispensed. When the status stops being PAY_PAYING, it clears
 * paying and returns to Idle.
 */
using System;
using System.Collections.Generic;

using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Devices
{
    public class GwhPaylinkCoinDispenser : Dispenser, IDispenser
    {
        bool                    run;
        int                     lastTick;
        bool                    enabled;
        int                     nextTick;
        /// <summary>
        /// Initialize replaces this default; TryParse sets it to 0 when the parse fails.
        /// </summary>
        int                     slave = 3;
        IntPtr                  bus;
        /// <summary>
        /// Initializing changes this to 500.
        /// </summary>
        int                     pollInterval = 200;

        //Particular
        private int enc;
        /// <summary>
        /// -1 never equals a real item count, so the first SyncFloat after initialization always
        /// sends the float.
        /// </summary>
        private int lastNumItems = -1;
        public event ItemDispensedHandler ItemDispensed;

        /// <summary>
        /// Set at Initializing to the first configured item. Payout, store updates and float sync
        /// all use it, whichever itemId Dispense was given.
        /// </summary>
        DispenserItem dispenserItem;
        /// <summary>
        /// Never assigned in this class, so every parent call uses index 0.
        /// </summary>
        int dispenserIndex;
        /// <summary>
        /// Parent paid total at payout start, and after each counted rise; only increases over it
        /// count as coins paid.
        /// </summary>
        int lastCurrentPaid;

        /// <summary>
        /// Handshake between Dispense and the pump. Dispense sets it to start a payout, and
        /// Dispensing clears it when the payout ends, which releases the waiting caller.
        /// </summary>
        bool paying;
        /// <summary>
        /// Coins paid out in the current payout; Dispense compares it with the requested count.
        /// </summary>
        int paid;
        int itemstopay;
        int valuetopay;

        /// <summary>
        /// Set when the payout ends with PAY_EMPTY and reported in DispenseResult.Empty.
        /// </summary>
        bool empty;
        public GwhPaylinkCoinDispenser()
        {
            DispenserItems = new List<DispenserItem>();
        }

        /// <summary>
        /// Same address rule as the acceptor: a non-string configuration throws, and an unparsable
        /// one leaves the device Fatal.
        /// </summary>
        public override void Initialize(int id, DeviceType type, DeviceModel model, string name, IDevice parentDevice, object configuration)
        {
            base.Initialize(id, type, model, name, parentDevice, configuration);

            if (Int32.TryParse((string)configuration, out slave))
                UpdateStatus(DeviceStatus.Stopped, string.Empty);
            else
                UpdateStatus(DeviceStatus.Fatal, "Cannot parse address");
        }
        public override void Dispose()
        {
            this.ItemDispensed = null;
        }
        /// <summary>
        /// Dispensing counts as functional, so a payout in progress does not make the parent treat
        /// this device as failed.
        /// </summary>
        public override bool IsFunctional()
        {
            switch (this.Status)
            {
                case DeviceStatus.Idle:
                case DeviceStatus.Dispensing:
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Dispense requires exactly Idle, so a second payout cannot start while one is running.
        /// </summary>
        public override bool IsUsable()
        {
            return (this.Status == DeviceStatus.Idle);
        }

        void printf(String format, params Object[] args)
        {
        }
        #region IDispenser
        public List<DispenserItem> DispenserItems { get; set; }
        /// <summary>
        /// Order matters, because Initializing takes index 0. With an empty list that step throws
        /// and the device goes Fatal.
        /// </summary>
        public DispenserItem CreateDispenserItem(DispenserItemType type, int id, int value, IItemStore itemStore)
        {
            DispenserItem dispenserItem = new DispenserItem(type, id, value, itemStore);
            DispenserItems.Add(dispenserItem);
            return dispenserItem;
        }

        /// <summary>
        /// Acts only from Stopped and makes the Starting step due at once.
        /// </summary>
        public override void Start()
        {
            if (Status == DeviceStatus.Stopped)
            {
                nextTick = Environment.TickCount;
                UpdateStatus(DeviceStatus.Starting, string.Empty);
            }
        }
        public override void Stop()
        {
            if (Status != DeviceStatus.Stopped)
                UpdateStatus(DeviceStatus.Stopping, string.Empty);
        }
        /// <summary>
        /// Only sets the flag, which Initialized checks before moving to Idle.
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
                // Same wrap-safe due test as the acceptor.
                if (unchecked(Environment.TickCount - nextTick) >= 0)
                {
                    // Default
                    nextTick = Environment.TickCount + 5000;

                    switch (Status)
                    {
                        case DeviceStatus.Stopped:
                            break;

                        case DeviceStatus.Starting:
                            // Retries every 500 ms until the parent device is functional.
                            if (ParentDevice.IsFunctional())
                            {
                                UpdateStatus(DeviceStatus.Opened, string.Empty);
                                nextTick = Environment.TickCount;
                            }
                            else
                                nextTick = Environment.TickCount + 500;
                            break;

                        case DeviceStatus.Opened:
                            UpdateStatus(DeviceStatus.Initializing, string.Empty);
                            nextTick = Environment.TickCount;
                            break;

                        case DeviceStatus.Initializing:
                            // Resetting lastNumItems makes the next SyncFloat resend the float
                            // after a reinitialization.
                            pollInterval = 500;
                            lastNumItems = -1;
                            dispenserItem = DispenserItems[0];
                            UpdateStatus(DeviceStatus.Initialized, string.Empty);
                            nextTick = Environment.TickCount;
                            break;

                        case DeviceStatus.Initialized:
                            // Without Enable the device stays Initialized and checks again after
                            // the 5 s default.
                            if (enabled)
                            {
                                UpdateStatus(DeviceStatus.Idle, string.Empty);
                                nextTick = Environment.TickCount;
                            }
                            break;

                        case DeviceStatus.Idle:
                        {
                            GwhPaylink paylink = (GwhPaylink)this.ParentDevice;
                            // A payout request moves the device to Dispense 100 ms later;
                            // otherwise the float is resynced and the next poll is scheduled.
                            if (paying)
                            {
                                UpdateStatus(DeviceStatus.Dispense, string.Empty);
                                nextTick = Environment.TickCount + 100;
                            }
                            else
                            {
                                SyncFloat(paylink);
                                nextTick = Environment.TickCount + pollInterval;
                            }
                            break;
                        }
                        case DeviceStatus.Dispense:
                        {
                            GwhPaylink paylink = (GwhPaylink)this.ParentDevice;
                            // The baseline is read before the payout starts, so coins paid earlier
                            // are not counted again.
                            lastCurrentPaid = paylink.GetCurrentPaid(dispenserIndex);
                            // Starts the payout on the parent with the coin count and coin value;
                            // a count of 9999 is passed through unchanged.
                            paylink.PayStart(dispenserIndex, itemstopay, dispenserItem.Value);

                            nextTick = Environment.TickCount + 500;
                            UpdateStatus(DeviceStatus.Dispensing, string.Empty);
                            break;
                        }
                        case DeviceStatus.Dispensing:
                        {
                            nextTick = Environment.TickCount + 500;
                            GwhPaylink paylink = (GwhPaylink)this.ParentDevice;
                            PayStatus payStatus = paylink.PayStatus(dispenserIndex);
                            bool continuePaying = false;

                            // Any status other than PAY_PAYING ends the payout after this poll's
                            // coins are counted; PAY_EMPTY also marks the result empty.
                            if (payStatus != PayStatus.PAY_PAYING)
                            {
                                continuePaying = true;
                                if (payStatus == PayStatus.PAY_EMPTY)
                                {
                                    empty = true;
                                }
                            }

                            int currentPaid = paylink.GetCurrentPaid(dispenserIndex);
                            // A paid total that rose from 300 to 500 with coin value 100 gives 2
                            // coins: the store drops by 2, paid rises by 2 and two events are
                            // raised. The baseline moves to the full total, so a part-coin
                            // remainder is not carried into the next poll.
                            if (currentPaid > lastCurrentPaid)
                            {
                                int newPaid = currentPaid - lastCurrentPaid;
                                lastCurrentPaid = currentPaid;

                                // Handle payout
                                DispenserItem item = this.dispenserItem;
                                if (item != null )
                                {
                                    int numItemsPaid = newPaid / item.Value;
                                    // The store count is clamped at 0 rather than allowed to go
                                    // negative.
                                    if (item.ItemStore.NumItems >= numItemsPaid)
                                        item.ItemStore.NumItems -= numItemsPaid;
                                    else
                                        item.ItemStore.NumItems = 0;

                                    // The float is resent after each store change, so the parent
                                    // sees the lowered count during the payout.
                                    SyncFloat(paylink);

                                    while (numItemsPaid >= 1)
                                    {
                                        numItemsPaid--;
                                        paid++;
                                        if (ItemDispensed != null)
                                        {
                                            ItemDispensedArgs eventArgs = new ItemDispensedArgs(this, item.Id);
                                            ItemDispensed(this, eventArgs);
                                        }
                                    }
                                }
                            }

                            // Clearing paying releases the waiting Dispense call, which then reads
                            // paid and empty.
                            if (continuePaying)
                            {
                                paying = false;
                                nextTick = Environment.TickCount;
                                UpdateStatus(DeviceStatus.Idle, string.Empty);
                            }

                            break;
                        }
                        case DeviceStatus.Stopping:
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
                UpdateStatus(DeviceStatus.Fatal, ex.Message);
            }
        }

        /// <summary>
        /// Masks out the bit with value 2 and accepts only when every other bit is zero, so 2
        /// passes and 3 does not.
        /// </summary>
        private static bool OkToDispense(uint testresult)
        {
            uint operationresult = testresult & 0xfffffffd;
            return (operationresult == 0);
        }
        /// <summary>
        /// Pumps every 100 ms for as long as run is true.
        /// </summary>
        private void DriveDevice()
        {
            while (run)
            {
                PumpOne();
                System.Threading.Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Blocks the caller until the payout ends and needs Pump to keep running on another thread
        /// meanwhile. Failures come back in the result text rather than as exceptions.
        /// </summary>
        public override DispenseResult Dispense(DispenseArgs dispenseArgs)
        {
            DispenseResult dispenseResult = new DispenseResult();
            bool claimed = false;

            try
            {
                // A call made while another payout is running is rejected before it claims paying,
                // so it cannot clear the running payout.
                if (paying)
                    throw new Exception("Already paying");

                // From here on, this call owns the payout, so the finally block may clear paying.
                claimed = true;

                if (!this.IsUsable())
                    throw new Exception("Device not ready");

                // Get dispenserItem
                DispenserItem itemToDispense = null;
                foreach (DispenserItem di in this.DispenserItems)
                {
                    if (dispenseArgs.itemId == di.Id)
                    {
                        itemToDispense = di;
                        break;
                    }
                }
                if (itemToDispense == null)
                    throw new Exception(String.Format("Unable to find itemId {0}", dispenseArgs.itemId));

                // Data must be a boxed int, or the cast throws and the error is returned in the
                // result text. With Data 550 and coin value 100, 5 coins are requested and the 50
                // is dropped.
                int numItems = (int)dispenseArgs.Data;
                if (numItems != 9999)
                {
                    numItems = numItems / itemToDispense.Value;
                    // Requests are limited to 0 through 600 coins; 9999 skips both this check and
                    // the division.
                    if (numItems > 600)
                        throw new Exception(String.Format("ItemsToPay too large: {0}", numItems));
                    else if (numItems < 0)
                        throw new Exception(String.Format("ItemsToPay invalid: {0}", numItems));
                }

                // The shared fields are reset before paying is set, because the pump starts the
                // payout as soon as it sees paying. Setting nextTick to now makes that happen on
                // the next Pump.
                paid = 0;
                empty = false;
                itemstopay = numItems;
                valuetopay = numItems * itemToDispense.Value;
                paying = true;
                nextTick = Environment.TickCount;

                int startTick = Environment.TickCount;
                // There is no timeout: this waits for as long as the pump keeps paying set, unless
                // the device goes Fatal or is stopped.
                do
                    System.Threading.Thread.Sleep(100);
                while (paying && !this.IsStoppedOrFatal());

                dispenseResult.Empty = empty;

                // Success requires the coins paid to equal the request exactly; for 9999, this
                // means exactly 9999 coins.
                if (paid != numItems)
                {
                    dispenseResult.Success = false;
                    dispenseResult.ResultText = "TBA";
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
                // Clears paying once this call has claimed it, so a throw before or after the wait
                // cannot leave the device stuck in the paying state.
                if (claimed)
                    paying = false;
            }

            return dispenseResult;
        }
        /// <summary>
        /// Returns -1 when no item has the given id.
        /// </summary>
        public int GetMaxItems(int itemId)
        {
            foreach (DispenserItem di in this.DispenserItems)
            {
                if (di.Id == itemId)
                    return di.ItemStore.MaxItems;
            }
            return -1;
        }
        public int GetNumItems(int itemId)
        {
            foreach (DispenserItem di in this.DispenserItems)
            {
                if (di.Id == itemId)
                    return di.ItemStore.NumItems;
            }
            return -1;
        }
        /// <summary>
        /// Updates every item with the id. For the active item, the next Idle SyncFloat notices the
        /// new count and resends the float.
        /// </summary>
        public void SetNumItems(int itemId, int nitems)
        {
            foreach (DispenserItem di in this.DispenserItems)
            {
                if (di.Id == itemId)
                    di.ItemStore.NumItems = nitems;
            }
        }
        /// <summary>
        /// Sends the float only when the store count differs from the last one sent, so an
        /// unchanged count causes no call to the parent.
        /// </summary>
        private void SyncFloat(GwhPaylink paylink)
        {
            if (lastNumItems != dispenserItem.ItemStore.NumItems)
            {
                lastNumItems = dispenserItem.ItemStore.NumItems;
                paylink.SetFloat(dispenserItem.ItemStore.MaxItems, dispenserItem.ItemStore.NumItems);
            }
        }
        /// <summary>
        /// Rounds the request down to whole coins and caps it by stock. With a request of 730, coin
        /// value 200 and 2 coins in stock, the request becomes 600 and the result is 400. The
        /// method reads dispenserItem, so it needs Initializing to have run first.
        /// </summary>
        public DispensabilityResult DetermineDispensability(object dispensabilityObject)
        {
            if (dispensabilityObject is int)
            {
                int requestedValue = (int)dispensabilityObject;
                requestedValue = (requestedValue / dispenserItem.Value) * dispenserItem.Value;
                int dispensableValue = Math.Min(dispenserItem.ItemStore.NumItems * dispenserItem.Value, requestedValue);

                return new DispensabilityResult() { IsDispensable = dispensableValue > 0, DispensableValue = dispensableValue };
            }
            else
            {
                return new DispensabilityResult() { ResultText = "Invalid parameter" };
            }
        }

        #endregion
    }
}
