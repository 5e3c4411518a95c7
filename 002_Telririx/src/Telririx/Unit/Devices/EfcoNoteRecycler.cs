/*
 * Drives a note recycler that pays out one denomination. It reaches the hardware through its
 * parent Efco device, polls it from a status state machine, and turns what it reads into escrow,
 * accept and dispense events. Pump runs PumpOne, which acts only once Environment.TickCount
 * reaches nextTick and then handles one status step. The steps cover start-up and initialization,
 * Idle polling of notes and barcodes, the Dispense, Dispensing and PleaseTake payout chain, and
 * the Dump and Dumping chain that moves stored notes to the cashbox. Dispense runs on the caller's
 * thread: it fills the shared payout fields, sets paying and sleeps until the pump clears it, so
 * Pump must keep being called while a caller waits. Acceptor items get channel slots by list
 * position during initialization, and the first dispenser item supplies the payout value and the
 * note counts.
 */
using System;
using System.Collections.Generic;
using Telririx.Unit.Shell.Interfaces;
using System.Runtime.InteropServices;

using static Telririx.Unit.Shell.Interfaces.EfcoCctalkLibTypes;

namespace Telririx.Unit.Devices
{
    /// <summary>
    /// Every hardware call casts ParentDevice to Efco where it is used, so the parent must be an
    /// Efco; otherwise the cast throws, which inside PumpOne moves the device to Fatal.
    /// </summary>
    public class EfcoNoteRecycler : Device, IAcceptor, IDispenser, IEfcoNoteAcceptor
    {
        /// <summary>
        /// Initializing compares PayoutNoteValue against this value. On a match it treats the
        /// device as a multi-note payout device and stops in Fatal instead of setting a single
        /// payout value.
        /// </summary>
        private const int MultiNotePayoutCode = 1;

        /// <summary>
        /// Position in this list decides the channel slot each item gets during Initializing, so
        /// items added later get no slot until the device initializes again. The slot array holds
        /// 16 entries, so a longer list throws during Initializing, and the pump turns that into
        /// Fatal.
        /// </summary>
        public List<AcceptorItem> AcceptorItems { get; set; }
        /// <summary>
        /// Only the first entry is used for the payout value, the note counts and the dump
        /// bookkeeping. An empty list skips payout setup in Initializing, but makes
        /// DetermineDispensability throw and Dispense fail with an exception message.
        /// </summary>
        public List<DispenserItem> DispenserItems { get; set; }

        /// <summary>
        /// Raised from PumpOne when the escrow reading changes to a value that matches an acceptor
        /// item, and when the parent flags an escrowed barcode.
        /// </summary>
        public event ItemEscrowedHandler ItemEscrowed;
        /// <summary>
        /// Raised from PumpOne for each note found through the rise in TotalNoteIn, and for a
        /// barcode the parent flags as accepted.
        /// </summary>
        public event ItemAcceptedHandler ItemAccepted;
        /// <summary>
        /// Raised once per note counted during Dispensing, carrying the id of the dispenser item
        /// whose value matches the device's payout value.
        /// </summary>
        public event ItemDispensedHandler ItemDispensed;

        #region Construction

        public EfcoNoteRecycler()
        {
            // Both lists start empty; CreateAcceptorItem and CreateDispenserItem append to them.
            AcceptorItems = new List<AcceptorItem>();
            DispenserItems = new List<DispenserItem>();
        }

        /// <summary>
        /// Ends in Stopped, the only status from which Start moves the device on.
        /// </summary>
        public override void Initialize(int id, DeviceType type, DeviceModel model, string name, IDevice parentDevice, object configuration)
        {
            base.Initialize(id, type, model, name, parentDevice, configuration);
            UpdateStatus(DeviceStatus.Stopped, string.Empty);
        }

        /// <summary>
        /// Clearing the three events drops every subscriber, so a later pump pass raises nothing;
        /// device status and shared fields are left as they are.
        /// </summary>
        public override void Dispose()
        {
            ItemEscrowed = null;
            ItemAccepted = null;
            ItemDispensed = null;
        }

        #endregion

        #region Functionality

        /// <summary>
        /// Counts the start-up states Opened and Initializing, and Busy, as functional. Idle and
        /// every payout or dump state return false here.
        /// </summary>
        public override bool IsFunctional()
        {
            DeviceStatus status = Status;
            
            if (status == DeviceStatus.Opened || status == DeviceStatus.Initializing || status == DeviceStatus.Busy)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only Idle counts as usable, and Dispense refuses to start a payout in any other status.
        /// </summary>
        public override bool IsUsable()
        {
            if (Status == DeviceStatus.Idle)
            {
                return true;
            }

            return false;
        }

        #endregion

        #region Test

        bool isTestMode = false;

        /// <summary>
        /// Enabling sets the device recycle count to two above the locally tracked note count.
        /// Disabling restores the first dispenser item's payout value when one exists, then resets
        /// the recycle count to the configured maximum.
        /// </summary>
        public void SetTest(bool enable, bool divertToDispenser)
        {
            isTestMode = enable;
            Efco efco = (Efco)this.ParentDevice;
            if (enable == true)
            {
                efco.EfcoLib.NoteRecycleCount(rc_num_bills_in_recycler + 2);
            }
            else
            {
                if (DispenserItems.Count > 0)
                {
                    efco.EfcoLib.NotePayoutValue(DispenserItems[0].Value);
                }
                efco.EfcoLib.NoteRecycleCount(rc_max_bills_in_recycler);
            }
        }

        public void SetTestDiverts(bool toDispenser)
        {
        }

        #endregion

        #region IAcceptor

        bool masterAcceptEnable = false;
        bool masterAcceptEnableRequired = false;

        /// <summary>
        /// Records the wanted master enable; Initializing sets it back to false on every pass
        /// through that state.
        /// </summary>
        public void ConfigureMasterEnable(bool enable)
        {
            masterAcceptEnableRequired = enable;
        }

        /// <summary>
        /// Appends the new item; it is mapped to a channel slot only the next time the pump runs
        /// Initializing.
        /// </summary>
        public AcceptorItem CreateAcceptorItem(AcceptorItemType type, int id, int value, int credit, int cashboxPath, int dispenserPath, bool disabled, IItemStore cashboxItemStore, IItemStore dispenserItemStore)
        {
            AcceptorItem item = new AcceptorItem(type, id, value, credit, cashboxPath, dispenserPath, disabled, cashboxItemStore, dispenserItemStore);
            AcceptorItems.Add(item);
            return item;
        }

        /// <summary>
        /// Applies enable and then path. Both only change the wanted values in the matching slots,
        /// and the next Idle pass acts on them.
        /// </summary>
        public void ConfigureAcceptorItem(AcceptorItem item, bool enable, int path)
        {
            ConfigureAcceptorItemEnable(item, enable);
            ConfigureAcceptorItemPath(item, path);
        }

        /// <summary>
        /// Does nothing until Starting has built the channel array. Every slot whose itemId equals
        /// the item's Id is updated, so slots still at itemId 0 also match an item with Id 0,
        /// although Idle skips such slots.
        /// </summary>
        public void ConfigureAcceptorItemEnable(AcceptorItem item, bool enable)
        {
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
        /// The path is stored as a byte, so only its low eight bits are kept; for example 257
        /// becomes 1. A changed path makes Idle repeat its NotesAccept call, but the path itself is
        /// not sent to the device.
        /// </summary>
        public void ConfigureAcceptorItemPath(AcceptorItem item, int path)
        {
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
        /// Reports false for every key and passes nothing to the device.
        /// </summary>
        public bool SetEncryptionKey(string key)
        {
            return false;
        }

        /// <summary>
        /// The first argument is true in both branches. Only the second differs: false when escrow
        /// is enabled and true when it is disabled. Initializing calls this with false.
        /// </summary>
        public void SetEscrowMode(bool enabled)
        {
            Efco efco = (Efco)this.ParentDevice;

            if (enabled)
            {
                efco.EfcoLib.EscrowModeSet(true,false);
            }
            else
            {
                efco.EfcoLib.EscrowModeSet(true, true);
            }
        }

        #endregion

        #region IDispenser

        /// <summary>
        /// Appends the item; payout and counting code read DispenserItems[0], so the first item
        /// created is the one that matters.
        /// </summary>
        public DispenserItem CreateDispenserItem(DispenserItemType type, int id, int value, IItemStore itemStore)
        {
            DispenserItem item = new DispenserItem(type, id, value, itemStore);
            DispenserItems.Add(item);
            return item;
        }

        /// <summary>
        /// Rounds the amount down to whole notes of the first dispenser item, then caps it at that
        /// item's stored value. With a note value of 20 and an amount of 75, the amount becomes 60;
        /// with ValItems at 40, the result is 40 and dispensable. An amount below one note gives 0
        /// and IsDispensable false.
        /// </summary>
        public DispensabilityResult DetermineDispensability(object dispensabilityObject)
        {
            if (dispensabilityObject is int)
            {
                int amount = (int)dispensabilityObject;
                DispenserItem dispenserItem = DispenserItems[0];
                amount = (amount / dispenserItem.Value) * dispenserItem.Value;

                int dispensableValue = Math.Min(dispenserItem.ItemStore.ValItems, amount);
                DispensabilityResult result = new DispensabilityResult()
                {
                    IsDispensable = dispensableValue > 0,
                    DispensableValue = dispensableValue
                };
                return result;

            }
            else
            {
                // Any argument that is not a boxed int, including a long or a decimal, gets only
                // this text, and IsDispensable keeps its default.
                DispensabilityResult result = new DispensabilityResult()
                {
                    ResultText = "Invalid parameter"
                };
                return result;
            }
        }

        /// <summary>
        /// These fields are shared by Dispense and the pump. Dispense resets and fills them and
        /// then sets paying. The pump reads itemstopay and valuetopay, counts paid, sets empty and
        /// payoutUnavailable, and clears paying when the request ends.
        /// </summary>
        bool paying = false;
        int paid = 0;
        int itemstopay = 0;
        int valuetopay = 0;
        bool empty = false;
        bool payoutUnavailable = false;
        /// <summary>
        /// Buffer reused by every PayStatus call, which fills it by reference; Dispense, Dispensing
        /// and PleaseTake all read its latest contents.
        /// </summary>
        PAY_STATUS payStatus = new PAY_STATUS();
        int lastTick = 0;
        /// <summary>
        /// Only Enable sets this flag. Initialized waits for it before going Idle, and Missing
        /// needs it before reinitializing.
        /// </summary>
        bool enabled;
        int slave;
        /// <summary>
        /// Tick at or after which PumpOne next acts. Every state sets it, so it decides the polling
        /// rate of each state.
        /// </summary>
        int nextTick;
        /// <summary>
        /// Idle polling period, set to 500 ms in Initializing.
        /// </summary>
        int pollInterval;

        #region Dispense

        /// <summary>
        /// Blocks the caller until the pump finishes the request, then builds the result from the
        /// fields the pump left. A Data value of 9999 asks for a dump of the recycler to the
        /// cashbox rather than a number of notes. Every failure, including a second request while
        /// one is running, comes back as Success false with the exception message, not as a thrown
        /// exception.
        /// </summary>
        public DispenseResult Dispense(DispenseArgs dispenseArgs)
        {
            DispenseResult result = new DispenseResult();
            // Records whether this call set paying, so the finally block leaves alone a payout
            // that another call started.
            bool payoutStarted = false;

            try
            {
                // Checked before any shared field is touched, so a request made while another is
                // running is refused and does not overwrite the running request's values.
                if (paying)
                {
                    throw new Exception("Already paying");
                }

                // Requires Idle, the only state in which the pump looks at paying and starts a
                // payout.
                if (IsUsable() == false)
                {
                    throw new Exception("Device not ready");
                }

                // GetType on a null Data throws, and the catch below turns that into a failed
                // result as well.
                if (dispenseArgs.Data.GetType() != typeof(int))
                {
                    throw new Exception("Data parameter is not 'int'");
                }
                int amount = (int)dispenseArgs.Data;


                DispenserItem dispenserItem = DispenserItems[0];

                int itemsToPay = amount;
                // 9999 is the dump request and skips the conversion. Any other amount is divided
                // by the note value; for example, 110 with a note value of 20 gives 5 notes, and
                // the remainder of 10 is not paid.
                if (itemsToPay != 9999)
                {
                    itemsToPay = itemsToPay / dispenserItem.Value;
                    // The 255-note limit is checked after the division, so with a note value of 1
                    // an amount of 300 is refused while an amount of 255 passes.
                    if (itemsToPay > 255)
                    {
                        throw new Exception(string.Format("ItemsToPay too large: {0}", itemsToPay));
                    }
                    // A negative amount gives a negative count (-45 / 20 is -2) and is refused
                    // here.
                    if (itemsToPay < 0)
                    {
                        throw new Exception(string.Format("ItemsToPay invalid: {0}", itemsToPay));
                    }
                }

                // The previous request's results are cleared before paying is set, so the pump
                // never pairs old values with the new request.
                paid = 0;
                empty = false;
                payoutUnavailable = false;

                itemstopay = itemsToPay;
                // Only whole notes are sent to the device: 5 notes of 20 give 100. For a dump this
                // product is computed but the dump chain does not read it.
                valuetopay = itemsToPay * dispenserItem.Value;

                payoutStarted = true;
                // Setting paying hands the request to the pump; the next full Idle pass sees it
                // and moves to Dump or Dispense.
                paying = true;
                
                // Makes the next PumpOne call act at once instead of waiting out the rest of the
                // Idle poll interval.
                nextTick = Environment.TickCount;

                // Polls every 100 ms; the loop ends when the pump clears paying or
                // IsStoppedOrFatal returns true.
                do
                {
                    System.Threading.Thread.Sleep(100);
                } while (paying && !IsStoppedOrFatal());

                // If paying is still set, the loop ended through IsStoppedOrFatal and the pump
                // never finished the request.
                if (paying)
                {
                    throw new Exception("Payout interrupted");
                }

                // empty is set only by PleaseTake, from the device's payout result, so it stays
                // false for a dump and for a request refused in Dispense.
                result.Empty = empty;
                // For a dump, the pump sets paid to 9999 once the notes have been moved to the
                // cashbox, so a completed dump is reported with Success true.
                if (itemsToPay == 9999)
                {
                    /* Dump */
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
                    // A payout succeeds only if the device had payout available and the pump
                    // counted exactly the notes asked for. A request for 5 notes that counted 4
                    // fails with "Paid 4 items"; a request for 0 notes succeeds with "Paid 0
                    // items".
                    result.Success = !payoutUnavailable && paid == itemsToPay;
                    result.ResultText = string.Format("Paid {0} items", paid);
                }
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ResultText = "Exception: " + ex.Message;
            }
            finally
            {
                // Only the call that set paying clears it here, which also covers its exception
                // paths, so the pump is not left thinking a payout is pending.
                if (payoutStarted)
                {
                    paying = false;
                }
            }

            return result;
        }

        #endregion

        /// <summary>
        /// Local copies of the recycler capacity and note count, refreshed from the device at
        /// Initializing, at the start of Dispense and at the end of Dumping, and lowered locally
        /// when a payout is requested.
        /// </summary>
        int rc_max_bills_in_recycler;
        int rc_num_bills_in_recycler;
        /// <summary>
        /// Id of the dispenser item whose value matches the device's payout value, or 0 when none
        /// does; every ItemDispensed in a payout carries it.
        /// </summary>
        int rc_itemId;

        /// <summary>
        /// Ignores itemId and returns the single recycler's capacity, which is 0 when the first
        /// dispenser item had no store at Initializing.
        /// </summary>
        public int GetMaxItems(int itemId)
        {
            return rc_max_bills_in_recycler;
        }

        /// <summary>
        /// Ignores itemId; the count is not re-read on every Idle pass, so notes routed to the
        /// recycler since the last refresh show up only in the item store.
        /// </summary>
        public int GetNumItems(int itemId)
        {
            return rc_num_bills_in_recycler;
        }

        public void SetNumItems(int itemId, int nitems)
        {
        }
        #endregion


        #region Device

        /// <summary>
        /// Null until Starting builds 16 slots, so enable and path settings made before Start are
        /// dropped.
        /// </summary>
        CoinChannel[] coinChannels;
        /// <summary>
        /// Running value of the notes already counted in the current payout, compared with
        /// payStatus.Paid in Dispensing and reset to 0 by Dispense.
        /// </summary>
        int lastCount = 0;

        DeviceStatus lastStatus = DeviceStatus.Stopped;

        /// <summary>
        /// Acts only from Stopped. Setting nextTick to now lets the next Pump call handle Starting
        /// without the usual wait.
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
        /// The pump completes the stop, moving Stopping to Stopped after a 100 ms wait.
        /// </summary>
        public override void Stop()
        {
            if (Status != DeviceStatus.Stopped)
            {
                UpdateStatus(DeviceStatus.Stopping, string.Empty);
            }
        }

        public override void Enable()
        {
            enabled = true;
        }

        /// <summary>
        /// Each call runs at most one state step, and only when the tick schedule allows it; the
        /// device advances, and Dispense returns, only while something keeps calling this.
        /// </summary>
        public override void Pump()
        {
            PumpOne();
        }

        /// <summary>
        /// One slot per acceptor item. enable and path hold the values last applied, the Required
        /// fields hold the values last asked for, and Idle copies a wanted value over whenever the
        /// two differ.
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
        /// Source tag passed with every log message from this class.
        /// </summary>
        private enum MessageSource
        {
            EfcoNoteRecycler
        }

        /// <summary>
        /// Baseline of the parent's TotalNoteIn; Idle reads a rise above it as the value of a newly
        /// accepted note and then moves the baseline up.
        /// </summary>
        int totalNoteIn = 0;

        /// <summary>
        /// lastNoteFloat and lastNoteEscrow hold the readings from the previous Idle pass;
        /// whenNoteFloatIncremented is the tick of the last float rise, or 0 after a fall.
        /// </summary>
        int lastNoteFloat = 0;
        int lastNoteEscrow = 0;
        int whenNoteFloatIncremented = 0;


        /// <summary>
        /// Any exception not caught inside a state moves the device to Fatal, with the message as
        /// status text. PumpOne itself has no step out of Fatal.
        /// </summary>
        private void PumpOne()
        {
            int result = 0;
            lastTick = Environment.TickCount;
            try
            {
                if (Status != lastStatus)
                {
                    lastStatus = Status;
                }
                // The unchecked difference keeps the comparison right when TickCount wraps past
                // int.MaxValue: a nextTick just after the wrap still counts as later than a
                // current tick just before it.
                if (unchecked(Environment.TickCount - nextTick) >= 0)
                {
                    // Default wait of 5 s for states that set no shorter one; for example,
                    // Initialized without Enable rechecks every 5 s.
                    nextTick = Environment.TickCount + 5000;
                    switch (Status)
                    {
                        case DeviceStatus.Starting:

                            // Retries every 500 ms until the parent reports functional.
                            if (ParentDevice.IsFunctional())
                            {
                                coinChannels = new CoinChannel[16];
                                for (int i = 0; i < 16; i++)
                                {
                                    // Starting enable at -1 makes the first Idle pass see every
                                    // used slot as changed, so NotesAccept is called at least once
                                    // after start-up. enableRequired at 0 keeps each slot disabled
                                    // until ConfigureAcceptorItemEnable asks otherwise.
                                    coinChannels[i].enable = -1;
                                    coinChannels[i].enableRequired = 0;
                                }

                                UpdateStatus(DeviceStatus.Opened, string.Empty);
                                nextTick = Environment.TickCount;
                            }
                            else
                            {
                                nextTick = Environment.TickCount + 500;
                            }
                            break;

                        case DeviceStatus.Opened:

                            // Opened only passes straight on to Initializing on the next pump
                            // call.
                            UpdateStatus(DeviceStatus.Initializing, string.Empty);
                            nextTick = Environment.TickCount;
                            break;

                        case DeviceStatus.Initializing:

                            {
                                LogMessage(MessageSource.EfcoNoteRecycler, "Initializing");

                                pollInterval = 500;

                                Efco efco = (Efco)this.ParentDevice;

                                // Slot i takes AcceptorItems[i], and each item's cashbox path
                                // becomes the wanted path while the current path is reset to 0, so
                                // a nonzero cashbox path counts as a change on the first Idle
                                // pass. Enable wants are not touched here.
                                for (int i = 0; i < AcceptorItems.Count; i++)
                                {
                                    coinChannels[i].itemId = AcceptorItems[i].Id;
                                    coinChannels[i].path = 0;
                                    coinChannels[i].pathRequired = (byte)AcceptorItems[i].CashboxPath;
                                    coinChannels[i].count = 0;
                                }

                                masterAcceptEnableRequired = false;

                                if (DispenserItems.Count > 0)
                                {
                                    // Reads the payout note value currently set on the device, to
                                    // compare with the first dispenser item's value.
                                    int payoutValue = efco.EfcoLib.PayoutNoteValue();
                                    LogMessage(MessageSource.EfcoNoteRecycler, string.Format("Active payout item value is {0}", payoutValue));
                                    if (payoutValue == MultiNotePayoutCode)
                                    {
                                        // The break leaves the switch, so the rest of
                                        // initialization is skipped and the device stays in Fatal.
                                        UpdateStatus(DeviceStatus.Fatal, "Note device appears to be a multi-note payout device.");
                                        break;
                                    }
                                    int desiredPayoutValue = DispenserItems[0].Value;
                                    LogMessage(MessageSource.EfcoNoteRecycler, string.Format("Desired payout item value is {0}", desiredPayoutValue));
                                    // The payout value is changed only while NoteFloat reads 0.
                                    // With notes stored, the state goes Fatal instead, so the
                                    // recycler must be emptied before a new value can be set.
                                    if (payoutValue != desiredPayoutValue)
                                    {
                                        LogMessage(MessageSource.EfcoNoteRecycler, "Recycler needs configuration");
                                        if (efco.EfcoLib.NoteFloat() > 0)
                                        {
                                            nextTick = Environment.TickCount;
                                            UpdateStatus(DeviceStatus.Fatal, "Cannot configure recycler - try emptying first");
                                            break;
                                        }
                                        else
                                        {
                                            efco.EfcoLib.NotePayoutValue(desiredPayoutValue);
                                        }
                                    }


                                    // The recycle count sent to the device is the store's
                                    // MaxItems; with no store, the local maximum becomes 0 and no
                                    // count is sent.
                                    if (DispenserItems[0].ItemStore != null)
                                    {
                                        rc_max_bills_in_recycler = DispenserItems[0].ItemStore.MaxItems;
                                        efco.EfcoLib.NoteRecycleCount(rc_max_bills_in_recycler);
                                    }
                                    else
                                    {
                                        rc_max_bills_in_recycler = 0;
                                    }

                                    // The note count comes from NoteFloat and is copied into the
                                    // first item's store; 6 notes of 20 give NumItems 6 and
                                    // ValItems 120.
                                    int currentCount = efco.EfcoLib.NoteFloat();
                                    LogMessage(MessageSource.EfcoNoteRecycler, string.Format("currentCount {0}", currentCount));

                                    rc_num_bills_in_recycler = currentCount;
                                    DispenserItems[0].ItemStore.NumItems = rc_num_bills_in_recycler;
                                    DispenserItems[0].ItemStore.ValItems = rc_num_bills_in_recycler * DispenserItems[0].Value;

                                }

                                // Escrow is switched off on every initialization, including one
                                // that follows Missing.
                                SetEscrowMode(false);

                                // Taking the parent's current TotalNoteIn as the baseline stops
                                // notes accepted before this point from being reported as new.
                                totalNoteIn = efco.TotalNoteIn;

                                // The float baseline is read after any payout value change. Escrow
                                // starts at 0, so a note already held in escrow is reported on the
                                // first Idle pass.
                                lastNoteFloat = efco.EfcoLib.NoteFloat();
                                lastNoteEscrow = 0;

                                nextTick = Environment.TickCount + 500;
                                UpdateStatus(DeviceStatus.Initialized, string.Empty);
                            }

                            break;

                        case DeviceStatus.Initialized:

                            // Stays in Initialized, rechecking every 5 s, until Enable has been
                            // called.
                            if (enabled == false)
                            {
                                break;
                            }

                            nextTick = Environment.TickCount;

                            UpdateStatus(DeviceStatus.Idle, string.Empty);
                            break;

                        case DeviceStatus.Idle:

                            {
                                // Set first so a normal pass waits pollInterval. The float-rise
                                // return and a pending payout replace this value.
                                nextTick = Environment.TickCount + pollInterval;

                                int bitmask = 0;
                                bool enableChanged = false;
                                bool pathChanged = false;
                                // Sets bit i for each enabled slot in use; for example, slots 0
                                // and 2 enabled give 5. Only whether the mask is zero matters
                                // below, and slots with itemId 0 or below are skipped.
                                for (int i = 0; i < coinChannels.Length; i++)
                                {
                                    if (coinChannels[i].itemId > 0)
                                    {
                                        if (coinChannels[i].enable != coinChannels[i].enableRequired)
                                        {
                                            enableChanged = true;
                                            coinChannels[i].enable = coinChannels[i].enableRequired;
                                        }
                                        if (coinChannels[i].enable > 0)
                                        {
                                            bitmask |= 1 << i;
                                        }

                                        if (coinChannels[i].path != coinChannels[i].pathRequired)
                                        {
                                            pathChanged = true;
                                            coinChannels[i].path = coinChannels[i].pathRequired;
                                        }
                                    }
                                }

                                Efco efco = (Efco)this.ParentDevice;

                                // NotesAccept is called only when something changed. It turns
                                // acceptance on if any slot is enabled and off if none is; a path
                                // change alone repeats the same call.
                                if (enableChanged || pathChanged)
                                {
                                    if (bitmask != 0)
                                    {
                                        LogMessage(MessageSource.EfcoNoteRecycler, string.Format("Setting accepts to {0}", true));
                                        efco.EfcoLib.NotesAccept(true);
                                    }
                                    else
                                    {
                                        LogMessage(MessageSource.EfcoNoteRecycler, string.Format("Setting accepts to {0}", false));
                                        efco.EfcoLib.NotesAccept(false);
                                    }
                                }
                                // Errors from device reads and event handlers in this block are
                                // only logged, so the paying check below still runs on this pass.
                                try
                                {

                                    int currentNoteFloat = efco.EfcoLib.NoteFloat();
                                    int currentNoteEscrow = efco.EfcoLib.NoteInEscrow();

                                    // A float rise records its tick and ends the pass early with a
                                    // 400 ms wait. The note's value is then picked up on the next
                                    // pass, still inside the 1000 ms window that routes it to the
                                    // dispenser. The early return also defers the paying check to
                                    // that pass.
                                    if (currentNoteFloat != lastNoteFloat)
                                    {
                                        if (currentNoteFloat > lastNoteFloat)
                                        {
                                            lastNoteFloat = currentNoteFloat;
                                            whenNoteFloatIncremented = Environment.TickCount;

                                            nextTick = Environment.TickCount + 400;
                                            return;
                                        }
                                        else
                                        {
                                            // A fall clears the rise tick, so a note seen
                                            // afterwards without a new rise is booked to the
                                            // cashbox path.
                                            whenNoteFloatIncremented = 0;
                                            lastNoteFloat = currentNoteFloat;
                                        }
                                    }

                                    // The escrow reading is treated as a note value and compared
                                    // with the previous one, so each new value is reported once; a
                                    // reading of 20 picks the first item worth 20. On a pass where
                                    // the reading changed, acceptance through TotalNoteIn is not
                                    // checked.
                                    if (currentNoteEscrow != lastNoteEscrow)
                                    {
                                        lastNoteEscrow = currentNoteEscrow;
                                        if (currentNoteEscrow > 0)
                                        {
                                            AcceptorItem escrowedAcceptorItem = null;
                                            foreach (AcceptorItem item in AcceptorItems)
                                            {
                                                if (item.Value == currentNoteEscrow)
                                                {
                                                    escrowedAcceptorItem = item;
                                                    break;
                                                }
                                            }

                                            if (currentNoteEscrow != 0 && escrowedAcceptorItem != null)
                                            {
                                                if (ItemEscrowed != null)
                                                {
                                                    ItemEscrowedArgs args = new ItemEscrowedArgs(this, escrowedAcceptorItem.Id);
                                                    args.Type = escrowedAcceptorItem.Type;
                                                    args.Value = escrowedAcceptorItem.Value;
                                                    args.Path = 1;

                                                    ItemEscrowed(this, args);
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // The rise in TotalNoteIn since the baseline is taken as
                                        // one note's value: a rise from 150 to 170 looks for an
                                        // item worth 20. If several notes were counted between
                                        // passes, the rise is their sum and matches only an item
                                        // of that total. The baseline moves on either way.
                                        if (efco.TotalNoteIn > totalNoteIn)
                                        {
                                            int noteValue = efco.TotalNoteIn - totalNoteIn;
                                            LogMessage(MessageSource.EfcoNoteRecycler, string.Format("Note In: {0}", noteValue));

                                            totalNoteIn = efco.TotalNoteIn;

                                            AcceptorItem acceptorItem = null;
                                            foreach (AcceptorItem item in AcceptorItems)
                                            {
                                                if (item.Value == noteValue)
                                                {
                                                    acceptorItem = item;
                                                    break;
                                                }
                                            }

                                            if (acceptorItem != null)
                                            {
                                                LogMessage(MessageSource.EfcoNoteRecycler, string.Format("Processing acceptor item with id {0} and value: {1}", acceptorItem.Id, acceptorItem.Value));
                                                int path = acceptorItem.CashboxPath;
                                                // A float rise within the last 1000 ms means the
                                                // note went into the recycler, so it is booked to
                                                // the dispenser path. For example, a rise at tick
                                                // 10000 and this pass at 10400 give 400, under 1000,
                                                // so the dispenser path is used. Otherwise the note
                                                // goes to the cashbox path.
                                                if (whenNoteFloatIncremented != 0 && Environment.TickCount - whenNoteFloatIncremented < 1000)
                                                {
                                                    path = acceptorItem.DispenserPath;

                                                }
                                                else
                                                {
                                                    path = acceptorItem.CashboxPath;
                                                }
                                                // Compares path values, so an item whose cashbox and
                                                // dispenser paths are equal always takes this
                                                // branch, whatever the timing.
                                                if (path == acceptorItem.DispenserPath)
                                                {
                                                    if (acceptorItem.DispenserItemStore != null)
                                                    {
                                                        acceptorItem.DispenserItemStore.NumItems++;
                                                        acceptorItem.DispenserItemStore.ValItems += acceptorItem.Value;
                                                    }
                                                }
                                                else
                                                {
                                                    // Expects a cashbox store on the item; a null store
                                                    // throws into the catch below, which only logs the
                                                    // message.
                                                    acceptorItem.CashboxItemStore.NumItems++;
                                                    acceptorItem.CashboxItemStore.ValItems += acceptorItem.Value;
                                                }

                                                if (ItemAccepted != null)
                                                {
                                                    ItemAcceptedArgs args = new ItemAcceptedArgs(this, acceptorItem.Id);
                                                    args.Type = acceptorItem.Type;
                                                    args.Value = noteValue;
                                                    args.Path = path;

                                                    ItemAccepted(this, args);
                                                }
                                            }
                                            else
                                            {
                                                LogMessage(MessageSource.EfcoNoteRecycler, string.Format("No item found for value {0}", noteValue));
                                            }
                                        }
                                    }

                                    // The parent sets these barcode flags. The first Barcode-type
                                    // acceptor item stands for any barcode and is reported with
                                    // Value 0 and the barcode text. The flag is cleared even when
                                    // nobody is subscribed, so each barcode is handled once.
                                    if (efco.IsBarcodeEscrowed)
                                    {
                                        LogMessage(MessageSource.EfcoNoteRecycler, "Barcode escrowed " + efco.LastBarcode);
                                        if (ItemEscrowed != null)
                                        {
                                            LogMessage(MessageSource.EfcoNoteRecycler, "Raising barcode escrowed");
                                            AcceptorItem escrowedAcceptorItem = null;
                                            foreach (AcceptorItem item in AcceptorItems)
                                            {
                                                LogMessage(MessageSource.EfcoNoteRecycler, string.Format("Checking acceptor item: value {0}, type {1}", item.Value, item.Type));
                                                if (item.Type == AcceptorItemType.Barcode)
                                                {
                                                    escrowedAcceptorItem = item;
                                                    break;
                                                }
                                            }

                                            if (escrowedAcceptorItem != null)
                                            {
                                                LogMessage(MessageSource.EfcoNoteRecycler, "Calling ItemEscrowed with barcode: " + efco.LastBarcode);
                                                ItemEscrowedArgs args = new ItemEscrowedArgs(this, escrowedAcceptorItem.Id);
                                                args.Type = escrowedAcceptorItem.Type;
                                                args.Value = 0;
                                                args.Barcode = efco.LastBarcode;

                                                ItemEscrowed(this, args);
                                            }
                                            else
                                            {
                                                LogMessage(MessageSource.EfcoNoteRecycler, "No barcode item found");
                                            }
                                        }
                                        efco.IsBarcodeEscrowed = false;
                                    }

                                    // Same handling for a barcode the parent flags as accepted,
                                    // reported through ItemAccepted instead.
                                    if (efco.IsBarcodeAccepted)
                                    {
                                        LogMessage(MessageSource.EfcoNoteRecycler, "Barcode accepted " + efco.LastBarcode);
                                        if (ItemAccepted != null)
                                        {
                                            LogMessage(MessageSource.EfcoNoteRecycler, "Raising barcode accepted");
                                            AcceptorItem escrowedAcceptorItem = null;
                                            foreach (AcceptorItem item in AcceptorItems)
                                            {
                                                LogMessage(MessageSource.EfcoNoteRecycler, string.Format("Checking acceptor item: value {0}, type {1}", item.Value, item.Type));
                                                if (item.Type == AcceptorItemType.Barcode)
                                                {
                                                    escrowedAcceptorItem = item;
                                                    break;
                                                }
                                            }

                                            if (escrowedAcceptorItem != null)
                                            {
                                                LogMessage(MessageSource.EfcoNoteRecycler, "Calling ItemAccepted with barcode: " + efco.LastBarcode);
                                                ItemAcceptedArgs args = new ItemAcceptedArgs(this, escrowedAcceptorItem.Id);
                                                args.Type = escrowedAcceptorItem.Type;
                                                args.Value = 0;
                                                args.Barcode = efco.LastBarcode;

                                                ItemAccepted(this, args);
                                            }
                                            else
                                            {
                                                LogMessage(MessageSource.EfcoNoteRecycler, "No barcode item found");
                                            }
                                        }
                                        efco.IsBarcodeAccepted = false;
                                    }

                                }
                                catch (Exception ex)
                                {
                                    LogMessage(MessageSource.EfcoNoteRecycler, ex.Message);
                                }


                                // A payout request from Dispense starts only from Idle, at the end
                                // of a full poll pass. An itemstopay of 9999 selects the dump
                                // chain; any other count selects Dispense.
                                if (paying)
                                {
                                    if (itemstopay == 9999)
                                    {
                                        LogMessage(MessageSource.EfcoNoteRecycler, "Starting Dump");
                                        UpdateStatus(DeviceStatus.Dump, string.Empty);
                                    }
                                    else
                                    {
                                        LogMessage(MessageSource.EfcoNoteRecycler, "Starting Dispense");
                                        UpdateStatus(DeviceStatus.Dispense, string.Empty);
                                    }
                                    nextTick = Environment.TickCount;
                                }
                            }
                            break;
                        case DeviceStatus.Dispense:

                            {
                                Efco efco = (Efco)this.ParentDevice;
                                // If no payout is available, the request ends at once with paid
                                // left at 0, and Dispense returns Success false with "Paid 0
                                // items". A request for no notes ends here with Success true.
                                if (itemstopay == 0 || efco.EfcoLib.NotePayoutAvailable() == 0)
                                {
                                    if (itemstopay != 0)
                                    {
                                        payoutUnavailable = true;
                                    }
                                    result = -1;

                                }
                                else
                                {

                                    LogMessage(MessageSource.EfcoNoteRecycler, "Starting Dispense");

                                    // Reads the payout value, the float and the pay status before
                                    // any payout command. PayStatus here only feeds the log lines
                                    // below.
                                    int payoutValue = efco.EfcoLib.PayoutNoteValue();


                                    int currentCount = efco.EfcoLib.NoteFloat();

                                    efco.EfcoLib.PayStatus(ref payStatus);

                                    // The local count is refreshed from the float first; a float
                                    // of 10 notes of 20 sets NumItems 10 and ValItems 200.
                                    rc_num_bills_in_recycler = currentCount;
                                    DispenserItems[0].ItemStore.NumItems = rc_num_bills_in_recycler;
                                    DispenserItems[0].ItemStore.ValItems = DispenserItems[0].Value * rc_num_bills_in_recycler;

                                    // lastCount restarts at 0, so Dispensing counts every note in
                                    // the device's paid value for this request.
                                    lastCount = 0;
                                    rc_itemId = 0;

                                    LogMessage(MessageSource.EfcoNoteRecycler, string.Format("payStatus ..."));
                                    LogMessage(MessageSource.EfcoNoteRecycler, string.Format("... Denomination: {0}", payStatus.Denomination));
                                    LogMessage(MessageSource.EfcoNoteRecycler, string.Format("... ToPay: {0}", payStatus.ToPay));
                                    LogMessage(MessageSource.EfcoNoteRecycler, string.Format("... LeftToPay: {0}", payStatus.LeftToPay));
                                    LogMessage(MessageSource.EfcoNoteRecycler, string.Format("... Paid: {0}", payStatus.Paid));
                                    LogMessage(MessageSource.EfcoNoteRecycler, string.Format("... PayType: {0}", payStatus.PayType));
                                    LogMessage(MessageSource.EfcoNoteRecycler, string.Format("... Status: {0}", payStatus.Status));
                                    LogMessage(MessageSource.EfcoNoteRecycler, string.Format("... PayoutResult: {0}", payStatus.PayoutResult));
                                    LogMessage(MessageSource.EfcoNoteRecycler, string.Format("... PayoutInProgress: {0}", payStatus.PayoutInProgress));
                                    LogMessage(MessageSource.EfcoNoteRecycler, string.Format("lastCount ...{0}", lastCount));

                                    // rc_itemId stays 0 when no dispenser item matches the
                                    // device's payout value, and then no store is lowered below.
                                    foreach (DispenserItem item in DispenserItems)
                                    {
                                        if (item.Value == payoutValue)
                                        {
                                            rc_itemId = item.Id;
                                            break;
                                        }
                                    }

                                    // The local count is lowered by the notes asked for ahead of
                                    // the payout command. Counts are refreshed from NoteFloat again
                                    // only on the next Dispense or Dump, or on reinitialization.
                                    rc_num_bills_in_recycler = Math.Max(0, rc_num_bills_in_recycler - itemstopay);

                                    // Worked example: 10 notes in the float and 3 requested leave
                                    // 7, so the matching store shows NumItems 7 and ValItems 140
                                    // before any note has left.
                                    DispenserItem activeDispenserItem = null;
                                    foreach (DispenserItem item in DispenserItems)
                                    {
                                        if (item.Id == rc_itemId)
                                        {
                                            activeDispenserItem = item;
                                            break;
                                        }
                                    }

                                    if (activeDispenserItem != null)
                                    {
                                        activeDispenserItem.ItemStore.NumItems = rc_num_bills_in_recycler;
                                        activeDispenserItem.ItemStore.ValItems = activeDispenserItem.Value * rc_num_bills_in_recycler;
                                    }

                                    LogMessage(MessageSource.EfcoNoteRecycler, string.Format("EfocLib.Payout: {0}", valuetopay));
                                    // The request sent to the hardware is the value of itemstopay
                                    // notes. The Dispensing state keeps
                                    // polling while PayoutInProgress is set and paid is short of
                                    // itemstopay.
                                    efco.EfcoLib.NotePayout(valuetopay);
                                    result = 0;
                                }

                                // A negative result ends the request at once. Clearing paying
                                // releases Dispense, and the device returns to Idle.
                                if (result < 0)
                                {
                                    paying = false;

                                    nextTick = Environment.TickCount;

                                    UpdateStatus(DeviceStatus.Idle, string.Empty);
                                    break;
                                }

                                nextTick = Environment.TickCount + 500;
                                // The first progress check in Dispensing runs 500 ms after the
                                // payout command.
                                UpdateStatus(DeviceStatus.Dispensing, string.Empty);
                            }
                            break;

                        case DeviceStatus.Dispensing:

                            {

                                LogMessage(MessageSource.EfcoNoteRecycler, string.Format("Dispensing ..."));
                                // Dispensing rechecks the pay status every 500 ms.
                                nextTick = Environment.TickCount + 500;

                                Efco efco = (Efco)this.ParentDevice;

                                int payoutValue = efco.EfcoLib.PayoutNoteValue();
                                efco.EfcoLib.PayStatus(ref payStatus);

                                LogMessage(MessageSource.EfcoNoteRecycler, string.Format("payStatus ..."));
                                LogMessage(MessageSource.EfcoNoteRecycler, string.Format("... Denomination: {0}", payStatus.Denomination));
                                LogMessage(MessageSource.EfcoNoteRecycler, string.Format("... ToPay: {0}", payStatus.ToPay));
                                LogMessage(MessageSource.EfcoNoteRecycler, string.Format("... LeftToPay: {0}", payStatus.LeftToPay));
                                LogMessage(MessageSource.EfcoNoteRecycler, string.Format("... Paid: {0}", payStatus.Paid));
                                LogMessage(MessageSource.EfcoNoteRecycler, string.Format("... PayType: {0}", payStatus.PayType));
                                LogMessage(MessageSource.EfcoNoteRecycler, string.Format("... Status: {0}", payStatus.Status));
                                LogMessage(MessageSource.EfcoNoteRecycler, string.Format("... PayoutResult: {0}", payStatus.PayoutResult));
                                LogMessage(MessageSource.EfcoNoteRecycler, string.Format("... PayoutInProgress: {0}", payStatus.PayoutInProgress));
                                LogMessage(MessageSource.EfcoNoteRecycler, string.Format("lastCount ...{0}", lastCount));


                                // payStatus.Paid is compared as a value: each step of one payout
                                // value counts one note and raises one ItemDispensed. With a value
                                // of 20 and Paid at 60, lastCount goes 0, 20, 40, 60, counting 3
                                // notes; later polls count only the further increase.
                                while (lastCount < payStatus.Paid)
                                {
                                    lastCount += payoutValue;

                                    paid++;

                                    if (ItemDispensed != null)
                                    {
                                        LogMessage(MessageSource.EfcoNoteRecycler, string.Format("Calling subscribers: {0}", rc_itemId));
                                        ItemDispensedArgs args = new ItemDispensedArgs(this, rc_itemId);
                                        args.Device = this;
                                        args.Path = 1;
                                        ItemDispensed(this, args);
                                    }
                                }
                                // Keeps polling while the device reports a payout in progress and
                                // the count is short. Once the payout stops or every note is
                                // counted, the state moves to PleaseTake.
                                if (payStatus.PayoutInProgress && (paid != itemstopay))
                                {
                                    break;
                                }

                                // The Please Take status text stays up while PleaseTake waits for
                                // the device to end the payout.
                                UpdateStatus(DeviceStatus.PleaseTake, "Please Take");
                            }
                            break;

                        case DeviceStatus.PleaseTake:
                            // Rechecks every 500 ms; only once PayStatus no longer shows a payout
                            // in progress does the request finish.
                            nextTick = Environment.TickCount + 500;
                            {
                                ((Efco)this.ParentDevice).EfcoLib.PayStatus(ref payStatus);
                                if (payStatus.PayoutInProgress)
                                {
                                    break;
                                }

                                // Records the empty flag that Dispense copies into its result.
                                if (payStatus.PayoutResult == -1)
                                {
                                    /* Empty */
                                    empty = true;
                                }

                                // Clearing paying here is what lets the blocked Dispense call
                                // return with the counted notes.
                                paying = false;

                                nextTick = Environment.TickCount;

                                UpdateStatus(DeviceStatus.Idle, string.Empty);
                            }
                            break;

                        // Sends the store-to-cashbox command once and checks progress 500 ms
                        // later.
                        case DeviceStatus.Dump:
                            ((Efco)this.ParentDevice).EfcoLib.NotesStoreToCashbox();
                            nextTick = Environment.TickCount + 500;
                            UpdateStatus(DeviceStatus.Dumping, string.Empty);

                            break;
                        case DeviceStatus.Dumping:
                            {
                                // Rechecks every 300 ms while NoteAcceptorBusy is true. After
                                // that, the count is refreshed from NoteFloat rather than assumed
                                // to be zero.
                                nextTick = Environment.TickCount + 300;
                                Efco efco = (Efco)this.ParentDevice;

                                if (efco.EfcoLib.NoteAcceptorBusy())
                                {
                                    break;
                                }

                                int currentCount = efco.EfcoLib.NoteFloat();
                                LogMessage(MessageSource.EfcoNoteRecycler, string.Format("currentCount {0}", currentCount));
                                // The refreshed count also resets the first item's store, so notes
                                // left behind by the dump stay counted.
                                rc_num_bills_in_recycler = currentCount;
                                DispenserItems[0].ItemStore.NumItems = rc_num_bills_in_recycler;
                                DispenserItems[0].ItemStore.ValItems = rc_num_bills_in_recycler * DispenserItems[0].Value;

                                paid = itemstopay;
                                paying = false;

                                nextTick = Environment.TickCount;

                                UpdateStatus(DeviceStatus.Idle, string.Empty);
                            }
                            break;

                        case DeviceStatus.Stopping:

                            // Stopping waits 100 ms and then becomes Stopped, from which Start can
                            // run again.
                            nextTick = Environment.TickCount + 100;

                            UpdateStatus(DeviceStatus.Stopped, string.Empty);
                            break;

                        case DeviceStatus.Fatal:
                            // Fatal only wakes every 10 s and changes nothing.
                            nextTick = Environment.TickCount + 10000;
                            break;

                        case DeviceStatus.Missing:
                            // Missing goes straight to Initializing once enabled, and that step
                            // uses the channel array built in Starting.
                            if (enabled)
                            {
                                UpdateStatus(DeviceStatus.Initializing, "Initialize after missing");
                            }
                            break;
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Any exception that escapes the states, such as a failed cast of the parent to
                // Efco, leaves the device Fatal with the message as status text.
                UpdateStatus(DeviceStatus.Fatal, ex.Message);
            }
        }

        #endregion

        /// <summary>
        /// Settles the note held in escrow: AcceptItem passes true to NoteAcceptEscrow.
        /// </summary>
        public void AcceptItem()
        {
            ((Efco)this.ParentDevice).EfcoLib.NoteAcceptEscrow(true);
        }

        /// <summary>
        /// Counterpart of AcceptItem; passes false to the same call.
        /// </summary>
        public void ReturnItem()
        {
            ((Efco)this.ParentDevice).EfcoLib.NoteAcceptEscrow(false);
        }

        public void SetTicketValue(decimal value)
        {

        }

#region Private methods

        /*
         * Description:
         *      LogMessage
         * Param:
         *      messageSource
         *      description
         * Return:
         *      void - no value returned
         * Remarks:
         *      No Remarks
         */
        private void LogMessage(MessageSource messageSource, string description)
        {
        }

#endregion

    }
}
