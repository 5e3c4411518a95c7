/*
 * Hosts a set of service screens inside one control that fills its parent. The shell gives it a
 * host through Initialize and calls Start, which opens the main menu. Screens ask for a switch by
 * name through ChangeView, which maps the name to a ModuleMode value. ChangeModuleMode then ends
 * the current module, records the mode it left for Back, clears the child controls and builds the
 * new module by reflection. At most one module is live at a time, held in _Module alongside
 * _ModuleMode, and End tears it down, resets to None and raises ModeEnded.
 */
using System;
using System.Windows.Forms;

using Telririx.Unit.Shell;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Mode.Service
{
    public partial class ServiceMode : UserControl, IMode, IController
    {
        /// <summary>
        /// Each value except None picks one module type in ChangeModuleMode, and ConfigureCabinet
        /// and ChangeSettings share a type. None shows no module and is the state before Start and
        /// after End.
        /// </summary>
        public enum ModuleMode
        {
            None,
            Menu,
            Info,
            Peripherals,
            CabinetSwitches,
            CabinetOutputs,
            SetNVKey,
            Meters,
            SoftwareUpdate,
            System,
            SetUp,
            Hopper,
            CoinAcceptor,
            ErrorLog,
            GameMeters,
            Config,
            Touchscreen,
            ConfigureGames,
            ChangeSettings,
            Volume,
            Clock,
            ConfigureCabinet,
            ChangePin,
            Dataport,
            ConfigureMenu,
            ConfigureCashless,
            Cashless,
            Lighting,
            ConfigureWifi,
            RegisterMachine
        }      

        /// <summary>
        /// Host passed in by Initialize and exposed through Shell; null until Initialize runs.
        /// </summary>
        private IShell shell;
        /// <summary>
        /// Mode now shown, compared with each requested mode so that asking again for the same one
        /// does nothing.
        /// </summary>
        private ModuleMode _ModuleMode;
        /// <summary>
        /// The live module, also present as a child control; null after LeaveModule and while the
        /// mode is None.
        /// </summary>
        private IModule _Module;
        /// <summary>
        /// Mode active before the latest change, used by the Back view; it starts as None, the
        /// enum's default value.
        /// </summary>
        private ModuleMode _previousModuleMode;

        #region Public methods

        public IShell Shell
        {
            get { return shell; }
        }

        #endregion      

        public ServiceMode()
        {
            this.InitializeComponent();
            
            // Fill makes the control take the whole area of the container it is placed in; no
            // module exists until Start.
            this.Dock = DockStyle.Fill;
            this._ModuleMode = ModuleMode.None;
        }

        #region IMode Members

        // Shell calls this when the mode starts
        public void Initialize(IShell shell)
        {
            // Stored as given, with no null check, for modules to reach through the Shell
            // property.
            this.shell = shell;
        }

        // Shell calls this when the mode is started
        public void Start()
        {
            // After construction or End the mode is None, so this change is not skipped as a
            // repeat and the menu module is built with no target.
            ChangeModuleMode( ModuleMode.Menu, null );
        }

        // Mode can call this to tell the Shell it is finished
        public void End(ModeSetting newMode)
        {
            // The current module is shut down before the host is told the mode ended. The mode
            // goes back to None, so a later Start rebuilds the menu.
            LeaveModuleMode();
            this._ModuleMode = ModuleMode.None;

            // Without a handler the mode still shuts down locally, but the host is not told.
            if (ModeEnded != null)
            {
                ModeEnded(this, newMode);
            }
        }

        // events only for User Controls  
        public event ModeEndedHandler ModeEnded;
        public event ModeErrorHandler ModeError;
        public event ModeExceptionHandler ModeException;

        #endregion

        #region IController Members

        /// <summary>
        /// Names are matched exactly and with case; a name with no case, such as an empty string,
        /// does nothing. Each case passes target on unchanged, except where ChangeModuleMode
        /// replaces it.
        /// </summary>
        public void ChangeView(string view, Object target)
        {
            switch (view)
            {
                case "Back":
                    // Trace: Menu then Info leaves previous as Menu; Back goes to Menu and sets
                    // previous to Info, so a second Back returns to Info. Back right after Start
                    // goes to None and leaves the control empty.
                    ChangeModuleMode(this._previousModuleMode, target);  // back is never a target
                    break;
                case "Menu":
                    ChangeModuleMode(ModuleMode.Menu, target);
                    break;
                case "Info":
                    ChangeModuleMode(ModuleMode.Info, target);
                    break;
                case "Peripherals":
                    ChangeModuleMode(ModuleMode.Peripherals, target);
                    break;
                case "CabinetOutputs":
                    ChangeModuleMode(ModuleMode.CabinetOutputs, target);
                    break;
                case "CabinetSwitches":
                    ChangeModuleMode(ModuleMode.CabinetSwitches, target);
                    break;
                case "SetNVKey":
                    ChangeModuleMode(ModuleMode.SetNVKey, target);
                    break;
                case "Config":
                    ChangeModuleMode(ModuleMode.Config, target);
                    break;
                case "Meters":
                    ChangeModuleMode(ModuleMode.Meters, target);
                    break;
                case "SoftwareUpdate":
                    ChangeModuleMode(ModuleMode.SoftwareUpdate, target);
                    break;
                case "System":
                    ChangeModuleMode(ModuleMode.System, target);
                    break;
                case "SetUp":
                    ChangeModuleMode(ModuleMode.SetUp, target);
                    break;
                case "Hopper":
                    ChangeModuleMode(ModuleMode.Hopper, target);
                    break;
                case "CoinAcceptor":
                    ChangeModuleMode(ModuleMode.CoinAcceptor, target);
                    break;
                case "ErrorLog":
                    ChangeModuleMode(ModuleMode.ErrorLog, target);
                    break;
                case "GameMeters":
                    ChangeModuleMode(ModuleMode.GameMeters, target);
                    break;
                case "Touchscreen":
                    ChangeModuleMode(ModuleMode.Touchscreen, target);
                    break;
                case "ConfigureGames":
                    ChangeModuleMode(ModuleMode.ConfigureGames, target);
                    break;
                case "Volume":
                    ChangeModuleMode(ModuleMode.Volume, target);
                    break;
                case "Clock":
                    ChangeModuleMode(ModuleMode.Clock, target);
                    break;
                case "ChangeSettings":
                    ChangeModuleMode(ModuleMode.ChangeSettings, target);
                    break;
                case "ConfigureCabinet":
                    ChangeModuleMode(ModuleMode.ConfigureCabinet, target);
                    break;
                case "ChangePin":
                    ChangeModuleMode(ModuleMode.ChangePin, target);
                    break;
                case "Dataport":
                    ChangeModuleMode(ModuleMode.Dataport, target);
                    break;
                case "ConfigureMenu":
                    ChangeModuleMode(ModuleMode.ConfigureMenu, target);
                    break;
                case "ConfigureCashless":
                    ChangeModuleMode(ModuleMode.ConfigureCashless, target);
                    break;
                case "Cashless":
                    ChangeModuleMode(ModuleMode.Cashless, target);
                    break;
                case "Lighting":
                    ChangeModuleMode(ModuleMode.Lighting, target);
                    break;
                case "ConfigureWifi":
                    ChangeModuleMode(ModuleMode.ConfigureWifi, target);
                    break;
                case "RegisterMachine":
                    ChangeModuleMode(ModuleMode.RegisterMachine, target);
                    break;
            }
        }

        #endregion
    
        #region ModuleMode methods

        // ChangeModule
        // New mode becomes Active mode
        public void ChangeModuleMode(ModuleMode newMode, Object target)
        {
            // Asking for the mode already shown is a no-op and its target is dropped, so a module
            // cannot be restarted with a new target this way.
            if (_ModuleMode != newMode)
            {
                // Ending first also leaves _Module null, which lets EnterModule build a new
                // instance for the new mode.
                LeaveModuleMode();
                
                // Back returns to the mode recorded here; it is recorded even when the new mode is
                // None.
                _previousModuleMode = _ModuleMode;
                _ModuleMode = newMode;
                
                // Clearing removes the old module's control, and on the first change also the
                // designer's label, so only the new module's control is shown.
                this.Controls.Clear(); 

                switch (newMode)
                {
                    // Nothing is entered, leaving the control blank with no live module.
                    case ModuleMode.None:
                        break;
                    case ModuleMode.Menu:
                        EnterModule(typeof(MainMenu),target);
                        break;
                    case ModuleMode.Info:
                        EnterModule( typeof( Info ), target);
                        break;
                    case ModuleMode.Peripherals:
                        EnterModule( typeof( Peripherals ), target);
                        break;
                    case ModuleMode.CabinetSwitches:
                        EnterModule(typeof(CabinetSwitches), target);
                        break;
                    case ModuleMode.CabinetOutputs:
                        EnterModule( typeof( Outputs ), target);
                        break;
                    case ModuleMode.SetNVKey:
                        EnterModule( typeof( SetNVKey ), target);
                        break;
                    case ModuleMode.Config:
                        EnterModule( typeof( Config ), target);
                        break;
                    case ModuleMode.Meters:
                        EnterModule( typeof( Meters ), target);
                        break;
                    case ModuleMode.SoftwareUpdate:
                        EnterModule( typeof( SoftwareUpdate ), target);
                        break;
                    case ModuleMode.System:
                        EnterModule( typeof( Telririx.Unit.Mode.Library.Kiosk.SystemView ), target);
                        break;
                    case ModuleMode.SetUp:
                        EnterModule( typeof( SetUp ), target);
                        break;
                    case ModuleMode.Hopper:
                        EnterModule( typeof( Hopper ), target);
                        break;
                    case ModuleMode.CoinAcceptor:
                        EnterModule( typeof( CoinAcceptor ), target);
                        break;
                    case ModuleMode.ErrorLog:
                        EnterModule( typeof( ErrorLog ), target);
                        break;
                    case ModuleMode.GameMeters:
                        EnterModule( typeof( GameMeters ), target);
                        break;
                    case ModuleMode.Touchscreen:
                        EnterModule( typeof( Touchscreen ), target);
                        break;
                    case ModuleMode.ConfigureGames:
                        EnterModule(typeof(ConfigureGames), target);
                        break;
                    case ModuleMode.Volume:
                        EnterModule(typeof(Telririx.Unit.Mode.Library.Kiosk.Volume), target);
                        break;
                    case ModuleMode.Clock:
                        EnterModule(typeof(Telririx.Unit.Mode.Library.Kiosk.Clock), target);
                        break;
                    case ModuleMode.ChangeSettings:
                        EnterModule(typeof(ChangeSettings), target);
                        break;
                    case ModuleMode.ConfigureCabinet:
                        // This mode reuses the settings module with the fixed target "Cabinet", so
                        // the caller's target is ignored here.
                        EnterModule(typeof(ChangeSettings), "Cabinet");
                        break;
                    case ModuleMode.ChangePin:
                        EnterModule(typeof(ChangePin), target);
                        break;
                    case ModuleMode.Dataport:
                        EnterModule( typeof( Dataport ), target);
                        break;
                    case ModuleMode.ConfigureMenu:
                        EnterModule( typeof( ConfigureMenu ), target);
                        break;
                    case ModuleMode.ConfigureCashless:
                        EnterModule( typeof( ConfigureCashless ), target);
                        break;
                    case ModuleMode.Cashless:
                        EnterModule( typeof( Cashless ), target);
                        break;
                    case ModuleMode.Lighting:
                        EnterModule( typeof( Lighting ), target);
                        break;
                    case ModuleMode.ConfigureWifi:
                        EnterModule( typeof( ConfigureWifi ), target);
                        break;
                    case ModuleMode.RegisterMachine:
                        EnterModule( typeof( Register ), target);
                        break;
                }
            }
        }

        /// <summary>
        /// Builds the module by reflection, passing this control as the only constructor argument,
        /// so each module type needs a public constructor that accepts it. Called only from
        /// ChangeModuleMode after the old module was ended, so _Module is null here and a new
        /// instance is made each time.
        /// </summary>
        private void EnterModule(Type type, Object target )
        {
            if (_Module == null)
            {
                try
                {
                    _Module = (IModule)Activator.CreateInstance(type, this);
                }
                catch (Exception)
                {
                }
            }

            // The module is started with the target before its control is added and focused; it
            // must also derive from Control, or the cast below throws InvalidCastException.
            _Module.Start(target);

            Control control = (Control)_Module;

            this.Controls.Add(control);
            // Focus sends keyboard input to the newly shown module.
            control.Focus();
        }

        /// <summary>
        /// No module is live in None mode or before Start, and then nothing is ended or reported.
        /// </summary>
        private void LeaveModule()
        {
            if (_Module != null)
            {
                // The reference is dropped before End is called, so a repeated leave, for example
                // from End followed by a mode change, calls End only once, and a module whose End
                // throws is still left: its exception is reported through ModeException.
                IModule module = _Module;
                _Module = null;
                try
                {
                    module.End();
                }
                catch (Exception ex)
                {
                    if (ModeException != null)
                    {
                        // The report names the module's runtime type, so a failure ending Info
                        // reads "End of Info". With no handler attached the exception is dropped,
                        // and the switch still goes ahead.
                        ModeException(this, "End of " + module.GetType().Name, ex);
                    }
                }
            }
        }

        /// <summary>
        /// Leave step shared by End and ChangeModuleMode; it ends the current module and leaves the
        /// mode fields to its callers.
        /// </summary>
        private void LeaveModuleMode()
        {
            LeaveModule();
        }

        #endregion
    }
}
