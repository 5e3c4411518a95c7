/*
 * Hosts the service screens, acting as a mode for the shell and as the controller for its child
 * modules. The shell calls Initialize, then Start, which shows the menu. Modules then call
 * ChangeView with a view name, which maps to a ModuleMode and then to a control type.
 * ChangeModuleMode ends the live module, records the previous mode, clears the child controls and
 * creates the new module with this instance as its controller. End tears the module down and
 * raises ModeEnded, and the current mode, previous mode and live module are the only state shared
 * across these calls.
 */
using System;
using System.Windows.Forms;

using Telririx.Unit.Shell.Interfaces;
using Telririx.Unit.Mode.Library.Kiosk;


namespace Telririx.Unit.Mode.Service
{
    public partial class ServiceMode : UserControl, IMode, IController
    {
        /// <summary>
        /// None means no module is shown. The other values are selected from view names in
        /// ChangeView and mapped to module types in ChangeModuleMode.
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
            Lighting
        }

        private IShell shell;

        /// <summary>
        /// Current module mode. ChangeModuleMode compares against it to skip requests for the view
        /// already shown.
        /// </summary>
        ModuleMode _ModuleMode;
        /// <summary>
        /// The live module, or null once LeaveModule has ended it and before EnterModule creates
        /// the next one.
        /// </summary>
        IModule _Module;
        /// <summary>
        /// The mode shown before the last switch, used as the destination of "Back". It starts as
        /// None because that is the enum's default.
        /// </summary>
        ModuleMode _previousModuleMode;

        public ServiceMode()
        {
            InitializeComponent();

            Dock = DockStyle.Fill;

            // Starting from None lets the first Start pass the equality check in ChangeModuleMode
            // and show the menu.
            _ModuleMode = ModuleMode.None;
        }

        #region IMode Members

        public event ModeEndedHandler ModeEnded;

        public event ModeErrorHandler ModeError;

        public event ModeExceptionHandler ModeException;

        public IShell Shell
        {
            get { return shell; }
        }

        /// <summary>
        /// Must run before Start, because modules read Shell in their constructors and keep what
        /// they read.
        /// </summary>
        public void Initialize(IShell shell)
        {
            this.shell = shell;
        }

        public void Start()
        {
            // The target is null, so the menu starts with no data.
            ChangeModuleMode(ModuleMode.Menu, null);
        }

        public void End(ModeSetting newMode)
        {
            // The module is ended first so it can release its state before the shell is told the
            // mode is over.
            LeaveModuleMode();
            // Resetting to None makes the next Start show the menu again. Otherwise
            // ChangeModuleMode would see Menu as already current and do nothing.
            _ModuleMode = ModuleMode.None;

            // The requested next mode is passed through unchanged to the ModeEnded subscribers.
            if (ModeEnded != null) ModeEnded(this, newMode);
        }

        #endregion

        #region IController Members

        /// <summary>
        /// An unrecognised view string matches no case, so the call does nothing and the current
        /// module stays on screen.
        /// </summary>
        public void ChangeView(string view, object target)
        {
            switch (view)
            {
                case "Back":
                    // Each switch overwrites the previous mode, so repeated "Back" toggles between
                    // two views. For example, Menu to Info sets the previous mode to Menu, and
                    // Back returns to Menu while setting the previous mode to Info. Back right
                    // after Start goes to None, which leaves the control empty.
                    ChangeModuleMode(_previousModuleMode,target);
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
            }
        }

        public void ChangeModuleMode(ModuleMode newMode, object target)
        {
            // A request for the mode already shown is skipped, so the module is not restarted and
            // the new target is discarded.
            if (_ModuleMode != newMode)
            {
                // Leaving first ends the old module and nulls _Module. This is what makes
                // EnterModule create a fresh instance instead of restarting the old one.
                LeaveModuleMode();

                _previousModuleMode = _ModuleMode;
                _ModuleMode = newMode;

                // Removes the old module's control so that only the new one is shown. For None or
                // an unmatched mode, no module is entered and the host stays empty.
                Controls.Clear();

                switch (newMode)
                {
                    case ModuleMode.Menu:
                        EnterModule(typeof(MainMenu), target);
                        break;
                    case ModuleMode.Info:
                        EnterModule(typeof(Info), target);
                        break;
                    case ModuleMode.Peripherals:
                        EnterModule(typeof(Peripherals), target);
                        break;
                    case ModuleMode.CabinetSwitches:
                        EnterModule(typeof(CabinetSwitches), target);
                        break;
                    case ModuleMode.CabinetOutputs:
                        EnterModule(typeof(Outputs), target);
                        break;
                    case ModuleMode.SetNVKey:
                        EnterModule(typeof(SetNVKey), target);
                        break;
                    case ModuleMode.Config:
                        EnterModule(typeof(Config), target);
                        break;
                    case ModuleMode.Meters:
                        EnterModule(typeof(Meters), target);
                        break;
                    case ModuleMode.SoftwareUpdate:
                        EnterModule(typeof(SoftwareUpdate), target);
                        break;
                    case ModuleMode.System:
                        EnterModule(typeof(SystemView), target);
                        break;
                    case ModuleMode.SetUp:
                        EnterModule(typeof(SetUp), target);
                        break;
                    case ModuleMode.Hopper:
                        EnterModule(typeof(Hopper), target);
                        break;
                    case ModuleMode.CoinAcceptor:
                        EnterModule(typeof(CoinAcceptor), target);
                        break;
                    case ModuleMode.ErrorLog:
                        EnterModule(typeof(ErrorLog), target);
                        break;
                    case ModuleMode.GameMeters:
                        EnterModule(typeof(GameMeters), target);
                        break;
                    case ModuleMode.Touchscreen:
                        EnterModule(typeof(Touchscreen), target);
                        break;
                    case ModuleMode.ConfigureGames:
                        EnterModule(typeof(ConfigureGames), target);
                        break;
                    case ModuleMode.Volume:
                        EnterModule(typeof(Volume), target);
                        break;
                    case ModuleMode.Clock:
                        EnterModule(typeof(Clock), target);
                        break;
                    case ModuleMode.ChangeSettings:
                        EnterModule(typeof(ChangeSettings), target);
                        break;
                    case ModuleMode.ConfigureCabinet:
                        // ConfigureCabinet reuses the ChangeSettings screen with the fixed target
                        // "Cabinet", ignoring the caller's target.
                        EnterModule(typeof(ChangeSettings), "Cabinet");
                        break;
                    case ModuleMode.ChangePin:
                        EnterModule(typeof(ChangePin), target);
                        break;
                    case ModuleMode.Dataport:
                        EnterModule(typeof(Dataport), target);
                        break;
                    case ModuleMode.ConfigureMenu:
                        EnterModule(typeof(ConfigureMenu), target);
                        break;
                    case ModuleMode.ConfigureCashless:
                        EnterModule(typeof(ConfigureCashless), target);
                        break;
                    case ModuleMode.Cashless:
                        EnterModule(typeof(Cashless), target);
                        break;
                    case ModuleMode.Lighting:
                        EnterModule(typeof(Lighting), target);
                        break;
                }
            }
        }

        #endregion

        private void EnterModule(Type type, object target)
        {
            if (_Module == null)
            {
                // The module type must have a public constructor taking one argument that accepts
                // this instance, such as IController in MainMenu. Otherwise CreateInstance throws
                // and no module is shown.
                _Module = (IModule)Activator.CreateInstance(type, new object[] { this });
            }

            // Start runs before the control is added, so the module fills its content before it is
            // displayed.
            _Module.Start(target);

            Control control = (Control)_Module;
            Controls.Add(control);
            // Focus goes to the new module so that keyboard input reaches it rather than the empty
            // host.
            control.Focus();
        }

        private void LeaveModule()
        {
            if (_Module != null)
            {
                // End is called before the reference is dropped, so each module gets exactly one
                // End for each time it is entered.
                _Module.End();
                _Module = null;
            }
        }

        /// <summary>
        /// Leaving a mode currently means only leaving its module, and both End and
        /// ChangeModuleMode go through this method.
        /// </summary>
        private void LeaveModuleMode()
        {
            LeaveModule();
        }
    }
}
