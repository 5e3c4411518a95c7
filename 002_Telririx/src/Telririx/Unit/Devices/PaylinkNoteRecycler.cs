/*
 * Drives a note recycler attached to a Paylink parent device and presents it as both a note
 * acceptor and a note dispenser. Pump advances a status-driven state machine one step whenever the
 * nextTick deadline falls due. The main path runs Starting, Opened, Initializing, Initialized and
 * then Idle. From Idle, payouts branch through Dispense, Dispensing and PleaseTake, and emptying
 * branches through Dump and Dumping. In Idle the pump writes pending per-channel enable and path
 * settings to the acceptor, and turns rising channel counters into ItemAccepted and ItemEscrowed
 * events while updating the item stores. Dispense runs on the caller's thread: it turns the
 * request into a note count, sets the shared fields itemstopay, paid, empty and paying, and then
 * blocks until the pump thread finishes the payout and clears paying.
 */
using System;
using System.Collections.Generic;
using Telririx.Unit.Shell.Interfaces;
namespace Telririx.Unit.Devices
{
    /// <summary>
    /// One physical device serves both interfaces. The acceptor side and the dispenser side share
    /// the Paylink parent, the single status and the coinChannels table built during start-up.
    /// </summary>
    public class PaylinkNoteRecycler : Device, IAcceptor, IDispenser
    {
        /// <summary>
        /// Shared between the Dispense caller and the pump. Dispense sets it to request work, and
        /// the failure and completion branches of the Dispense, PleaseTake, Dump and Dumping states
        /// clear it. While it is set, a second Dispense call is refused with "Already paying".
        /// </summary>
        private bool paying;
        /// <summary>
        /// The number of notes counted out by Dispensing for the current request, reset to 0 by
        /// Dispense. A payout is judged successful only when this equals the requested note count.
        /// </summary>
        private int paid;
        /// <summary>
        /// Either the note count for the current payout, limited to 0..255, or the 9999 request
        /// that Idle routes to Dump instead of Dispense.
        /// </summary>
        private int itemstopay;
        /// <summary>
        /// The note count times the note value, for example 3 notes of 500 give 1500.
        /// </summary>
        private int valuetopay;
        /// <summary>
        /// Cleared by Dispense for each request and set only by PleaseTake when the dispenser
        /// reports PAY_EMPTY. It is returned to the caller as DispenseResult.Empty.
        /// </summary>
        private bool empty;

        /// <summary>
        /// The TickCount at the start of the most recent PumpOne call.
        /// </summary>
        private int lastTick;

        /// <summary>
        /// Set by Enable. It gates the move from Initialized to Idle and the retry out of Missing.
        /// </summary>
        private bool enabled;

        /// <summary>
        /// The address parsed from the configuration string in Initialize. A failed parse leaves
        /// the device in Fatal.
        /// </summary>
        private int slave;
        /// <summary>
        /// The TickCount deadline for the next state step. A state that sets it to the current tick
        /// has its follow-up state run on the very next Pump call.
        /// </summary>
        private int nextTick;
        /// <summary>
        /// The spacing between Idle polls, set to 500 ms in Initializing.
        /// </summary>
        private int pollInterval;

        /// <summary>
        /// Indexed by acceptor channel number and left null until Starting creates it. Every
        /// configuration call made before then finds it null and does nothing.
        /// </summary>
        private CoinChannel[] coinChannels;
        /// <summary>
        /// One bit per channel that Initializing mapped to an acceptor item. Bits are only ever
        /// OR'd in.
        /// </summary>
        private int masterAcceptMask;
        /// <summary>
        /// The acceptor index returned by FindAcceptor; a negative value means none was found and
        /// leads to Missing.
        /// </summary>
        private int acceptorIndex;
        /// <summary>
        /// The dispenser index returned by FindDispenser, used by every payout and dump call to the
        /// parent.
        /// </summary>
        private int dispenserIndex;
        /// <summary>
        /// Stored by ConfigureMasterEnable. Idle sets the acceptor's master enable from the channel
        /// mask instead.
        /// </summary>
        private bool masterEnable;
        /// <summary>
        /// The baseline for counting dispensed notes. Dispense and Dispensing hold a paid total in
        /// it, while Dump and Dumping hold a stored note count.
        /// </summary>
        private int lastCount;
        /// <summary>
        /// The status seen by the previous pump step.
        /// </summary>
        private DeviceStatus lastStatus;
        /// <summary>
        /// The store capacity read during Initializing, returned by GetMaxItems.
        /// </summary>
        private int rc_max_bills_in_recycler;
        /// <summary>
        /// The recycler's note count from the latest hardware read. It is lowered in advance by
        /// Dispense and returned by GetNumItems.
        /// </summary>
        private int rc_num_bills_in_recycler;
        /// <summary>
        /// The id of the dispenser item whose value matches the value the recycler reports. It
        /// stays 0 when no item matches, and dispensed events then carry id 0.
        /// </summary>
        private int rc_itemId;
        /// <summary>
        /// Records the last value passed to SetEscrowMode.
        /// </summary>
        bool escrowModeEnabled;

        #region IAcceptor

        /// <summary>
        /// ItemEscrowed fires from Idle when a channel's escrow count changes to a positive value.
        /// ItemAccepted fires once per accepted note.
        /// </summary>
        public event ItemEscrowedHandler ItemEscrowed;
        public event ItemAcceptedHandler ItemAccepted;

        /// <summary>
        /// The lists are created here so that items can be registered before Initialize and Start.
        /// Initializing reads them to map channels.
        /// </summary>
        public PaylinkNoteRecycler()
        {
            AcceptorItems = new List<AcceptorItem>();
            DispenserItems = new List<DispenserItem>();
        }

        /// <summary>
        /// The base call runs first so that the status updates below apply to an initialised
        /// device. A parsed address leaves the device Stopped and waiting for Start.
        /// </summary>
        public override void Initialize(int id, DeviceType type, DeviceModel model, string name, IDevice parentDevice, object configuration)
        {
            base.Initialize(id, type, model, name, parentDevice, configuration);

            // The configuration is expected to be a string holding the slave address; a non-string
            // throws on the cast rather than reaching Fatal.
            if (int.TryParse((string)configuration, out this.slave))
                this.UpdateStatus(DeviceStatus.Stopped);
            else
                this.UpdateStatus(DeviceStatus.Fatal, "Cannot parse address");

        }

        /// <summary>
        /// Drops every subscriber, so any later pump step raises no events.
        /// </summary>
        public override void Dispose()
        {
            this.ItemEscrowed = null;
            this.ItemAccepted = null;
            ItemDispensed = null;
        }

        /// <summary>
        /// Functional here means busy with a payout, not merely able to run.
        /// </summary>
        public override bool IsFunctional()
        {
            // Idle is usable but reports false here, so IsFunctional and IsUsable are never true
            // together.
            switch (Status)
            {
                case DeviceStatus.Busy:
                case DeviceStatus.Dispensing:
                case DeviceStatus.Dispense:
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Only Idle accepts a Dispense request.
        /// </summary>
        public override bool IsUsable()
        {
            // Every other state, including all payout and dump states, makes Dispense fail with
            // "Device not ready".
            if (Status == DeviceStatus.Idle)
                return true;
            else
                return false;
        }

        private void printf(String format, params object[] args)
        {
        }

        /// <summary>
        /// Channels are matched to these items by value during Initializing, and Idle looks items
        /// up here by id for every event.
        /// </summary>
        public List<AcceptorItem> AcceptorItems { get; set; }

        /// <summary>
        /// Only stores the flag; the acceptor's master enable is set by Idle.
        /// </summary>
        public void ConfigureMasterEnable(bool enable)
        {
            masterEnable = enable;
        }

        /// <summary>
        /// The item must be registered before Initializing runs to take part in channel mapping,
        /// because the mapping only reads this list there. Items added later are picked up only if
        /// the device passes through Initializing again, for example via Missing or Configuring.
        /// </summary>
        public AcceptorItem CreateAcceptorItem(AcceptorItemType type, int id, int value, int credit, int cashboxPath, int dispenserPath,
            bool disabled, IItemStore cashboxItemStore, IItemStore dispenserItemStore)
        {
            AcceptorItem result = new AcceptorItem(type, id, value, credit, cashboxPath, dispenserPath, disabled, 
                cashboxItemStore, dispenserItemStore);
            AcceptorItems.Add(result);
            return result;
        }

        /// <summary>
        /// Enable is applied before path. Both only record required values, which the next Idle
        /// poll compares and writes together.
        /// </summary>
        public void ConfigureAcceptorItem(AcceptorItem item, bool enable, int path)
        {
            ConfigureAcceptorItemEnable(item, enable);
            ConfigureAcceptorItemPath(item, path);
        }

        /// <summary>
        /// Only the required value is recorded, so the call is cheap and can be made from any
        /// thread state. The hardware write happens in Idle.
        /// </summary>
        public void ConfigureAcceptorItemEnable(AcceptorItem item, bool enable)
        {
            // Settings apply only after channels exist, from Starting onward; calls made earlier
            // are lost, and Idle pushes them to the acceptor on its next poll.
            if (coinChannels != null)
            {
                for (int i = 0; i < coinChannels.Length; i++)
                {
                    // More than one channel can carry the same item id, and each of them is
                    // updated.
                    if (coinChannels[i].itemId == item.Id)
                        coinChannels[i].enableRequired = enable ? 1 : 0;
                }
            }
        }

        /// <summary>
        /// The path is narrowed to a byte, so values outside 0..255 wrap; for example 256 is stored
        /// as 0.
        /// </summary>
        public void ConfigureAcceptorItemPath(AcceptorItem item, int path)
        {
            if (coinChannels != null)
            {
                for (int i = 0; i < coinChannels.Length; i++)
                {
                    if (coinChannels[i].itemId == item.Id)
                        coinChannels[i].pathRequired = (byte)path;
                }
            }
        
        }

        /// <summary>
        /// The parent is cast to the concrete Paylink class, so a parent of any other type ends in
        /// the catch below.
        /// </summary>
        public bool SetEncryptionKey(string key)
        {
          try
            {
                // Succeeds only when the parent is a Paylink and it returns a positive result; any
                // exception gives false.
                return ((Paylink)ParentDevice).SetDeviceKey(key) > 0;
            }
            catch (Exception)
            {
                Console.WriteLine("ds");
            }
            return false;
        }

        /// <summary>
        /// The flag is stored and the matching AESImhei call is made at once, whatever the device
        /// status.
        /// </summary>
        public void SetEscrowMode(bool enabled)
        {

            Console.WriteLine("SetEscrowMode");

            escrowModeEnabled = enabled;

            if (escrowModeEnabled)
                AESImhei.EscrowEnable();
            else
                AESImhei.EscrowDisable();
        }

        #endregion

        #region IDispenser

        /// <summary>
        /// Raised once per counted note, by Dispensing with Path 1 and by Dumping with Path left
        /// unset.
        /// </summary>
        public event ItemDispensedHandler ItemDispensed;

        /// <summary>
        /// The first entry is treated as the recycler's note type by Initializing, the Dispense
        /// state and DetermineDispensability.
        /// </summary>
        public List<DispenserItem> DispenserItems { get; set; }

        /// <summary>
        /// Registration order matters: the first item created becomes DispenserItems[0], whose
        /// value and store drive routing, counting and dispensability.
        /// </summary>
        public DispenserItem CreateDispenserItem(DispenserItemType type, int id, int value, IItemStore itemStore)
        {
            DispenserItem result = new DispenserItem(type, id, value, itemStore);
            DispenserItems.Add(result);
            return result;
        }

        /// <summary>
        /// Validates the request, converts a value into a note count and hands the work to the
        /// pump, then waits for it. For example, Data 1500 with a note value of 500 sets itemstopay
        /// to 3 and valuetopay to 1500. The call returns OK only if Dispensing counts exactly 3
        /// notes. Every failure, including the exceptions thrown for validation, comes back as
        /// Success false with the message in ResultText.
        /// </summary>
        public DispenseResult Dispense(DispenseArgs dispenseArgs)
        {
            DispenseResult result = new DispenseResult();
            // Becomes true only after the "Already paying" check. A second caller rejected there
            // therefore does not clear the first caller's flag in the finally block.
            bool claimed = false;

            try
            {
                if (paying)
                    throw new Exception("Already paying");

                claimed = true;

                if (!IsUsable())
                    throw new Exception("Device not ready");

                DispenserItem dispenserItem = null;

                // The first item with a matching id is used.
                foreach (DispenserItem di in this.DispenserItems)
                {
                    if (dispenseArgs.itemId == di.Id)
                    {
                        dispenserItem = di;
                        break;
                    }
                }

                if (dispenserItem == null)
                    throw new Exception(string.Format("Unable to find itemId {0}", dispenseArgs.itemId));

                // Data must hold a boxed int; any other type throws on the unboxing cast. A
                // dispenser item value of 0 makes the division below throw. Either way the
                // exception handler reports the failure.
                int payCount = (int)dispenseArgs.Data;

                // A request of 9999 is passed through undivided and means empty the recycler
                // rather than pay a count; Idle routes it to Dump instead of Dispense.
                if (payCount != 9999)
                {
                    // Integer division drops any remainder: with a note value of 500, a request of
                    // 1250 becomes 2 notes and only 1000 is paid.
                    payCount = payCount / dispenserItem.Value;

                    // Counts are limited to 0..255; a negative request gives a negative quotient
                    // and is rejected here.
                    if (payCount > 255)
                        throw new Exception(string.Format("ItemsToPay too large: {0}", payCount));

                    // A request of -1000 with a 500 note gives -2 and is rejected here, while a
                    // request of 300 gives 0 notes and passes.
                    if (payCount < 0)
                        throw new Exception(string.Format("ItemsToPay invalid: {0}", payCount));
                }

                // These are reset before paying is set, so the pump never sees counts left over
                // from an earlier request.
                paid = 0;
                empty = false;
                itemstopay = payCount;
                valuetopay = payCount * dispenserItem.Value;

                // Setting this flag is the handoff to the pump loop: Idle sees it and starts the
                // payout, and every payout or dump path clears it when finished or failed.
                paying = true;

                // Brings the next state step forward, so the pump does not wait out the rest of
                // the current Idle interval before noticing the request.
                nextTick = Environment.TickCount;

                // Blocks the calling thread until the pump clears the flag or the device goes Fatal
                // or is stopped, so Pump must run on another thread or this never returns. There is
                // no timeout.
                while (paying && !this.IsStoppedOrFatal())
                {

                    // The wait checks the flag ten times a second; the pump does the actual
                    // hardware work meanwhile.
                    System.Threading.Thread.Sleep(100);
                }

                // A flag that is still set means the loop ended because IsStoppedOrFatal returned
                // true, not because the payout finished.
                if (paying)
                    throw new Exception("Payout interrupted");

                // The empty flag is reported whatever the outcome below.
                result.Empty = empty;

                // A dump succeeds once it ends (Dumping raises events but does not count them in
                // paid); a payout only when every note asked for was paid.
                if (payCount != 9999)
                {
                    // For example, 3 notes asked and 2 counted before the dispenser left idle
                    // gives a failure result. A Dispense-state error that clears paying with 0
                    // counted also lands here.
                    if (paid != payCount)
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
                    result.Success = true;
                    result.ResultText = String.Format("Dumped {0} items", paid);
                }
            }
            catch (Exception ex)
            {
                // Validation throws, failed casts and an interrupted payout all arrive here.
                result.Success = false;
                result.ResultText = "Exception: " + ex.Message;
            }
            finally
            {
                // Clears the flag on every exit once this call has claimed it, including the early
                // throws, so a failed request does not leave Idle trying to start a payout.
                if (claimed)
                    paying = false;
            }

            // The finally block has already cleared the flag when this line is reached.
            return result;
        }

        public int GetMaxItems(int itemId)
        {
            // The item id is ignored; the recycler holds a single note type.
            return rc_max_bills_in_recycler;
        }

        /// <summary>
        /// The item id is ignored; the value was last refreshed by Initializing, Dispense,
        /// PleaseTake-bound states or Dumping.
        /// </summary>
        public int GetNumItems(int itemId)
        {
            return rc_num_bills_in_recycler;
        }

        public void SetNumItems(int itemId, int nitems)
        {

        }

        #endregion
        #region IDevice

        /// <summary>
        /// Only a Stopped device starts. Setting nextTick to now makes the next Pump run Starting
        /// straight away; calls in any other state are ignored.
        /// </summary>
        public override void Start()
        {
            if (Status == DeviceStatus.Stopped)
            {
                nextTick = Environment.TickCount;
                UpdateStatus(DeviceStatus.Starting);
            }
        }

        /// <summary>
        /// Stopping becomes Stopped on its next due pump step. A later Start then rebuilds the
        /// channel table from scratch.
        /// </summary>
        public override void Stop()
        {
            if (Status != DeviceStatus.Stopped)
                UpdateStatus(DeviceStatus.Stopping);
        }

        /// <summary>
        /// Takes effect only when the pump next handles Initialized or Missing.
        /// </summary>
        public override void Enable()
        {
            this.enabled = true;
        }

        /// <summary>
        /// Each call performs at most one state step, and only if nextTick is due.
        /// </summary>
        public override void Pump()
        {
            PumpOne();
        }

        private void PumpOne()
        {
            // Holds hardware return codes in the Dispense and Dump states, where a negative value
            // means failure.
            int res = 0;
            lastTick = Environment.TickCount;

            try
            {
                // Reached on every call; the state work below runs only when nextTick is due.
                if (Status != lastStatus)
                {
                    // lastStatus is updated on every call, whether or not a state step is due.
                    lastStatus = Status;
                }
                // Each state sets nextTick for its own delay; this 5000 ms default applies only to
                // states that do not set it. TickCount wraps after about 24.9 days, so the
                // difference is compared rather than the raw values.
                if (unchecked(Environment.TickCount - nextTick) >= 0)
                {
                    // The default is written before the switch so that states which do not set
                    // their own delay wait 5000 ms.
                    nextTick = unchecked(Environment.TickCount + 5000);

                    switch (Status)
                    {
                        case DeviceStatus.Starting:
                            {
                                // Waits for the parent, rechecking every 500 ms, before building
                                // the channel table.
                                if (ParentDevice.IsFunctional())
                                {
                                    // Sixteen channels match the 0..15 range read in Initializing;
                                    // enable starts at -1 so that the first Idle pass sees it
                                    // differ from enableRequired and writes the enable state out.
                                    coinChannels = new CoinChannel[16];

                                    for (int i = 0; i < 16; i++)
                                    {
                                        // Every channel starts unmapped, with itemId 0 from
                                        // default struct initialisation.
                                        coinChannels[i].enable = -1;
                                        coinChannels[i].enableRequired = 0;
                                    }

                                    // The cast throws if the parent does not implement IPaylink,
                                    // which sends the device to Fatal through the catch.
                                    IPaylink paylink = (IPaylink)ParentDevice;

                                    this.UpdateStatus(DeviceStatus.Opened);
                                    // Opened then runs on the next Pump call.
                                    nextTick = Environment.TickCount;
                                }
                                else
                                    nextTick = Environment.TickCount + 500;
                                break;
                            }
                        case DeviceStatus.Opened:
                            {
                                // Opened is a single pass-through step into Initializing.
                                this.UpdateStatus(DeviceStatus.Initializing);
                                nextTick = Environment.TickCount;
                                break;
                            }
                        case DeviceStatus.Initializing:
                            {
                                // Sets the Idle poll spacing used once the device reaches Idle.
                                pollInterval = 500;
                                bool found = false;
                                Paylink paylink = (Paylink)this.ParentDevice;
                                // FindAcceptor returns a negative index when no acceptor is found;
                                // found then stays false and the device goes Missing.
                                acceptorIndex = paylink.FindAcceptor(this, "GB");
                                if (acceptorIndex >= 0)
                                {
                                    // A failed read also leaves found false, even though an
                                    // acceptor index was obtained.
                                    if (paylink.ReadAcceptor(acceptorIndex) >= 0)
                                    {
                                        found = true;
                                        // Version is taken from the acceptor, not the dispenser.
                                        Version = paylink.GetAcceptorVersion(acceptorIndex);

                                        for (int i = 0; i < 16; i++)
                                        {
                                            // The value returned for a channel is compared with
                                            // item values; a negative result marks an unused
                                            // channel that stays unmapped.
                                            int value = paylink.GetAcceptorItemId(acceptorIndex, i);
                                            if (value >= 0)
                                            {
                                                for (int j = 0; j < this.AcceptorItems.Count; j++)
                                                {
                                                    // Channels are matched to items by note value; the
                                                    // first item with that value wins.
                                                    if (this.AcceptorItems[j].Value == value)
                                                    {
                                                        // The current counter is stored as the baseline, so
                                                        // notes counted before start-up are not reported by
                                                        // Idle as newly accepted.
                                                        int count = paylink.GetAcceptorItemCount(acceptorIndex, i);
                                                        coinChannels[i].itemId = AcceptorItems[j].Id;
                                                        // Path starts at 0 while pathRequired is the cashbox
                                                        // path, so unless that path is 0 the first Idle poll
                                                        // sees a difference and writes routing out.
                                                        coinChannels[i].path = 0;
                                                        coinChannels[i].pathRequired = (byte)AcceptorItems[j].CashboxPath;
                                                        coinChannels[i].count = count;
                                                        coinChannels[i].escrowCount = 0;
                                                        // Bit i marks channel i as mapped; channel 3 sets
                                                        // 0x0008.
                                                        masterAcceptMask |= (1 << i);
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                // With no dispenser items, dispenser setup is skipped and the
                                // recycler counts stay 0.
                                if (DispenserItems.Count > 0)
                                {
                                    this.dispenserIndex = paylink.FindDispenser(this, "GB");
                                    if (this.dispenserIndex >= 0)
                                    {
                                        if (paylink.ReadDispenser(this.dispenserIndex) >= 0)
                                        {
                                            // The note value the recycler reports, compared below
                                            // with the first configured dispenser item.
                                            int dispenserItemValue = paylink.GetDispenserItemValue(this.dispenserIndex);
                                            int dispenserItemValuePaylink = this.DispenserItems[0].Value;
                                            // If the recycler holds notes of a value other than
                                            // the first dispenser item's, channels are rerouted so
                                            // only notes of the configured value go to the
                                            // dispenser path, and the device waits in Configuring
                                            // before initialising again.
                                            if (dispenserItemValue != dispenserItemValuePaylink && paylink.GetDispenserCoinCount(this.dispenserIndex) > 0)
                                            {
                                                nextTick = Environment.TickCount;
                                                for (int i = 0; i < coinChannels.Length; i++)
                                                {
                                                    // Unmapped channels, with itemId 0, are not
                                                    // configured.
                                                    if (coinChannels[i].itemId > 0)
                                                    {
                                                        AcceptorItem item = null;
                                                        foreach (AcceptorItem ai in AcceptorItems)
                                                        {
                                                            if (ai.Id == coinChannels[i].itemId)
                                                            {
                                                                item = ai;
                                                                break;
                                                            }
                                                        }
                                                        if (item != null)
                                                        {
                                                            // For example, with a dispenser item value of 500, a
                                                            // 500 item is routed to its DispenserPath and a 1000
                                                            // item to its CashboxPath.
                                                            int path = (item.Value == dispenserItemValuePaylink) ? item.DispenserPath : item.CashboxPath;
                                                            paylink.ConfigureAcceptorItem(acceptorIndex, i, coinChannels[i].enable, path);
                                                        }
                                                    }
                                                }
                                                // The channel settings take effect on the hardware
                                                // only after this write.
                                                paylink.WriteAcceptor(acceptorIndex);
                                                nextTick = Environment.TickCount + 3000;
                                                UpdateStatus(DeviceStatus.Configuring, "Configuring");
                                                // Returning here skips the found check below, so the
                                                // status becomes Configuring rather than
                                                // Initialized, and the 3000 ms delay just set is
                                                // kept.
                                                return;
                                            }

                                            // A dispenser item without a store gives a capacity of
                                            // 0.
                                            if (DispenserItems[0].ItemStore != null)
                                                rc_max_bills_in_recycler = DispenserItems[0].ItemStore.MaxItems;
                                            else
                                                rc_max_bills_in_recycler = 0;
                                            // This is the starting note count, copied into the
                                            // store so that dispensability checks start from
                                            // hardware truth.
                                            int numInRecycler = paylink.GetDispenserCoinCount(this.dispenserIndex);
                                            rc_num_bills_in_recycler = numInRecycler;
                                            if (DispenserItems[0].ItemStore != null)
                                                DispenserItems[0].ItemStore.NumItems = rc_num_bills_in_recycler;
                                        }
                                    }
                                }
                                // Initialized and Missing are both rechecked after 500 ms.
                                nextTick = Environment.TickCount + 500;
                                if (found)
                                    UpdateStatus(DeviceStatus.Initialized);
                                else
                                    UpdateStatus(DeviceStatus.Missing, "Acceptor not found");
                                break;
                            }
                        case DeviceStatus.Initialized:
                            {
                                // Without Enable the device stays Initialized and is rechecked at
                                // the 5000 ms default.
                                if (enabled)
                                {
                                    nextTick = Environment.TickCount;
                                    // Idle then runs on the next Pump call.
                                    UpdateStatus(DeviceStatus.Idle);
                                }
                                break;
                            }
                        // Each Idle pass writes pending configuration, then reports acceptance and
                        // escrow, and finally picks up a payout request.
                        case DeviceStatus.Idle:
                            {
                                // Sets the next poll before any hardware call, so an exception
                                // thrown below still leaves the normal interval in place.
                                nextTick = Environment.TickCount + pollInterval;

                                // newMask collects enabled mapped channels; for example, channels
                                // 0 and 3 enabled give 0x0009.
                                int newMask = 0;
                                bool needsEnable = false;
                                bool needsPath = false;
                                // Only differences are detected here, so a poll with nothing
                                // pending sends no configuration to the acceptor.
                                for (int i = 0; i < coinChannels.Length; i++)
                                {
                                    if (coinChannels[i].itemId > 0)
                                    {
                                        // Channels with itemId 0 were never mapped and are skipped
                                        // throughout.
                                        if (coinChannels[i].enable != coinChannels[i].enableRequired)
                                        {
                                            needsEnable = true;
                                        }
                                        if (coinChannels[i].enableRequired > 0)
                                            newMask |= (1 << i);

                                        if (coinChannels[i].path != coinChannels[i].pathRequired)
                                        {
                                            needsPath = true;
                                        }
                                    }
                                }

                                Paylink paylink = (Paylink)ParentDevice;
                                // If the read fails, the whole block is skipped for this poll.
                                // Pending changes remain pending because enable and path are left
                                // unchanged, and they are retried on the next poll.
                                if (paylink.ReadAcceptor(acceptorIndex) >= 0)
                                {
                                    bool needsWrite = false;

                                    // Enable and path changes are written together: master enable
                                    // follows whether any mapped channel is enabled, then every
                                    // mapped channel is rewritten, not only those that changed.
                                    if ((needsEnable | needsPath))
                                    {
                                        // The master enable is on when at least one mapped channel
                                        // is required enabled, and off when all are disabled.
                                        if (newMask != 0)
                                        {
                                            paylink.SetAcceptorMasterEnable(acceptorIndex, true);
                                        }
                                        else
                                        {
                                            paylink.SetAcceptorMasterEnable(acceptorIndex, false);
                                        }
                                        for (int i = 0; i < coinChannels.Length; i++)
                                        {
                                            if (coinChannels[i].itemId > 0)
                                            {
                                                // Copying required into current makes the next poll
                                                // see no difference, so the write is not repeated.
                                                coinChannels[i].enable = coinChannels[i].enableRequired;
                                                coinChannels[i].path = coinChannels[i].pathRequired;
                                                paylink.ConfigureAcceptorItem(acceptorIndex, i, coinChannels[i].enable, coinChannels[i].path);
                                            }
                                        }
                                        needsWrite = true;

                                    }
                                    // The configuration is sent in one write after all channels
                                    // are set.
                                    if (needsWrite)
                                        paylink.WriteAcceptor(acceptorIndex);

                                    for (int i = 0; i < coinChannels.Length; i++)
                                    {
                                        if (coinChannels[i].itemId > 0)
                                        {
                                            // The count is read after any configuration write in
                                            // the same poll.
                                            int newCount = paylink.GetAcceptorItemCount(acceptorIndex, i);
                                            if (newCount != coinChannels[i].count)
                                            {
                                                // Only an increase is counted, so a counter that
                                                // goes down is not reported as accepted notes.
                                                int iValOfAccepted = Math.Max(0, newCount - coinChannels[i].count);

                                                // The baseline moves to the new value even when the
                                                // counter went down, so later increases are measured
                                                // from there.
                                                coinChannels[i].count = newCount;


                                                // Without an ItemAccepted subscriber, the baseline
                                                // still moves but the item stores are not updated
                                                // for these notes.
                                                if (ItemAccepted != null)
                                                {
                                                    // The path recorded for the channel at the last
                                                    // write, not a per-note path from the hardware.
                                                    int itemId = coinChannels[i].itemId;
                                                    int path = coinChannels[i].path;
                                                    AcceptorItem item = null;
                                                    foreach (AcceptorItem ai in AcceptorItems)
                                                    {
                                                        if (ai.Id == itemId)
                                                        {
                                                            item = ai;
                                                            break;
                                                        }
                                                    }

                                                    if (item != null)
                                                    {
                                                        // One store increment and one event per note; for
                                                        // example, a counter going from 4 to 6 gives two of
                                                        // each.
                                                        while (iValOfAccepted > 0)
                                                        {

                                                            iValOfAccepted--;                                                         

                                                            // The note is counted into the dispenser store when
                                                            // the channel path equals the item's dispenser path,
                                                            // otherwise into the cashbox store, which must then
                                                            // be non-null.
                                                            if (path == item.DispenserPath)
                                                            {
                                                                // A dispenser-path note without a dispenser store is
                                                                // still reported but not counted anywhere.
                                                                if (item.DispenserItemStore != null)
                                                                    item.DispenserItemStore.NumItems += 1;
                                                            }
                                                            else
                                                            {
                                                                item.CashboxItemStore.NumItems += 1;
                                                            }

                                                            if (ItemAccepted != null)
                                                            {
                                                                ItemAcceptedArgs args = new ItemAcceptedArgs(this, itemId);
                                                                args.Type = item.Type;
                                                                args.Value = item.Value;
                                                                args.Path = path;
                                                                ItemAccepted(this, args);
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // Escrow is checked only when the accepted count did
                                                // not change in this poll.
                                                int newEscrowCount = paylink.GetAcceptorItemEscrowCount(acceptorIndex, i);
                                                if (newEscrowCount != coinChannels[i].escrowCount)
                                                {
                                                    // The escrow count is read a second time here and
                                                    // the stored value comes from this second read.
                                                    coinChannels[i].escrowCount = paylink.GetAcceptorItemEscrowCount(acceptorIndex, i);
                                                    // An event fires only when the escrow count changes
                                                    // to a positive value; a drop to zero updates the
                                                    // stored count silently.
                                                    if (coinChannels[i].escrowCount > 0)
                                                    {
                                                        // The escrowed event carries the item and the
                                                        // channel's current path.
                                                        int itemId = coinChannels[i].itemId;
                                                        int path = coinChannels[i].path;
                                                        AcceptorItem item = null;
                                                        foreach (AcceptorItem ai in AcceptorItems)
                                                        {
                                                            if (ai.Id == itemId)
                                                            {
                                                                item = ai;
                                                                break;
                                                            }
                                                        }
                                                        if (item != null)
                                                        {
                                                            if (ItemEscrowed != null)
                                                            {
                                                                ItemEscrowedArgs args = new ItemEscrowedArgs(this, itemId);
                                                                args.Type = item.Type;
                                                                args.Value = item.Value;
                                                                args.Path = path;
                                                                ItemEscrowed(this, args);
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }

                                // Payout starts only from Idle and only after this poll of the
                                // acceptor, so a Dispense call waits at least one poll interval.
                                if (paying)
                                {
                                    // 9999 is the dump request passed through undivided by
                                    // Dispense.
                                    if (itemstopay == 9999)
                                        UpdateStatus(DeviceStatus.Dump);
                                    else
                                        UpdateStatus(DeviceStatus.Dispense);

                                    // The chosen payout state runs on the next Pump call.
                                    nextTick = Environment.TickCount;
                                }
                                break;
                            }
                        case DeviceStatus.Dispense:
                            {
                                Paylink paylink = (Paylink)ParentDevice;
                                // Refreshes the dispenser data that the calls below read.
                                res = paylink.ReadDispenser(this.dispenserIndex);
                                if (res < 0)
                                {
                                    System.Diagnostics.Debug.WriteLine("ReadDispenser = " + res);
                                    res = -1;                              // Flag an error
                                }
                                else
                                {
                                    // The store of the first dispenser item is refreshed from the
                                    // hardware count before the payout begins.
                                    int numInRecycler = paylink.GetDispenserCoinCount(this.dispenserIndex);
                                    rc_num_bills_in_recycler = numInRecycler;
                                    this.DispenserItems[0].ItemStore.NumItems = rc_num_bills_in_recycler;
                                    // The paid total before PayStart is the baseline, so
                                    // Dispensing counts only notes paid by this request.
                                    lastCount = paylink.GetCurrentPaid(this.dispenserIndex);
                                    // Stays 0 when no dispenser item has the recycler's reported
                                    // value.
                                    rc_itemId = 0;

                                    int dispenserItemValue = paylink.GetDispenserItemValue(this.dispenserIndex);
                                    foreach (DispenserItem di in DispenserItems)
                                    {
                                        if (di.Value == dispenserItemValue)
                                        {
                                            rc_itemId = di.Id;
                                            break;
                                        }
                                    }
                                    // Subtract the notes to pay from the item store so we don't attempt to pay an extra through the paylink.
                                    rc_num_bills_in_recycler = Math.Max(0, rc_num_bills_in_recycler - itemstopay);
                                    DispenserItem item = null;
                                    foreach (DispenserItem di in DispenserItems)
                                    {
                                        if (di.Id == rc_itemId)
                                        {
                                            item = di;
                                            break;
                                        }
                                    }
                                    // The matching item's store receives the reduced count ahead
                                    // of the actual payout.
                                    if (item != null)
                                        item.ItemStore.NumItems = rc_num_bills_in_recycler;

                                    // The notes asked for, of the recycler's current value.
                                    res = paylink.PayStart(dispenserIndex, itemstopay, dispenserItemValue);
                                    if (res < 0)
                                    {
                                        System.Diagnostics.Debug.WriteLine("PayStart = " + res);
                                        res = -1;                              // Flag an error
                                    }
                                }

                                // On failure, clearing paying releases the waiting Dispense call.
                                // With 0 notes counted against a positive request it reports
                                // failure, and the device returns to Idle at once.
                                if (res < 0)
                                {
                                    paying = false;
                                    nextTick = Environment.TickCount;
                                    UpdateStatus(DeviceStatus.Idle);
                                }
                                else
                                {
                                    // The first Dispensing poll comes 500 ms after PayStart.
                                    nextTick = Environment.TickCount + 500;
                                    UpdateStatus(DeviceStatus.Dispensing);
                                }
                                break;
                            }
                        case DeviceStatus.Dispensing:
                            {
                                // Dispensing polls every 500 ms until it moves to PleaseTake.
                                nextTick = Environment.TickCount + 500;
                                Paylink paylink = (Paylink)ParentDevice;
                                // The value is read on every poll and is the step used to turn the
                                // paid total into notes.
                                int itemValue = paylink.GetDispenserItemValue(this.dispenserIndex);
                                int newCount = paylink.GetCurrentPaid(this.dispenserIndex);

                                // GetCurrentPaid is treated as a running value total; each step of
                                // itemValue counts one note. With itemValue 500, lastCount 1000
                                // and newCount 2000, two notes are counted.
                                while (lastCount < newCount)
                                {
                                    // The baseline can overshoot a partial rise: lastCount 1000,
                                    // newCount 1200 and value 500 count one note and leave
                                    // lastCount at 1500.
                                    lastCount += itemValue;
                                    this.paid++;

                                    if (ItemDispensed != null)
                                    {
                                        ItemDispensedArgs ia = new ItemDispensedArgs(this, rc_itemId);
                                        ia.Device = this;
                                        // Path 1 is fixed for payouts from this state; Dumping
                                        // events leave Path unset.
                                        ia.Path = 1;
                                        // The event carries the dispenser item chosen in Dispense
                                        // by value match.
                                        ItemDispensed(this, ia);
                                    }
                                }

                                // The pay status is read after this poll's notes are counted, so
                                // the final notes are counted before the state moves on.
                                PayStatus payStatus = paylink.PayStatus(this.dispenserIndex);
                                // Staying in Dispensing only while the dispenser is idle and the
                                // target is not met; any other status, or reaching the target,
                                // moves on to PleaseTake.
                                if (payStatus == PayStatus.PAY_IDLE && this.paid != this.itemstopay)
                                    break;

                                // paying stays set here, so the waiting Dispense call keeps
                                // waiting through PleaseTake.
                                this.UpdateStatus(DeviceStatus.PleaseTake, "Please Take");
                                break;
                            }
                        case DeviceStatus.PleaseTake:
                            {
                                // PleaseTake polls every 500 ms.
                                nextTick = Environment.TickCount + 500;
                                Paylink paylink = (Paylink)ParentDevice;
                             
                                var cbStatus = paylink.PayStatus(this.dispenserIndex);
                                // PleaseTake waits while the dispenser reports idle and finishes
                                // on any other status; PAY_EMPTY additionally marks the result
                                // empty.
                                if (cbStatus == PayStatus.PAY_IDLE)
                                {
                                    break;
                                }
                                else
                                {
                                    if (cbStatus == PayStatus.PAY_EMPTY)
                                    {
                                        empty = true;
                                    }

                                    // Clearing the flag here is what releases Dispense, which then
                                    // compares paid with the requested count.
                                    paying = false;
                                    nextTick = Environment.TickCount;
                                    UpdateStatus(DeviceStatus.Idle);
                                    break;
                                }
                            }
                        case DeviceStatus.Dump:
                            {
                                Paylink paylink = (Paylink)ParentDevice;
                                // Refreshes the dispenser data read below.
                                paylink.ReadDispenser(this.dispenserIndex);
                                // The baseline is a note count here, unlike Dispense where
                                // lastCount holds a paid value.
                                lastCount = paylink.GetDispenserCoinCount(this.dispenserIndex);

                                // Stays 0 when no dispenser item has the recycler's value; Dumping
                                // then finds no item and raises no events.
                                rc_itemId = 0;
                                int dispenserItemValue = paylink.GetDispenserItemValue(this.dispenserIndex);
                                foreach (DispenserItem di in DispenserItems)
                                {
                                    if (di.Value == dispenserItemValue)
                                    {
                                        rc_itemId = di.Id;
                                        break;
                                    }
                                }

                                // A negative result abandons the dump. Dispense then reports
                                // success, because dumps are not judged by count.
                                res = paylink.Dump(this.dispenserIndex);
                                if (res < 0)
                                {
                                    paying = false;
                                    nextTick = Environment.TickCount;
                                    UpdateStatus(DeviceStatus.Idle);
                                }
                                else
                                {
                                    // The dump request is sent to the hardware by this write.
                                    paylink.WriteDispenser(this.dispenserIndex);
                                    nextTick = Environment.TickCount + 500;
                                    UpdateStatus(DeviceStatus.Dumping);
                                }
                                break;
                            }
                        case DeviceStatus.Dumping:
                            {
                                // Dumping polls every 300 ms.
                                nextTick = Environment.TickCount + 300;
                                Paylink paylink = (Paylink)ParentDevice;
                                paylink.ReadDispenser(this.dispenserIndex);
                                int newCount = paylink.GetDispenserCoinCount(this.dispenserIndex);
                                // A poll with a changed count never finishes the dump, even if
                                // dumping has stopped, so completion takes at least one poll with
                                // no change.
                                if (newCount != lastCount)
                                {
                                    // Notes dispensed since the last poll are the drop in stored
                                    // count; a rise is recorded as the new baseline without
                                    // events.
                                    int iNewItems = lastCount - newCount;
                                    lastCount = newCount;

                                    if (iNewItems > 0)
                                    {
                                        DispenserItem item = null;
                                        foreach (DispenserItem di in DispenserItems)
                                        {
                                            if (di.Id == rc_itemId)
                                            {
                                                item = di;
                                                break;
                                            }
                                        }

                                        // Only the recycler count is refreshed here; the item
                                        // store below follows it.
                                        rc_num_bills_in_recycler = newCount;

                                        if (item != null)
                                        {
                                            item.ItemStore.NumItems = rc_num_bills_in_recycler;

                                            // For example, a drop from 20 to 17 raises three
                                            // events.
                                            for (int i = 0; i < iNewItems; i++)
                                            {
                                                if (ItemDispensed != null)
                                                {
                                                    ItemDispensedArgs args = new ItemDispensedArgs(this, item.Id);
                                                    ItemDispensed(this, args);
                                                }
                                            }
                                        }
                                    }
                                }
                                else if (!paylink.IsDispenserDumping(this.dispenserIndex))
                                {
                                    // Clearing the flag releases the waiting Dispense call, which
                                    // reports the dump as done.
                                    paying = false;
                                    DispenserItem item = null;
                                    foreach (DispenserItem di in DispenserItems)
                                    {
                                        if (di.Id == rc_itemId)
                                        {
                                            item = di;
                                            break;
                                        }
                                    }
                                    // The final count is stored even when no matching item exists.
                                    rc_num_bills_in_recycler = newCount;
                                    if (item != null)
                                    {
                                        item.ItemStore.NumItems = rc_num_bills_in_recycler;
                                    }
                                    // Idle then runs on the next Pump call.
                                    nextTick = Environment.TickCount;
                                    UpdateStatus(DeviceStatus.Idle);
                                }
                                break;
                            }
                        case DeviceStatus.Configuring:
                            {
                                // Configuring polls every 300 ms.
                                nextTick = Environment.TickCount + 300;
                                Paylink paylink = (Paylink)ParentDevice;
                                // The dispenser is looked up again each poll, and the new index
                                // replaces the stored one.
                                this.dispenserIndex = paylink.FindDispenser(this, "GB");
                                // Initialising is retried only once the dispenser is found and has
                                // stopped dumping.
                                if (this.dispenserIndex >= 0 && !paylink.IsDispenserDumping(this.dispenserIndex))
                                    UpdateStatus(DeviceStatus.Initializing, "");
                                break;
                            }
                        case DeviceStatus.Stopping:
                            {
                                // The 100 ms delay only applies if the device is started and
                                // pumped again.
                                nextTick = Environment.TickCount + 100;
                                UpdateStatus(DeviceStatus.Stopped);
                                break;
                            }
                        case DeviceStatus.Fatal:
                            {
                                // Fatal wakes every 10 s and does nothing.
                                nextTick = Environment.TickCount + 10000;
                                break;
                            }
                        // Missing is left only when the device is enabled; the pump falls through
                        // to the 5000 ms default otherwise.
                        case DeviceStatus.Missing:
                            {
                                // The device retries Initializing directly, without rebuilding the
                                // channel table from Starting.
                                if (this.enabled)
                                    UpdateStatus(DeviceStatus.Initializing, "Initialize after missing");
                                break;
                            }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception in a state leaves the device in Fatal, which only sleeps; nothing
                // shown leaves Fatal, and a Dispense caller waiting on paying gives up.
                this.UpdateStatus(DeviceStatus.Fatal, ex.Message);
            }
        }

        /// <summary>
        /// Forwards to AESImhei straight away, without checking status or escrow mode.
        /// </summary>
        public void AcceptItem()
        {
            AESImhei.EscrowAccept();
        }


        /// <summary>
        /// Forwards to AESImhei straight away, without checking status or escrow mode.
        /// </summary>
        public void ReturnItem()
        {
            AESImhei.EscrowReturn();
        }




        public void SetTicketValue(decimal value)
        {
        }

        /// <summary>
        /// Determines whether or not the device can dispense based on specified input object.
        /// </summary>
        /// <param name="dispensabilityObject"></param>
        /// <returns></returns>
        public DispensabilityResult DetermineDispensability(object dispensabilityObject)
        {
            // Only a boxed int matches; a long or decimal goes to the else branch.
            if (dispensabilityObject is int)
            {
                // This requires at least one dispenser item with a non-null store, because the
                // expression below reads DispenserItems[0] and its store directly.
                int requiredValue = (int)dispensabilityObject;
                // The payable value is capped at the request in whole notes, using only the first
                // dispenser item's value: with 500 per note, 3 notes and a request of 2000, the
                // result is 1500; a request of 1200 gives 1000.
                int dispensableValue = Math.Min(this.DispenserItems[0].Value * this.DispenserItems[0].ItemStore.NumItems, requiredValue / this.DispenserItems[0].Value * this.DispenserItems[0].Value);

                // A request below one note value gives 0 and is not dispensable; for example, 400
                // with a 500 note.
                return new DispensabilityResult()
                {
                    IsDispensable = (dispensableValue > 0),
                    DispensableValue = dispensableValue
                };
            }
            else
            {
                // Non-int input returns IsDispensable false with no value.
                return new DispensabilityResult() { ResultText = "Invalid parameter" };
            }
        }
        #endregion
        #region Private

        /// <summary>
        /// A struct, so fields are changed through the array index; copying an element to a local
        /// and changing it would not update the array.
        /// </summary>
        struct CoinChannel
        {
            /// <summary>
            /// Holds the id of the acceptor item mapped to the channel, or 0 when the channel is
            /// unmapped and Idle ignores it.
            /// </summary>
            public int itemId;
            /// <summary>
            /// The enable state last written to the acceptor: -1 before the first write, otherwise
            /// 0 or 1.
            /// </summary>
            public int enable;
            /// <summary>
            /// The route last written to the acceptor for this channel.
            /// </summary>
            public int path;
            /// <summary>
            /// The enable state wanted by ConfigureAcceptorItemEnable, compared by Idle against
            /// enable.
            /// </summary>
            public int enableRequired;
            /// <summary>
            /// The route wanted by the configuration calls or the cashbox default from
            /// Initializing, compared by Idle against path.
            /// </summary>
            public int pathRequired;
            /// <summary>
            /// The acceptor's accepted-note counter at the last poll; increases over it become
            /// ItemAccepted events.
            /// </summary>
            public int count;
            /// <summary>
            /// The escrow counter at the last check, updated only in polls where the accepted count
            /// did not change.
            /// </summary>
            public int escrowCount;
        }

        #endregion
    }
}
