/*
 * Drives a cashless e-money device through a cctalk library on a background thread, parsing a
 * "COMn" port from the configuration and then stepping a state machine keyed on Status. Each pass
 * of the thread runs only when the nextTick deadline is due. The state moves from Starting to
 * Opened, then to Initialized (or through Initializing retries to Fatal), then to Idle once
 * enabled. Idle polls the library for money in, for event flags that raise CashoutRequested, and
 * for a pending payout. A caller of Dispense sets the shared paying and valuetopay fields and
 * blocks while the driver thread runs the Dispense and Dispensing states, then clears paying.
 * UpdateMeters pushes meter state to the library from the caller's thread once initialization has
 * succeeded.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Telririx.Unit.Shell.Interfaces;
using EfcoCctalkLibTypes = Telririx.Unit.Shell.Interfaces.EfcoCctalkLibTypes;

namespace Telririx.Unit.Devices
{
    /// <summary>
    /// Serves as acceptor, dispenser and cashless controller at once: incoming e-money is reported
    /// through ItemAccepted and payouts go through Dispense.
    /// </summary>
    public class GptSluCashlessController : Device, IAcceptor, IDispenser, ICashlessController
    {
        public event ItemEscrowedHandler ItemEscrowed;
        public event ItemAcceptedHandler ItemAccepted;
        public event ItemDispensedHandler ItemDispensed;
        /// <summary>
        /// Raised on the driver thread, so handlers run there and not on the thread that configured
        /// the device.
        /// </summary>
        public event EventHandler CashoutRequested;

        private Thread driverThread;
        /// <summary>
        /// Volatile because the driver thread, Stop/Dispose and the wait loop in Dispense read or
        /// write it from different threads.
        /// </summary>
        private volatile Boolean run;

        /// <summary>
        /// Set to TickCount at the start of every pass.
        /// </summary>
        private Int32 lastTick;

        /// <summary>
        /// Set by Enable. It gates the Initialized-to-Idle step and the Missing-to-Initializing
        /// step.
        /// </summary>
        private Boolean enabled;

        private enum MessageSource
        {
            Gpt,
        }

        /// <summary>
        /// Holds the digits after "COM" in the configuration string, for example 3 for "COM3". It
        /// is passed to the library as PortMin.
        /// </summary>
        private Int32 portNumber;

        public GptSluCashlessController()
        {
            AcceptorItems = new List<AcceptorItem>();
            DispenserItems = new List<DispenserItem>();
        }

        /// <summary>
        /// Deadline in TickCount milliseconds. A pass does work only once TickCount has reached it,
        /// and setting it to the current TickCount makes the next pass act at once.
        /// </summary>
        private Int32 nextTick;
        /// <summary>
        /// Interval between Idle polls. It is set to 1000 ms when the Opened state runs.
        /// </summary>
        private Int32 pollInterval;

        /// <summary>
        /// Per-channel pair of current and required settings. ConfigureAcceptorItemEnable and
        /// ConfigureAcceptorItemPath write only the Required fields.
        /// </summary>
        private struct CoinChannel
        {
            public Int32 itemId;
            public Int32 enable;
            public Int32 path;
            public Int32 enableRequired;
            public Int32 pathRequired;
            public Int32 count;
        }
        /// <summary>
        /// Stays null until the Starting state allocates 16 channels, so enable and path requests
        /// made before that are dropped.
        /// </summary>
        private CoinChannel[] coinChannels;

        private Boolean masterAcceptEnable;
        /// <summary>
        /// Required master accept state, applied by the next Idle poll. A successful initialise
        /// resets it to false, so a request made before initialization is overwritten.
        /// </summary>
        private Boolean masterAcceptEnableRequired;

        private Int32 acceptorIndex;

        private DeviceStatus lastStatus;

        private IEfcoCctalkLib efcoCctalkLib;
        private IEfcoLib efcoLib;
        /// <summary>
        /// Sent to the library through CashlessCounterSet during the Starting state.
        /// </summary>
        private Int32 cctalkLibEventCounter = 1;
        private EfcoCctalkLibTypes.CCTVERSION cctVersion;
        private EfcoCctalkLibTypes.CCTALKLIB_INIT cctalklibInit;

        /// <summary>
        /// These arrays are passed by ref to the efcoLib initialisers in the Opened state together
        /// with cctalklibInit.
        /// </summary>
        private Int32[] CoinValues = new Int32[] { 100, 0 };
        private Int32[] NoteValues = new Int32[] { 500, 0 };
        private EfcoCctalkLibTypes.COIN_PATH[] CoinPaths = new EfcoCctalkLibTypes.COIN_PATH[1];

        /// <summary>
        /// Recreated in the Opened state. Only its EMoneyEventCounter is tracked afterwards, to log
        /// when the counter changes.
        /// </summary>
        private EfcoCctalkLibTypes.CCTALKDATA lastCctalkData;

        /// <summary>
        /// Becomes true after a successful library initialise. UpdateMeters does nothing until
        /// then.
        /// </summary>
        private Boolean ready;

        /// <summary>
        /// Handshake flag between the thread in Dispense and the driver thread. Dispense sets it,
        /// Idle sees it and starts the payout, and Dispensing clears it when the payout ends.
        /// </summary>
        private volatile Boolean paying;
        /// <summary>
        /// Sum of amounts reported as dispensed for the current request. Dispense compares it with
        /// valuetopay to decide success.
        /// </summary>
        private Int32 paid;
        private Int32 valuetopay;
        private EfcoCctalkLibTypes.PAY_STATUS payStatus;

        /// <summary>
        /// Reset in the Opened state and counted once per Initializing pass. The fifth failing pass
        /// sets Fatal.
        /// </summary>
        private Int32 initializeTries;

        /// <summary>
        /// Last event word read in Idle. Flag handling runs only when the word changes, so a bit
        /// that stays set across polls raises CashoutRequested once.
        /// </summary>
        private UInt32 lastFlags;

        /// <summary>
        /// Expects configuration to be a String such as "COM3": a non-string fails the cast, and a
        /// string without a number after "COM" ends in Fatal with no thread. On success the thread
        /// is started while Status is Stopped. Stopped falls to the default case of PumpOne, so the
        /// thread idles until Start moves the device to Starting.
        /// </summary>
        public override void Initialize(Int32 id, DeviceType type, DeviceModel model, String name, IDevice parentDevice, Object configuration)
        {
            base.Initialize(id, type, model, name, parentDevice, configuration);

            String gptString = (String)configuration;
            efcoCctalkLib = new EfcoCctalkLib();
            efcoLib = new EfcoLib();

            LogMessage(MessageSource.Gpt, String.Format("Gpt Port: {0}", gptString));
            // For "COM" alone the substring is empty, TryParse fails and the else branch sets
            // Fatal.
            if (gptString.StartsWith("COM") && Int32.TryParse(gptString.Substring(3), out portNumber))
            {
                UpdateStatus(DeviceStatus.Stopped, String.Empty);

                run = true;
                driverThread = new Thread(DriveDevice);
                driverThread.Start();
            }
            else
            {
                UpdateStatus(DeviceStatus.Fatal, "Cannot parse address");
            }
        }

        /// <summary>
        /// The driver thread ends after its pass in progress, so a device taken away by a rebuild
        /// no longer polls the library.
        /// </summary>
        public override void Dispose()
        {
            // Clearing run also releases a caller blocked in Dispense, because its wait loop
            // checks run.
            ItemEscrowed = null;
            ItemAccepted = null;
            run = false;
        }

        /// <summary>
        /// Dispense and Dispensing are not listed here, so the device reports itself not functional
        /// while a payout runs.
        /// </summary>
        public override Boolean IsFunctional()
        {
            switch (Status)
            {
                case DeviceStatus.Initialized:
                case DeviceStatus.Idle:
                case DeviceStatus.Busy:
                    {
                        return true;
                    }
                default:
                    {
                        return false;
                    }
            }
        }

        /// <summary>
        /// Only Idle counts as usable, and Dispense refuses any request made in another state.
        /// </summary>
        public override Boolean IsUsable()
        {
            switch (Status)
            {
                case DeviceStatus.Idle:
                    {
                        return true;
                    }
                default:
                    {
                        return false;
                    }
            }
        }

        private void printf(String format, params Object[] args)
        {
        }

        public List<AcceptorItem> AcceptorItems { get; set; }

        /// <summary>
        /// Only records the request. The Idle poll sends EmoneyAccept when this differs from the
        /// state last sent.
        /// </summary>
        public void ConfigureMasterEnable(Boolean enable)
        {
            masterAcceptEnableRequired = enable;
        }

        /// <summary>
        /// Idle polling credits incoming money only when this list holds exactly one item, so
        /// adding a second item stops ItemAccepted from being raised.
        /// </summary>
        public AcceptorItem CreateAcceptorItem(AcceptorItemType type, Int32 id, Int32 value, Int32 credit, Int32 cashboxPath, Int32 dispenserPath, Boolean disabled, IItemStore cashboxItemStore, IItemStore dispenserItemStore)
        {
            AcceptorItem item = new AcceptorItem(type, id, value, credit, cashboxPath, dispenserPath, disabled, cashboxItemStore, dispenserItemStore);
            AcceptorItems.Add(item);
            return item;
        }

        public void ConfigureAcceptorItem(AcceptorItem item, Boolean enable, Int32 path)
        {
            printf("ConfigureAcceptorItem({0}, {1}, {2})", item.Id, enable, path);

            // Enable is applied before path, and both only update the Required fields of matching
            // channels.
            ConfigureAcceptorItemEnable(item, enable);
            ConfigureAcceptorItemPath(item, path);
        }

        public void ConfigureAcceptorItemEnable(AcceptorItem item, Boolean enable)
        {
            printf("ConfigureAcceptorItemEnable({0}, {1})", item.Id, enable);

            if (coinChannels != null)
            {
                for (Int32 k = 0; k < coinChannels.Length; k++)
                {
                    // Every channel whose itemId matches is updated, not only the first.
                    if (coinChannels[k].itemId == item.Id)
                    {
                        coinChannels[k].enableRequired = (enable ? 1 : 0);
                    }
                }
            }
        }

        public void ConfigureAcceptorItemPath(AcceptorItem item, Int32 path)
        {
            printf("ConfigureAcceptorItemPath({0}, {1})", item.Id, path);

            if (coinChannels != null)
            {
                for (Int32 k = 0; k < coinChannels.Length; k++)
                {
                    if (coinChannels[k].itemId == item.Id)
                    {
                        // The cast keeps the low 8 bits in an unchecked context, so a path of 260
                        // is stored as 4.
                        coinChannels[k].pathRequired = (Byte)path;
                    }
                }
            }
        }

        /// <summary>
        /// Returns false for any key.
        /// </summary>
        public Boolean SetEncryptionKey(String key)
        {
            Boolean result = false;

            return result;
        }

        public void SetEscrowMode(Boolean enabled)
        {
        }

        /// <summary>
        /// Acts only from Stopped. nextTick is set to now so the Starting state runs on the next
        /// pass. If the thread from Initialize is still running it is reused. Otherwise the old
        /// thread is joined first, so two threads never pump at once.
        /// </summary>
        public override void Start()
        {
            if (Status == DeviceStatus.Stopped)
            {
                this.nextTick = System.Environment.TickCount;
                UpdateStatus(DeviceStatus.Starting, String.Empty);

                if (!run)
                {
                    if (driverThread != null)
                    {
                        driverThread.Join();
                    }

                    run = true;
                    driverThread = new Thread(DriveDevice);
                    driverThread.Start();
                }
            }
        }

        public override void Stop()
        {
            if (Status != DeviceStatus.Stopped)
            {
                try
                {
                    // Library errors are logged and not thrown, so Stop always moves the status to
                    // Stopping.
                    efcoCctalkLib.Deinitialise();
                }
                catch (System.Exception ex)
                {
                    LogMessage(MessageSource.Gpt, ex.Message);
                }

                // The driver thread finishes the stop: the Stopping state sets Stopped and clears
                // run, which ends its loop.
                UpdateStatus(DeviceStatus.Stopping, String.Empty);
            }
        }

        /// <summary>
        /// Only sets a flag. The driver thread acts on it in the Initialized and Missing states.
        /// </summary>
        public override void Enable()
        {
            enabled = true;
        }

        /// <summary>
        /// Empty because all device work is done by the thread in DriveDevice.
        /// </summary>
        public override void Pump()
        {
        }

        /// <summary>
        /// run is checked only between passes, so a pass in progress always completes. Each pass is
        /// followed by a 100 ms sleep.
        /// </summary>
        private void DriveDevice()
        {
            while (run)
            {
                PumpOne();

                Thread.Sleep(100);
            }
        }

        private void PumpOne()
        {
            // PumpOne runs one step of the state machine. Each case runs at most once per due
            // deadline, and most cases set the next deadline themselves.
            lastTick = System.Environment.TickCount;

            try
            {
                if (Status != lastStatus)
                {
                    lastStatus = Status;
                    printf(String.Format("Status: {0}", Status));
                }

                // The subtraction is unchecked so TickCount wrap-around still compares correctly.
                // For example, with nextTick = Int32.MaxValue - 100 and TickCount = Int32.MinValue
                // + 50, the difference wraps to 151, which is due.
                if (unchecked(System.Environment.TickCount - nextTick) >= 0)
                {
                    // Default spacing of 500 ms between steps. Cases override it, for example by
                    // setting nextTick to now to continue on the next 100 ms pass.
                    nextTick = System.Environment.TickCount + 500;

                    switch (Status)
                    {
                        case DeviceStatus.Starting:
                            {
                                // With a parent that is not functional, the step is retried every
                                // 500 ms, so this device opens only after its parent does.
                                if (ParentDevice == null || ParentDevice.IsFunctional())
                                {
                                    efcoCctalkLib.LibVersion(ref cctVersion);
                                    LogMessage(MessageSource.Gpt, String.Format("cctalkLib Version: {0} ({1})", cctVersion.VersionString, cctVersion.DateString));
                                    Version = String.Format("{0} ({1})", cctVersion.VersionString, cctVersion.DateString);
                                    LogMessage(MessageSource.Gpt, String.Format("COM port: {0}", Configuration));

                                    efcoCctalkLib.CashlessCounterSet(cctalkLibEventCounter);
                                    LogMessage(MessageSource.Gpt, String.Format("Event Counter set to: {0}", cctalkLibEventCounter));

                                    // enable starts at -1 so it differs from both required values,
                                    // 0 and 1.
                                    coinChannels = new CoinChannel[16];
                                    for (Int32 i = 0; i < 16; i++)
                                    {
                                        coinChannels[i].enable = -1;
                                        coinChannels[i].enableRequired = 0;
                                    }

                                    UpdateStatus(DeviceStatus.Opened, String.Empty);
                                    // Runs the Opened step on the next pass without waiting 500
                                    // ms.
                                    nextTick = System.Environment.TickCount;
                                }
                                else
                                {
                                    nextTick = System.Environment.TickCount + 500;
                                }
                            }
                            break;
                        case DeviceStatus.Opened:
                            {
                                // Opened makes one initialise attempt. A failure hands over to
                                // Initializing, which retries with device scans.
                                pollInterval = 1000;

                                initializeTries = 0;
                                lastCctalkData = new EfcoCctalkLibTypes.CCTALKDATA();
                                cctalklibInit.PortMin = portNumber;
                                cctalklibInit.PortMax = 9;
                                // RequiredDevices is 0, so the mask test in Initializing, (found &
                                // 0) == 0, always passes and the retry goes straight to
                                // EfcoLibInitialise.
                                cctalklibInit.RequiredDevices = 0;
                                efcoLib.InitialiseCoinValues(ref cctalklibInit, ref CoinValues);
                                efcoLib.InitialiseNoteValues(ref cctalklibInit, ref NoteValues);
                                efcoLib.InitialiseCoinPaths(ref cctalklibInit, ref CoinPaths);

                                Int16 wResult = 0;
                                try
                                {
                                    wResult = (Int16)efcoCctalkLib.EfcoLibInitialise();
                                }
                                catch (Exception ex)
                                {
                                    LogMessage(MessageSource.Gpt, ex.Message);
                                    // An exception is mapped to -1 so it takes the same failure
                                    // path as a non-zero result.
                                    wResult = -1;
                                }

                                LogMessage(MessageSource.Gpt, String.Format("Initialise result: {0}", wResult));

                                if (wResult == 0)
                                {
                                    // After a successful initialise, e-money acceptance is
                                    // switched off on the device and in the required state, so
                                    // accepting starts only after ConfigureMasterEnable(true).
                                    masterAcceptEnableRequired = false;
                                    efcoCctalkLib.EmoneyAccept(false);
                                    UpdateStatus(DeviceStatus.Initialized, String.Empty);
                                    this.ready = true;
                                    nextTick = System.Environment.TickCount;
                                }
                                else
                                {
                                    UpdateStatus(DeviceStatus.Initializing, String.Empty);
                                }
                            }
                            break;
                        case DeviceStatus.Initializing:
                            {
                                // Passes are spaced 1000 ms apart. Together with the earlier
                                // Opened attempt, about five seconds of failures lead to Fatal.
                                initializeTries++;

                                efcoCctalkLib.RescanForDevices();

                                Int16 wResult = efcoCctalkLib.DevicesFound();
                                LogMessage(MessageSource.Gpt, String.Format("DevicesFound wResult, wRequired: 0x{0:X4}, 0x{1:X4} (0x{2:X4})", wResult, cctalklibInit.RequiredDevices, (wResult & cctalklibInit.RequiredDevices)));
                                // Initialise is retried only when every required device bit is
                                // present in the scan result.
                                if ((wResult & cctalklibInit.RequiredDevices) == cctalklibInit.RequiredDevices)
                                {
                                    wResult = (Int16)efcoCctalkLib.EfcoLibInitialise();
                                    LogMessage(MessageSource.Gpt, String.Format("Final initialise result: {0}", wResult));
                                    if (wResult == 0)
                                    {
                                        this.ready = true;
                                        UpdateStatus(DeviceStatus.Initialized, String.Empty);
                                    }
                                    else
                                    {
                                        if (initializeTries >= 5)
                                        {
                                            UpdateStatus(DeviceStatus.Fatal, String.Empty);
                                        }
                                        else
                                        {
                                            nextTick = System.Environment.TickCount + 1000;
                                        }
                                    }
                                }
                                else
                                {
                                    if (initializeTries >= 5)
                                    {
                                        UpdateStatus(DeviceStatus.Fatal, String.Empty);
                                    }
                                    else
                                    {
                                        nextTick = System.Environment.TickCount + 1000;
                                    }
                                }
                            }
                            break;
                        case DeviceStatus.Initialized:
                            {
                                // Without Enable the device stays Initialized. The first Idle poll
                                // is delayed by 10 seconds.
                                if (enabled)
                                {
                                    UpdateStatus(DeviceStatus.Idle, String.Empty);
                                    nextTick = System.Environment.TickCount + 10000;
                                }
                            }
                            break;
                        case DeviceStatus.Idle:
                            {
                                // The deadline is set before polling, so a failing poll still
                                // waits pollInterval before the next try.
                                nextTick = System.Environment.TickCount + pollInterval;

                                EfcoCctalkLibTypes.CCTALKDATA cctalklibData = new EfcoCctalkLibTypes.CCTALKDATA();

                                try
                                {
                                    // EmoneyAccept is sent only when the required state differs
                                    // from the one last sent.
                                    if (masterAcceptEnable != masterAcceptEnableRequired)
                                    {
                                        LogMessage(MessageSource.Gpt, String.Format("Setting masterAcceptEnable to {0}", masterAcceptEnableRequired));
                                        efcoCctalkLib.EmoneyAccept(masterAcceptEnableRequired);
                                        masterAcceptEnable = masterAcceptEnableRequired;
                                    }

                                    efcoCctalkLib.GetData(ref cctalklibData);
                                    LogMessage(MessageSource.Gpt, String.Format("Status 0x{0:X}, Count {1}, In {2}, Out {3}", cctalklibData.Events, cctalklibData.EMoneyEventCounter, cctalklibData.EMoneyIn, cctalklibData.EMoneyOut));

                                    if (cctalklibData.EMoneyEventCounter != lastCctalkData.EMoneyEventCounter)
                                    {
                                        LogMessage(MessageSource.Gpt, "Event counter changed");
                                        lastCctalkData.EMoneyEventCounter = cctalklibData.EMoneyEventCounter;
                                    }

                                    // Any positive EMoneyIn is reported as accepted with that
                                    // value and path 0. With zero or several acceptor items it is
                                    // only logged.
                                    if (cctalklibData.EMoneyIn > 0)
                                    {
                                        Int32 v = cctalklibData.EMoneyIn;

                                        AcceptorItem item = null;
                                        if (AcceptorItems.Count == 1)
                                        {
                                            item = AcceptorItems[0];
                                        }

                                        if (item != null)
                                        {
                                            if (ItemAccepted != null)
                                            {
                                                ItemAcceptedArgs itemAcceptedArgs = new ItemAcceptedArgs(this, item.Id);
                                                itemAcceptedArgs.Type = item.Type;
                                                itemAcceptedArgs.Value = v;
                                                itemAcceptedArgs.Path = 0;
                                                ItemAccepted(this, itemAcceptedArgs);
                                            }
                                        }
                                        else
                                        {
                                            LogMessage(MessageSource.Gpt, String.Format("No item found for value {0}", v));
                                        }
                                    }

                                    if (cctalklibData.Events != lastFlags)
                                    {
                                        LogMessage(MessageSource.Gpt, String.Format("Flags changed: 0x{0:X4}", cctalklibData.Events));
                                        lastFlags = cctalklibData.Events;

                                        // Bit 0x1000 of the changed event word raises
                                        // CashoutRequested.
                                        if ((cctalklibData.Events & 0x1000u) != 0)
                                        {
                                            LogMessage(MessageSource.Gpt, "Payout requested");
                                            if (CashoutRequested != null)
                                            {
                                                CashoutRequested(this, EventArgs.Empty);
                                            }
                                        }
                                    }

                                    // paying is set by Dispense on another thread. The move to
                                    // Dispense is taken at once instead of after the next poll
                                    // interval.
                                    if (paying)
                                    {
                                        UpdateStatus(DeviceStatus.Dispense, String.Empty);
                                        nextTick = System.Environment.TickCount;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Poll errors are caught here so the device stays Idle and
                                    // polls again, instead of reaching the outer handler that sets
                                    // Fatal.
                                    LogMessage(MessageSource.Gpt, ex.Message);
                                }
                            }
                            break;
                        case DeviceStatus.Dispense:
                            {
                                // The payout is started once, then Dispensing polls its progress
                                // every 500 ms.
                                efcoCctalkLib.EMoneyPayout(valuetopay);
                                UpdateStatus(DeviceStatus.Dispensing, String.Empty);
                            }
                            break;
                        case DeviceStatus.Dispensing:
                            {
                                efcoCctalkLib.PayStatus(ref payStatus);
                                LogMessage(MessageSource.Gpt, String.Format("payStatus ..."));
                                LogMessage(MessageSource.Gpt, String.Format("... ToPay: {0}", payStatus.ToPay));
                                LogMessage(MessageSource.Gpt, String.Format("... LeftToPay: {0}", payStatus.LeftToPay));
                                LogMessage(MessageSource.Gpt, String.Format("... PayoutResult: {0}", payStatus.PayoutResult));

                                // While PayoutInProgress is true nothing changes, and the caller
                                // of Dispense keeps waiting.
                                if (!payStatus.PayoutInProgress)
                                {
                                    if (payStatus.PayoutResult > 0)
                                    {
                                        if (payStatus.LeftToPay < valuetopay)
                                        {
                                            // Example: valuetopay 500 and LeftToPay 200 give 300
                                            // dispensed. paid becomes 300 and Dispense reports
                                            // failure because 300 differs from 500. LeftToPay 0
                                            // would give paid 500 and success.
                                            Int32 dispensed = valuetopay - payStatus.LeftToPay;
                                            paid += dispensed;

                                            if (ItemDispensed != null)
                                            {
                                                // The first dispenser item is always used. With an
                                                // empty list this throws, and the outer handler sets
                                                // Fatal and stops the thread, which also releases
                                                // the waiting caller.
                                                DispenserItem dispenserItem = DispenserItems[0];
                                                var args = new ItemDispensedArgs(this, dispenserItem.Id);

                                                args.Value = dispensed;
                                                ItemDispensed(this, args);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        LogMessage(MessageSource.Gpt, String.Format("... PayoutResult: {0}", payStatus.PayoutResult));
                                    }

                                    // Clearing paying releases the caller blocked in Dispense,
                                    // which then reads paid.
                                    paying = false;
                                    UpdateStatus(DeviceStatus.Idle, String.Empty);
                                }
                            }
                            break;
                        case DeviceStatus.Stopping:
                            {
                                // Clearing run ends DriveDevice after this pass. A later Start
                                // from Stopped joins this thread and starts a new one.
                                run = false;
                                nextTick = System.Environment.TickCount + 100;
                                UpdateStatus(DeviceStatus.Stopped, String.Empty);
                            }
                            break;
                        case DeviceStatus.Fatal:
                            {
                                printf("Fatal");
                                // Fatal is only rechecked every 10 seconds, and none of the cases
                                // leaves it. Start does nothing because it acts only from Stopped.
                                nextTick = System.Environment.TickCount + 10000;
                            }
                            break;
                        case DeviceStatus.Missing:
                            {
                                if (enabled)
                                {
                                    // Recovery from Missing skips Starting and Opened and goes
                                    // straight to the rescan-and-initialise retries.
                                    UpdateStatus(DeviceStatus.Initializing, "Initialize after missing");
                                }
                            }
                            break;
                        default:
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                printf("ex: {0}", ex.Message);
                // Any exception escaping a step sets Fatal and ends the driver thread.
                UpdateStatus(DeviceStatus.Fatal, ex.Message);
                run = false;
            }
        }

        public IEfcoCctalkLib GetEfcoCctalkLib()
        {
            return efcoCctalkLib;
        }

        /// <summary>
        /// The success flag is ignored. The meter state is forwarded exactly as in UpdateMeters.
        /// </summary>
        public void ConfirmDeposit(Boolean success, CashlessMeterState cashlessMeterState)
        {
            UpdateMeters(cashlessMeterState);
        }

        /// <summary>
        /// Runs on the caller's thread, not the driver thread. Before the first successful
        /// initialise it returns without contacting the library.
        /// </summary>
        public void UpdateMeters(CashlessMeterState cashlessMeterState)
        {
            if (!ready)
            {
                return;
            }

            this.LogMessage(MessageSource.Gpt, "UpdateMeters");
            this.LogMessage(MessageSource.Gpt, String.Format(".Credit: {0}", cashlessMeterState.Credit));
            this.LogMessage(MessageSource.Gpt, String.Format(".CreditChange: {0}", cashlessMeterState.CreditChange));
            this.LogMessage(MessageSource.Gpt, String.Format(".PayChange: {0}", cashlessMeterState.PayChange));
            this.LogMessage(MessageSource.Gpt, String.Format(".VtpChange: {0}", cashlessMeterState.VtpChange));

            // Copies the four meter fields one to one into the library's state structure.
            var eMoneyState = new EfcoCctalkLibTypes.EMONEY_STATE
            {
                Credit = cashlessMeterState.Credit,
                CreditChange = cashlessMeterState.CreditChange,
                PayChange = cashlessMeterState.PayChange,
                VtpChange = cashlessMeterState.VtpChange
            };

            this.efcoCctalkLib.CashlessStateUpdate(ref eMoneyState);
        }

        public void AcceptItem()
        {
        }

        public void ReturnItem()
        {
        }

        public void SetTicketValue(Decimal value)
        {
        }

        public List<DispenserItem> DispenserItems { get; set; }

        /// <summary>
        /// Payout reports always name the first item created here.
        /// </summary>
        public DispenserItem CreateDispenserItem(DispenserItemType type, Int32 id, Int32 value, IItemStore itemStore)
        {
            DispenserItem dispenserItem = new DispenserItem(type, id, value, itemStore);
            DispenserItems.Add(dispenserItem);

            return dispenserItem;
        }

        /// <summary>
        /// Returns the capacity of the first item with a matching id, or -1 when none matches.
        /// </summary>
        public Int32 GetMaxItems(Int32 itemId)
        {
            foreach (DispenserItem dispenserItem in DispenserItems)
            {
                if (dispenserItem.Id == itemId)
                {
                    return dispenserItem.ItemStore.MaxItems;
                }
            }

            return -1;
        }

        /// <summary>
        /// Returns the count of the first item with a matching id, or -1 when none matches.
        /// </summary>
        public Int32 GetNumItems(Int32 itemId)
        {
            foreach (DispenserItem dispenserItem in DispenserItems)
            {
                if (dispenserItem.Id == itemId)
                {
                    return dispenserItem.ItemStore.NumItems;
                }
            }

            return -1;
        }

        /// <summary>
        /// Every matching item is updated. An unknown id changes nothing and reports nothing.
        /// </summary>
        public void SetNumItems(Int32 itemId, Int32 nitems)
        {
            foreach (DispenserItem dispenserItem in DispenserItems)
            {
                if (dispenserItem.Id == itemId)
                {
                    dispenserItem.ItemStore.NumItems = nitems;
                }
            }
        }

        /// <summary>
        /// Returns a result instead of throwing. Failures, including a request made while another
        /// payout is running, come back as Success false with the message in ResultText.
        /// </summary>
        public DispenseResult Dispense(DispenseArgs dispenseArgs)
        {
            var result = new DispenseResult();
            bool claimed = false;

            try
            {
                // Dispense blocks the caller. It is accepted only while Idle and returns only
                // after the driver thread clears paying or stops running.
                if (paying)
                {
                    throw new Exception("Already paying");
                }

                // Set only after the busy check, so the finally block does not clear a flag that
                // belongs to another caller's payout.
                claimed = true;

                if (!IsUsable())
                {
                    throw new Exception("Device not ready");
                }

                this.paid = 0;
                // Data must be a boxed Int32. Any other type throws here and is returned as a
                // failed result.
                this.valuetopay = (Int32)dispenseArgs.Data;
                this.paying = true;
                // Makes the driver thread's next pass act at once, so the Idle state sees paying
                // without waiting for the poll interval.
                nextTick = System.Environment.TickCount;

                while (this.paying && this.run)
                {
                    Thread.Sleep(100);
                }

                result.Empty = false;

                // paid was reset to 0 above, so success means the amounts reported in Dispensing
                // add up exactly to the requested value.
                if (paid != valuetopay)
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
                result.ResultText = "Exception: " + ex.Message;
            }
            finally
            {
                // Clears paying on every exit after the claim, so a request that is refused or
                // throws does not leave the device looking busy.
                if (claimed)
                {
                    paying = false;
                }
            }

            return result;
        }

        public DispensabilityResult DetermineDispensability(Object dispensabilityObject)
        {
            // Only a boxed Int32 is accepted. 250 gives IsDispensable true with DispensableValue
            // 250, and 0 or a negative value gives false with that value. Any other type,
            // including a boxed Int64, returns only the "Invalid parameter" text.
            if (dispensabilityObject is Int32)
            {
                Int32 dispense = (Int32)dispensabilityObject;
                Int32 adjust = dispense;

                return new DispensabilityResult() { IsDispensable = (adjust > 0), DispensableValue = adjust };
            }
            else
            {
                return new DispensabilityResult() { ResultText = "Invalid parameter" };
            }
        }

        private void LogMessage(MessageSource messageSource, String description)
        {
        }
    }
}
