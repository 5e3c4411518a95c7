/*
 * Hosts the manager screens, showing at most one IModule at a time and raising ModeEnded when
 * manager mode is left. Start moves through Loading to Ready. Ready opens the payout-failure
 * module if the core's IOU manager reports an unsettled IOU, and the menu otherwise. Modules call
 * back through ChangeModuleMode, ChangeView, GetCore and End. End moves to Unloading, which
 * switches to ModuleMode.None, so the active module is ended and removed before ModeEnded fires.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Telririx.Unit.Shell.Interfaces;
using Telririx.Unit.Mode.Library.Kiosk;

namespace Telririx.Unit.Shell
{
    public partial class UCManagerMode : UserControl, IController
    {
        public Telririx.Unit.Shell.Interfaces.IShell Shell
        {
            get { return shell; }
        }

        Telririx.Unit.Shell.Interfaces.IShell shell;

        private Core _core;

        /// <summary>
        /// Holds the next mode captured by the first End call. Later End calls raise ModeEnded
        /// again with this value, not with their own argument.
        /// </summary>
        private ModeSetting _newMode;

        /// <summary>
        /// Starts at Loading, the enum's first value, until Start changes it.
        /// </summary>
        private ModuleStateSetting _moduleState;
        /// <summary>
        /// The mode that was active before the latest switch. ChangeView("Back") returns to it.
        /// </summary>
        private ModuleMode _previousModuleMode;
        private ModuleMode _moduleMode;

        public event ModeEndedHandler ModeEnded;

        public enum ModuleMode { None, Menu, Refill, Volume, Payouts, PayoutFailure, Plays, Handpay, Tickets };
        private enum ModuleStateSetting { Loading, Ready, Unloading };

        private IModule _module;

        public UCManagerMode(Core core)
        {
            _core = core;
            shell = core.Shell;

            InitializeComponent();
            Dock = DockStyle.Fill;

            // None differs from Menu and PayoutFailure, so the Ready step always loads its first
            // module.
            _moduleMode = ModuleMode.None;
        }

        private void UCManagerMode_Resize(object sender, EventArgs e)
        {
            panelStatus.Left = (Width - panelStatus.Width) / 2;
        }


        public void Start()
        {
            ChangeModuleState(ModuleStateSetting.Loading);

            labelTitle.Text = "Manager Mode";

            // Subscribed between Loading and Ready. End removes it once, the first time End runs.
            _core.IO.InputsChanged += new InputsChangedHandler(IO_InputsChanged);

            ChangeModuleState(ModuleStateSetting.Ready);
        }

        public void End(ModeSetting newMode)
        {
            // Only the first call unloads, records the mode and unsubscribes. ModeEnded is still
            // raised on every call.
            if (_moduleState != ModuleStateSetting.Unloading)
            {
                ChangeModuleState(ModuleStateSetting.Unloading);
                _newMode = newMode;

                _core.IO.InputsChanged -= new InputsChangedHandler(IO_InputsChanged);
            }

            if (ModeEnded != null) ModeEnded(this, _newMode);
        }

        public Core GetCore()
        {
            return _core;
        }

        private void ChangeModuleState(ModuleStateSetting moduleState)
        {
            _moduleState = moduleState;
            ShowModuleState();
        }

        private void ShowModuleState()
        {
            switch (_moduleState)
            {
                case ModuleStateSetting.Loading:
                    labelStatus.Text = "Loading";

                    break;
                case ModuleStateSetting.Unloading:
                    labelStatus.Text = "Unloading";
                    // Switching to None ends the active module and clears the hosted controls.
                    ChangeModuleMode(ModuleMode.None, null);

                    break;
                case ModuleStateSetting.Ready:
                    labelStatus.Text = "Ready";

                    // An unsettled IOU takes priority over the menu when manager mode becomes
                    // ready.
                    if (_core.IouManager.IsUnsettledIouPending())
                    {
                        ChangeModuleMode(ModuleMode.PayoutFailure, null);
                    }
                    else
                    {
                        ChangeModuleMode(ModuleMode.Menu, null);
                    }

                    break;
                default:
                    labelStatus.Text = _moduleState.ToString();
                    break;
            }
        }

        void IO_InputsChanged(object sender, InputsChangedEventArgs args)
        {
            // Fix Cross Thread issues
            if (InvokeRequired) { this.Invoke(new InputsChangedHandler(IO_InputsChanged), new object[] { sender, args }); return; }

            // Runs on the UI thread after the Invoke above. Any required mode other than MANAGER
            // ends manager mode with MATCHINPUTS.
            ModeSetting requiredMode = _core.ModeRequired();
            if (requiredMode != ModeSetting.MANAGER) End(ModeSetting.MATCHINPUTS);
        }

        private void buttonExit_Click(object sender, EventArgs e)
        {
            End(ModeSetting.MATCHINPUTS);
        }

        public void ChangeView(string view, object target)
        {
            // Maps a view name to a module mode; unknown names do nothing. "Back" toggles: after
            // Menu then Refill, Back shows Menu and makes Refill the previous mode, so a second
            // Back shows Refill.
            switch (view)
            {
                case "Back":
                    ChangeModuleMode(_previousModuleMode, target);
                    break;
                case "Menu":
                    ChangeModuleMode(ModuleMode.Menu, target);
                    
                    break;
                case "Refill":
                    ChangeModuleMode(ModuleMode.Refill, target);
                    
                    break;
                case "Volume":
                    ChangeModuleMode(ModuleMode.Volume, target);
                    
                    break;
                case "Payouts":
                    ChangeModuleMode(ModuleMode.Payouts, target);

                    break;

                    case "PayoutFailure":
                    ChangeModuleMode(ModuleMode.PayoutFailure, target);
                    break;
                case "Plays":
                    ChangeModuleMode(ModuleMode.Plays, target);

                    break;

                case "Handpay":
                    ChangeModuleMode(ModuleMode.Handpay, target);
                    break;

                case "Tickets":
                    ChangeModuleMode(ModuleMode.Tickets, target);
                    break;
            }
        }

        public void ChangeModuleMode(ModuleMode newMode, object target)
        {
            // Asking for the mode already active does nothing, so the current module is neither
            // restarted nor given the new target.
            if (_moduleMode != newMode)
            {
                LeaveModuleMode();
                _previousModuleMode = _moduleMode;
                _moduleMode = newMode;

                // Removes every child control, including the status panel, before the new module
                // is added.
                this.Controls.Clear();

                switch (newMode)
                {
                    case ModuleMode.None:
                        break;

                    case ModuleMode.Menu:
                        EnterModule(typeof(UCManagerMenu), null);
                        
                        break;

                    case ModuleMode.Volume:
                        // Only the Volume module receives the caller's target; the others get
                        // null.
                        EnterModule(typeof(Volume), target);
                        
                        break;

                    case ModuleMode.Refill:
                        EnterModule(typeof(UCManagerRefill), null);
                        break;

                    case ModuleMode.Payouts:
                        EnterModule(typeof(UCManagerPayouts), null);

                        break;

                    case ModuleMode.Plays:
                        EnterModule(typeof(UCManagerPlays), null);

                        break;                
                    case ModuleMode.PayoutFailure:
                        EnterModule(typeof(UCManagerPayoutFailure), null);

                        break;

                    case ModuleMode.Handpay:
                        EnterModule(typeof(UCManagerHandpay), null);
                        break;

                   case ModuleMode.Tickets:
                        EnterModule(typeof(UCManagerTickets), null);
                        break;
                    
                }
            }
        }

        /// <summary>
        /// Enter Module
        /// </summary>
        /// <param name="type">Type of user-control loaded into the Active Module Window.</param>
        private void EnterModule(Type type, [Optional]object target)
        {
            // LeaveModuleMode has just set _module to null, so a new instance is created on each
            // switch. The type needs a constructor that accepts this controller.
            if (null == _module)
            {
                _module = (IModule)Activator.CreateInstance(type, this);
            }

            // The module is started before it is added to Controls.
            _module.Start(target);
            Controls.Add((Control)_module);
        }

        /// <summary>
        /// Leave Module
        /// </summary>
        private void LeaveModule()
        {

            if (null != _module)
            {
                // The module's End runs before the reference is dropped, and switching to None
                // leaves _module null.
                _module.End();
                _module = null;
            }
        }

        private void LeaveModuleMode()
        {
            // Close the active module.
            LeaveModule();
        }
    }
}
