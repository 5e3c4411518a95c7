/*
 * Runs a multi-note recycler that sits behind an Efco parent device, and offers it as both a note
 * acceptor and a note dispenser. Every hardware call goes through the parent's EfcoLib. The caller
 * must keep calling Pump, so that PumpOne can step a status machine from Starting through
 * Initializing to Idle, and from there through the dispense or dump states. Dispense runs on the
 * caller's thread: it fills the shared payout fields, raises the dispensing flag and sleeps until
 * the pump clears that flag, so the pump has to run on another thread. While Idle, the pump sends
 * channel enables to the acceptor and watches escrow, accepted-note totals and barcode flags to
 * raise ItemEscrowed and ItemAccepted. Ten seconds after the last accepted note, it splits the new
 * notes between the cashbox and recycler item stores by comparing stored-note counts.
 */
#region Using NameSpaces

using System;
using System.Collections.Generic;
using Telririx.Unit.Shell;
using Telririx.Unit.Shell.Interfaces;

#endregion

namespace Telririx.Unit.Devices
{
    /// <summary>
    /// One object serves as acceptor and dispenser. Accepted notes and barcodes are reported
    /// through ItemEscrowed and ItemAccepted, and paid notes through ItemDispensed. All hardware
    /// work happens inside Pump; the public configuration methods only record wishes that the Idle
    /// poll acts on.
    /// </summary>
    public class EfcoNv22NoteRecycler : Device, IAcceptor, IDispenser, IEfcoNoteAcceptor
    {
        #region Private Constants

        //Payout options
        private const int MultiNotePayoutCode = 1;

        //Counter for last note count processing delay
        private const int LastNoteCountProcessDelayInMilliseconds = 10000;

        #endregion

        /// <summary>
        /// Both lists start empty. Initializing reads them to build channels and counters, so items
        /// must be created through CreateAcceptorItem and CreateDispenserItem before the device is
        /// started.
        /// </summary>
        public EfcoNv22NoteRecycler()
        {
            AcceptorItems = new List<AcceptorItem>();
            DispenserItems = new List<DispenserItem>();
        }

        #region Public Members
	public event ItemEscrowedHandler ItemEscrowed;
	public event ItemAcceptedHandler ItemAccepted;
	public event ItemDispensedHandler ItemDispensed;

	#endregion
        #region Device Overrides

        /// <summary>
        /// Leaves the device Stopped. Nothing reaches the hardware until Start moves it to Starting
        /// and the pump runs.
        /// </summary>
        public override void Initialize(int id, DeviceType type, DeviceModel model, String name, IDevice parentDevice, object configuration)
        {
            //Call the base initialize functionality
            base.Initialize(id, type, model, name, parentDevice, configuration);

            //Update our status accordingly
            UpdateStatus(DeviceStatus.Stopped);
        }

        public override void Dispose()
        {
            //De-Register our event handlers.  If we don't do this the API object won't get garbage collected.
            ItemEscrowed = null;
            ItemAccepted = null;
            ItemDispensed = null;
        }

        /// <summary>
        /// Initialized counts as functional. Starting, Opened, Initializing, every dispense, dump
        /// and take state, Stopping, Stopped, Missing and Fatal all return false.
        /// </summary>
        public override bool IsFunctional()
        {
            //Return whether the device is functional or not
            switch (Status)
            {
                case DeviceStatus.Initialized:
                case DeviceStatus.Idle:
                case DeviceStatus.Busy:
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Only Idle is usable. Dispense therefore refuses calls while the device is Initialized
        /// but not yet enabled, and while an earlier payout or dump has not yet returned to Idle.
        /// </summary>
        public override bool IsUsable()
        {
            return (Status == DeviceStatus.Idle);
        }

        #endregion
        #region IAcceptorExtended Members

	/// <summary>
	/// Enabling sends the cached note count plus two to NoteRecycleCount, for example 12 when
	/// NoteFloat last returned 10. Disabling sends the stored maximum, which is 40 once
	/// Initializing has seen a multi-note unit and 0 before that.
	/// </summary>
	public void SetTest(bool enable, bool divertToDispenser)
	{
            LogMessage(MessageSource.EfcoNoteRecycler, string.Format("SetTest({0},{1})", enable, divertToDispenser));
		isTestMode = enable;
		Efco efco = (Efco)ParentDevice;
		if (enable)
		{
            efco.EfcoLib.NoteRecycleCount(rc_num_bills_in_recycler+2);
		}
		else
		{
            efco.EfcoLib.NoteRecycleCount(rc_max_bills_in_recycler);
		}
	}

	public void SetTestDiverts(bool toDispenser)
	{
	}

	#endregion

        #region IAcceptor Members

	/// <summary>
	/// Filled by CreateAcceptorItem. The order of the list decides which coin channel index, and so
	/// which mask bit, each item gets in Initializing.
	/// </summary>
	public List<AcceptorItem> AcceptorItems { get; set; }

    /// <summary>
    /// Initializing overwrites this with false, so a call made before the device starts does not
    /// survive it.
    /// </summary>
    public void ConfigureMasterEnable(bool enable)
    {
        //Record whether they require master enabling
        masterAcceptEnableRequired = enable;
    }

	/// <summary>
	/// Items must exist before Initializing, because that is the only place they are copied into
	/// coin channels and note counters. The list is not checked for duplicate ids or values.
	/// </summary>
	public AcceptorItem CreateAcceptorItem(AcceptorItemType type, int id, int value, int credit, int cashboxPath, int dispenserPath, bool disabled, IItemStore cashboxItemStore, IItemStore dispenserItemStore)
	{
        //Create the acceptor item object
        AcceptorItem item = new AcceptorItem(type, id, value, credit, cashboxPath, dispenserPath, disabled, cashboxItemStore, dispenserItemStore);

        //Add it to our list
        AcceptorItems.Add(item);

        //Return the item
        return item;
    }

    /// <summary>
    /// Only the wanted state is recorded here. The next Idle poll compares it with what was last
    /// sent and then talks to the hardware.
    /// </summary>
    public void ConfigureAcceptorItem(AcceptorItem item, bool enable, int path)
    {
        //Configure the acceptor item
        ConfigureAcceptorItemEnable(item, enable);
        ConfigureAcceptorItemPath(item, path);
    }

    /// <summary>
    /// Calls made before Starting has created the channels do nothing. A channel also matches only
    /// after Initializing has copied the item ids into it, and Starting resets every enableRequired
    /// to 0. Enables therefore have to be set after initialization, and set again after a restart.
    /// </summary>
    public void ConfigureAcceptorItemEnable(AcceptorItem item, bool enable)
    {
        //Make sure we're initialized
        if (coinChannels != null)
        {
            //Iterate through our channels
            for (int i = 0; i < coinChannels.Length; i++)
            {
                //Do we need to do anything with this channel?
                if (coinChannels[i].itemId == item.Id)
                {
                    //Record the new new enabled/disabled settings if necessary
                    if (enable)
                        coinChannels[i].enableRequired = 1;
                    else
                        coinChannels[i].enableRequired = 0;
                }
            }
        }
    }

    /// <summary>
    /// The path is stored as a byte, so values above 255 wrap, for example 300 becomes 44.
    /// Initializing overwrites it with the item's CashboxPath.
    /// </summary>
    public void ConfigureAcceptorItemPath(AcceptorItem item, int path)
    {
        //Make sure we're initialized
        if (coinChannels != null)
        {
            //Iterate through our channels
            for (int i = 0; i < coinChannels.Length; i++)
            {
                //Do we need to do anything with this channel?
                if (coinChannels[i].itemId == item.Id)
                {
                    //Record the new required path
                    coinChannels[i].pathRequired = (byte)path;
                }
            }
        }
    }

	/// <summary>
	/// Reports failure for every key, and nothing is stored.
	/// </summary>
	public bool SetEncryptionKey(string key)
	{
		return false;//True if succesful
	}

    #endregion

        #region IEfcoNoteAcceptor Members

        /// <summary>
        /// Turning escrow mode on sends (true, false) to EscrowModeSet, and turning it off sends
        /// (true, true). Initializing calls this with false.
        /// </summary>
        public void SetEscrowMode(bool enabled)
        {
            Efco efco = ((Efco)ParentDevice);
            if (enabled)
                efco.EfcoLib.EscrowModeSet(true, false);
            else
                efco.EfcoLib.EscrowModeSet(true, true);
        }

        #endregion
        #region IDispenser Members

        /// <summary>
        /// Read in list order by the clear-basket search in Dispense, by the Dispensing state to
        /// match paid value to notes, and by SynchroniseItemStores.
        /// </summary>
        public List<DispenserItem> DispenserItems { get; set; }

        /// <summary>
        /// As with acceptor items, the list is read in order, and DispenserItems[0] supplies the
        /// store that the Dispensing state logs.
        /// </summary>
        public DispenserItem CreateDispenserItem(DispenserItemType type, int id, int value, IItemStore itemStore)
        {
            //Create the dispenser item object
            DispenserItem item = new DispenserItem(type, id, value, itemStore);

            //Add it to our list
            DispenserItems.Add(item);

            //Return the item
            return item;
        }

        /// <summary>
        /// Asks the recycler how much of the requested value it can pay. Any positive amount counts
        /// as dispensable, even one below the request: if 30 of 50 is possible, IsDispensable is
        /// true and DispensableValue is 30.
        /// </summary>
        public DispensabilityResult DetermineDispensability(object dispensabilityObject)
        {
            //Make sure the parameter is the correct type
            if (dispensabilityObject is int)
            {
                //Request our dispensability
                int value = (int)dispensabilityObject;
                int dispensableValue = ((Efco)ParentDevice).EfcoLib.NotePayoutPossibleValue(value);
                LogMessage(MessageSource.EfcoNoteRecycler, "DetermineDispensability" + ": " + dispensableValue);
                //Build the result
                return new DispensabilityResult() { IsDispensable = (dispensableValue > 0), DispensableValue = dispensableValue };
            }
            else
            {
                //Build the result
                return new DispensabilityResult() { ResultText = "Invalid parameter" };
            }
        }

        /// <summary>
        /// Blocks the calling thread, polling every 100 ms, until the pump has run the payout or
        /// dump to completion, or until IsStoppedOrFatal returns true. If Pump runs on this same
        /// thread, the flag is never cleared by the pump.
        /// </summary>
        public DispenseResult Dispense(DispenseArgs dispenseArgs)
        {
            LogMessage(MessageSource.EfcoNoteRecycler, "Dispense");
            DispenseResult result = new DispenseResult();
            // Set only once this call has raised the dispensing flag. A call refused as already
            // dispensing therefore does not clear the flag of the payout that is running.
            bool started = false;

            try
            {
            //Make sure we're not already dispensing
            if (dispensing)
            {
                throw new Exception("Already dispensing");
            }

            //Make sure we're usable
            if (!IsUsable())
            {
                throw new Exception("Device not ready");
            }

            //Make sure parameter is the correct type
            if (dispenseArgs.Data.GetType() != typeof(int))
            {
                throw new Exception("Data parameter is not 'int'");
            }
            
            //Extract the values from the dispense args
            LogMessage(MessageSource.EfcoNoteRecycler, string.Format("Starting payout: itemId {0}, data {1}", dispenseArgs.itemId, dispenseArgs.Data));
            // Data was checked above to be a boxed int. A null Data would already have thrown
            // NullReferenceException at GetType and ended in the catch below.
            int value = (int)dispenseArgs.Data;
            // Flag 2 replaces the requested value with the value of one stored note, so a single
            // note is paid.
            if (dispenseArgs.Flags == 2) //DASC_CLEAR_BASKET
            {
                //We need to get the largest value we have notes of
                Efco efco = (Efco)ParentDevice;
                // Takes the first dispenser item in list order that has notes stored. That is the
                // largest value only if the list is ordered largest first.
                value = 0;
                foreach (DispenserItem item in DispenserItems)
                {
                    if (efco.EfcoLib.NotesStored(item.Value) > 0)
                    {
                        value = item.Value;
                        break;
                    }
                }
                // The empty field has not been reset yet, so this reports the value left by the
                // previous payout.
                if (value == 0)
                {
                    //Clear failed because we have no notes
                    result.Empty = empty;
                    result.Success = false;
                    result.ResultText = "Empty";
                    return result;
                }
            }
            
            //Initialize
            totalValueToPay = value;
            // These fields are shared with the pump. It reads totalValueToPay in the Dispense
            // state and updates totalValuePaid, empty and payoutUnavailable, so they must be set
            // before dispensing is raised.
            totalValuePaid = 0;
            empty = false;
            payoutUnavailable = false;
            // Flag 1 asks for a dump of all notes to the cashbox instead of a payout. The dump
            // states do not read totalValueToPay.
            dumping = (dispenseArgs.Flags == 1);
            
            //Set our flag to trigger dispensing
	    dispensing = true;
            started = true;
			nextTick = Environment.TickCount;// just do it now !
            //Wait until dispensing has finished
            do
            {
                // Each 100 ms sleep gives the pump time to move from Idle through Dispense or Dump
                // to the end state that clears the flag.
                System.Threading.Thread.Sleep(100);
            }
            while (dispensing && !IsStoppedOrFatal());
            // The loop can end with dispensing still set when IsStoppedOrFatal returns true, and
            // that case is reported as a device stop.
            if (dispensing)
            {
                throw new Exception("Device stopped");
            }
		
            //Return a result
            result.Empty = empty;
            // A payout succeeds only if the whole amount was paid. For a request of 50 with 40
            // paid, Success is false and the text is "Paid 40". A dump succeeds whatever was paid,
            // unless the payout-unavailable flag was set.
            result.Success = !payoutUnavailable && (dumping || totalValuePaid == totalValueToPay);
            result.ResultText = "Paid " + totalValuePaid;
            }
            catch (Exception ex)
            {
                // Every failure, including the guard checks above, comes back as Success false
                // with the message, and never as a thrown exception.
                result.Success = false;
                result.ResultText = "Exception: " + ex.Message;
            }
            finally
            {
                // Clearing the flag in finally, for the call that set it, means a thrown check or
                // an exception can never leave the pump believing a dispense is still wanted.
                if (started)
                    dispensing = false; //Failsafe
            }
            return result;
        }

        /// <summary>
        /// Returns the same value for every item id: 40 after Initializing has found a multi-note
        /// unit, and 0 before that.
        /// </summary>
        public int GetMaxItems(int itemId)
        {
            return rc_max_bills_in_recycler;//40
        }

        /// <summary>
        /// Returns the cached total from NoteFloat, not a per-item count. The cache is refreshed in
        /// Initializing and at the start of each payout.
        /// </summary>
        public int GetNumItems(int itemId)
        {
            return rc_num_bills_in_recycler;
        }

        public void SetNumItems(int itemId, int nitems)
        {
        }

	#endregion



        #region Public Members
        /// <summary>
        /// Has no effect unless the device is Stopped. Setting nextTick to now makes the next Pump
        /// run Starting at once.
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
        /// Only sets Stopping. The pump moves the device to Stopped on its next due poll, and any
        /// payout in progress is abandoned, which the Dispense wait sees through IsStoppedOrFatal.
        /// </summary>
        public override void Stop()
        {
            if (Status != DeviceStatus.Stopped)
            {
                UpdateStatus(DeviceStatus.Stopping);
            }
        }

        /// <summary>
        /// Lets Initialized move on to Idle and Missing go back to Initializing. No method in this
        /// class clears the flag.
        /// </summary>
        public override void Enable()
        {
            enabled = true;
        }

        /// <summary>
        /// Each call runs at most one state step, and only once nextTick has been reached, so the
        /// caller controls the overall pace.
        /// </summary>
        public override void Pump()
        {
            PumpOne();
        }
        #endregion

        #region Private Constants

        private enum MessageSource
        {
            EfcoNoteRecycler
        }

        /// <summary>
        /// One record per acceptor item for the Idle poll. The enable and path fields hold what was
        /// last applied, and the Required fields hold what callers asked for. Starting sets enable
        /// to -1, which never equals a required value of 0 or 1, so the first Idle pass always
        /// detects a change.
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

        #endregion

        #region Private Members

        /// <summary>
        /// Shared between Dispense on the caller's thread and the pump. Dispense raises it, and the
        /// pump clears it when the payout, dump or unavailability check finishes.
        /// </summary>
        private bool dispensing;
        private bool dumping;
        private int totalValueToPay;
        private int totalValuePaid;
        /// <summary>
        /// Set when a payout ends with PayoutResult -1. It is reset only when a new dispense gets
        /// past its checks.
        /// </summary>
        private bool empty;
        /// <summary>
        /// Set when NotePayoutAvailable returns 0; Dispense then reports failure even for a dump.
        /// </summary>
        private bool payoutUnavailable;
        /// <summary>
        /// Filled by reference by PayStatus in the DispensePending, Dispensing and PleaseTake
        /// states. Paid and LeftToPay drive the payout progress.
        /// </summary>
        private EfcoCctalkLibTypes.PAY_STATUS payStatus;
        

        private int lastTick;
        private bool enabled;
        private int slave;
        /// <summary>
        /// Tick count at which the next poll is due. Each state sets it, and Dispense and Start set
        /// it to now so that they take effect at once.
        /// </summary>
        private int nextTick;
        /// <summary>
        /// Idle poll period, set to 500 ms in Initializing.
        /// </summary>
        private int pollInterval;
        private CoinChannel[] coinChannels;



        private bool masterAcceptEnable;
        private bool masterAcceptEnableRequired;
        private int lastCount;
        private int lastPaid;
        private DeviceStatus lastStatus;
        /// <summary>
        /// Fixed at 40 when Initializing finds a multi-note unit, otherwise left at 0.
        /// </summary>
        private int rc_max_bills_in_recycler;
        /// <summary>
        /// Last NoteFloat reading, refreshed in Initializing and at the start of each payout.
        /// </summary>
        private int rc_num_bills_in_recycler;
        /// <summary>
        /// Copy of the parent's TotalNoteIn at the last check. The Idle poll compares against it to
        /// detect new notes, and the initial copy keeps notes taken in before start from being
        /// reported.
        /// </summary>
        private int totalNoteIn;
        private bool isTestMode;
        private int lastNoteFloat;
        /// <summary>
        /// Last escrow value seen, so ItemEscrowed is raised once per change rather than on every
        /// poll.
        /// </summary>
        private int lastNoteEscrow;
        /// <summary>
        /// One counter per acceptor item, created in Initializing. Any call that uses it before
        /// then would dereference null.
        /// </summary>
        private LastNoteCount[] lastNoteCounts;
        /// <summary>
        /// Tick count at which ProcessLastNoteCounts is next due. Each accepted note pushes it ten
        /// seconds ahead.
        /// </summary>
        private int whenToProcessLastNoteCounts;

        /// <summary>
        /// Count is the number of notes of this value accepted since the last processing.
        /// RecyclerCount is NotesStored for this value at that processing.
        /// </summary>
        private class LastNoteCount
		{
            public int Id;
            public int Value;
            public int Count;
            public int RecyclerCount;
		}
  
        #endregion

        #region Private Methods

        /// <summary>
        /// One step of the device state machine. The device is polled only once nextTick is
        /// reached, and each state sets when the next poll is due. The poll check uses the
        /// difference from TickCount, so it keeps working when TickCount wraps negative after
        /// about 24.9 days of uptime. An uncaught exception in any state moves the device to Fatal.
        /// </summary>
        private void PumpOne()
        {
            int retVal = 0;
            lastTick = Environment.TickCount;

            try
            {
                //Change status accordingly
                if (Status != lastStatus)
                {
                    lastStatus = Status;
                }

                //Is it time to poll the device yet?
                if (unchecked(Environment.TickCount - nextTick) >= 0)
                {
                    // Default of five seconds until the next poll, for states that set nothing
                    // sooner, such as Initialized while not enabled, Missing and Stopped.
                    nextTick = Environment.TickCount + 5 * 1 * 1000;
                    //Handle each state accordingly
                    switch (Status)
                    {
                        //If trying to start
                        case DeviceStatus.Starting:
                            {
                                //Open the device
                                if (ParentDevice.IsFunctional())
                                {
                                    //Create all our coin channels
				   coinChannels = new CoinChannel[16];

                                    // Sixteen slots are made. Initializing fills the first
                                    // AcceptorItems.Count of them, so a seventeenth item would
                                    // index past the end, and the exception would send the device
                                    // to Fatal. Resetting enableRequired here discards any enables
                                    // set before the restart.
                                    for (int i = 0; i < 16; i++)
                                    {
                                        coinChannels[i].enable = -1;
                                        coinChannels[i].enableRequired = 0;
				          }

                                    //We're opened
                                    UpdateStatus(DeviceStatus.Opened); 
                                    // Opened needs no wait, so the next Pump moves straight on to
                                    // Initializing.
                                    nextTick = Environment.TickCount;
                                }
                                else
                                {
                                    //Wait to be opened
                                    nextTick = Environment.TickCount + 500;
                                }
                                break;
                            }
                        //If we've been opened
                        case DeviceStatus.Opened:
                            {
                                //Start the initialization process
                                UpdateStatus(DeviceStatus.Initializing);
                                nextTick = Environment.TickCount;
                                break;
                            }
                        //If we're trying to initialize
                        case DeviceStatus.Initializing:
                            {
                                LogMessage(MessageSource.EfcoNoteRecycler, "Initializing");
				 // Idle polls the hardware every 500 ms from now on.
				 pollInterval = 500;
				
				//Get our efco library object
                                Efco efco = (Efco)ParentDevice;

                                //Initialize our coin channels
				for (int i = 0; i < AcceptorItems.Count; i++)
				{
                                    // Channel i is bound to acceptor item i. Channels left over
                                    // keep itemId 0, and the Idle loop skips them.
                                    coinChannels[i].itemId = AcceptorItems[i].Id;
                                    coinChannels[i].path = 0;
                                    // The wanted path starts as the cashbox path, and path is set
                                    // to 0, so a non-zero cashbox path counts as a change on the
                                    // first Idle pass.
                                    coinChannels[i].pathRequired = (byte)AcceptorItems[i].CashboxPath;
                                    coinChannels[i].count = 0;
				}

                                //Disable accepting by default
                                masterAcceptEnableRequired = false;

                                //If we have dispensing capabilities
                                if (DispenserItems.Count > 0)
                                {
                                    // only support multi-note recyclers !
                               int noteValue = efco.EfcoLib.PayoutNoteValue();
				    LogMessage(MessageSource.EfcoNoteRecycler, "Recycler is configured to payout notes of value " + noteValue);

				    // Only a unit reporting the multi-note code is accepted. Store fullness and
				    // the note count are read only in that case.
				    if (noteValue == MultiNotePayoutCode)
				    {
					    // multi-note payout unit
					    LogMessage(MessageSource.EfcoNoteRecycler, "Multi-Note recycler detected");
					    // get item store fullness etc.
					    SynchroniseItemStores();

					    // note float
					    int currentCount = efco.EfcoLib.NoteFloat();
					    LogMessage(MessageSource.EfcoNoteRecycler, "currentCount " + currentCount);
                            rc_num_bills_in_recycler = currentCount;
                            // Fixed capacity, which GetMaxItems and SetTest(false) report and
                            // send.
                            rc_max_bills_in_recycler = 40;
				    }
				    else
				    {
					    // A single note payout unit
					    UpdateStatus(DeviceStatus.Fatal, "Note device appears to be a single-note payout device.");
					   
					    // Leaves before the baselines below are taken. The Fatal state then only
					    // waits, and only a new start can recover.
					    return;
				    }

                                }

				    // Passing false sends (true, true) to EscrowModeSet.
				    SetEscrowMode(false);
				    // Baseline so that only notes accepted from now on produce ItemAccepted
				    // events.
				    totalNoteIn = efco.TotalNoteIn;
				    lastNoteFloat = efco.EfcoLib.NoteFloat();
				    lastNoteEscrow = 0;

				    // One counter per acceptor item, with the same index and order as
				    // AcceptorItems.
				    lastNoteCounts = new LastNoteCount[AcceptorItems.Count];

			            for (int i = 0; i < AcceptorItems.Count; i++)
				    {
					    AcceptorItem acceptorItem = AcceptorItems[i];
					    lastNoteCounts[i] = new LastNoteCount();
					    lastNoteCounts[i].Id = acceptorItem.Id;
					    lastNoteCounts[i].Value = acceptorItem.Value;
					    lastNoteCounts[i].Count = 0;
					    // The stored count at start is the baseline that ProcessLastNoteCounts
					    // subtracts from later readings.
					    lastNoteCounts[i].RecyclerCount = efco.EfcoLib.NotesStored(acceptorItem.Value);
 				    }
				
					LogLastNoteCounts();

					// Set to now, so the first split is due on the first Idle pass.
					whenToProcessLastNoteCounts = Environment.TickCount;

                                //Wait a moment then go to Initialized
                                    nextTick = Environment.TickCount + 500;
                                    UpdateStatus(DeviceStatus.Initialized, null);
                                break;
                            }
                        //If we're initialized
                        case DeviceStatus.Initialized:
                            {
                                // Waits here until Enable has been called, checking again every
                                // five seconds.
                                if (enabled)
                                {
                                    //Go to idle
                                    nextTick = Environment.TickCount;
                                    UpdateStatus(DeviceStatus.Idle);
                                }
                                break;
                            }
                        //If we're idle
                        case DeviceStatus.Idle:
                            {
                                // The next Idle poll is due after pollInterval. The dispatch at
                                // the end of this state overrides this with now when a payout is
                                // pending.
                                nextTick = Environment.TickCount + pollInterval;
				  //Ensure all our channels are in the desired enable/disable state
                                int enableChannelsMask = 0;
                                bool needToSetEnable = false;
                                bool needToSetPath = false;
                                for (int i = 0; i < coinChannels.Length; i++)
                                {
                                    // Channels without an item (itemId 0) are skipped, so an
                                    // acceptor item with Id 0 or below is never enabled.
                                    if (coinChannels[i].itemId > 0)
                                    {
					   // Applies the wanted enable state and marks that the acceptor must be
					   // updated.
					   if (coinChannels[i].enable != coinChannels[i].enableRequired)
					   {
                                            needToSetEnable = true;
                                            coinChannels[i].enable = coinChannels[i].enableRequired;
                                        }
                                        
                                        if (coinChannels[i].enable > 0)
                                        {
                                            // Channel i sets bit i. With channels 0 and 2 enabled,
                                            // the mask is 1 | 4 = 5. Only whether the mask is zero
                                            // is used below.
                                            enableChannelsMask |= (1 << i); //set the relevant bit
                                        }

					   // A change of path alone also leads to the NotesAccept call below. The path
					   // value itself is only recorded.
					   if (coinChannels[i].path != coinChannels[i].pathRequired)
					   {
                                            needToSetPath = true;
					    	int pathrequired = coinChannels[i].pathRequired;
                                            coinChannels[i].path = pathrequired;
                                        }
			
                                    }
                                }

                                Efco efco = (Efco)ParentDevice;

                                if ((needToSetEnable || needToSetPath))
                                {
                                    // One enabled channel is enough to open the acceptor. With
                                    // none enabled, it is closed.
                                    if (enableChannelsMask != 0)
                                    {
                                   	LogMessage(MessageSource.EfcoNoteRecycler, "Setting accepts to " + true);
                                    	efco.EfcoLib.NotesAccept(true);
                                    }
                                    else
                                    {
                                   	// need to close the acceptor so its not accepting when we decided not to
                                   	LogMessage(MessageSource.EfcoNoteRecycler, "Setting accepts to " + false);
                                    	efco.EfcoLib.NotesAccept(false);
                                    }
                                }

				     try
                                    {
                                         // Both readings go to the device on every Idle poll, and
                                         // any exception from them or below is caught after the
                                         // barcode checks.
                                         int noteFloat = efco.EfcoLib.NoteFloat();
                                         int noteInEscrow = efco.EfcoLib.NoteInEscrow();
                                         LogMessage(MessageSource.EfcoNoteRecycler, "      NoteFloat  : " + noteFloat);
                                         LogMessage(MessageSource.EfcoNoteRecycler, "  LastNoteFloat  : " + lastNoteFloat);
                                         LogMessage(MessageSource.EfcoNoteRecycler, "   NoteInEscrow  : " + noteInEscrow);
                                         LogMessage(MessageSource.EfcoNoteRecycler, "EfcoTotalNoteIn  : " + efco.TotalNoteIn);
                                         LogMessage(MessageSource.EfcoNoteRecycler, "ThisTotalNoteIn  : " + totalNoteIn);
                                         LogMessage(MessageSource.EfcoNoteRecycler, "");

                                        if (noteFloat != lastNoteFloat)
                                        {
                                            lastNoteFloat = noteFloat;
                                        }

                                        // The escrow value is a note value, and 0 means nothing is
                                        // held. A return to 0 only updates the record.
                                        if (noteInEscrow != lastNoteEscrow)
                                        {
                                            LogMessage(MessageSource.EfcoNoteRecycler, "NoteInEscrow changed: from " + lastNoteEscrow + " to " + noteInEscrow);
                                            //What's changed?
                                            lastNoteEscrow = noteInEscrow;
                                            if (noteInEscrow > 0)
                                            {
                                                //What note is this?
                                                AcceptorItem acceptorItem = null;
                                                foreach (AcceptorItem item in AcceptorItems)
                                                {
                                                    // The first acceptor item with the escrowed value is
                                                    // used. An unknown value raises nothing.
                                                    if (item.Value == noteInEscrow)
                                                    {
                                                        acceptorItem = item;
                                                        break;
                                                    }
                                                }

                                                //If we found this item
                                                if ((noteInEscrow != 0) && (acceptorItem != null))
                                                {
                                                    //Do we need to raise the event?
                                                    if (ItemEscrowed != null)
                                                    {
                                                        //Create the args we'll use to raise the event
                                                        ItemEscrowedArgs args = new ItemEscrowedArgs(this, acceptorItem.Id);
                                                        args.Type = acceptorItem.Type;
                                                        args.Value = (decimal)acceptorItem.Value;
                                                        // Escrow events always report path 1.
                                                        args.Path = 1;

                                                        //Raise our event
                                                        ItemEscrowed(this, args);
                                                    }
                                                }
                                            }
                                        }

                                        //Has a new note been accepted?
                                        if (efco.TotalNoteIn > totalNoteIn)
                                        {
						    // The difference in the running total is taken as the value of one
						    // note. If two notes, 10 and 20, arrive between polls, the delta is
						    // 30, and it matches only if some item has the value 30. The total has
						    // already moved on, so unmatched value is not reported again.
						    int deltaNoteIn = efco.TotalNoteIn - totalNoteIn;
						    totalNoteIn = efco.TotalNoteIn;

						    LogMessage(MessageSource.EfcoNoteRecycler, "Note In: " + deltaNoteIn);

						    AcceptorItem acceptorItem = null;

						    foreach (AcceptorItem item in AcceptorItems)
						    {
							    if (item.Value == deltaNoteIn)
							    {
								    acceptorItem = item;
								    break;
							    }
						    }

						    if (acceptorItem != null)
						    {
							    // Counts the note and moves the split to ten seconds after this
							    // note, so a run of notes is processed in one batch once the last
							    // one has settled.
							    LogMessage(MessageSource.EfcoNoteRecycler, "Processing acceptor item with id " + acceptorItem.Id + " and value: " + acceptorItem.Value);

							    //Work out the path
							    int path = 0;

							    //Increment the count of the value
							    IncrementLastNoteCount(acceptorItem);

							    //And set when we should process this count
							    whenToProcessLastNoteCounts = Environment.TickCount + LastNoteCountProcessDelayInMilliseconds;
							                            //Ensure we have a subscription to the ItemAccepted event
                            if (ItemAccepted != null)
                            {
                                    LogMessage(MessageSource.EfcoNoteRecycler, "Raising note accepted: Value="+deltaNoteIn);
                                //Set some args for the event
                                ItemAcceptedArgs args = new ItemAcceptedArgs(this, acceptorItem.Id);
                                args.Type = acceptorItem.Type;
                                // The value equals the matched item's value, and the path is
                                // always 0 here.
                                args.Value = (decimal)deltaNoteIn;
                                args.Path = path;

                                //Raise the event
                                ItemAccepted(this, args);
                            }
						    }
						    else
						    {
							    // The note still counts toward totalNoteIn, so it is neither
							    // reported nor counted for the store split.
							    LogMessage(MessageSource.EfcoNoteRecycler, "No item found for value " + deltaNoteIn);
						    }
				    }

				    // Also runs every ten seconds while no notes arrive. With nothing accepted,
				    // this only refreshes the recycler baselines.
				    if (unchecked(Environment.TickCount - whenToProcessLastNoteCounts) >= 0)
				    {
					    ProcessLastNoteCounts(efco);
					    whenToProcessLastNoteCounts = Environment.TickCount + LastNoteCountProcessDelayInMilliseconds;
				    }

				    // is a barcode avail ?

						   if (efco.IsBarcodeEscrowed) // a barcode has been scanned into recycler.
						    {

							    // The parent raises this flag. Here it is turned into an escrow
							    // event for the first acceptor item of type Barcode, with value 0
							    // and the barcode text.
							    LogMessage(MessageSource.EfcoNoteRecycler, "Barcode escrowed " + efco.LastBarcode);

							    if (ItemEscrowed != null)
							    {
								    LogMessage(MessageSource.EfcoNoteRecycler, "Raising barcode escrowed" );
								    // Find the barcode item ...
								    AcceptorItem acceptorItem = null;

								    foreach (AcceptorItem item in AcceptorItems)
								    {
									    LogMessage(MessageSource.EfcoNoteRecycler, "Checking acceptor item: value " + item.Value + ", type " + item.Type);
									    // Only the item type is checked, so the first Barcode item
									    // is used whatever its value.
									    if (item.Type == AcceptorItemType.Barcode)
									    {
										    acceptorItem = item;
										    break;
									    }
								    }

								    if (acceptorItem != null)
								    {                                                                     
									    LogMessage(MessageSource.EfcoNoteRecycler, "Calling ItemEscrowed with barcode: " + efco.LastBarcode );
									    //Set some args for the event
									    ItemEscrowedArgs args = new ItemEscrowedArgs(this, acceptorItem.Id);
									    args.Type = acceptorItem.Type;
									    args.Value = 0;
									    args.Barcode = efco.LastBarcode;
	
									    //Raise the event
									    ItemEscrowed(this, args);
								    }
								    else
								    {
									    LogMessage(MessageSource.EfcoNoteRecycler, "No barcode item found" );
								    }
							    }
							    

							    // Cleared whether or not a handler or barcode item existed, so
							    // each scan is handled once.
							    efco.IsBarcodeEscrowed = false;
						    }

						    if (efco.IsBarcodeAccepted) // a barcode has been scanned into recycler.
						    {

							    // Same pattern for a barcode that has been accepted: an
							    // ItemAccepted event with value 0 for the first Barcode item,
							    // after which the parent flag is cleared.
							    LogMessage(MessageSource.EfcoNoteRecycler, "Barcode accepted " + efco.LastBarcode);

							    if (ItemAccepted != null)
							    {
								    LogMessage(MessageSource.EfcoNoteRecycler, "Raising barcode accepted" );
								    // Find the barcode item ...
								    AcceptorItem acceptorItem = null;

								    foreach (AcceptorItem item in AcceptorItems)
								    {
									    LogMessage(MessageSource.EfcoNoteRecycler, "Checking acceptor item: value " + item.Value + ", type " + item.Type);
									    if (item.Type == AcceptorItemType.Barcode)
									    {
										    acceptorItem = item;
										    break;
									    }
								    }

								    if (acceptorItem != null)
								    {                                                                     
									    LogMessage(MessageSource.EfcoNoteRecycler, "Calling ItemAccepted with barcode: " + efco.LastBarcode );
									    //Set some args for the event
									    ItemAcceptedArgs args = new ItemAcceptedArgs(this, acceptorItem.Id);
									    args.Type = acceptorItem.Type;
									    args.Value = 0;
									    args.Barcode = efco.LastBarcode;
									    //Raise the event
									    ItemAccepted(this, args);
								    }
								    else
								    {
									    LogMessage(MessageSource.EfcoNoteRecycler, "No barcode item found" );
								    }
							    }

							    efco.IsBarcodeAccepted = false;
						    }

                                }
                                catch (Exception e)
                                {
					// A failed read only skips the rest of the checks for this poll. The device
					// stays Idle, and a pending payout still starts below.
					LogMessage(MessageSource.EfcoNoteRecycler, e.Message);
                                }

                                //Are we dispensing or dumping?
                                if (dispensing)
                                {
                                    //Dump or Dispense?
                                    if (dumping)
                                    {
                                        // The dumping flag set by Dispense decides which branch
                                        // runs, and either way the next poll runs at once.
                                        LogMessage(MessageSource.EfcoNoteRecycler, "Starting Dump");
                                        UpdateStatus(DeviceStatus.Dump, null);
                                    }
                                    else
                                    {
                                        LogMessage(MessageSource.EfcoNoteRecycler, "Starting Dispense");
                                        UpdateStatus(DeviceStatus.Dispense, null);
                                    }
                                    nextTick = Environment.TickCount;
                                }
                                break;
                            }
                        //If we've got to the point of being ready to dispense
                        case DeviceStatus.Dispense:
                            {
                                // A zero from NotePayoutAvailable aborts the request. The flag is
                                // cleared, the device returns to Idle, and Dispense reports
                                // failure.
                                Efco efco = (Efco)ParentDevice;
                                //Make sure the note payout is currently available
                                if (efco.EfcoLib.NotePayoutAvailable() == 0)
                                {
                                    //Something went wrong
                                    LogMessage(MessageSource.EfcoNoteRecycler, "Note payout not available");
                                    // A failed availability check drops the request and goes back
                                    // to Idle. Dispense then reports failure.
                                    payoutUnavailable = true;
                                    // The negative value steers the common tail below to the abort
                                    // path.
                                    retVal = -1;
                                }
                                else
                                {
                                LogMessage(MessageSource.EfcoNoteRecycler, "Starting Dispense: "+totalValueToPay);
                                //Get the configured payout note value
                                int value = efco.EfcoLib.PayoutNoteValue();
					LogMessage(MessageSource.EfcoNoteRecycler, "EfcoLib.Payout: "+value);

				//Synchronise our note stock variable
                                int currentCount = efco.EfcoLib.NoteFloat();
                                // Refreshes the cached count that GetNumItems returns.
                                rc_num_bills_in_recycler = currentCount;

                                //Send the dispense command
                                LogMessage(MessageSource.EfcoNoteRecycler, "Calling NotePayout(" + totalValueToPay + ")");
                                // Asks the unit to pay the whole amount. Progress is then followed
                                // through PayStatus, not through this call.
                                efco.EfcoLib.NotePayout(totalValueToPay);

                                //Initialize everything
                                lastCount = 0;
                                // lastPaid is the Paid value already reported. It restarts at 0
                                // because PayStatus counts Paid for this payout.
                                lastPaid = 0;
                                retVal = 0;
                                }

                                if (retVal < 0)
                                {
                                    dispensing = false;
                                    nextTick = Environment.TickCount;
                                    UpdateStatus(DeviceStatus.Idle, null);
                                }
                                else
                                {
                                    nextTick = Environment.TickCount;
                                    // Waits for the unit to report that it has started paying.
                                    UpdateStatus(DeviceStatus.DispensePending, null);
                                }
                                break;
                            }
                        //If we're waiting for a dispense operation to begin
                        case DeviceStatus.DispensePending:
                            {
					((Efco)ParentDevice).EfcoLib.PayStatus(ref payStatus);
				    	// Polled every 200 ms, with no limit in this state, until the unit reports
				    	// PayoutInProgress. The wait in Dispense spans this state too.
				    	LogMessage(MessageSource.EfcoNoteRecycler, "payStatus ...");
				    	LogMessage(MessageSource.EfcoNoteRecycler, "... Denomination: " + payStatus.Denomination);
                                	LogMessage(MessageSource.EfcoNoteRecycler, "... ToPay: " + payStatus.ToPay);
                                	LogMessage(MessageSource.EfcoNoteRecycler, "... LeftToPay: " + payStatus.LeftToPay);
                                	LogMessage(MessageSource.EfcoNoteRecycler, "... Paid: " + payStatus.Paid);
                                	LogMessage(MessageSource.EfcoNoteRecycler, "... PayType: " + payStatus.PayType);
                                	LogMessage(MessageSource.EfcoNoteRecycler, "... Status: " + payStatus.Status);
                                	LogMessage(MessageSource.EfcoNoteRecycler, "... PayoutResult: " + payStatus.PayoutResult);
                                	LogMessage(MessageSource.EfcoNoteRecycler, "... PayoutInProgress: " + payStatus.PayoutInProgress );
				    	LogMessage(MessageSource.EfcoNoteRecycler, "lastCount ..."+lastCount);
				   	LogMessage(MessageSource.EfcoNoteRecycler, "lastPaid ..."+lastPaid);

                                //Check whether the payout has started
                                if (payStatus.PayoutInProgress)
                                {
                                    //We're now dispensing
                                    nextTick = Environment.TickCount;
                                    UpdateStatus(DeviceStatus.Dispensing, null);
                                }
                                else
                                {
                                    //Wait and try again
                                    nextTick = Environment.TickCount + 200;
                                }
                                break;
                            }
                        //If we're dispensing
                        case DeviceStatus.Dispensing:
                            {
				   // Polled every 500 ms. Each poll turns the increase in Paid into events and
				   // watches LeftToPay for the end.
				   LogMessage(MessageSource.EfcoNoteRecycler, "Dispensing ...");
                                //Wait a moment before checking again
                                nextTick = Environment.TickCount + 500;

				((Efco)ParentDevice).EfcoLib.PayStatus(ref payStatus);
				    LogMessage(MessageSource.EfcoNoteRecycler, "payStatus ...");
				    LogMessage(MessageSource.EfcoNoteRecycler, "... Denomination: " + payStatus.Denomination);
                                LogMessage(MessageSource.EfcoNoteRecycler, "... ToPay: " + payStatus.ToPay);
                                LogMessage(MessageSource.EfcoNoteRecycler, "... LeftToPay: " + payStatus.LeftToPay);
                                LogMessage(MessageSource.EfcoNoteRecycler, "... Paid: " + payStatus.Paid);
                                LogMessage(MessageSource.EfcoNoteRecycler, "... PayType: " + payStatus.PayType);
                                LogMessage(MessageSource.EfcoNoteRecycler, "... Status: " + payStatus.Status);
                                LogMessage(MessageSource.EfcoNoteRecycler, "... PayoutResult: " + payStatus.PayoutResult);
                                LogMessage(MessageSource.EfcoNoteRecycler, "... PayoutInProgress: " + payStatus.PayoutInProgress );
				    LogMessage(MessageSource.EfcoNoteRecycler, "lastCount ..."+lastCount);
				    LogMessage(MessageSource.EfcoNoteRecycler, "lastPaid ..."+lastPaid);

				//Dump the item store
				    IItemStore itemStore = DispenserItems[0].ItemStore;
				    // DispenserItems[0] is read for logging. An empty list throws here, and the
				    // outer catch sends the device to Fatal.
				    LogMessage(MessageSource.EfcoNoteRecycler, "ItemStore " + itemStore.Name + " ...");
                                        LogMessage(MessageSource.EfcoNoteRecycler, "...NumItems " + itemStore.NumItems + " ...");
                                        LogMessage(MessageSource.EfcoNoteRecycler, "...ValItems " + itemStore.ValItems + " ...");
				   foreach(DispenserItem anItem in DispenserItems)
				   {

				   // Logs each value's stock in the first store; this has no effect on the payout.
				   ItemTypeStore itemTypeStore = itemStore.GetItemTypeStoreByValue(anItem.Value);
				   if (itemTypeStore != null)
				   {
				       LogMessage(MessageSource.EfcoNoteRecycler, "...ItemValue " + itemTypeStore.ItemValue + ", NumItems: " + itemTypeStore.NumItems + ", ValItems: " + itemTypeStore.TotalValue);
				   }
				   }

                                //Work out the difference since last time
                                int deltaPaid = payStatus.Paid - lastPaid;

                                // Only an increase is handled. If Paid goes from 20 to 50,
                                // deltaPaid is 30. An unchanged or lower reading raises nothing
                                // and leaves lastPaid alone.
                                if (deltaPaid > 0)
                                {
                                    LogMessage(MessageSource.EfcoNoteRecycler, "deltaPaid: " + deltaPaid);
                                    //Update our overall count of value paid so far
                                    lastPaid = payStatus.Paid;
                                    // The running total is updated even when no one handles
                                    // ItemDispensed, so the Dispense result stays correct.
                                    totalValuePaid += deltaPaid;

                                    //Raise the event
                                    if (ItemDispensed != null)
                                    {
					    // Each pass takes the largest note value that the rest of the delta holds,
					    // so notes paid between two polls raise one event each. Failing that, the
					    // first item whose value is at least the rest is used.
					    while (deltaPaid > 0)
					    {
					    // Greedy split with items 5, 10 and 20 and a delta of 35: first 20,
					    // leaving 15, then 10, leaving 5, then 5, leaving 0, so three events are
					    // raised.
					    DispenserItem acceptorItem = null;
						    foreach (DispenserItem item in DispenserItems)
						    {
							    if (item.Value <= deltaPaid && (acceptorItem == null || item.Value > acceptorItem.Value))
							    {
								    acceptorItem = item;
							    }
						    }

                                            // When no item fits under what remains, the first item
                                            // in list order that is at least that value is used.
                                            // For a delta of 3 with items 5, 10 and 20, item 5 is
                                            // raised with value 3.
                                            if (acceptorItem == null)
                                            {
							    foreach (DispenserItem item in DispenserItems)
							    {
								    if (deltaPaid <= item.Value )
								    {
									    acceptorItem = item;
									    break;
								    }
							    }
							}

                                            if (acceptorItem == null)
                                            {
                                                // Reached only when every item is smaller than the
                                                // remaining value and none fits under it. That
                                                // cannot happen while the list is non-empty, so in
                                                // practice this means DispenserItems is empty.
                                                LogMessage(MessageSource.EfcoNoteRecycler, "Illegal deltaPaid value " + deltaPaid + " ... ignored");
                                                break;
                                            }
                                            else
					    {
                                                //Make sure our item stores are synchronised
                                                SynchroniseItemStore(acceptorItem);

                                                //Create args for the event
                                                ItemDispensedArgs args = new ItemDispensedArgs(this, acceptorItem.Id);
                                                // Caps the event value at what remains, so the
                                                // fallback case reports 3 and not 5. Subtracting the
                                                // full item value below can take deltaPaid negative,
                                                // which ends the loop.
                                                args.Value = Math.Min(deltaPaid, acceptorItem.Value);

                                                //Raise the event
                                                LogMessage(MessageSource.EfcoNoteRecycler, "Calling ItemDispensed - id: " + acceptorItem.Id + ", value: " + args.Value);
                                                ItemDispensed(this, args);
                                                // SynchroniseItemStore above has already reset the
                                                // store from the hardware count, so handlers see the
                                                // current stock.
                                                deltaPaid -= acceptorItem.Value;
					    }
					    }
                                    }
                                }

                                //Has it finished?
                                if (payStatus.LeftToPay > 0)
                                {
                                    //Continue waiting
                                }
                                else
                                {
                                    //Did we dispense anything?
                                    if (payStatus.Paid > 0)
                                    {
                                        //Wait for the notes to be removed
                                        UpdateStatus(DeviceStatus.PleaseTake, "Please Take");
                                    }
                                    else
                                    {
                                        //Not enough stock
                                        if (payStatus.PayoutResult == -1)
                                        {
                                            // Dispense copies this into result.Empty. With nothing
                                            // paid, Success is false unless the requested value
                                            // was 0.
                                            empty = true;
                                        }

                                        //No further dispensing required
                                        dispensing = false;

                                        //Update our status
                                        nextTick = Environment.TickCount;
                                        // Nothing was paid, so PleaseTake is skipped.
                                        UpdateStatus(DeviceStatus.Idle);
                                    }
                                }
                                break;
			}
                        //If we're dispensing and need to be told to take the notes
                        case DeviceStatus.PleaseTake:
                            {
				//Wait a moment before checking again
                                nextTick = Environment.TickCount + 500;

				((Efco)ParentDevice).EfcoLib.PayStatus(ref payStatus);

                                    // Stays in PleaseTake, checking every 500 ms, while the unit
                                    // still reports a payout in progress.
                                    if (payStatus.PayoutInProgress)
                                    {
                                        //Wait until it's done
                                        break;
                                    }

                                //Not enough stock
                                if (payStatus.PayoutResult == -1)
                                {
                                    empty = true;
                                }

                                //No further dispensing required
                                dispensing = false;

                                //Update our status
                                nextTick = Environment.TickCount;
                                // The Dispense wait loop sees the cleared flag on its next 100 ms
                                // check and builds the result from totalValuePaid.
                                UpdateStatus(DeviceStatus.Idle, null);
                                break;
                            }
                        //If we're trying to dump
                        case DeviceStatus.Dump:
                            {
                                // A single command sends every stored note to the cashbox. The
                                // first progress check waits a second after it.
                                LogMessage(MessageSource.EfcoNoteRecycler, "Dump");
                                //Send the command to move all the notes to the cashbox
                                //Update our status and wait until it's been done
                                ((Efco)ParentDevice).EfcoLib.NotesStoreToCashbox();
                                // The first busy check comes one second after the command.
                                nextTick = Environment.TickCount + 1000;
                                UpdateStatus(DeviceStatus.Dumping, null);
                                break;
                            }
                        //If we're dumping
                        case DeviceStatus.Dumping:
                            {
                                LogMessage(MessageSource.EfcoNoteRecycler, "Dumping");
                                // Busy is rechecked every 300 ms. The float count is read for
                                // logging only.
                                nextTick = Environment.TickCount + 300;
                                
                                Efco efco = (Efco)ParentDevice;
                                int currentCount = efco.EfcoLib.NoteFloat();
                                LogMessage(MessageSource.EfcoNoteRecycler, "currentCount " + currentCount);
                                // The dump counts as finished once the acceptor is no longer busy.
                                // The item stores are then reloaded from the hardware counts,
                                // since the dump paid nothing through the Dispensing state.
                                if (!efco.EfcoLib.NoteAcceptorBusy())
                                {
				       LogMessage(MessageSource.EfcoNoteRecycler, "...Device is not busy");
                                    //Synchronise our item stores
                                    SynchroniseItemStores();

                                    //We're finished
                                    dispensing = false;

                                    //Update our status
                                    nextTick = Environment.TickCount;
                                    // The flag is cleared here, and Dispense reports success, with
                                    // "Paid 0" because totalValuePaid is updated only while
                                    // Dispensing.
                                    UpdateStatus(DeviceStatus.Idle, null);
                                }
				else
				{
				       LogMessage(MessageSource.EfcoNoteRecycler, "...Device is busy");
				}
                                break;
                            }
                        //If we're being asked to stop
                        case DeviceStatus.Stopping:
                            {
                                // The stop completes on this step, and the next poll is due in 100
                                // ms.
                                nextTick = Environment.TickCount + 100;
                                UpdateStatus(DeviceStatus.Stopped);
                                break;
                            }
                        //If we had a fatal error
                        case DeviceStatus.Fatal:
                            {
                                //Do nothing so it will persist
                                nextTick = Environment.TickCount + LastNoteCountProcessDelayInMilliseconds;
                                // Nothing leaves this state here. Only a Stop followed by Start
                                // rebuilds the device.
                                break;
                            }
                        //If we are missing (not turned on)
                        case DeviceStatus.Missing:
                            {
                                //If we're enabled we need to initialize again
                                if (enabled)
                                {
                                    // Skips Starting, so the existing coin channels are reused.
                                    // The transition waits for the five-second default poll.
                                    UpdateStatus(DeviceStatus.Initializing, "Initialize after missing");
                                }
                                break;
                            }


                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception not caught above, in any state, ends here. That includes one
                // thrown while a payout is running, and Dispense then sees IsStoppedOrFatal.
                UpdateStatus(DeviceStatus.Fatal, ex.Message);
            }
        }
        /// <summary>
        /// Passes true to NoteAcceptEscrow for the note held in escrow, while ReturnItem passes
        /// false.
        /// </summary>
        public void AcceptItem()
        {
            ((Efco)ParentDevice).EfcoLib.NoteAcceptEscrow(true);
        }

        /// <summary>
        /// The false counterpart of AcceptItem, sent straight to the library outside the pump.
        /// </summary>
        public void ReturnItem() 
        {
            ((Efco)ParentDevice).EfcoLib.NoteAcceptEscrow(false);
        }

        public void SetTicketValue(decimal value)
        {
        }
        
        #region Persisted Counts

        /// <summary>
        /// Overwrites each dispenser item's store with the hardware count, rather than adding to
        /// it. Called during Initializing and when a dump finishes.
        /// </summary>
        private void SynchroniseItemStores()
        {
            Efco efco = (Efco)ParentDevice;
            //Iterate each of our dispenser items
            foreach (DispenserItem item in DispenserItems)
            {
                int count = efco.EfcoLib.NotesStored(item.Value);
                LogMessage(MessageSource.EfcoNoteRecycler, "Number of notes stored of value " + item.Value + ": " + count);
                // Item types are always looked up in GBP.
                ItemType itemType = ItemService.FindByValue(item.Value, "GBP");

                // Four notes of value 20 set the store to 4 items worth 80.
                item.ItemStore.SetItems(itemType, count, count * item.Value);
            }
        }

        /// <summary>
        /// The single-item form of SynchroniseItemStores, called once per note matched during a
        /// payout, so that store reflects the stock after each paid note.
        /// </summary>
        private void SynchroniseItemStore(DispenserItem dispenserItem) 
        {
            Efco efco = (Efco)ParentDevice;
                int count = efco.EfcoLib.NotesStored(dispenserItem.Value);
                LogMessage(MessageSource.EfcoNoteRecycler, "Number of notes stored of value " + dispenserItem.Value + ": " + count);
                ItemType itemType = ItemService.FindByValue(dispenserItem.Value, "GBP");

                dispenserItem.ItemStore.SetItems(itemType, count, count * dispenserItem.Value);
        }

        /// <summary>
        /// Adds to the first counter with the note's value. A value with no counter is only logged.
        /// </summary>
        private void IncrementLastNoteCount(AcceptorItem acceptorItem)
        {
            LogMessage(MessageSource.EfcoNoteRecycler, "Incrementing lastNoteCount for note of value " + acceptorItem.Value);
            foreach (LastNoteCount item in lastNoteCounts)
            {
                if (acceptorItem.Value == item.Value)
                {
                    item.Count++;
                    break;
                }
            }

            LogLastNoteCounts();
        }

	/// <summary>
	/// For each value, the growth in NotesStored since the last run is the number of notes that
	/// went to the recycler, and the rest of the accepted notes went to the cashbox. With Count 3
	/// and a stored count going from 5 to 7, two notes are added to the dispenser store and one to
	/// the cashbox store.
	/// </summary>
	private void ProcessLastNoteCounts(Efco efco)
	{
            LogMessage(MessageSource.EfcoNoteRecycler, "Processing lastNoteCounts...");
		foreach (LastNoteCount lastNoteCount in lastNoteCounts)
		{
			int currentRecyclerCount = efco.EfcoLib.NotesStored(lastNoteCount.Value);
			int previousRecyclerCount = lastNoteCount.RecyclerCount;
			// A payout between runs lowers the stored count and makes this negative.
			int numSentToRecycler = currentRecyclerCount - previousRecyclerCount;
			// For example, one note counted with the stored count unchanged gives one note to the
			// cashbox.
			int numSentToCashbox = lastNoteCount.Count - numSentToRecycler;
			numSentToCashbox = (numSentToCashbox < 0) ? 0 : numSentToCashbox; //Should'nt be less than 0 because accepted items is still not updated at this point
            LogMessage(MessageSource.EfcoNoteRecycler, "...numSentToRecycler=" + numSentToRecycler);
            LogMessage(MessageSource.EfcoNoteRecycler, "...numSentToCashbox=" + numSentToCashbox);


			// A negative recycler figure, for example after notes were paid out, adds nothing to
			// either store and logs an error. The baseline is still reset below.
			if((numSentToRecycler>=0)&& (numSentToCashbox >=0))
			{

				foreach (AcceptorItem item in AcceptorItems)
				{
					if (item.Value == lastNoteCount.Value)
					{
						const string currency = "GBP";

						// Only the first acceptor item with this value gets the notes, because of
						// the break below.
						ItemType itemType = ItemService.FindByValue(item.Value, currency);

						// Each store receives a count and its total value, for example 2 notes of
						// 20 add 2 items worth 40.
						if(numSentToCashbox > 0)
							item.CashboxItemStore.AddItems(itemType, numSentToCashbox, numSentToCashbox * item.Value);   

						if(numSentToRecycler > 0)
							item.DispenserItemStore.AddItems(itemType, numSentToRecycler, numSentToRecycler * item.Value);        

						break;
					}
				}
			}
            else
            {
                LogMessage(MessageSource.EfcoNoteRecycler, "Error in ProcessLastNoteCount");
            }

            // The counter and baseline are reset for every value, whichever branch ran, so each
            // note is split at most once.
            lastNoteCount.Count = 0;
            lastNoteCount.RecyclerCount = currentRecyclerCount;
		}

		LogLastNoteCounts();

	}

        /// <summary>
        /// Writes one line per counter, with its id, value, pending count and recycler baseline.
        /// </summary>
        private void LogLastNoteCounts()
        {
            for (int i = 0; i < lastNoteCounts.Length; i++)
            {
                LastNoteCount lastNoteCount = lastNoteCounts[i];
                LogMessage(MessageSource.EfcoNoteRecycler, "lastNoteCount[" + i + "]: Id=" + lastNoteCount.Id + ", Value=" + lastNoteCount.Value + ", Count=" + lastNoteCount.Count + ", RecyclerCount=" + lastNoteCount.RecyclerCount);
			}
        }

        #endregion

        #region Message Logging

        private void LogMessage(MessageSource messageSource, String description)
        {
        }

        #endregion



        #endregion
    }
}
