/*
 * Runs demo mode: it launches the first content app, relaunches it whenever content changes, and
 * hands over to another mode when the cabinet's switches call for one. Start opens the wallet,
 * hooks input and content events, creates a one-shot unload timer, moves to Ready and launches the
 * app. End moves to Unloading, stops handling inputs, asks for termination and starts the timer.
 * Every content change runs CheckApps, which acts according to the module state. Once no apps are
 * running while unloading, Exit closes the wallet, unhooks the remaining events and raises
 * ModeEnded with the requested mode. The Term and Kill buttons turn off auto-relaunch so the
 * operator can stop the app.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Timers;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Shell
{
    public class UCDemoMode : UserControl
    {
        public delegate void ModeErrorHandler(Object sender, String description);
        public delegate void ModeExceptionHandler(Object sender, String description, Exception ex);

        private Core _core;
        private String _appId;
        private ModeSetting _newMode;
        /// <summary>
        /// Starts in Loading, so the button panel stays hidden until Start reaches Ready.
        /// </summary>
        private ModuleStateSetting _moduleState = ModuleStateSetting.Loading;

        private delegate void NullDelegate();

        public event ModeEndedHandler ModeEnded;
        public event ModeErrorHandler ModeError;
        public event ModeExceptionHandler ModeException;

        private const Int32 CreditLimit = 2000;
        private const Int32 BankLimit = 10000;

        /// <summary>
        /// Set by Term or Kill; once true, CheckApps in Ready stops relaunching and re-enables
        /// Launch when nothing runs. Nothing here clears it again.
        /// </summary>
        private bool disableAutoLaunch;

        private IContainer components;
        private Panel panelMain;
        private Button buttonKill;
        private Button buttonTerm;
        private Panel panelStatus;
        private Label labelStatus;
        private Label labelTitle;
        private Button buttonLaunch;

        private enum ModuleStateSetting
        {
            Loading,
            Ready,
            Unloading
        }

        public UCDemoMode(Core core)
        {
            _core = core;
            InitializeComponent();
            Dock = DockStyle.Fill;
        }

        /// <summary>
        /// Centres the status panel horizontally and the button panel both ways, with integer
        /// division; at the design size of 480 by 386, panelStatus.Left is (480 - 156) / 2 = 162
        /// and panelMain lands at (5, 148).
        /// </summary>
        private void UCDemoMode_Resize(Object sender, EventArgs e)
        {
            panelStatus.Left = (Width - panelStatus.Width)/2;

            panelMain.Location = new Point((Width - panelMain.Width)/2, (Height - panelMain.Height)/2);
        }

        public void Start()
        {
            ChangeModuleState(ModuleStateSetting.Loading);
            _core.IO.InputsChanged += IO_InputsChanged;
            _core.Wallet.Open(true);
            _core.Content.ContentChanged += Content_OnContentChanged;
            // AutoReset false makes the 10000 ms timer fire once; End starts it, so Start must run
            // before End.
            _unloadTimer = new System.Timers.Timer();
            _unloadTimer.AutoReset = false;
            _unloadTimer.Interval = 10000;
            _unloadTimer.Elapsed += _unloadTimer_Elapsed;

            // Only the app at index 0 is tracked, launched and killed by this mode.
            _appId = _core.Content.GetAppIdAt(0);

            // Ready is set before the launch, so content changes caused by launching reach
            // CheckApps in the Ready branch.
            ChangeModuleState(ModuleStateSetting.Ready);

            // The buttons swap only when Launch reports success; otherwise Launch stays enabled
            // for a retry.
            if (_core.Content.Launch(_appId))
            {
                buttonLaunch.Enabled = false;
                buttonTerm.Enabled = true;
                buttonKill.Enabled = true;
            }
        }

        private int _whenUnloadRequested;
        private System.Timers.Timer _unloadTimer;

        public void End(ModeSetting newMode)
        {
            // The guard keeps repeated End calls from restarting the timer, resending the term
            // request or replacing the first requested mode, but CheckApps still runs so an unload
            // can finish.
            if (_moduleState != ModuleStateSetting.Unloading)
            {
                ChangeModuleState(ModuleStateSetting.Unloading);
                _unloadTimer.Start();
                _whenUnloadRequested = Environment.TickCount;
                _newMode = newMode;
                // Content changes stay hooked while inputs are dropped, because CheckApps must see
                // the app stop before Exit can run.
                _core.IO.InputsChanged -= IO_InputsChanged;
                _core.GameServerHost.SendTerm(null);
            }
            CheckApps();
        }

        private void Exit()
        {
            // The timer and content events are unhooked before ModeEnded is raised, so no later
            // CheckApps can call Exit a second time.
            _core.Wallet.Close();
            _unloadTimer.Elapsed -= _unloadTimer_Elapsed;
            _core.Content.ContentChanged -= Content_OnContentChanged;

            if (ModeEnded != null)
            {
                ModeEnded(this, _newMode);
            }
        }

        private void ChangeModuleState(ModuleStateSetting moduleState)
        {
            _moduleState = moduleState;
            ShowModuleState();
        }

        private void ShowModuleState()
        {
            // ChangeModuleState can be reached from event threads; Invoke repeats this method on
            // the UI thread, which then updates the label and panel.
            if (InvokeRequired)
            {
                Invoke((NullDelegate) ShowModuleState);
            }
            else
            {
                switch (_moduleState)
                {
                    case ModuleStateSetting.Loading:
                        labelStatus.Text = "Loading";
                        break;
                    case ModuleStateSetting.Unloading:
                        labelStatus.Text = "Unloading";
                        break;
                    case ModuleStateSetting.Ready:
                        labelStatus.Text = "Ready";
                        break;
                    default:
                        labelStatus.Text = _moduleState.ToString();
                        break;
                }
                // The buttons are visible only in Ready, which hides them during Loading and
                // Unloading.
                panelMain.Visible = _moduleState == ModuleStateSetting.Ready;
            }
        }

        private void CheckApps()
        {
            String runningApps = _core.Content.RunningApps();

            if (_moduleState == ModuleStateSetting.Unloading)
            {
                // A null or empty running-apps text means nothing is running, so the 10 s kill is
                // cancelled and the mode hands over.
                if (String.IsNullOrEmpty(runningApps))
                {
                    _unloadTimer.Stop();
                    Exit();
                }
            }
            else if (_moduleState == ModuleStateSetting.Loading)
            {
                // While loading, a running app plus a required mode other than DEMO ends this mode
                // at once with MATCHINPUTS.
                if (runningApps.Contains(_appId) && ((_core.ModeRequired()) != ModeSetting.DEMO))
                {
                    End(ModeSetting.MATCHINPUTS);
                }
            }
            else if (_moduleState == ModuleStateSetting.Ready)
            {
                if (!disableAutoLaunch)
                {
                    // Launch is requested on every content change while auto-launch is on, and the
                    // result is ignored.
                    _core.Content.Launch(_appId);
                }
                else if (String.IsNullOrEmpty(runningApps))
                {
                    buttonLaunch.Enabled = true;
                    buttonTerm.Enabled = false;
                    buttonKill.Enabled = false;
                }
            }
        }

        private void Content_OnContentChanged()
        {
            if (InvokeRequired)
            {
                Invoke(new ContentChangedHandler(Content_OnContentChanged));
            }
            else
            {
                CheckApps();
            }
        }

        private void IO_InputsChanged(Object sender, InputsChangedEventArgs args)
        {
            if (InvokeRequired)
            {
                Invoke(new InputsChangedHandler(IO_InputsChanged), new[] {sender, args});
            }
            else
            {
                // Only changed bits that overlap the system switch mask count: with mask 0x0C,
                // changed bits 0x04 give 0x04 and are checked, while changed bits 0x01 give 0 and
                // are ignored.
                if ((_core.Cabinet.Instance.SystemSwitchMask & args.ChangedBits) != 0)
                {
                    if (_moduleState == ModuleStateSetting.Ready)
                    {
                        ModeSetting modeSetting = _core.ModeRequired();
                        if ((modeSetting != ModeSetting.DEMO) && (modeSetting != ModeSetting.SERVICEDOOROPEN))
                        {
                            // While Paying is nonzero, the switch change is not acted on; a later
                            // input change checks again.
                            if (_core.Wallet.GetWalletState().Paying == 0)
                            {
                                End(ModeSetting.MATCHINPUTS);
                            }
                        }
                    }
                }
            }
        }

        private void RaiseModeError(String description)
        {
            if (ModeError != null)
            {
                ModeError(null, description);
            }
        }

        private void RaiseModeException(String description, Exception ex)
        {
            if (ModeException != null)
            {
                ModeException(null, description, ex);
            }
        }

        private void buttonLaunch_Click(Object sender, EventArgs e)
        {
            if (_core.Content.Launch(_appId))
            {
                buttonLaunch.Enabled = false;
                buttonTerm.Enabled = true;
                buttonKill.Enabled = true;
            }
        }

        private void buttonTerm_Click(Object sender, EventArgs e)
        {
            // The flag is set before the request, so the content change caused by the app stopping
            // does not relaunch it.
            disableAutoLaunch = true;
            _core.GameServerHost.SendTerm(null);
        }

        private void buttonKill_Click(Object sender, EventArgs e)
        {
            disableAutoLaunch = true;
            _core.Content.Kill(_appId);
        }

        /// <summary>
        /// Fires once, 10 s after End, if the app has not stopped; System.Timers raises this off
        /// the UI thread, and the resulting content change reaches CheckApps through the
        /// marshalling handler.
        /// </summary>
        private void _unloadTimer_Elapsed(Object sender, ElapsedEventArgs e)
        {
            _core.Content.Kill(_appId);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // A closed screen no longer follows the games.
            _core.Content.ContentChanged -= Content_OnContentChanged;
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            panelMain = new Panel();
            buttonLaunch = new Button();
            buttonKill = new Button();
            buttonTerm = new Button();
            panelStatus = new Panel();
            labelStatus = new Label();
            labelTitle = new Label();
            panelMain.SuspendLayout();
            panelStatus.SuspendLayout();
            SuspendLayout();
            // 
            // panelMain
            // 
            panelMain.Controls.Add(buttonLaunch);
            panelMain.Controls.Add(buttonKill);
            panelMain.Controls.Add(buttonTerm);
            panelMain.Location = new Point(3, 138);
            panelMain.Name = "panelMain";
            panelMain.Size = new Size(469, 89);
            panelMain.TabIndex = 24;
            // 
            // buttonLaunch
            // 
            buttonLaunch.Location = new Point(3, 3);
            buttonLaunch.Name = "buttonLaunch";
            buttonLaunch.Size = new Size(150, 80);
            buttonLaunch.TabIndex = 25;
            buttonLaunch.Text = "Launch";
            buttonLaunch.UseVisualStyleBackColor = true;
            buttonLaunch.Click += buttonLaunch_Click;
            // 
            // buttonKill
            // 
            buttonKill.Enabled = false;
            buttonKill.Location = new Point(315, 3);
            buttonKill.Name = "buttonKill";
            buttonKill.Size = new Size(150, 80);
            buttonKill.TabIndex = 24;
            buttonKill.Text = "Kill";
            buttonKill.UseVisualStyleBackColor = true;
            buttonKill.Click += buttonKill_Click;
            // 
            // buttonTerm
            // 
            buttonTerm.Enabled = false;
            buttonTerm.Location = new Point(159, 3);
            buttonTerm.Name = "buttonTerm";
            buttonTerm.Size = new Size(150, 80);
            buttonTerm.TabIndex = 23;
            buttonTerm.Text = "Term";
            buttonTerm.UseVisualStyleBackColor = true;
            buttonTerm.Click += buttonTerm_Click;
            // 
            // panelStatus
            // 
            panelStatus.Controls.Add(labelStatus);
            panelStatus.Controls.Add(labelTitle);
            panelStatus.Location = new Point(175, 20);
            panelStatus.Name = "panelStatus";
            panelStatus.Size = new Size(156, 88);
            panelStatus.TabIndex = 26;
            // 
            // labelStatus
            // 
            labelStatus.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            labelStatus.Location = new Point(48, 43);
            labelStatus.Name = "labelStatus";
            labelStatus.Size = new Size(67, 13);
            labelStatus.TabIndex = 26;
            labelStatus.Text = "{labelStatus}";
            labelStatus.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // labelTitle
            // 
            labelTitle.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            labelTitle.Location = new Point(48, 17);
            labelTitle.Name = "labelTitle";
            labelTitle.Size = new Size(65, 13);
            labelTitle.TabIndex = 25;
            labelTitle.Text = "DEMO MODE";
            labelTitle.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // UCDemoMode
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(panelStatus);
            Controls.Add(panelMain);
            Name = "UCDemoMode";
            Size = new Size(480, 386);
            Resize += UCDemoMode_Resize;
            panelMain.ResumeLayout(false);
            panelStatus.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
