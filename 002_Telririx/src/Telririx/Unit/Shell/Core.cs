using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Epic950Tester;
using Telririx.Models;
using Telririx.Unit.IO.Manager;
using Telririx.Unit.Library;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Shell
{
    /// <summary>
    /// The hub of the shell and its IShell: it loads the unit's identity and settings, builds the
    /// services and the cabinet at boot, and switches the main window between the mode screens
    /// as the doors and keys require.
    /// </summary>
    public class Core : IShell
    {
        /// <summary>
        /// Modes after which a return to play waits out the anti-shudder countdown first.
        /// </summary>
        private static readonly ModeSetting[] DoorModes =
        {
            ModeSetting.CASHDOOROPEN, ModeSetting.SERVICEDOOROPEN, ModeSetting.SERVICE,
            ModeSetting.MANAGER, ModeSetting.COLLECTOR, ModeSetting.ERROR
        };

        private readonly string exePath;
        private FormPrimary mainForm;
        private UCBootMode bootMode;
        private UCLogin login;
        private ServiceModeHost serviceModeHost;
        private CollectorModeHost collectorModeHost;
        private ModeSetting loginTarget;
        private FormSecondary secondary;
        private FormControlPanel controlPanel;
        private bool cursor = true;
        private Control screen;
        private Action<ModeSetting> endScreen;
        private Epic950Form epic950Form;
        private bool booting;
        private bool bootErrors;
        private System.Drawing.Size shellResolution;
        private readonly Dictionary<string, int[]> plays = new Dictionary<string, int[]>();

        public static Core Instance { get; private set; }

        /// <summary>
        /// The application code of the shell's smartcard licences, which a card formatted for the
        /// shell carries in its header (SmartcardManager.Format).
        /// </summary>
        public const string ApplicationID = "HW";

        /// <summary>
        /// The company of the unit's registration, which a smartcard licence exclusive to a company
        /// must match; null while the unit holds no registration.
        /// </summary>
        public static int? CompanyID
        {
            get
            {
                if (Instance == null || Instance.RegistrationManager == null || Instance.RegistrationManager.CurrentRegistration == null)
                    return null;
                return Instance.RegistrationManager.CurrentRegistration.CompanyID;
            }
        }

        public IShell Shell { get { return this; } }

        public Version ShellVersion { get; private set; }
        public Computer Computer { get; private set; }
        public string UnitId { get; private set; }
        public string SoftwareEdition { get; private set; }
        public string SoftwareVersion { get; private set; }
        public Edition Edition { get; private set; }
        public IPaths Paths { get; private set; }
        public Settings Settings { get; private set; }
        public Logger Logger { get; private set; }
        public CoreEventLog CoreEventLog { get; private set; }
        public Registry Registry { get; private set; }
        public Blackbox Blackbox { get; private set; }
        public ItemStoreManager ItemStoreManager { get; private set; }
        public IouManager IouManager { get; private set; }
        public IWallet Wallet { get; private set; }
        public Jobs Jobs { get; private set; }
        public Content Content { get; private set; }
        public MenuManager MenuManager { get; private set; }
        public IIO IO { get; private set; }
        public CabinetHost Cabinet { get; private set; }
        public IDataport Dataport { get; private set; }
        public IMediaPlayer MediaPlayer { get; private set; }
        public UnitRegistrationManager RegistrationManager { get; private set; }
        public UIF UIF { get; private set; }

        public string HardwareSerialNumber { get; private set; }
        public string MacAddress { get; private set; }
        public string VarsSerialNo { get; private set; }

        /// <summary>
        /// Empty when no backup module is fitted.
        /// </summary>
        public string BbmSerialNo { get; private set; }

        public bool HasRestoreOperationRun { get; set; }

        /// <summary>
        /// Events not yet acknowledged by the back office at which the heartbeat hurries.
        /// </summary>
        public long EventBacklogLimit { get; private set; }
        public IGameServerHost GameServerHost { get; private set; }

        public int AntiShudderTimeInSeconds { get; private set; }

        /// <summary>
        /// The control panel's buttons up to this level show; -1 shows none.
        /// </summary>
        public int PrivilegeLevel { get; private set; }
        public Watchdog Watchdog { get; private set; }
        public ModeSetting CurrentMode { get; private set; }
        public bool Exiting { get; set; }

        public event CoreEventHandler CoreEventRaised;

        ISettings IShell.Settings { get { return Settings; } }
        ICabinet IShell.Cabinet { get { return Cabinet == null ? null : Cabinet.Instance; } }
        IBlackbox IShell.Blackbox { get { return Blackbox; } }
        IMenuManager IShell.MenuManager { get { return MenuManager; } }
        IItemStoreManager IShell.ItemStoreManager { get { return ItemStoreManager; } }
        public ServiceManager ServiceManager { get; private set; }
        IServiceManager IShell.ServiceManager { get { return ServiceManager; } }
        public IGptManufacturerApi GptManufacturerApi { get; private set; }
        public ITicketManager TicketManager { get; private set; }
        public PlaysafeGBGTitoService PlaysafeGBGTitoService { get; private set; }

        public Screen PrimaryScreen { get { return Screen.PrimaryScreen; } }

        /// <summary>
        /// The first screen that is not the primary one, or null.
        /// </summary>
        public Screen SecondaryScreen { get { return Screen.AllScreens.FirstOrDefault(s => !s.Primary); } }

        /// <summary>
        /// exePath is the shell's program; its folder holds the shipped files and becomes the
        /// current folder.
        /// </summary>
        public Core(string exePath)
        {
            Instance = this;
            this.exePath = exePath;
        }

        public FormPrimary MainForm { get { return mainForm; } }

        /// <summary>
        /// Reads the unit's identity, its folders and its settings, as the setup kiosk does, and
        /// opens the log, the event log and the registry.
        /// </summary>
        public void Load()
        {
            ShellVersion = Assembly.GetExecutingAssembly().GetName().Version;
            shellResolution = PrimaryScreen.Bounds.Size;
            Directory.SetCurrentDirectory(Path.GetDirectoryName(exePath));

            bool isDevelopmentUnit = false;
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load("Telririx.Unit.Shell.exe.config");
                foreach (XmlNode appSetting in doc.SelectNodes("/configuration/appSettings/add[@key='Staging']"))
                {
                    isDevelopmentUnit = appSetting.Attributes["value"] != null && appSetting.Attributes["value"].InnerText == "DEV";
                }
            }
            catch (Exception) { }

            Computer = new Computer();
            UnitId = Computer.GetDiskId().Trim();
            if (string.IsNullOrEmpty(UnitId))
                UnitId = "0";

            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load("config.xml");
                SoftwareEdition = doc.SelectSingleNode("shell/softwareEdition").InnerText;
                SoftwareVersion = SoftwareEdition.Substring(0, SoftwareEdition.IndexOf('.'));
            }
            catch
            {
                SoftwareEdition = "Unknown";
                SoftwareVersion = "Shell";
            }
            Edition = new Edition(SoftwareEdition);

            Paths paths = new Paths();
            paths.Init(exePath, isDevelopmentUnit ? "DEV" : UnitId, SoftwareVersion);
            Paths = paths;
            Directory.CreateDirectory(Paths.ShellVarsRoot);
            HardwareSerialNumber = Computer.HardwareSerialNumber;
            MacAddress = Computer.MacAddress;
            VarsSerialNo = Computer.GetVolumeSerialNumber(Paths.VarsRoot);
            BbmSerialNo = Paths.BbmRoot == null ? string.Empty : Computer.GetVolumeSerialNumber(Paths.BbmRoot);

            Settings = LoadSettings(Path.Combine(Paths.ShellVarsRoot, "settings.xml"));
            AntiShudderTimeInSeconds = Settings.Get("AntiShudderTimeInSeconds", 3);
            EventBacklogLimit = Settings.Get("EventBacklogLimit", 100);
            PrivilegeLevel = Settings.Get("PrivilegeLevel", -1);

            string logFolder = Path.Combine(Paths.ShellVarsRoot, "logs");
            Directory.CreateDirectory(logFolder);
            Logger = new Logger();
            Logger.Open(logFolder, "shell.log");
            string eventFolder = Path.Combine(Paths.ShellVarsRoot, "events");
            Directory.CreateDirectory(eventFolder);
            CoreEventLog = new CoreEventLog(eventFolder);

            Registry = new Registry();
            Registry.Init();
            Watchdog = new Watchdog(Path.Combine(Paths.ShellVarsRoot, "watchdog"));
            Watchdog.Start();

            mainForm = new FormPrimary();
            mainForm.Shown += new EventHandler(mainForm_Shown);
            mainForm.FormClosed += new FormClosedEventHandler(mainForm_FormClosed);
        }

        /// <summary>
        /// The shipped settings.xml with the cabinets of cabinets.xml, and over them the values
        /// saved on this unit, except the ReadOnly section; saved back at once.
        /// </summary>
        public static Settings LoadSettings(string fileName)
        {
            Settings settings = new Settings(fileName);
            settings.LoadFrom("settings.xml");
            settings.MergeCabinetsFrom("cabinets.xml");

            if (File.Exists(fileName))
            {
                Settings saved = new Settings(fileName);
                saved.Load();
                foreach (UnitSettingModel setting in settings.Items)
                {
                    if (setting.Section != "ReadOnly")
                    {
                        object value = saved.Get(setting.Name);
                        if (value != null && !value.Equals(setting.Value))
                            settings.Set(setting.Name, value);
                    }
                }
            }

            settings.Save();
            return settings;
        }

        private void mainForm_Shown(object sender, EventArgs e)
        {
            bootMode = new UCBootMode(this);
            Show(bootMode, ModeSetting.BOOT, bootMode.End);
            bootMode.ModeEnded += new ModeEndedHandler(ScreenEnded);
            bootMode.Start();

            booting = true;
            Thread boot = new Thread(Boot);
            boot.IsBackground = true;
            boot.Start();
        }

        /// <summary>
        /// Builds the services and the cabinet with the boot screen showing; any error raised
        /// meanwhile makes the boot screen wait for OK.
        /// </summary>
        private void Boot()
        {
            try
            {
                CreateBootInfo(string.Format("Unit {0}, software {1}, shell {2}", UnitId, SoftwareEdition, ShellVersion));

                // A restore from the backup module replaces the unit's data, so it comes first.
                // The log, kept in that data, is closed meanwhile, and what was read from the
                // data before is read again after a restore.
                UIF = new UIF();
                RegistrationManager = new UnitRegistrationManager(this, UIF);
                Logger.Close();
                RegistrationManager.InitialiseRegistration();
                Logger.Open(Path.Combine(Paths.ShellVarsRoot, "logs"), "shell.log");
                if (HasRestoreOperationRun)
                {
                    Settings = LoadSettings(Path.Combine(Paths.ShellVarsRoot, "settings.xml"));
                    CoreEventLog = new CoreEventLog(Path.Combine(Paths.ShellVarsRoot, "events"));
                }

                string blackboxFolder = Path.Combine(Paths.VarsRoot, "blackbox");
                Directory.CreateDirectory(blackboxFolder);
                Blackbox = new Blackbox();
                Blackbox.Init(blackboxFolder);
                CreateBootInfo("Meters loaded");

                MediaPlayer = new MediaPlayer();
                ItemStoreManager = new ItemStoreManager();
                Wallet = new Wallet(Path.Combine(Paths.ShellVarsRoot, "wallet.nvr"));
                Wallet.WalletChanged += new WalletChangedHandler(Wallet_WalletChanged);
                IouManager = new IouManager(this);
                Jobs = new Jobs();
                Jobs.Open();
                Jobs.Start();

                Content = new Content(Directory.GetCurrentDirectory());
                Content.Init();
                MenuManager = new MenuManager(Paths.ShellVarsRoot);
                MenuManager.Init();
                CreateBootInfo("Content and menu loaded");

                GptManufacturerApi = new GptManufacturerApi(GptApiConnection());

                ServiceManager = new ServiceManager(this);
                IOManager io = new IOManager();
                io.Initialize(Paths.VarsRoot);
                IO = io;
                Cabinet = new CabinetHost();
                Cabinet.Initialize(Settings.Get("Cabinet", "Efco"), null);
                if (Cabinet.Instance == null)
                {
                    CreateBootError(string.Format("Unknown cabinet {0}", Settings.Get("Cabinet", string.Empty)));
                }
                Dataport = IO.Devices.OfType<IDataport>().FirstOrDefault();
                foreach (IItemStore itemStore in ItemStoreManager.ItemStores)
                {
                    itemStore.ItemStoreChanged += new EventHandler(ItemStore_ItemStoreChanged);
                }
                foreach (IDevice device in IO.Devices)
                {
                    device.Enable();
                }
                IO.InputsChanged += new InputsChangedHandler(IO_InputsChanged);
                IO.Start();
                GameServerHost = new GameServerHost();
                GameServerHost.LoadPlugin("FSA");

                // The doors and keys are known once the boards are up.
                int end = Environment.TickCount + 10000;
                while (unchecked(Environment.TickCount - end) < 0 && !IO.Devices.Where(d => d is IInterfacer).All(d => d.IsFunctional()))
                {
                    Thread.Sleep(100);
                }
                Thread.Sleep(500);
                if (Cabinet.Instance != null)
                    CreateBootInfo(string.Format("Cabinet {0} started", Settings.Get("Cabinet", string.Empty)));

                UIF.Create(this, Settings.Get("UifUrl", string.Empty));
                UIF.Start();
                CreateBootInfo("Back office " + Settings.Get("UifUrl", string.Empty));

                StartTickets();
                Settings.SettingsChanged += new EventHandler(Settings_SettingsChanged);
                CreateBootInfo("Payout " + Settings.Get("PayoutType", "Cash"));
            }
            catch (Exception ex)
            {
                CreateCoreException("Boot", ex);
            }

            booting = false;
            mainForm.BeginInvoke(new Action(StartSecondary));
            if (PrivilegeLevel >= 1)
                mainForm.BeginInvoke(new Action(ShowControlPanel));
            if (bootErrors)
            {
                bootMode.WaitForOk();
            }
            else
            {
                if (Blackbox != null)
                {
                    Blackbox.SetWarmBoots(0);
                    Blackbox.Save();
                }
                bootMode.End(ModeSetting.MATCHINPUTS);
            }
        }

        /// <summary>
        /// OK on the boot screen's errors: carry on to the mode the inputs require.
        /// </summary>
        public void OkPressed()
        {
            bootMode.End(ModeSetting.MATCHINPUTS);
        }

        #region Modes

        /// <summary>
        /// The mode the cabinet's doors and key require: an open service door, then an open cash
        /// door, then the manager's key, else play.
        /// </summary>
        public ModeSetting ModeRequired()
        {
            ICabinet cabinet = Cabinet == null ? null : Cabinet.Instance;
            if (cabinet == null || IO == null)
                return ModeSetting.LIVE;

            uint inputs = IO.GetInputs();
            if (!cabinet.ServiceDoorClosed(inputs))
                return ModeSetting.SERVICEDOOROPEN;
            if (!cabinet.CashDoorClosed(inputs))
                return ModeSetting.CASHDOOROPEN;
            if (cabinet.ManagersKeyClosed(inputs))
                return ModeSetting.MANAGER;
            return ModeSetting.LIVE;
        }

        /// <summary>
        /// Ends the screen on show with mode as its next mode; the new screen follows once the old
        /// one has ended. May be called from any thread.
        /// </summary>
        public void ChangeMode(ModeSetting mode)
        {
            if (mainForm.InvokeRequired)
            {
                mainForm.BeginInvoke(new Action<ModeSetting>(ChangeMode), mode);
                return;
            }

            if (endScreen != null)
            {
                endScreen(mode);
            }
            else
            {
                Next(mode);
            }
        }

        public void RevertMode()
        {
            ChangeMode(ModeSetting.MATCHINPUTS);
        }

        /// <summary>
        /// The screen on show has ended; only its first ModeEnded counts, and none once the main
        /// window has closed.
        /// </summary>
        private void ScreenEnded(object sender, ModeSetting mode)
        {
            if (!mainForm.IsHandleCreated)
                return;
            if (mainForm.InvokeRequired)
            {
                mainForm.BeginInvoke(new ModeEndedHandler(ScreenEnded), sender, mode);
                return;
            }
            if (sender != screen)
                return;

            Next(mode);
        }

        private void Next(ModeSetting mode)
        {
            ModeSetting previous = CurrentMode;
            screen = null;
            endScreen = null;

            if (mode == ModeSetting.MATCHINPUTS)
            {
                mode = ModeRequired();
                if (mode == ModeSetting.LIVE && DoorModes.Contains(previous))
                    mode = ModeSetting.ANTISHUDDER;
            }

            switch (mode)
            {
                case ModeSetting.CASHDOOROPEN:
                    UCCashDoorOpen cashDoorOpen = new UCCashDoorOpen(this);
                    cashDoorOpen.ModeEnded += new ModeEndedHandler(ScreenEnded);
                    Show(cashDoorOpen, mode, cashDoorOpen.End);
                    cashDoorOpen.Start();
                    break;

                case ModeSetting.SERVICEDOOROPEN:
                // The collector logs in first, as the operator; the login ends in COLLECTOR on the PIN.
                case ModeSetting.COLLECTOR when previous != ModeSetting.SERVICEDOOROPEN || loginTarget != ModeSetting.COLLECTOR:
                    loginTarget = mode == ModeSetting.COLLECTOR ? ModeSetting.COLLECTOR : ModeSetting.SERVICE;
                    // One login serves every visit, so its count of wrong PINs is kept.
                    if (login == null)
                    {
                        login = new UCLogin(this);
                        login.ModeEnded += new ModeEndedHandler(ScreenEnded);
                    }
                    Show(login, ModeSetting.SERVICEDOOROPEN, login.End);
                    login.Start(loginTarget);
                    break;

                case ModeSetting.COLLECTOR:
                    // One collector mode serves every visit, made here, on the UI thread.
                    if (collectorModeHost == null)
                    {
                        collectorModeHost = new CollectorModeHost();
                        collectorModeHost.LoadPlugin(null);
                        collectorModeHost.Instance.ModeEnded += new ModeEndedHandler(ScreenEnded);
                        collectorModeHost.Instance.ModeException += new ModeExceptionHandler(ServiceMode_ModeException);
                    }
                    IMode collector = collectorModeHost.Instance;
                    Show((Control)collector, mode, collector.End);
                    collector.Start();
                    break;

                case ModeSetting.ANTISHUDDER:
                    UCAntiShudderMode antiShudder = new UCAntiShudderMode(this);
                    antiShudder.ModeEnded += new ModeEndedHandler(ScreenEnded);
                    Show(antiShudder, mode, antiShudder.End);
                    antiShudder.Start();
                    break;

                case ModeSetting.MANAGER:
                    UCManagerMode manager = new UCManagerMode(this);
                    manager.ModeEnded += new ModeEndedHandler(ScreenEnded);
                    Show(manager, mode, manager.End);
                    manager.Start();
                    break;

                case ModeSetting.LIVE:
                    UCLiveMode live = new UCLiveMode(this);
                    live.ModeEnded += new ModeEndedHandler(ScreenEnded);
                    Show(live, mode, live.End);
                    live.Start();
                    break;

                case ModeSetting.DEMO:
                    UCDemoMode demo = new UCDemoMode(this);
                    demo.ModeEnded += new ModeEndedHandler(ScreenEnded);
                    Show(demo, mode, demo.End);
                    demo.Start();
                    break;

                case ModeSetting.SERVICE:
                    // One service mode serves every visit; it is a control, so it is made here,
                    // on the UI thread.
                    if (serviceModeHost == null)
                    {
                        serviceModeHost = new ServiceModeHost();
                        serviceModeHost.LoadPlugin(null);
                        serviceModeHost.Instance.ModeEnded += new ModeEndedHandler(ScreenEnded);
                        serviceModeHost.Instance.ModeException += new ModeExceptionHandler(ServiceMode_ModeException);
                    }
                    IMode service = serviceModeHost.Instance;
                    Show((Control)service, mode, service.End);
                    service.Start();
                    break;

                case ModeSetting.HANDPAY:
                    UCHandpayMode handpay = new UCHandpayMode(this);
                    handpay.ModeEnded += new ModeEndedHandler(ScreenEnded);
                    Show(handpay, mode, handpay.End);
                    handpay.Start();
                    break;

                case ModeSetting.EXIT:
                    Application.Exit();
                    break;

                default:
                    // Until an input change: play, and the modes that have no screen here.
                    mainForm.ShowMessage(mode.ToString());
                    CurrentMode = mode;
                    break;
            }

            CreateCoreEvent(new CoreEvent { Category = CoreCategory.STATE, Source = CoreSource.CORE, Message = "MODE|" + CurrentMode });
        }

        private void ServiceMode_ModeException(object sender, string description, Exception ex)
        {
            CreateCoreException(description, ex);
        }

        private void Show(Control control, ModeSetting mode, Action<ModeSetting> end)
        {
            screen = control;
            endScreen = end;
            CurrentMode = mode;
            mainForm.ShowScreen(control);
        }

        /// <summary>
        /// Where no screen watches the inputs, a change that asks for another mode leaves the
        /// current one.
        /// </summary>
        private void IO_InputsChanged(object sender, InputsChangedEventArgs args)
        {
            ModeSetting mode = CurrentMode;
            if (screen == null && mode != ModeSetting.BOOT && ModeRequired() != mode)
            {
                ChangeMode(ModeSetting.MATCHINPUTS);
            }
            // Service mode does not watch the doors itself: it ends when the service door closes.
            else if (mode == ModeSetting.SERVICE && ModeRequired() != ModeSetting.SERVICEDOOROPEN)
            {
                ChangeMode(ModeSetting.MATCHINPUTS);
            }
        }

        public void Show()
        {
            mainForm.BeginInvoke(new Action(mainForm.Show));
        }

        public void Hide()
        {
            mainForm.BeginInvoke(new Action(mainForm.Hide));
        }

        #endregion

        #region Events

        public string GetCoreEventConfiguration()
        {
            return SoftwareEdition;
        }

        /// <summary>
        /// Logs the event and raises it; an error or exception during boot makes the boot screen
        /// wait for OK.
        /// </summary>
        public void CreateCoreEvent(CoreEvent coreEvent)
        {
            if (booting && (coreEvent.Category == CoreCategory.ERROR || coreEvent.Category == CoreCategory.EXCEPTION))
                bootErrors = true;

            // The event belongs to the company the unit is registered with.
            if (coreEvent.CompanyId == 0 && RegistrationManager != null && RegistrationManager.CurrentRegistration != null)
                coreEvent.CompanyId = RegistrationManager.CurrentRegistration.CompanyID ?? 0;

            if (CoreEventLog != null)
                CoreEventLog.Add(coreEvent);

            if (CoreEventRaised != null)
                CoreEventRaised(this, coreEvent);
        }

        /// <summary>
        /// Shows the event (on the boot screen) without logging it; an error or exception during
        /// boot still makes the boot screen wait for OK.
        /// </summary>
        public void RaiseCoreEventWithoutLog(CoreCategory category, CoreSource source, string message)
        {
            if (booting && (category == CoreCategory.ERROR || category == CoreCategory.EXCEPTION))
                bootErrors = true;

            if (CoreEventRaised != null)
                CoreEventRaised(this, new CoreEvent { Category = category, Source = source, Message = message });
        }

        private void CreateCoreEvent(CoreCategory category, CoreSource source, string message)
        {
            CreateCoreEvent(new CoreEvent { Category = category, Source = source, Message = message });
        }

        public void CreateCoreException(string where, Exception ex)
        {
            CreateCoreEvent(CoreCategory.EXCEPTION, CoreSource.CORE, where + ": " + ex.Message);
        }

        public void CreateContentException(string where, Exception ex)
        {
            CreateCoreEvent(CoreCategory.EXCEPTION, CoreSource.CONTENT, where + ": " + ex.Message);
        }

        public void CreateContentError(string message)
        {
            CreateCoreEvent(CoreCategory.ERROR, CoreSource.CONTENT, message);
        }

        public void CreateApmInfo(string message)
        {
            CreateCoreEvent(CoreCategory.APM, CoreSource.APM, message);
        }

        public void CreateBootInfo(string message)
        {
            CreateCoreEvent(CoreCategory.INFO, CoreSource.BOOT, message);
        }

        public void CreateBootError(string message)
        {
            CreateCoreEvent(CoreCategory.ERROR, CoreSource.BOOT, message);
        }

        #endregion

        #region Money and play

        private void ItemStore_ItemStoreChanged(object sender, EventArgs e)
        {
            ((IItemStore)sender).Save();
        }

        /// <summary>
        /// Logs the credit and bank used and added by the game in play, as the event log's
        /// summary counts them.
        /// </summary>
        private void Wallet_WalletChanged(object sender, int creditUsed, int creditAdded, int bankUsed, int bankAdded)
        {
            string appId = plays.Keys.FirstOrDefault() ?? string.Empty;
            string[] names = { "CUSE", "CADD", "BUSE", "BADD" };
            int[] amounts = { creditUsed, creditAdded, bankUsed, bankAdded };
            for (int i = 0; i < names.Length; i++)
            {
                if (amounts[i] != 0)
                    CreateCoreEvent(CoreCategory.CASHFLOW, CoreSource.WALLET, string.Format("{0},{1},{2}", names[i], amounts[i], appId));
            }
        }

        /// <summary>
        /// The live play mode while the shell plays, else null.
        /// </summary>
        public UCLiveMode GetPlayMode()
        {
            return screen as UCLiveMode;
        }

        /// <summary>
        /// Settings the game on the connection reads, as a query-string fragment: the unit, the
        /// site and the game's active configuration.
        /// </summary>
        public string GetAppSettings(int clientNo)
        {
            ClientConnection connection = GameServerHost.Instance.ConnectionList.Find(c => c.ConnectionNo == clientNo);
            IContentItem item = connection == null || connection.SessionId == null ? null : Content.Find(connection.SessionId);
            return string.Format("unitId={0}&siteName={1}&configId={2}", Uri.EscapeDataString(UnitId),
                Uri.EscapeDataString(Settings.Get("SiteName", string.Empty)), item == null || item.ActiveConfigItem == null ? 0 : item.ActiveConfigItem.Id);
        }

        public bool Launch(string appId)
        {
            return Content.Launch(appId);
        }

        public void NewPlay(string sessionId, int pId, int spend)
        {
            lock (plays)
            {
                plays[sessionId ?? string.Empty] = new[] { pId, 0, 0 };
            }
            Blackbox.PlaysAdd(1);
            Spend(sessionId, pId, spend);
        }

        public void Spend(string sessionId, int pId, int amount)
        {
            lock (plays)
            {
                int[] play;
                if (plays.TryGetValue(sessionId ?? string.Empty, out play))
                    play[1] += amount;
            }
            Blackbox.SpentAdd(amount);
            Blackbox.Save();
        }

        public void Award(string sessionId, int pId, int amount)
        {
            lock (plays)
            {
                int[] play;
                if (plays.TryGetValue(sessionId ?? string.Empty, out play))
                    play[2] += amount;
            }
            Blackbox.WonAdd(amount);
            Blackbox.Save();
        }

        /// <summary>
        /// The win at the end of a play has already been awarded to the wallet; it is metered here
        /// with the rest of the play.
        /// </summary>
        public void EndPlay(string sessionId, int pId, int award)
        {
            Award(sessionId, pId, award);
            int[] play;
            lock (plays)
            {
                if (!plays.TryGetValue(sessionId ?? string.Empty, out play))
                    play = new[] { pId, 0, award };
                plays.Remove(sessionId ?? string.Empty);
            }
            CreateCoreEvent(CoreCategory.PLAY, CoreSource.LIVE, string.Format("ENDPLAY,{0}|{1}|{2}|{3}", pId, sessionId, play[1], play[2]));
        }

        /// <summary>
        /// The game has gone quiet: attract runs until it is played again.
        /// </summary>
        public bool Inactive(string appId)
        {
            UCLiveMode live = GetPlayMode();
            if (live != null)
                live.Inactive();
            return live != null;
        }

        public void Active(string appId)
        {
            UCLiveMode live = GetPlayMode();
            if (live != null)
                live.Active();
        }

        public bool IsShowMode()
        {
            return CurrentMode == ModeSetting.DEMO;
        }

        #endregion

        #region Cabinet services

        public GptSsuConfiguration GetGptSsuConfiguration()
        {
            string varsRoot = Path.Combine(Paths.VarsRoot, "gpt");
            return new GptSsuConfiguration
            {
                Enabled = Settings.Get("CashlessDevice", "Disabled") == "GPT-SSU",
                VarsRoot = varsRoot,
                StaticDirectory = Path.Combine(varsRoot, "static"),
                DynamicDirectory = Path.Combine(varsRoot, "dynamic"),
                TempDirectory = Path.Combine(varsRoot, "temp"),
                AssetToken = Settings.Get("GptAssetToken", string.Empty),
                // Configure Cashless keeps "token,name" and "token,description,category".
                OperatorToken = Settings.Get("GptOperatorToken", string.Empty).Split(',')[0],
                MachineTypeToken = Settings.Get("GptMachineTypeToken", string.Empty).Split(',')[0],
                GptManufacturerApiConnectionProperties = GptApiConnection()
            };
        }

        /// <summary>
        /// Where the GPT manufacturer API is and who the shell is to it, from the settings.
        /// </summary>
        private GptManufacturerApiConnectionProperties GptApiConnection()
        {
            return new GptManufacturerApiConnectionProperties
            {
                Endpoint = Settings.Get("GptApiEndpoint", string.Empty),
                UserName = Settings.Get("GptApiUserName", string.Empty),
                Password = Settings.Get("GptApiPassword", string.Empty),
                UserPoolId = Settings.Get("GptApiUserPoolId", string.Empty),
                ClientId = Settings.Get("GptApiClientId", string.Empty)
            };
        }

        /// <summary>
        /// The Epic 950 printer's window, which drives the printer: one for the shell, made on the
        /// UI thread, where its calls run. Closing it only hides it.
        /// </summary>
        public ITicketDispenser CreateTicketDispenser()
        {
            if (mainForm.InvokeRequired)
                return (ITicketDispenser)mainForm.Invoke(new Func<ITicketDispenser>(CreateTicketDispenser));
            if (epic950Form == null)
            {
                epic950Form = new Epic950Form();
                epic950Form.FormClosing += new FormClosingEventHandler(Epic950Form_FormClosing);
                // Its window's handle ties the printer's calls to this thread.
                IntPtr handle = epic950Form.Handle;
            }
            return epic950Form;
        }

        private void Epic950Form_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                epic950Form.Hide();
            }
        }

        public void ToggleEpic950Window()
        {
            CreateTicketDispenser();
            if (epic950Form.Visible)
                epic950Form.Hide();
            else
                epic950Form.Show();
        }

        /// <summary>
        /// Tickets as the PayoutType setting says. Playsafe tickets go through the TITO service at
        /// the PlaysafeUrl setting, made once: it registers the unit if it is not registered yet,
        /// then signs it on.
        /// </summary>
        private void StartTickets()
        {
            string payoutType = Settings.Get("PayoutType", "Cash");
            if (payoutType == "PlaysafeTicket" && PlaysafeGBGTitoService == null)
            {
                PlaysafeGBGTitoService playsafe = new PlaysafeGBGTitoService();
                playsafe.Create(this, Settings.Get("PlaysafeUrl", string.Empty));
                playsafe.Start();
                if (!playsafe.IsRegistered)
                    playsafe.Register(UnitId, HardwareSerialNumber, MacAddress);
                playsafe.SignOn(UnitId, HardwareSerialNumber, MacAddress);
                PlaysafeGBGTitoService = playsafe;
            }
            if (TicketManager == null)
                TicketManager = new TicketManager();
            TicketManager.Initialise(payoutType);
        }

        /// <summary>
        /// A new payout type takes effect at once; the service is reached off the UI thread.
        /// </summary>
        private void Settings_SettingsChanged(object sender, EventArgs e)
        {
            new Thread(StartTickets) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The coin acceptors as the heartbeat reports them: OK while they all work, FAULT when
        /// one does not, MISSING when the cabinet has none.
        /// </summary>
        public CoinAcceptorStatusSetting GetLastCoinAcceptorStatusSetting()
        {
            bool? working = DevicesWork(IO == null ? null : IO.Devices.OfType<IAcceptor>().Where(a => a.AcceptorItems != null && a.AcceptorItems.Any(i => i.Type == AcceptorItemType.Coin)));
            return working == null ? CoinAcceptorStatusSetting.MISSING : working.Value ? CoinAcceptorStatusSetting.OK : CoinAcceptorStatusSetting.FAULT;
        }

        /// <summary>
        /// The note acceptors and recyclers, as GetLastCoinAcceptorStatusSetting.
        /// </summary>
        public NoteAcceptorStatusSetting GetLastNoteAcceptorStatusSetting()
        {
            bool? working = DevicesWork(IO == null ? null : IO.Devices.OfType<IAcceptor>().Where(a => a.AcceptorItems != null && a.AcceptorItems.Any(i => i.Type == AcceptorItemType.Note)));
            return working == null ? NoteAcceptorStatusSetting.MISSING : working.Value ? NoteAcceptorStatusSetting.OK : NoteAcceptorStatusSetting.FAULT;
        }

        /// <summary>
        /// The coin dispensers (hoppers): PAY_FINISHED while they all work (no payout left
        /// unpaid), PAY_US when one is out of service, PAY_NO_HOPPER when the cabinet has none.
        /// </summary>
        public PayStatus GetLastPayStatus()
        {
            bool? working = DevicesWork(IO == null ? null : IO.Devices.OfType<IDispenser>().Where(d => d.DispenserItems != null && d.DispenserItems.Any(i => i.Type == DispenserItemType.Coin)));
            return working == null ? PayStatus.PAY_NO_HOPPER : working.Value ? PayStatus.PAY_FINISHED : PayStatus.PAY_US;
        }

        /// <summary>
        /// Null for no devices, else whether every one of them works.
        /// </summary>
        private static bool? DevicesWork(IEnumerable<IDevice> devices)
        {
            List<IDevice> list = devices == null ? new List<IDevice>() : devices.ToList();
            return list.Count == 0 ? (bool?)null : list.All(d => d.IsFunctional());
        }

        #endregion

        #region Display

        /// <summary>
        /// Loops the advert of the first game on the secondary (top) screen, where the display has
        /// one, while no game runs. May be called from any thread.
        /// </summary>
        public void StartSecondary()
        {
            Screen top = SecondaryScreen;
            if (top == null || Exiting || !mainForm.IsHandleCreated)
                return;
            if (mainForm.InvokeRequired)
            {
                mainForm.BeginInvoke(new Action(StartSecondary));
                return;
            }

            if (secondary == null)
            {
                secondary = new FormSecondary();
                secondary.Start(top.Bounds);
                secondary.Show();
            }
            ContentItem item = Content == null ? null : Content.Find(Content.GetAppIdAt(0)) as ContentItem;
            secondary.Start(item == null ? null : item.AdvertURL);
        }

        public void StopSecondary()
        {
            if (secondary == null || Exiting || !mainForm.IsHandleCreated)
                return;
            if (mainForm.InvokeRequired)
            {
                mainForm.BeginInvoke(new Action(StopSecondary));
                return;
            }

            secondary.Stop();
        }

        /// <summary>
        /// The main window fills the primary screen without a border, or gets its border back.
        /// </summary>
        public void ToggleFullScreen()
        {
            bool full = mainForm.FormBorderStyle == FormBorderStyle.None;
            mainForm.FormBorderStyle = full ? FormBorderStyle.Sizable : FormBorderStyle.None;
            mainForm.Bounds = PrimaryScreen.Bounds;
        }

        /// <summary>
        /// Whether the mouse pointer shows over the shell.
        /// </summary>
        public bool Cursor
        {
            get { return cursor; }
            set
            {
                if (value == cursor)
                    return;
                cursor = value;
                if (value)
                    System.Windows.Forms.Cursor.Show();
                else
                    System.Windows.Forms.Cursor.Hide();
            }
        }

        private void ShowControlPanel()
        {
            controlPanel = new FormControlPanel(this);
            controlPanel.Show();
        }

        public void SetDisplayResolution(int width, int height)
        {
            Windows.SetDisplayResolution(PrimaryScreen.DeviceName, width, height, 0);
        }

        /// <summary>
        /// Back to the resolution the shell started with.
        /// </summary>
        public void ResetDisplayResolution()
        {
            Windows.SetDisplayResolution(PrimaryScreen.DeviceName, shellResolution.Width, shellResolution.Height, 0);
        }

        /// <summary>
        /// The display driver's acceleration level is a Windows driver setting that the shell
        /// leaves as it is.
        /// </summary>
        public void SetVideoAccelerationLevel(int level)
        {
        }

        #endregion

        private void mainForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            Exit();
        }

        /// <summary>
        /// Stops the hardware and saves what is held in memory.
        /// </summary>
        public void Exit()
        {
            if (Exiting)
                return;
            Exiting = true;

            // The screen on show ends first, so that none is left handling the events of the
            // devices being stopped.
            if (endScreen != null)
            {
                Action<ModeSetting> end = endScreen;
                screen = null;
                endScreen = null;
                end(ModeSetting.EXIT);
            }

            if (controlPanel != null)
                controlPanel.Close();
            if (secondary != null)
                secondary.Close();
            if (Content != null && Content.ContentItems != null)
                Content.KillAll();
            if (GameServerHost != null && GameServerHost.Instance != null)
                GameServerHost.Instance.Dispose();
            if (IO != null)
            {
                // The IO thread may be waiting on this thread to run a screen's input handler, so
                // this one keeps handling messages while the IO thread stops.
                Thread stop = new Thread(IO.Stop);
                stop.Start();
                while (stop.IsAlive)
                {
                    Application.DoEvents();
                    Thread.Sleep(10);
                }
            }
            if (ServiceManager != null)
                ServiceManager.Stop();
            if (Jobs != null)
                Jobs.Stop();
            if (ItemStoreManager != null)
                foreach (IItemStore itemStore in ItemStoreManager.ItemStores)
                    itemStore.Save();
            if (Blackbox != null)
                Blackbox.Save();
            if (Watchdog != null)
                Watchdog.Stop();
            if (Logger != null)
                Logger.Close();
        }
    }
}
