/*
 * Runs a cashless payment subsystem through the GptLib library wrapper, using a background thread.
 * The thread runs a pass about every 100 ms but only does work once nextTick is due, and each pass
 * moves the device through a Status state machine. Public calls such as Start, Stop, Reset,
 * StartRegistration, ConfigureMasterEnable and Dispense do not talk to the library directly.
 * Instead they set flags, a pending status or nextTick, and the driver thread acts on them on its
 * next pass. Registration is a chain: gmRegister, then a register message passed as JSON to an
 * external gpt-mapi.exe process whose stdout is parsed, then gmRegisterCompletion, then the
 * completion response, which leads to Idle. While the device is Idle, NotRegistered or
 * Registering, requests that the library leaves pending are drained and answered: deposits raise
 * ItemAccepted, a payout-all raises CashoutRequested, and securely stored values are kept as files
 * under VarsRoot.
 */
namespace Telririx.Unit.Devices
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using System.Threading;
    using Telririx.Unit.Library;
    using Telririx.Unit.Shell.Interfaces;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Serialization;

    /// <summary>
    /// Acts as both acceptor and dispenser, each backed by a single list entry. A deposit needs
    /// exactly one AcceptorItem, and a payout reports through DispenserItems[0].
    /// </summary>
    public class GptSsuCashlessController : Device, IAcceptor, IDevice, IDispenser, IGptSsuCashlessController, ICashlessController
    {
        public event ItemEscrowedHandler ItemEscrowed;
        /// <summary>
        /// Raised on the driver thread for each deposit the library reports. The value is the
        /// deposit amount and the path is 0. The deposit is acknowledged to the library only later,
        /// through ConfirmDeposit.
        /// </summary>
        public event ItemAcceptedHandler ItemAccepted;
        /// <summary>
        /// Raised on the driver thread in the Dispensing state, carrying the amount the current
        /// Dispense call asked for.
        /// </summary>
        public event ItemDispensedHandler ItemDispensed;
        /// <summary>
        /// Raised on the driver thread once a payout-all request is pending and the status has
        /// already moved to Dumping.
        /// </summary>
        public event EventHandler CashoutRequested;

        /// <summary>
        /// Gives the JSON sent to the manufacturer API process camelCase property names.
        /// </summary>
        private DefaultContractResolver contractResolver = new DefaultContractResolver() { NamingStrategy = new CamelCaseNamingStrategy() };
        private Thread driverThread;
        /// <summary>
        /// Volatile because it is written by Dispose, by the Stopping state and by the exception
        /// handler, and read by both the driver loop and the wait loop in Dispense.
        /// </summary>
        private volatile bool run;
        /// <summary>
        /// This instance handles initialise, system status, pending-request and response reads.
        /// Every other library call goes through static GptLib methods.
        /// </summary>
        private GptLib gptLib;

        private GptSsuConfiguration configuration;
        /// <summary>
        /// Staged by StartRegistration and copied into configuration only when the NotRegistered
        /// state begins a registration.
        /// </summary>
        private GptSsuConfiguration newConfiguration;

        private int lastTick;
        /// <summary>
        /// Set only by Enable. Until it is set, Initialized never advances and Missing never moves
        /// on.
        /// </summary>
        private bool enabled;
        /// <summary>
        /// The earliest Environment.TickCount at which a pass may do work. Callers set it to the
        /// current tick to get a prompt reaction.
        /// </summary>
        private int nextTick;
        /// <summary>
        /// The spacing of Idle passes. It is set to 500 ms when the library is opened.
        /// </summary>
        private int pollInterval;

        /// <summary>
        /// Starts at -1 so that it differs from masterAcceptEnable (0). Once the library has asked
        /// for a fund type, the first Idle pass copies -1 across and reports Cash, because only the
        /// value 1 selects Electronic.
        /// </summary>
        private int masterAcceptEnableRequired = -1;
        /// <summary>
        /// The enable value most recently pushed to the library as a fund type.
        /// </summary>
        private int masterAcceptEnable;

        /// <summary>
        /// Its PendingRequestType is passed by reference to nearly every library call. Each call
        /// leaves the next pending request type there, and the ProcessGptRequests loop reads that
        /// value.
        /// </summary>
        private GptLib.GptSystemStatus gptSystemStatus = new GptLib.GptSystemStatus();
        /// <summary>
        /// Used only to log status transitions once per change.
        /// </summary>
        private DeviceStatus lastStatus;
        private bool ready;
        /// <summary>
        /// The handshake between a thread blocked in Dispense and the driver thread. Dispense sets
        /// it, Dispensing clears it, and the Dispense finally block clears it on every exit.
        /// </summary>
        private volatile bool paying;
        /// <summary>
        /// Copied from DispenseArgs.Flags. 0 sends a payout request, 1 reports a payout-all, and
        /// any other value sends nothing to the library but still passes through Dispensing.
        /// </summary>
        private int payFlags;
        private int paid;
        /// <summary>
        /// The amount of the current payout, taken from DispenseArgs.Data. Dispensing zeroes it
        /// when ItemDispensed has a handler.
        /// </summary>
        private int valuetopay;

        /// <summary>
        /// The latest meters given through UpdateMeters. They are held here until the library asks
        /// for meter values or a balance.
        /// </summary>
        private CashlessMeterState localCashlessMeterState = new CashlessMeterState();

        /// <summary>
        /// Created when the library is opened, and used during registration to run the external
        /// request process.
        /// </summary>
        private GptManufacturerApi gptManufacturerApi;

        /// <summary>
        /// Set by StartRegistration and cleared by ResetRegistration or once the manufacturer
        /// response has been parsed. While it is set, Idle moves to NotRegistered and NotRegistered
        /// calls gmRegister.
        /// </summary>
        private bool isRegistrationRequested = false;
        private bool isRegistering = false;
        /// <summary>
        /// Set by Reset and consumed by the driver thread on a pass from an allowed status.
        /// </summary>
        private bool isResetRequested = false;

        /// <summary>
        /// Taken from the first payload item of the manufacturer response and handed to
        /// gmRegisterCompletion.
        /// </summary>
        private string registerCompletionMessage;
        /// <summary>
        /// Becomes true once the library's own fund-type request has been answered. Idle re-sends
        /// the fund type only after that, and a reset clears it.
        /// </summary>
        private bool hasSetFundType;

        private enum MessageSource
        {
            Gpt
        }

        /// <summary>
        /// Starts both item lists empty so that CreateAcceptorItem and CreateDispenserItem can
        /// append to them.
        /// </summary>
        public GptSsuCashlessController()
        {
            this.AcceptorItems = new List<AcceptorItem>();
            this.DispenserItems = new List<DispenserItem>();
        }

        /// <summary>
        /// Starts the driver thread straight away with the status Stopped. The switch has no
        /// Stopped case, so the thread loops idly until Start sets Starting. Because run is already
        /// true, a later Start does not create a second thread.
        /// </summary>
        public override void Initialize(int id, DeviceType type, DeviceModel model, string name, IDevice parentDevice, object configuration)
        {
            base.Initialize(id, type, model, name, parentDevice, configuration);

            // An explicit cast, so a configuration object of any other type throws
            // InvalidCastException here.
            this.configuration = (GptSsuConfiguration)configuration;

            LogMessage(MessageSource.Gpt, "Server address: " + this.configuration.GptManufacturerApiConnectionProperties.Endpoint);

            this.gptLib = new GptLib();

            this.UpdateStatus(DeviceStatus.Stopped, string.Empty);

            this.run = true;
            this.driverThread = new Thread(this.DriveDevice);
            this.driverThread.Start();
        }

        /// <summary>
        /// The driver thread ends after its pass in progress, so a device taken away by a rebuild
        /// no longer polls the library.
        /// </summary>
        public override void Dispose()
        {
            this.ItemEscrowed = null;
            this.ItemAccepted = null;
            // The thread is not joined, so Dispose returns while a pass may still be running. The
            // loop ends after its current sleep.
            this.run = false;
        }

        /// <summary>
        /// Registered and Busy count as functional along with Idle. Dumping and the dispense states
        /// do not.
        /// </summary>
        public override bool IsFunctional()
        {
            switch (this.Status)
            {
                default:
                    return false;
                case DeviceStatus.Registered:
                case DeviceStatus.Idle:
                case DeviceStatus.Busy:
                    return true;
            }
        }

        /// <summary>
        /// Dispense requires this. A payout can therefore start only from Idle or Dumping, which
        /// are the two states whose pump cases move to Dispense while paying is set.
        /// </summary>
        public override bool IsUsable()
        {
            switch (this.Status)
            {
                default:
                    return false;
                case DeviceStatus.Idle:
                case DeviceStatus.Dumping:
                    return true;
            }
        }

        private void printf(string format, params object[] args)
        {
        }

        public List<AcceptorItem> AcceptorItems
        {
            get;
            set;
        }

        /// <summary>
        /// Only records the wish. The driver thread applies it on an Idle pass once hasSetFundType
        /// is true. The log line shows the old stored value next to the new bool.
        /// </summary>
        public void ConfigureMasterEnable(bool enable)
        {
            LogMessage(MessageSource.Gpt, string.Format("Setting masterAcceptEnableRequired from {0} to {1}", this.masterAcceptEnableRequired, enable));
            this.masterAcceptEnableRequired = enable ? 1 : 0;

        }

        /// <summary>
        /// Appends to the list without checking for duplicate ids. A second entry makes every later
        /// deposit fail, because deposits require exactly one acceptor item.
        /// </summary>
        public AcceptorItem CreateAcceptorItem(AcceptorItemType type, int id, int value, int credit, int cashboxPath, int dispenserPath, bool disabled, IItemStore cashboxItemStore, IItemStore dispenserItemStore)
        {
            AcceptorItem item = new AcceptorItem(type, id, value, credit, cashboxPath, dispenserPath, disabled, cashboxItemStore, dispenserItemStore);
            this.AcceptorItems.Add(item);

            return item;
        }

        public void ConfigureAcceptorItem(AcceptorItem item, bool enable, int path)
        {
            this.printf("ConfigureAcceptorItem({0}, {1}, {2})", item.Id, enable, path);

            this.ConfigureAcceptorItemEnable(item, enable);
            this.ConfigureAcceptorItemPath(item, path);
        }

        public void ConfigureAcceptorItemEnable(AcceptorItem item, bool enable)
        {
        }

        public void ConfigureAcceptorItemPath(AcceptorItem item, int path)
        {
        }

        public bool SetEncryptionKey(string key)
        {
            return false;
        }

        public void SetEscrowMode(bool enabled)
        {
        }

        public string Message
        {
            get;
            set;
        }

        /// <summary>
        /// Acts only from Stopped. When the previous driver thread has ended, because Stopping or
        /// an exception set run to false, it joins that thread and starts a fresh one. After an
        /// exception the status is Fatal rather than Stopped, so Start does nothing then.
        /// </summary>
        public override void Start()
        {
            if (this.Status == DeviceStatus.Stopped)
            {
                // Makes the Starting state run on the next pass instead of after a leftover delay.
                this.nextTick = Environment.TickCount;
                this.UpdateStatus(DeviceStatus.Starting, string.Empty);

                if (!this.run)
                {
                    if (this.driverThread != null)
                    {
                        this.driverThread.Join();
                    }

                    this.run = true;
                    this.driverThread = new Thread(this.DriveDevice);
                    this.driverThread.Start();
                }
            }
        }

        public override void Stop()
        {
            // The driver thread reaches Stopped on its next pass, which ends it.
            if (this.Status != DeviceStatus.Stopped)
            {
                this.UpdateStatus(DeviceStatus.Stopping, string.Empty);
            }
        }

        /// <summary>
        /// Needed before the Initialized state checks registration and moves on to Idle or
        /// NotRegistered.
        /// </summary>
        public override void Enable()
        {
            this.enabled = true;
        }

        public override void Pump()
        {
        }

        public GptSsuConfiguration GetGptSsuConfiguration()
        {
            return this.configuration;
        }

        /// <summary>
        /// Accepted only from NotRegistered or Idle, and otherwise returns false without storing
        /// the configuration. From Idle, the driver first moves to NotRegistered, but only on a
        /// pass with no fund-type change and no payout pending. NotRegistered then calls gmRegister
        /// with the tokens of the staged configuration.
        /// </summary>
        public bool StartRegistration(GptSsuConfiguration configuration)
        {
            if (this.Status == DeviceStatus.NotRegistered || this.Status == DeviceStatus.Idle)
            {
                this.newConfiguration = configuration;
                this.isRegistrationRequested = true;

                return true;
            }

            return false;
        }

        /// <summary>
        /// The driver thread has the library forget the registration on its next pass from Idle,
        /// NotRegistered, Registering or Fatal, and the device waits unregistered for a new one.
        /// </summary>
        public void Reset()
        {
            this.isResetRequested = true;
            // Lets the driver handle the reset on its next pass instead of waiting out the poll
            // interval.
            this.nextTick = Environment.TickCount;
        }

        /// <summary>
        /// Runs a pass roughly every 100 ms. The nextTick check in PumpOne decides whether a pass
        /// does any work, so the real pace is set per state.
        /// </summary>
        private void DriveDevice()
        {
            while (this.run)
            {
                this.PumpOne();

                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// One step of the state machine, run on the driver thread. Any exception makes the device
        /// Fatal and ends the driver loop.
        /// </summary>
        private void PumpOne()
        {
            this.lastTick = Environment.TickCount;

            try
            {
                if (this.Status != this.lastStatus)
                {
                    this.lastStatus = Status;
                    this.printf(string.Format("Status: {0}", this.Status));
                }

                // The subtraction copes with TickCount wrapping. For example, with nextTick at
                // int.MaxValue - 100 and the tick count wrapped to int.MinValue + 50, the
                // difference wraps to 151, which is not negative, so the pass proceeds.
                if (unchecked(Environment.TickCount - this.nextTick) < 0)
                {
                    return;
                }

                // The default wait before the next working pass is 500 ms. Cases that want to
                // continue at once reset nextTick to the current tick.
                this.nextTick = Environment.TickCount + 500;

                // A reset is taken ahead of the status case, but it waits while a payout is in
                // progress or the status is anything other than these four. It therefore stays
                // pending through Dumping, Dispense, Dispensing and Initialized.
                if (this.isResetRequested && !this.paying && (this.Status == DeviceStatus.Idle || this.Status == DeviceStatus.NotRegistered
                    || this.Status == DeviceStatus.Registering || this.Status == DeviceStatus.Fatal))
                {
                    this.ResetRegistration();
                    return;
                }

                switch (this.Status)
                {
                    case DeviceStatus.Starting:
                        {
                            // A device without a parent opens at once. Otherwise the parent must
                            // report functional, and the check repeats every 500 ms.
                            if (this.ParentDevice == null || this.ParentDevice.IsFunctional())
                            {
                                this.UpdateStatus(DeviceStatus.Opened, string.Empty);
                                this.nextTick = Environment.TickCount;
                            }
                            else
                            {
                                this.nextTick = Environment.TickCount + 500;
                            }
                            break;
                        }

                    // Initialises the library, reads the versions and system status, writes the QR
                    // code image and creates the manufacturer API wrapper. The first failing step
                    // sets Fatal and skips the rest.
                    case DeviceStatus.Opened:
                        {
                            this.pollInterval = 500;

                            LogMessage(MessageSource.Gpt, "Initialising");

                            GptLib.GPT_GMI_STATUS result = this.gptLib.Initialise(configuration.StaticDirectory, configuration.DynamicDirectory, configuration.TempDirectory, GptLib.GPT_GMI_LOG_LEVEL.GPT_GMI_LOG_LEVEL_DEBUG);
                            LogMessage(MessageSource.Gpt, string.Format("Initialise result: {0}", result));
                            if (result != GptLib.GPT_GMI_STATUS.GPT_GMI_STATUS_SUCCESS)
                            {
                                this.UpdateStatus(DeviceStatus.Fatal, "Failure from Initialise");
                                return;
                            }

                            GptLib.GptVersionNumbers gptSubsystemVersionNumbers = new GptLib.GptVersionNumbers();
                            result = GptLib.gmGetGptComponentVersions(ref gptSubsystemVersionNumbers, ref this.gptSystemStatus.PendingRequestType);
                            LogMessage(MessageSource.Gpt, string.Format("gmGetGptComponentVersions result: {0}", result));
                            if (result != GptLib.GPT_GMI_STATUS.GPT_GMI_STATUS_SUCCESS)
                            {
                                this.UpdateStatus(DeviceStatus.Fatal, "Failure from gmGetGptComponentVersions");
                                return;
                            }

                            this.Version = gptSubsystemVersionNumbers.gptSubsystemVersionNumber.ToString();

                            result = this.gptLib.GetGptSystemStatus(ref this.gptSystemStatus);
                            LogMessage(MessageSource.Gpt, string.Format("GetStatus result: {0}", result));
                            if (result != GptLib.GPT_GMI_STATUS.GPT_GMI_STATUS_SUCCESS)
                            {
                                this.UpdateStatus(DeviceStatus.Fatal, "Failure from GetGptSystemStatus");
                                return;
                            }

                            LogMessage(MessageSource.Gpt, "GptStatus.BluetoothMacAddress: " + this.gptSystemStatus.BluetoothMacAddress);
                            LogMessage(MessageSource.Gpt, "GptStatus.QrCodeUrl: " + this.gptSystemStatus.QrCodeUrl);

                            // The QR code image goes under VarsRoot with a fixed name and is
                            // overwritten on each open.
                            string qrCodeFileName = Path.Combine(this.configuration.VarsRoot, "gpt-qrcode.png");
                            QrCode.WriteQrCode(qrCodeFileName, this.gptSystemStatus.QrCodeUrl);

                            this.gptManufacturerApi = new GptManufacturerApi(this.configuration);

                            this.UpdateStatus(DeviceStatus.Initialized, string.Empty);

                            this.ready = true;
                            this.nextTick = Environment.TickCount;
                            break;
                        }

                    // Re-reads the system status on every pass while enabled. The registration
                    // flag in that status decides between Idle and NotRegistered.
                    case DeviceStatus.Initialized:
                        {
                            if (!this.enabled)
                            {
                                break;
                            }

                            GptLib.GPT_GMI_STATUS result = this.gptLib.GetGptSystemStatus(ref this.gptSystemStatus);
                            LogMessage(MessageSource.Gpt, string.Format("GetStatus result: {0}", result));
                            if (result != GptLib.GPT_GMI_STATUS.GPT_GMI_STATUS_SUCCESS)
                            {
                                this.UpdateStatus(DeviceStatus.Fatal, "Failure from GetGptSystemStatus");
                                return;
                            }

                            LogMessage(MessageSource.Gpt, string.Format("GptStatus.IsGptRegistered: {0}", this.gptSystemStatus.IsGptRegistered));
                            if (this.gptSystemStatus.IsGptRegistered)
                            {
                                this.UpdateStatus(DeviceStatus.Idle, string.Empty);
                            }
                            else
                            {
                                this.UpdateStatus(DeviceStatus.NotRegistered, string.Empty);
                            }

                            this.nextTick = Environment.TickCount;
                            break;
                        }

                    // Makes at most one of three moves per pass, in this order: push a changed
                    // fund type, start a pending payout, or leave for registration. A pending
                    // enable change therefore delays a payout by one poll interval.
                    case DeviceStatus.Idle:
                        {
                            this.nextTick = Environment.TickCount + this.pollInterval;

                            // Draining may itself change the status, for example to Dumping on a
                            // payout-all or to Fatal on a failure. The checks below still run in
                            // the same pass.
                            this.ProcessGptRequests();

                            // Guarded by hasSetFundType because the library must have asked for a
                            // fund type first. For example, after ConfigureMasterEnable(true) the
                            // required value is 1, so this pass copies 1 across and reports
                            // Electronic.
                            if (this.hasSetFundType && this.masterAcceptEnable != this.masterAcceptEnableRequired)
                            {
                                LogMessage(MessageSource.Gpt, string.Format("Setting masterAcceptEnable to {0}", this.masterAcceptEnableRequired));
                                this.masterAcceptEnable = this.masterAcceptEnableRequired;
                                GptLib.GPT_GMI_STATUS result = ProcessGptFundTypeRequest(ref this.gptSystemStatus.PendingRequestType);
                                if (result != GptLib.GPT_GMI_STATUS.GPT_GMI_STATUS_SUCCESS)
                                {
                                    this.UpdateStatus(DeviceStatus.Fatal, "Failure from ProcessGptFundTypeRequest");
                                    return;
                                }
                            }
                            else if (this.paying)
                            {
                                this.UpdateStatus(DeviceStatus.Dispense, string.Empty);
                                this.nextTick = Environment.TickCount;
                            }
                            else if (this.isRegistrationRequested)
                            {
                                // The request flag stays set, so the NotRegistered case calls
                                // gmRegister on its next pass.
                                this.UpdateStatus(DeviceStatus.NotRegistered, string.Empty);
                                this.nextTick = Environment.TickCount;
                            }

                            break;
                        }

                    // Reached after a payout-all request. The device stays here until a Dispense
                    // call sets paying, which IsUsable allows from Dumping.
                    case DeviceStatus.Dumping:
                        {
                            if (this.paying)
                            {
                                this.UpdateStatus(DeviceStatus.Dispense, string.Empty);
                                this.nextTick = Environment.TickCount;
                            }
                            break;
                        }

                    // Only PayChange carries a value. For example, Dispense with Data 250 and
                    // Flags 0 sends gmPayoutRequest with 250, meter deltas of pay 250, credit 0
                    // and vtp 0, and a balance of 0. With Flags 1 it sends
                    // gmReportGptPayoutAllRequest(250, success) instead.
                    case DeviceStatus.Dispense:
                        {
                            CashlessMeterState cashlessMeterState = new CashlessMeterState
                            {
                                Credit = 0,
                                CreditChange = 0,
                                PayChange = this.valuetopay,
                                VtpChange = 0
                            };

                            if (payFlags == 0)
                            {
                                GptLib.GPT_GMI_STATUS result = this.ProcessGptPayoutRequest(cashlessMeterState, ref this.gptSystemStatus.PendingRequestType);
                                if (result != GptLib.GPT_GMI_STATUS.GPT_GMI_STATUS_SUCCESS)
                                {
                                    this.UpdateStatus(DeviceStatus.Fatal, "Failure from ProcessGptPayoutRequest");
                                    return;
                                }
                            }
                            else if (payFlags == 1)
                            {
                                GptLib.GPT_GMI_STATUS result = this.ProcessGptElectronicFundsPayoutAllRequest(cashlessMeterState, ref gptSystemStatus.PendingRequestType);
                                if (result != GptLib.GPT_GMI_STATUS.GPT_GMI_STATUS_SUCCESS)
                                {
                                    this.UpdateStatus(DeviceStatus.Fatal, "Failure from ProcessGptElectronicFundsPayoutAllRequest");
                                    return;
                                }
                            }

                            // With the default 500 ms spacing, Dispensing runs half a second
                            // later. A payout therefore takes roughly 600 to 700 ms from the
                            // Dispense call.
                            this.UpdateStatus(DeviceStatus.Dispensing, string.Empty);
                            break;
                        }

                    // An empty DispenserItems list throws here when a handler is attached. The
                    // catch in PumpOne then sets Fatal and stops the loop, which also ends the
                    // wait in Dispense.
                    case DeviceStatus.Dispensing:
                        {
                            if (ItemDispensed != null)
                            {
                                DispenserItem dispenserItem = this.DispenserItems[0];
                                ItemDispensedArgs itemDispensedArgs = new ItemDispensedArgs(this, dispenserItem.Id);
                                itemDispensedArgs.Value = valuetopay;
                                // Zeroed before the event is raised, and only when a handler
                                // exists. Dispense then compares paid with this value to decide
                                // success.
                                valuetopay = 0;
                                ItemDispensed(this, itemDispensedArgs);
                            }

                            // Releases the thread waiting in Dispense.
                            paying = false;
                            this.UpdateStatus(DeviceStatus.Idle, string.Empty);
                            break;
                        }

                    // Keeps answering pending library requests while unregistered, and starts a
                    // registration only when one has been requested.
                    case DeviceStatus.NotRegistered:
                        {
                            this.ProcessGptRequests();

                            if (this.isRegistrationRequested)
                            {
                                LogMessage(MessageSource.Gpt, "Starting registration workflow");

                                // Registration always uses the configuration staged by the last
                                // StartRegistration, replacing the one given to Initialize.
                                this.configuration = newConfiguration;

                                LogMessage(MessageSource.Gpt, "Calling gmRegister");
                                // The library answers later with a register-message response,
                                // which ProcessGptRequests handles while the device is
                                // Registering.
                                GptLib.GPT_GMI_STATUS result = GptLib.gmRegister(configuration.AssetToken, configuration.MachineTypeToken, configuration.OperatorToken, ref this.gptSystemStatus.PendingRequestType);
                                if (result != GptLib.GPT_GMI_STATUS.GPT_GMI_STATUS_SUCCESS)
                                {
                                    this.UpdateStatus(DeviceStatus.Fatal, "Failure from gmRegister");
                                    return;
                                }

                                this.UpdateStatus(DeviceStatus.Registering, SubStatus.WaitingForRegisterResponse.ToString());
                                this.subStatus = SubStatus.WaitingForRegisterResponse;
                            }

                            break;
                        }

                    // Registration passes through the subStatus values in order. The register
                    // response starts the external process and gives
                    // WaitingForRegisterMachineResponse. This case waits for that process and
                    // calls gmRegisterCompletion, giving WaitingForRegisterCompletionResponse. The
                    // completion response then sets Idle and Registered.
                    case DeviceStatus.Registering:
                        {
                            this.ProcessGptRequests();

                            // IsRequestCompleted turns true on a thread-pool thread once the
                            // process has exited and its stdout has been collected.
                            if (subStatus == SubStatus.WaitingForRegisterMachineResponse && gptManufacturerApi.IsRequestCompleted)
                            {
                                string responseJson = gptManufacturerApi.GetResponse();

                                LogMessage(MessageSource.Gpt, "Response to RegisterMachine: " + responseJson);

                                // An empty response deserialises to null and is caught by the
                                // check below. Malformed JSON throws, which the outer catch turns
                                // into Fatal and a stopped driver loop.
                                GmRegisterRequestResponse responseModel = JsonConvert.DeserializeObject<GmRegisterRequestResponse>(responseJson);
                                if (responseModel == null)
                                {
                                    LogMessage(MessageSource.Gpt, "Bad response from RegisterMachine API call");
                                    this.UpdateStatus(DeviceStatus.Fatal, "Bad response from RegisterMachine API call");
                                    break;
                                }

                                LogMessage(MessageSource.Gpt, string.Format("responseModel.StatusCode: {0}", responseModel.StatusCode));
                                LogMessage(MessageSource.Gpt, "responseModel.StatusMessage: " + responseModel.StatusMessage);

                                if (responseModel.StatusCode != 0)
                                {
                                    LogMessage(MessageSource.Gpt, string.Format("Response status code indicates error: {0}, {1}", responseModel.StatusCode, responseModel.StatusMessage));
                                    this.UpdateStatus(DeviceStatus.Fatal, string.Format("Response status code indicates error: {0}, {1}", responseModel.StatusCode, responseModel.StatusMessage));
                                    break;
                                }

                                // A response without a payload leaves Payload null. Count then
                                // throws, and the outer catch handles it the same way as malformed
                                // JSON.
                                if (responseModel.Payload.Count == 0)
                                {
                                    LogMessage(MessageSource.Gpt, "No payload items");
                                    this.UpdateStatus(DeviceStatus.Fatal, "No payload items");
                                    break;
                                }

                                GmRegisterRequestResponsePayloadItem payloadItem = responseModel.Payload[0];
                                this.registerCompletionMessage = payloadItem.RegisterCompletionMessage;

                                // Cleared only here, once the manufacturer response is accepted.
                                // Earlier failures leave the flag set until a Reset clears it.
                                this.isRegistrationRequested = false;

                                LogMessage(MessageSource.Gpt, "Calling gmRegisterCompletion: " + this.registerCompletionMessage);
                                GptLib.GPT_GMI_STATUS result = GptLib.gmRegisterCompletion(this.registerCompletionMessage, ref this.gptSystemStatus.PendingRequestType);
                                if (result != GptLib.GPT_GMI_STATUS.GPT_GMI_STATUS_SUCCESS)
                                {
                                    this.UpdateStatus(DeviceStatus.Fatal, "Failure from gmRegisterCompletion");
                                    break;
                                }

                                this.subStatus = SubStatus.WaitingForRegisterCompletionResponse;
                            }

                            break;
                        }

                    // Ends the driver loop after this pass. Start later joins this thread and runs
                    // a new one.
                    case DeviceStatus.Stopping:
                        this.run = false;
                        this.nextTick = Environment.TickCount + 100;
                        this.UpdateStatus(DeviceStatus.Stopped, string.Empty);
                        break;

                    // Nothing happens in this case. Fatal is left through Reset, which the check
                    // above honours from Fatal, or through Stop, provided the loop is still
                    // running.
                    case DeviceStatus.Fatal:
                        this.printf("Fatal");
                        break;

                    case DeviceStatus.Missing:
                        if (this.enabled)
                        {
                            this.UpdateStatus(DeviceStatus.Initializing, "Initialize after missing");
                        }
                        break;
                }
            }
            catch (Exception exception)
            {
                this.printf("ex: {0}", exception.Message);
                LogMessage(MessageSource.Gpt, exception.Message);
                this.UpdateStatus(DeviceStatus.Fatal, exception.Message);
                this.run = false;
            }
        }

        /// <summary>
        /// Asks the library to forget the registration, then waits unregistered; a request for a
        /// registration, and the fund type told to the library, start again.
        /// </summary>
        private void ResetRegistration()
        {
            // All three flags are cleared before the library call, so a failing reset still drops
            // any pending registration.
            this.isResetRequested = false;
            this.isRegistrationRequested = false;
            // After a reset, Idle will not push a fund type until the library asks for one again.
            this.hasSetFundType = false;

            GptLib.GPT_GMI_STATUS result = GptLib.gmResetRequest(ref this.gptSystemStatus.PendingRequestType);
            if (result != GptLib.GPT_GMI_STATUS.GPT_GMI_STATUS_SUCCESS)
            {
                this.UpdateStatus(DeviceStatus.Fatal, "Failure from gmResetRequest");
                return;
            }

            this.UpdateStatus(DeviceStatus.NotRegistered, string.Empty);
        }

        /// <summary>
        /// Reads the first pending request type and then loops while it is not NONE. Each handler's
        /// library call rewrites PendingRequestType through its ref argument, which moves the loop
        /// on. A payout-all or an unknown type ends the loop early, so the driver can act on the
        /// Dumping or Fatal status.
        /// </summary>
        private void ProcessGptRequests()
        {
            GptLib.GPT_GMI_STATUS result = gptLib.GetPendingGptRequest(ref gptSystemStatus.PendingRequestType);
            if (result != GptLib.GPT_GMI_STATUS.GPT_GMI_STATUS_SUCCESS)
            {
                UpdateStatus(DeviceStatus.Fatal, "Failure from GetPendingGptRequest");
                return;
            }

            bool cashoutRequestHandled = false;
            while (!cashoutRequestHandled && gptSystemStatus.PendingRequestType != GptLib.GPT_GMI_REQUEST_TYPE.GPT_GMI_REQUEST_NONE)
            {
                switch (gptSystemStatus.PendingRequestType)
                {
                    case GptLib.GPT_GMI_REQUEST_TYPE.GPT_GMI_REQUEST_FUND_TYPE:
                        // Answers with the current masterAcceptEnable. hasSetFundType is then set
                        // so that Idle can push later changes.
                        result = this.ProcessGptFundTypeRequest(ref gptSystemStatus.PendingRequestType);
                        if (result != GptLib.GPT_GMI_STATUS.GPT_GMI_STATUS_SUCCESS)
                        {
                            this.UpdateStatus(DeviceStatus.Fatal, "Failure from ProcessGptFundTypeRequest");
                        }

                        hasSetFundType = true;
                        break;

                    case GptLib.GPT_GMI_REQUEST_TYPE.GPT_GMI_REQUEST_RETRIEVE_SECURELY_STORED_VALUE:
                        result = this.ProcessGptSecureRetrievalRequest(ref gptSystemStatus.PendingRequestType);
                        if (result != GptLib.GPT_GMI_STATUS.GPT_GMI_STATUS_SUCCESS)
                        {
                            this.UpdateStatus(DeviceStatus.Fatal, "Failure from ProcessGptSecureRetrievalRequest");
                        }
                        break;

                    case GptLib.GPT_GMI_REQUEST_TYPE.GPT_GMI_REQUEST_STORE_VALUE_SECURELY:
                        result = this.ProcessGptSecureStorageRequest(ref gptSystemStatus.PendingRequestType);
                        if (result != GptLib.GPT_GMI_STATUS.GPT_GMI_STATUS_SUCCESS)
                        {
                            this.UpdateStatus(DeviceStatus.Fatal, "Failure from ProcessGptSecureStorageRequest");
                        }
                        break;

                    case GptLib.GPT_GMI_REQUEST_TYPE.GPT_GMI_REQUEST_PLAYER_CONNECTED:
                        result = this.ProcessGptPlayerConnected(ref gptSystemStatus.PendingRequestType);
                        if (result != GptLib.GPT_GMI_STATUS.GPT_GMI_STATUS_SUCCESS)
                        {
                            this.UpdateStatus(DeviceStatus.Fatal, "Failure from ProcessGptPlayerConnected");
                        }
                        break;

                    case GptLib.GPT_GMI_REQUEST_TYPE.GPT_GMI_REQUEST_ELECTRONIC_FUNDS_METER_VALUES:
                        // Reports the deltas last given through UpdateMeters. The stored values
                        // stay as they are, so a later meter request repeats them.
                        result = this.ProcessGptElectronicFundsMeterValues(this.localCashlessMeterState, ref gptSystemStatus.PendingRequestType);
                        if (result != GptLib.GPT_GMI_STATUS.GPT_GMI_STATUS_SUCCESS)
                        {
                            this.UpdateStatus(DeviceStatus.Fatal, "Failure from ProcessGptElectronicFundsMeterValues");
                        }
                        break;

                    case GptLib.GPT_GMI_REQUEST_TYPE.GPT_GMI_REQUEST_ELECTRONIC_FUNDS_BALANCE:
                        // Reports the credit last given through UpdateMeters, with no play in
                        // progress.
                        int credit = this.localCashlessMeterState.Credit;
                        result = this.ProcessGptElectronicFundsBalanceRequest(false, credit, ref gptSystemStatus.PendingRequestType);
                        if (result != GptLib.GPT_GMI_STATUS.GPT_GMI_STATUS_SUCCESS)
                        {
                            this.UpdateStatus(DeviceStatus.Fatal, "Failure from ProcessGptElectronicFundsBalanceRequest");
                        }
                        break;

                    case GptLib.GPT_GMI_REQUEST_TYPE.GPT_GMI_REQUEST_DEPOSIT:
                        result = this.ProcessGptDepositRequest(ref gptSystemStatus.PendingRequestType);
                        if (result != GptLib.GPT_GMI_STATUS.GPT_GMI_STATUS_SUCCESS)
                        {
                            this.UpdateStatus(DeviceStatus.Fatal, "Failure from ProcessGptDepositRequest");
                        }
                        break;

                    case GptLib.GPT_GMI_REQUEST_TYPE.GPT_GMI_REQUEST_PLAYER_DISCONNECTED:
                        result = this.ProcessGptPlayerDisconnected(ref gptSystemStatus.PendingRequestType);
                        if (result != GptLib.GPT_GMI_STATUS.GPT_GMI_STATUS_SUCCESS)
                        {
                            this.UpdateStatus(DeviceStatus.Fatal, "Failure from ProcessGptPlayerDisconnected");
                        }
                        break;

                    // The CashoutRequested handler runs synchronously on the driver thread. A
                    // handler that calls Dispense directly would wait for a pass that this same
                    // thread has to make. The pending type is left as it is, and the payout-all is
                    // reported later through Dispense with flags 1.
                    case GptLib.GPT_GMI_REQUEST_TYPE.GPT_GMI_REQUEST_ELECTRONIC_FUNDS_PAYOUT_ALL:
                        LogMessage(MessageSource.Gpt, "Payout All requested");
                        this.UpdateStatus(DeviceStatus.Dumping, "Pay All");

                        if (this.CashoutRequested != null)
                        {
                            this.CashoutRequested(this, EventArgs.Empty);
                        }

                        cashoutRequestHandled = true;
                        break;

                    // The response is read, which consumes it, in every state. It starts the
                    // manufacturer request only while the device is Registering and waiting for
                    // exactly this response.
                    case GptLib.GPT_GMI_REQUEST_TYPE.GPT_GMI_RESPONSE_REGISTER_MESSAGE:
                        GptLib.GptRegisterResponse gptRegisterResponse = new GptLib.GptRegisterResponse();

                        result = this.gptLib.GetGptRegisterResponse(ref gptRegisterResponse, ref gptSystemStatus.PendingRequestType);
                        if (result != GptLib.GPT_GMI_STATUS.GPT_GMI_STATUS_SUCCESS)
                        {
                            this.UpdateStatus(DeviceStatus.Fatal, "Failure from GetGptRegisterResponse");
                            break;
                        }

                        LogMessage(MessageSource.Gpt, string.Format("subStatus: {0}", this.subStatus));
                        if (this.Status == DeviceStatus.Registering && this.subStatus == SubStatus.WaitingForRegisterResponse)
                        {
                            LogMessage(MessageSource.Gpt, "Starting manufacturer API call: " + gptRegisterResponse.RegisterMessageBuffer);

                            GptManufacturerRegisterRequest request = new GptManufacturerRegisterRequest() { GptManufacturerApiConnectionProperties = this.configuration.GptManufacturerApiConnectionProperties, RegisterMessage = gptRegisterResponse.RegisterMessageBuffer };
                            // The indented camelCase JSON is passed to the external process as a
                            // single quoted command-line argument.
                            string requestJson = JsonConvert.SerializeObject(request, new JsonSerializerSettings() { ContractResolver = this.contractResolver, Formatting = Formatting.Indented });
                            // Fails if a previous process is still tracked, and also if the launch
                            // throws.
                            if (!this.gptManufacturerApi.StartManufacturerApiRequest("gmRegisterRequest", requestJson))
                            {
                                UpdateStatus(DeviceStatus.Fatal, "Could not start register request");
                                break;
                            }

                            this.subStatus = SubStatus.WaitingForRegisterMachineResponse;
                        }

                        break;

                    case GptLib.GPT_GMI_REQUEST_TYPE.GPT_GMI_RESPONSE_REGISTER_COMPLETION_MESSAGE:
                        LogMessage(MessageSource.Gpt, "Calling GetGptRegisterCompletionResponse");

                        GptLib.GptRegisterCompletionResponse gptRegisterCompletionResponse = new GptLib.GptRegisterCompletionResponse();

                        // If the call throws, the exception is only logged. result then keeps its
                        // value from the previous step of this method, and the check below uses
                        // that value.
                        try
                        {
                            result = this.gptLib.GetGptRegisterCompletionResponse(ref gptRegisterCompletionResponse, ref gptSystemStatus.PendingRequestType);
                        }
                        catch (Exception e)
                        {
                            LogMessage(MessageSource.Gpt, e.Message);
                        }

                        if (result != GptLib.GPT_GMI_STATUS.GPT_GMI_STATUS_SUCCESS)
                        {
                            UpdateStatus(DeviceStatus.Fatal, "Failure from GetGptRegisterCompletionResponse");
                            break;
                        }

                        LogMessage(MessageSource.Gpt, string.Format("subStatus: {0}", subStatus));
                        if (this.Status == DeviceStatus.Registering && this.subStatus == SubStatus.WaitingForRegisterCompletionResponse)
                        {
                            LogMessage(MessageSource.Gpt, "Parsing response");
                            // The completion details arrive as a JSON buffer from the library. A
                            // status of zero completes the registration.
                            GmRegisterCompletionDetails responseModel = JsonConvert.DeserializeObject<GmRegisterCompletionDetails>(gptRegisterCompletionResponse.RegisterCompletionDetailsBuffer);
                            if (responseModel == null)
                            {
                                LogMessage(MessageSource.Gpt, "Bad response from gmGetRegisterCompletionResponse call");
                                this.UpdateStatus(DeviceStatus.Fatal, "Bad response from gmGetRegisterCompletionResponse call");
                                break;
                            }

                            LogMessage(MessageSource.Gpt, string.Format("responseModel.Status: {0}", responseModel.Status));
                            LogMessage(MessageSource.Gpt, "responseModel.StatusMessage: " + responseModel.StatusMessage);
                            LogMessage(MessageSource.Gpt, "responseModel.ManufacturerAssetToken: " + responseModel.ManufacturerAssetToken);
                            LogMessage(MessageSource.Gpt, "responseModel.MachineTypeToken: " + responseModel.MachineTypeToken);
                            LogMessage(MessageSource.Gpt, "responseModel.OperatorToken: " + responseModel.OperatorToken);
                            LogMessage(MessageSource.Gpt, "responseModel.GptTpSwoDllVersion: " + responseModel.GptTpSwoDllVersion);
                            LogMessage(MessageSource.Gpt, "responseModel.GptTpSwoApplicationVersion: " + responseModel.GptTpSwoApplicationVersion);
                            LogMessage(MessageSource.Gpt, "responseModel.BtMacAddress: " + responseModel.BtMacAddress);
                            LogMessage(MessageSource.Gpt, string.Format("responseModel.RequestTimeStamp: {0}", responseModel.RequestTimeStamp));

                            if (responseModel.Status != 0)
                            {
                                LogMessage(MessageSource.Gpt, string.Format("Response status indicates error: {0}, {1}", responseModel.Status, responseModel.StatusMessage));
                                this.UpdateStatus(DeviceStatus.Fatal, string.Format("Response status indicates error: {0}, {1}", responseModel.Status, responseModel.StatusMessage));
                            }
                            else
                            {
                                this.UpdateStatus(DeviceStatus.Idle, SubStatus.Registered.ToString());
                                this.subStatus = SubStatus.Registered;
                            }
                        }

                        break;

                    // An unknown request type makes the device Fatal and ends the drain, since
                    // nothing here would advance it.
                    default:
                        UpdateStatus(DeviceStatus.Fatal, string.Format("Invalid request type: {0}", gptSystemStatus.PendingRequestType));
                        cashoutRequestHandled = true;
                        break;
                }
            }
        }

        /// <summary>
        /// Only 1 selects Electronic. Both 0 and the initial -1 select Cash. This runs when the
        /// library asks for a fund type and when Idle pushes a changed enable value.
        /// </summary>
        private GptLib.GPT_GMI_STATUS ProcessGptFundTypeRequest(ref GptLib.GPT_GMI_REQUEST_TYPE pendingRequestType)
        {
            GptLib.GPT_GMI_FUND_TYPE fundType;

            if (this.masterAcceptEnable == 1)
            {
                LogMessage(MessageSource.Gpt, "Setting Fund Type: Electronic");
                fundType = GptLib.GPT_GMI_FUND_TYPE.GPT_GMI_FUND_TYPE_ELECTRONIC;
            }
            else
            {
                LogMessage(MessageSource.Gpt, "Setting Fund Type: Cash");
                fundType = GptLib.GPT_GMI_FUND_TYPE.GPT_GMI_FUND_TYPE_CASH;
            }

            return GptLib.gmFundTypeRequest(fundType, ref pendingRequestType);
        }

        /// <summary>
        /// Callers pass gptSystemStatus.PendingRequestType as the ref argument, so the field used
        /// inside is the same storage. The stored item is read from VarsRoot/&lt;id&gt;.nvr.
        /// Retrieval is reported as failed unless the item read back carries the requested
        /// identifier.
        /// </summary>
        private GptLib.GPT_GMI_STATUS ProcessGptSecureRetrievalRequest(ref GptLib.GPT_GMI_REQUEST_TYPE pendingRequestType)
        {
            int itemIdentifier = 0;

            GptLib.GPT_GMI_STATUS result = GptLib.gmGetGptSecureRetrieval16Request(ref itemIdentifier, ref gptSystemStatus.PendingRequestType);
            if (result != GptLib.GPT_GMI_STATUS.GPT_GMI_STATUS_SUCCESS)
            {
                LogMessage(MessageSource.Gpt, "Failure from : gmGetGptSecureRetrieval16Request");
                return result;
            }

            LogMessage(MessageSource.Gpt, string.Format("ItemIdentifier: {0}", itemIdentifier));
            LogMessage(MessageSource.Gpt, string.Format("PendingGptRequestType: {0}", gptSystemStatus.PendingRequestType));

            GptLib.GPT_GMI_STATUS status = GptLib.GPT_GMI_STATUS.GPT_GMI_STATUS_SECURE_RETRIEVAL_FAILED;
            // A missing or unreadable file gives a fresh item from CreateSecureStoreItem16 instead
            // of throwing.
            GptLib.SecureStoreItem16 secureStoreItem16 = ReadSecureStoreItem16(itemIdentifier);
            if (secureStoreItem16.ItemIdentifier == itemIdentifier)
            {
                status = GptLib.GPT_GMI_STATUS.GPT_GMI_STATUS_SUCCESS;
            }

            result = GptLib.gmReportGptSecureRetrieval16Request(secureStoreItem16, status, ref gptSystemStatus.PendingRequestType);
            if (result != GptLib.GPT_GMI_STATUS.GPT_GMI_STATUS_SUCCESS)
            {
                LogMessage(MessageSource.Gpt, "Failure from : gmReportGptSecureRetrieval16Request");
                return result;
            }

            LogMessage(MessageSource.Gpt, string.Format("ItemIdentifier: {0}", itemIdentifier));
            LogMessage(MessageSource.Gpt, string.Format("PendingGptRequestType: {0}", gptSystemStatus.PendingRequestType));

            return result;
        }

        /// <summary>
        /// Fetches the item the library wants kept, writes it to a file named after its identifier,
        /// and reports whether the write succeeded. A failed write is a reported status, not a
        /// failed call.
        /// </summary>
        private GptLib.GPT_GMI_STATUS ProcessGptSecureStorageRequest(ref GptLib.GPT_GMI_REQUEST_TYPE pendingRequestType)
        {
            GptLib.SecureStoreItem16 secureStoreItem16 = GptLib.CreateSecureStoreItem16();

            GptLib.GPT_GMI_STATUS result = GptLib.gmGetGptSecureStorage16Request(ref secureStoreItem16, ref gptSystemStatus.PendingRequestType);
            if (result != GptLib.GPT_GMI_STATUS.GPT_GMI_STATUS_SUCCESS)
            {
                LogMessage(MessageSource.Gpt, "Failure from : gmGetGptSecureStorage16Request");
                return result;
            }

            LogMessage(MessageSource.Gpt, string.Format("ItemIdentifier: {0}", secureStoreItem16.ItemIdentifier));
            LogMessage(MessageSource.Gpt, string.Format("PendingGptRequestType: {0}", gptSystemStatus.PendingRequestType));

            GptLib.GPT_GMI_STATUS status = GptLib.GPT_GMI_STATUS.GPT_GMI_STATUS_SECURE_STORAGE_FAILED;

            // Store the item (write to file); a failed write is reported as such.
            if (WriteSecureStoreItem16(secureStoreItem16))
                status = GptLib.GPT_GMI_STATUS.GPT_GMI_STATUS_SUCCESS;

            result = GptLib.gmReportGptSecureStorage16Request(secureStoreItem16.ItemIdentifier, status, ref gptSystemStatus.PendingRequestType);
            if (result != GptLib.GPT_GMI_STATUS.GPT_GMI_STATUS_SUCCESS)
            {
                LogMessage(MessageSource.Gpt, "Failure from : gmReportGptSecureStorage16Request");
                return result;
            }

            LogMessage(MessageSource.Gpt, string.Format("PendingGptRequestType: {0}", gptSystemStatus.PendingRequestType));

            return result;
        }

        private GptLib.GPT_GMI_STATUS ProcessGptPlayerConnected(ref GptLib.GPT_GMI_REQUEST_TYPE pendingRequestType)
        {
            return GptLib.gmAcknowledgePlayerConnected(ref pendingRequestType);
        }

        /// <summary>
        /// Sends the three deltas with a success status. The credit value in the state is not part
        /// of this report.
        /// </summary>
        private GptLib.GPT_GMI_STATUS ProcessGptElectronicFundsMeterValues(CashlessMeterState cashlessMeterState, ref GptLib.GPT_GMI_REQUEST_TYPE pendingRequestType)
        {
            GptLib.ElectronicFundsMeterValues electronicFundsMeterValue = new GptLib.ElectronicFundsMeterValues()
            {
                appPaymentMeterDelta = cashlessMeterState.PayChange,
                appCreditMeterDelta = cashlessMeterState.CreditChange,
                appPlayVtpMeterDelta = cashlessMeterState.VtpChange
            };

            LogMessage(MessageSource.Gpt, string.Format("electronicFundsMeterValue.appPaymentMeterDelta {0}", electronicFundsMeterValue.appPaymentMeterDelta));
            LogMessage(MessageSource.Gpt, string.Format("electronicFundsMeterValue.appCreditMeterDelta {0}", electronicFundsMeterValue.appCreditMeterDelta));
            LogMessage(MessageSource.Gpt, string.Format("electronicFundsMeterValue.appPlayVtpMeterDelta {0}", electronicFundsMeterValue.appPlayVtpMeterDelta));

            GptLib.GPT_GMI_STATUS status = GptLib.GPT_GMI_STATUS.GPT_GMI_STATUS_SUCCESS;

            return GptLib.gmReportElectronicFundsMeterValues(electronicFundsMeterValue, status, ref gptSystemStatus.PendingRequestType);
        }

        private GptLib.GPT_GMI_STATUS ProcessGptElectronicFundsBalanceRequest(bool playInProgress, int electronicFundsBalanceAmount, ref GptLib.GPT_GMI_REQUEST_TYPE pendingRequestType)
        {
            GptLib.GPT_GMI_STATUS status = GptLib.GPT_GMI_STATUS.GPT_GMI_STATUS_SUCCESS;

            // The play flag crosses the library boundary as a byte, 1 or 0.
            return GptLib.gmReportElectronicFundsBalance(electronicFundsBalanceAmount, playInProgress ? (byte)1 : (byte)0, status, ref pendingRequestType);
        }

        /// <summary>
        /// Reads the deposit amount and raises ItemAccepted for the single acceptor item. Any other
        /// number of items returns DEPOSIT_FAILED, which the caller turns into Fatal. The success
        /// returned here does not acknowledge the deposit; ConfirmDeposit does that.
        /// </summary>
        private GptLib.GPT_GMI_STATUS ProcessGptDepositRequest(ref GptLib.GPT_GMI_REQUEST_TYPE pendingRequestType)
        {
            GptLib.GPT_GMI_STATUS status = GptLib.GPT_GMI_STATUS.GPT_GMI_STATUS_SUCCESS;

            int depositAmount = 0;

            status = GptLib.gmGetGptDepositRequest(ref depositAmount, ref pendingRequestType);
            if (status != GptLib.GPT_GMI_STATUS.GPT_GMI_STATUS_SUCCESS)
            {
                return status;
            }

            LogMessage(MessageSource.Gpt, string.Format("depositAmount :{0}", depositAmount));

            if (this.AcceptorItems.Count != 1)
            {
                LogMessage(MessageSource.Gpt, string.Format("No item found for value {0}", depositAmount));
                return GptLib.GPT_GMI_STATUS.GPT_GMI_STATUS_DEPOSIT_FAILED;
            }

            AcceptorItem acceptorItem = this.AcceptorItems[0];

            if (this.ItemAccepted != null)
            {
                ItemAcceptedArgs itemAcceptedArgs = new ItemAcceptedArgs(this, acceptorItem.Id);
                itemAcceptedArgs.Type = acceptorItem.Type;
                itemAcceptedArgs.Value = depositAmount;
                itemAcceptedArgs.Path = 0;

                this.ItemAccepted(this, itemAcceptedArgs);
            }

            return GptLib.GPT_GMI_STATUS.GPT_GMI_STATUS_SUCCESS;
        }

        private GptLib.GPT_GMI_STATUS ProcessGptPlayerDisconnected(ref GptLib.GPT_GMI_REQUEST_TYPE pendingRequestType)
        {
            return GptLib.gmAcknowledgePlayerDisconnected(ref pendingRequestType);
        }

        /// <summary>
        /// Reports the whole PayChange as the payout-all amount, always with a success status.
        /// </summary>
        private GptLib.GPT_GMI_STATUS ProcessGptElectronicFundsPayoutAllRequest(CashlessMeterState cashlessMeterState, ref GptLib.GPT_GMI_REQUEST_TYPE pendingRequestType)
        {
            int payoutAmount = cashlessMeterState.PayChange;
            GptLib.GPT_GMI_STATUS status = GptLib.GPT_GMI_STATUS.GPT_GMI_STATUS_SUCCESS;

            return GptLib.gmReportGptPayoutAllRequest(payoutAmount, status, ref pendingRequestType);
        }

        /// <summary>
        /// Sends the payout amount, meter deltas built from the same state, and its Credit as the
        /// balance. From the Dispense state, Credit is 0.
        /// </summary>
        private GptLib.GPT_GMI_STATUS ProcessGptPayoutRequest(CashlessMeterState cashlessMeterState, ref GptLib.GPT_GMI_REQUEST_TYPE pendingRequestType)
        {
            GptLib.ElectronicFundsMeterValues electronicFundsMeterValue = new GptLib.ElectronicFundsMeterValues()
            {
                appPaymentMeterDelta = cashlessMeterState.PayChange,
                appCreditMeterDelta = cashlessMeterState.CreditChange,
                appPlayVtpMeterDelta = cashlessMeterState.VtpChange
            };

            LogMessage(MessageSource.Gpt, string.Format("electronicFundsMeterValue.appPaymentMeterDelta {0}", electronicFundsMeterValue.appPaymentMeterDelta));
            LogMessage(MessageSource.Gpt, string.Format("electronicFundsMeterValue.appCreditMeterDelta {0}", electronicFundsMeterValue.appCreditMeterDelta));
            LogMessage(MessageSource.Gpt, string.Format("electronicFundsMeterValue.appPlayVtpMeterDelta {0}", electronicFundsMeterValue.appPlayVtpMeterDelta));

            int payoutAmount = cashlessMeterState.PayChange;
            int electronicFundsBalanceAmount = cashlessMeterState.Credit;

            LogMessage(MessageSource.Gpt, string.Format("payoutAmount {0}", payoutAmount));
            LogMessage(MessageSource.Gpt, string.Format("electronicFundsBalanceAmount {0}", electronicFundsBalanceAmount));

            return GptLib.gmPayoutRequest(payoutAmount, electronicFundsMeterValue, electronicFundsBalanceAmount, ref pendingRequestType);
        }

        /// <summary>
        /// Callable from any thread, usually after an ItemAccepted handler has credited the
        /// deposit. The amount reported is CreditChange. For example, success true with Credit 1500
        /// and CreditChange 500 sends gmReportGptDepositRequest with 500, a credit delta of 500, a
        /// balance of 1500 and SUCCESS.
        /// </summary>
        public void ConfirmDeposit(bool success, CashlessMeterState cashlessMeterState)
        {
            int credit = cashlessMeterState.Credit;
            GptLib.ElectronicFundsMeterValues electronicFundsMeterVals;
            electronicFundsMeterVals.appCreditMeterDelta = cashlessMeterState.CreditChange;
            electronicFundsMeterVals.appPaymentMeterDelta = cashlessMeterState.PayChange;
            electronicFundsMeterVals.appPlayVtpMeterDelta = cashlessMeterState.VtpChange;
            GptLib.GPT_GMI_STATUS status = success ? GptLib.GPT_GMI_STATUS.GPT_GMI_STATUS_SUCCESS : GptLib.GPT_GMI_STATUS.GPT_GMI_STATUS_DEPOSIT_FAILED;

            int amount = cashlessMeterState.CreditChange;
            // A local variable, so the next pending type returned here is discarded. The driver
            // thread finds it again through GetPendingGptRequest on its next pass.
            GptLib.GPT_GMI_REQUEST_TYPE pendingRequestType = GptLib.GPT_GMI_REQUEST_TYPE.GPT_GMI_REQUEST_NONE;

            GptLib.GPT_GMI_STATUS result = GptLib.gmReportGptDepositRequest(amount, electronicFundsMeterVals, credit, status, ref pendingRequestType);
            if (result != GptLib.GPT_GMI_STATUS.GPT_GMI_STATUS_SUCCESS)
            {
                this.UpdateStatus(DeviceStatus.Fatal, "Failure from gmReportGptDepositRequest");
            }
        }

        /// <summary>
        /// Only copies the four values into local state. Nothing goes to the library until it asks
        /// for meter values or a balance.
        /// </summary>
        public void UpdateMeters(CashlessMeterState cashlessMeterState)
        {
            LogMessage(MessageSource.Gpt, "UpdateMeters");
            LogMessage(MessageSource.Gpt, string.Format(".Credit: {0}", cashlessMeterState.Credit));
            LogMessage(MessageSource.Gpt, string.Format(".CreditChange: {0}", cashlessMeterState.CreditChange));
            LogMessage(MessageSource.Gpt, string.Format(".PayChange: {0}", cashlessMeterState.PayChange));
            LogMessage(MessageSource.Gpt, string.Format(".VtpChange: {0}", cashlessMeterState.VtpChange));

            this.localCashlessMeterState.Credit = cashlessMeterState.Credit;
            this.localCashlessMeterState.CreditChange = cashlessMeterState.CreditChange;
            this.localCashlessMeterState.PayChange = cashlessMeterState.PayChange;
            this.localCashlessMeterState.VtpChange = cashlessMeterState.VtpChange;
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

        /// <summary>
        /// Writes VarsRoot/&lt;id&gt;.nvr, replacing any earlier file for the same identifier. The
        /// layout is a 4-byte identifier followed by the raw buffer bytes. Returns false after
        /// logging if anything throws.
        /// </summary>
        private bool WriteSecureStoreItem16(GptLib.SecureStoreItem16 secureStoreItem16)
        {
            string fileName = Path.Combine(this.configuration.VarsRoot, string.Format("{0}.nvr", secureStoreItem16.ItemIdentifier));

            try
            {
                using (BinaryWriter writer = new BinaryWriter(File.Open(fileName, FileMode.Create)))
                {
                    writer.Write(secureStoreItem16.ItemIdentifier);
                    writer.Write(secureStoreItem16.ItemBuffer);
                }
                return true;
            }
            catch (Exception)
            {
                LogMessage(MessageSource.Gpt, "Failed to save key " + fileName);
                return false;
            }
        }

        /// <summary>
        /// Reads the layout written by WriteSecureStoreItem16: a 4-byte identifier, then up to 16
        /// bytes. A shorter file yields fewer bytes rather than an exception. Any failure is logged
        /// and returns a fresh item.
        /// </summary>
        private GptLib.SecureStoreItem16 ReadSecureStoreItem16(int itemIdentifier)
        {
            string fileName = Path.Combine(this.configuration.VarsRoot, string.Format("{0}.nvr", itemIdentifier));
            GptLib.SecureStoreItem16 secureStoreItem16 = GptLib.CreateSecureStoreItem16();

            try
            {
                using (BinaryReader reader = new BinaryReader(new FileStream(fileName, FileMode.Open, FileAccess.Read)))
                {
                    secureStoreItem16.ItemIdentifier = reader.ReadInt32();
                    secureStoreItem16.ItemBuffer = reader.ReadBytes(16);
                }

                return secureStoreItem16;
            }
            catch (Exception)
            {
                LogMessage(MessageSource.Gpt, "Failed to read key " + fileName);
            }

            return GptLib.CreateSecureStoreItem16();
        }

        public List<DispenserItem> DispenserItems
        {
            get;
            set;
        }

        public DispenserItem CreateDispenserItem(DispenserItemType type, int id, int value, IItemStore itemStore)
        {
            DispenserItem dispenserItem = new DispenserItem(type, id, value, itemStore);
            this.DispenserItems.Add(dispenserItem);

            return dispenserItem;
        }

        /// <summary>
        /// Returns the capacity of the first item with a matching id, or -1 when there is none.
        /// </summary>
        public int GetMaxItems(int itemId)
        {
            foreach (DispenserItem dispenserItem in this.DispenserItems)
            {
                if (dispenserItem.Id == itemId)
                {
                    return dispenserItem.ItemStore.MaxItems;
                }
            }

            return -1;
        }

        /// <summary>
        /// Returns the count of the first item with a matching id, or -1 when there is none.
        /// </summary>
        public int GetNumItems(int itemId)
        {
            foreach (DispenserItem dispenserItem in this.DispenserItems)
            {
                if (dispenserItem.Id == itemId)
                {
                    return dispenserItem.ItemStore.NumItems;
                }
            }

            return -1;
        }

        /// <summary>
        /// Updates every item with a matching id, not just the first. An unknown id changes
        /// nothing.
        /// </summary>
        public void SetNumItems(int itemId, int nitems)
        {
            foreach (DispenserItem dispenserItem in this.DispenserItems)
            {
                if (dispenserItem.Id == itemId)
                {
                    dispenserItem.ItemStore.NumItems = nitems;
                }
            }
        }

        /// <summary>
        /// Blocks the calling thread until the driver thread has carried out the payout. It must
        /// not be called from the driver thread itself, for example inside an event handler, since
        /// that thread is the one that clears paying.
        /// </summary>
        public DispenseResult Dispense(DispenseArgs dispenseArgs)
        {
            DispenseResult dispenseResult = new DispenseResult();
            bool claimed = false;

            try
            {
                // A concurrent call is rejected here before claimed is set, so it leaves the
                // running payout's flag untouched.
                if (paying)
                {
                    throw new Exception("Already paying");
                }

                claimed = true;

                if (!this.IsUsable())
                {
                    throw new Exception("Device not ready");
                }

                this.paid = 0;
                // Unboxing requires Data to be a boxed int. Any other type throws
                // InvalidCastException, which the catch turns into a failed result.
                this.valuetopay = (int)dispenseArgs.Data;
                payFlags = dispenseArgs.Flags;
                paying = true;
                this.nextTick = Environment.TickCount;

                // This blocks the calling thread and polls every 100 ms until the driver thread
                // clears paying in the Dispensing state, stops running or goes Fatal. Setting
                // nextTick to now makes the driver act on the next pump instead of waiting out the
                // poll interval.
                do
                {
                    Thread.Sleep(100);
                }
                while (paying && this.run && this.Status != DeviceStatus.Fatal);

                dispenseResult.Empty = false;

                // paid stays 0, so success means valuetopay was zeroed, which happens when
                // Dispensing ran with an ItemDispensed handler. For example, Dispense 250 with a
                // handler gives 0 == 0 and "OK". A wait ended by Fatal or by a stopped loop leaves
                // 250 and reports failure. A request for 0 always reports "OK".
                if (this.paid != this.valuetopay)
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
            catch (Exception exception)
            {
                dispenseResult.Success = false;
                dispenseResult.ResultText = "Exception: " + exception.Message;
            }
            finally
            {
                // paying is cleared on every exit once this call has claimed it, including the
                // "Device not ready" throw. The next Dispense call can therefore always start.
                if (claimed)
                {
                    this.paying = false;
                }
            }

            return dispenseResult;
        }

        /// <summary>
        /// An int is dispensable when it is above zero, and the int itself is returned as the
        /// dispensable value; for example 0 gives false and 0. Any other object returns only a
        /// result text.
        /// </summary>
        public DispensabilityResult DetermineDispensability(object dispensabilityObject)
        {
            if (dispensabilityObject is int)
            {
                int value = (int)dispensabilityObject;

                int nDispensable = (int)value;

                return new DispensabilityResult { IsDispensable = nDispensable > 0, DispensableValue = nDispensable };
            }
            else
            {
                return new DispensabilityResult { ResultText = "Invalid parameter" };
            }
        }

        private void LogMessage(MessageSource messageSource, string description)
        {
        }

        /// <summary>
        /// Json.NET matches property and public field names case-insensitively by default, so
        /// camelCase keys in the process output fill these members.
        /// </summary>
        public class GmRegisterRequestResponse
        {
            public int StatusCode { get; set; }
            public string StatusMessage { get; set; }
            public List<GmRegisterRequestResponsePayloadItem> Payload;
        }

        public class GmRegisterRequestResponsePayloadItem
        {
            public string ManufacturerAssetToken { get; set; }
            public string MachineTypeToken { get; set; }
            public string RegisterCompletionMessage { get; set; }
        }

        public class GmRegisterCompletionDetails
        {
            public string ManufacturerAssetToken { get; set; }
            public string MachineTypeToken { get; set; }
            public string OperatorToken { get; set; }
            public string GptTpSwoDllVersion { get; set; }
            public string GptTpSwoApplicationVersion { get; set; }
            public string BtMacAddress { get; set; }
            public UInt64 RequestTimeStamp { get; set; }
            public int Status { get; set; }
            public string StatusMessage { get; set; }
        }

        /// <summary>
        /// Runs gpt-mapi.exe from the process's current directory with an operation name and a
        /// quoted JSON argument, and collects its stdout. Progress is exposed as a Status string:
        /// Starting, Running, then Exited. Only one process is tracked at a time.
        /// </summary>
        private class GptManufacturerApi
        {
            private System.Diagnostics.Process process = null;

            private string rootName;
            private string fileName;
            private System.Diagnostics.ProcessWindowStyle windowStyle = System.Diagnostics.ProcessWindowStyle.Normal;
            private string status;

            private StringBuilder stdoutStringBuilder;

            public GptManufacturerApi(GptSsuConfiguration configuration)
            {
                // The current directory is captured once, when the wrapper is created.
                this.rootName = Environment.CurrentDirectory;
                this.fileName = Path.Combine(this.rootName, "gpt-mapi.exe");

                LogMessage(MessageSource.Gpt, "rootName: " + this.rootName);
                LogMessage(MessageSource.Gpt, "fileName: " + this.fileName);
            }

            /// <summary>
            /// Stays true from one exit until the next StartManufacturerApiRequest sets Starting.
            /// </summary>
            public bool IsRequestCompleted
            {
                get { return this.Status == "Exited"; }
            }

            /// <summary>
            /// Lines are joined without separators. For example, the output lines "{", "\"a\":1"
            /// and "}" give "{\"a\":1}". Before the first launch the result is null.
            /// </summary>
            public string GetResponse()
            {
                return this.stdoutStringBuilder?.ToString();
            }

            public string Status
            {
                get
                {
                    return this.status;
                }

                protected set
                {
                    this.status = value;
                }
            }

            /// <summary>
            /// Starts a process only when none is tracked. If the launch fails, the status stays at
            /// Starting and false is returned.
            /// </summary>
            public bool StartManufacturerApiRequest(string operationName, string jsonRequest)
            {
                bool bOk = false;

                if (this.process == null && this.rootName != null && this.fileName != null)
                {
                    this.Status = "Starting";

                    StringBuilder builder = new StringBuilder();

                    builder.Append(operationName);
                    builder.Append(" ");

                    builder.Append(QuoteArgument(jsonRequest));

                    if (LaunchProcess(this.fileName, this.rootName, builder.ToString()) >= 0)
                    {
                        this.Status = "Running";
                        bOk = true;
                    }
                }

                return bOk;
            }

            /// <summary>
            /// Quotes a value for the standard Windows command-line parser. Backslashes are doubled
            /// only when they precede a quote or the closing quote. For example, a\"b becomes
            /// "a\\\"b", and c\ becomes "c\\"; both read back as the original.
            /// </summary>
            private static string QuoteArgument(string value)
            {
                StringBuilder builder = new StringBuilder("\"");
                int backslashes = 0;

                foreach (char c in value)
                {
                    if (c == '\\')
                    {
                        backslashes++;
                        continue;
                    }

                    builder.Append('\\', c == '"' ? (backslashes * 2) + 1 : backslashes);
                    builder.Append(c);
                    backslashes = 0;
                }

                builder.Append('\\', backslashes * 2);
                builder.Append('"');

                return builder.ToString();
            }

            /// <summary>
            /// Returns 0 once the process has started and -1 if anything throws. The Exited event
            /// needs EnableRaisingEvents, and the asynchronous stdout reading only begins with
            /// BeginOutputReadLine after Start.
            /// </summary>
            private int LaunchProcess(string fileName, string workingDirectory, string args)
            {
                int nRetVal = -1;

                try
                {
                    this.stdoutStringBuilder = new StringBuilder();

                    this.process = new System.Diagnostics.Process();

                    this.process.StartInfo.FileName = fileName;
                    this.process.StartInfo.WorkingDirectory = workingDirectory;
                    this.process.StartInfo.Arguments = args;
                    this.process.StartInfo.UseShellExecute = false;
                    this.process.StartInfo.RedirectStandardOutput = true;
                    this.process.StartInfo.WindowStyle = windowStyle;

                    this.process.EnableRaisingEvents = true;
                    this.process.Exited += new EventHandler(process_Exited);
                    this.process.OutputDataReceived += new System.Diagnostics.DataReceivedEventHandler(this.process_OutputDataReceived);

                    this.process.Start();

                    this.process.BeginOutputReadLine();

                    nRetVal = 0;
                }
                catch (Exception)
                {
                    this.process.Close();
                    this.process = null;
                }

                return nRetVal;
            }

            /// <summary>
            /// Runs on a thread-pool thread. Status becomes Exited only after the handlers are
            /// detached and the process is closed, so the driver thread reads the response only
            /// after it is complete.
            /// </summary>
            private void process_Exited(object sender, EventArgs e)
            {
                if (this.process != null)
                {
                    // Waits until the asynchronous stdout reader has delivered every line.
                    this.process.WaitForExit();
                    this.process.Exited -= new EventHandler(process_Exited);
                    this.process.OutputDataReceived -= new System.Diagnostics.DataReceivedEventHandler(this.process_OutputDataReceived);

                    this.process.Close();
                    this.process = null;
                }

                this.Status = "Exited";
            }

            /// <summary>
            /// The final callback carries null Data at end of stream, and appending null adds
            /// nothing to the builder.
            /// </summary>
            private void process_OutputDataReceived(object sender, System.Diagnostics.DataReceivedEventArgs e)
            {
                Console.WriteLine("stdout: {0}", e.Data);

                if (this.stdoutStringBuilder != null)
                {
                    this.stdoutStringBuilder.Append(e.Data);
                }
            }

            /// <summary>
            /// Asks the process's main window to close. It does not wait for the process to exit
            /// and does not drop the tracked process.
            /// </summary>
            public void Close()
            {
                if (this.process != null)
                {
                    this.process.CloseMainWindow();
                }
            }

            private void LogMessage(MessageSource messageSource, string description)
            {
            }
        }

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
        /// The registration steps in the order they are reached. The numbers are not used for
        /// arithmetic.
        /// </summary>
        private enum SubStatus
        {
            WaitingForRegisterResponse = 1,
            WaitingForRegisterMachineResponse = 2,
            WaitingForRegisterCompletionResponse = 3,
            Registered = 4
        }

        private const string RegisteringMachineSubStatus = "Registering Machine";
        /// <summary>
        /// Written and read only on the driver thread, by the Registering and NotRegistered states
        /// and by ProcessGptRequests.
        /// </summary>
        private SubStatus subStatus;
    }
}
