/*
 * Builds a control panel of buttons, filtered by privilege, that act on the core: mode changes,
 * display resolution, wallet adjustments, OS tools, cashless and note acceptor simulation, and
 * embedded viewers. The constructor reads the core's privilege level and calls CreateMenuButton
 * once per entry, in order. That method places a button only when its level is at or below the
 * privilege and advances a shared y cursor; the form is then sized from the resulting count. Most
 * click handlers forward straight to the core, its wallet, watchdog or IO devices. The two viewers
 * are created on first use, swapped into the right-hand panel and ended when the form closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Diagnostics;
using System.Management;
using Telririx.Unit.Library;
using Telririx.Unit.Shell.Interfaces;

using Telririx.Unit.Shell;

using Telririx.Unit.Shell.Properties;

namespace Telririx.Unit.Shell
{
	public partial class FormControlPanel : Form
	{
		/// <summary>
		/// Selects which viewer ChangeModuleMode puts into panelMain; None leaves the panel empty
		/// and is the starting state.
		/// </summary>
		enum ModuleMode
		{
			None,
			EventViewer,
			CashStoreViewer,
		}

		#region private fields

		/// <summary>
		/// The core passed to the constructor; almost every handler acts through it.
		/// </summary>
		private Core _core;
		private ModuleMode _moduleMode;
        /// <summary>
        /// Non-null only while a comms viewer window is open; its FormClosed handler resets it, so
        /// at most one exists at a time.
        /// </summary>
        private FormGamesServerViewer _formGameServerViewer;

        private UCEventViewer _ucEventViewer;
		private UCCashStoreViewer _ucCashStoreViewer;

		/// <summary>
		/// Local record of the last watchdog toggle. It starts true and changes only in
		/// buttonToggleWatchdog_Click, so the first click calls Stop.
		/// </summary>
		private bool watchdogEnabled = true;
		/// <summary>
		/// Copied from the core in the constructor before any button is created; CreateMenuButton
		/// compares each button's level against it.
		/// </summary>
		private int privilegeLevel = -1;
		private int buttonHeight = 23;
		/// <summary>
		/// Layout cursor for the next menu button; only y moves, by button height plus ySpacing per
		/// button placed.
		/// </summary>
		private int x; 
		private int y; 
		private const int ySpacing = 5;

        /// <summary>
        /// Non-null while the external network config program launched by LaunchIpConfig is
        /// running; it blocks a second launch.
        /// </summary>
        private System.Diagnostics.Process _ipConfigProcess;
        private CashlessTesterForm _cashlessTesterForm;

        /// <summary>
        /// Number of buttons actually placed; the constructor uses it to size the form.
        /// </summary>
        private int numButtons;

        /// <summary>
        /// Last on/off state this form requested for each of the 32 physical outputs. It is not
        /// read back from the IO layer, so togglePhysical flips whatever this array says.
        /// </summary>
        private bool[] physicalOutputState = new bool[32]; 

        #endregion

        public FormControlPanel(Core core)
		{
			// The designer panels must exist before CreateMenuButton adds buttons to panelMenu.
			InitializeComponent();

            this.Icon = Properties.Resources.TelririxIcon;

            // save reference
			_core = core;

			// initialize dependent fields
			_moduleMode = ModuleMode.None;

            // The viewers stop following the core's events and stores when the panel closes.
            FormClosed += (s, a) =>
            {
                // Ends the viewers only if ChangeModuleMode ever created them; each is started
                // once and kept for the form's lifetime.
                if (_ucEventViewer != null) _ucEventViewer.End();
                if (_ucCashStoreViewer != null) _ucCashStoreViewer.End();
            };

			// get privilege level from core
			privilegeLevel = _core.PrivilegeLevel;

			// Buttons are filtered by level, so the count is tallied as they are placed rather
			// than taken from the number of calls.
			numButtons = 0;

			// start button position
			x = 5;
			// The first button sits at (5, 5); with a 23 pixel height and 5 pixel spacing, the
			// second starts at y = 33.
			y = 5;

			// The level is the minimum privilege that shows the button; calls run in order, so
			// this order is the on-screen order. At privilege 2 the level 1 and level 2 entries
			// give 11 buttons.
			CreateMenuButton( 1, "Comms Viewer",				new EventHandler( buttonGameServerViewer_Click ) );

			CreateMenuButton( 2, "Service Mode",				new EventHandler( buttonServiceMode_Click ) );
			CreateMenuButton( 2, "Live Mode",					new EventHandler( buttonLiveMode_Click ) );
			CreateMenuButton( 2, "Manager Mode",				new EventHandler( buttonManagerMode_Click ) );
			CreateMenuButton( 2, "Collector Mode",				new EventHandler( buttonCollectorMode_Click ) );
			CreateMenuButton( 2, "Service Door Open Mode",		new EventHandler( buttonServiceDoorOpenMode_Click ) );

			CreateMenuButton( 2, "Toggle FullScreen",			new EventHandler( buttonToggleFullScreen_Click ) );

			CreateMenuButton( 2, "800x600",						new EventHandler( set800x600 ) );
            CreateMenuButton(2, "1024x768", new EventHandler(set1024x768));
            CreateMenuButton(2, "1280x1024", new EventHandler(set1280x1024));
            CreateMenuButton(2, "1920x1080", new EventHandler(set1920x1080));


            // Level 3 adds 10 buttons, for 21 in all at privilege 3.
            CreateMenuButton( 3, "Event Viewer",				new EventHandler( buttonEventViewer_Click ) );	
			CreateMenuButton( 3, "CashStore Viewer",			new EventHandler( buttonCashStoreViewer_Click ) );
			CreateMenuButton( 3, "Clear Credit",				new EventHandler( buttonClearCredit_Click ) );
			CreateMenuButton( 3, "Clear Bank",					new EventHandler( buttonClearBank_Click ) );
            CreateMenuButton( 3, "Add Credit",					new EventHandler( buttonAddCredit_Click ) );
			CreateMenuButton( 3, "Add Bank",					new EventHandler( buttonAddBank_Click ) );
			CreateMenuButton( 3, "Boot To Desktop",				new EventHandler( bootToDesktopButton_Click ) );

            CreateMenuButton( 3, "Add Emoney Credit",			new EventHandler( buttonAddECredit_Click ) );
            CreateMenuButton( 3, "Add Emoney Bank",				new EventHandler( buttonAddEBank_Click ) );

			CreateMenuButton( 3, "Toggle AppCursor",			new EventHandler( buttonToggleAppCursor_Click ) );
			
			// Level 4 adds 14 more, for 35 buttons at privilege 4.
			CreateMenuButton( 4, "Enable Task Manager",			new EventHandler( buttonEnableTaskManager_Click ) );
			CreateMenuButton( 4, "Launch Task Manager",			new EventHandler( buttonLaunchTaskManager_Click ) );

			CreateMenuButton( 4, "Throw Exception",				new EventHandler( buttonThrowException_Click ) );

            CreateMenuButton( 4, "Collect Garbage",				new EventHandler( buttonCollectGarbage_Click ) );	
			CreateMenuButton( 4, "Toggle Watchdog",				new EventHandler( buttonToggleWatchdog_Click ) );
			CreateMenuButton( 4, "Create Share",				new EventHandler( buttonCreateShare_Click ) );

            CreateMenuButton( 4, "Test Cashless",				new EventHandler( buttonTestCashless_Click ) );

            CreateMenuButton( 4, "Gpt Register Machine",		new EventHandler( gptStartRegisterMachineButton_Click ) );            
            CreateMenuButton( 4, "Gpt Reset",					new EventHandler( gptResetButton_Click ) );

            CreateMenuButton( 4, "Simulate Note 1 Accepted",	new EventHandler( simulateNote1Accepted_Click ) );
            CreateMenuButton( 4, "Simulate Note 2 Accepted",	new EventHandler( simulateNote2Accepted_Click ) );
            CreateMenuButton( 4, "Simulate Note 3 Accepted",	new EventHandler( simulateNote3Accepted_Click ) );
            CreateMenuButton(4, "Simulate Multiple Notes Accepted", new EventHandler(simulateMultipleNotesAccepted_Click));

            CreateMenuButton(4, "Toggle Epic950 Window",      new EventHandler(toggleEpic950Window_Click)); 


            // calculate form height
            if( numButtons < 20 )
				this.Height = (numButtons * (buttonHeight + ySpacing)) + 50;
			else
				this.Height = (20 * (buttonHeight + ySpacing)) + 50;
		}

		/// <summary>
		/// Adds one button to panelMenu when level &lt;= privilegeLevel, otherwise does nothing, so
		/// a privilege of -1 or 0 shows no buttons and leaves the form 50 pixels high. The height
		/// is capped at 20 buttons: 11 buttons give 11 * 28 + 50 = 358, while 35 give 20 * 28 + 50
		/// = 610. panelMenu auto-scrolls to reach the rest.
		/// </summary>
		private void CreateMenuButton( int level, string caption, EventHandler eventHandler )
		{
			if( level <= this.privilegeLevel )
			{
				Button b = new Button();
				b.Location = new Point( x, y );
				b.Size = new Size( 155, buttonHeight );
				b.Text = caption;
				b.Click += new EventHandler( eventHandler );
				panelMenu.Controls.Add(b);

				// Advancing y only for placed buttons keeps hidden entries from leaving gaps.
				y += b.Height + ySpacing;
				numButtons++;
			}
		}

        /// <summary>
        /// Opens the comms viewer only when none is open and the core has a game server host with a
        /// live instance; otherwise the click does nothing, and an open viewer is not brought
        /// forward.
        /// </summary>
        private void buttonGameServerViewer_Click(object sender, EventArgs e)
        {
            if ((_formGameServerViewer == null) && (_core.GameServerHost != null) && (_core.GameServerHost.Instance != null))
            {
                _formGameServerViewer = new FormGamesServerViewer();
                _formGameServerViewer.Init(_core.GameServerHost);
                // Clearing the field on close lets the next click create a fresh viewer.
                _formGameServerViewer.FormClosed += (s, a) => _formGameServerViewer = null;
                _formGameServerViewer.Show();
            }
		}

        private void buttonIpConfig_Click(object sender, EventArgs e)
		{
			LaunchIpConfig();
		}

		/// <summary>
		/// Starts the external program from the current directory and returns true only when Start
		/// succeeds. It returns false if an instance is already tracked or starting throws, and in
		/// that case the Process is closed and the field cleared.
		/// </summary>
		private bool LaunchIpConfig()
		{
			bool result = false;

			if(_ipConfigProcess == null)
			{
				try
				{
					this._ipConfigProcess = new Process();
                    _ipConfigProcess.StartInfo.FileName = @"SwitchNetConfig.exe";
					_ipConfigProcess.StartInfo.WorkingDirectory = System.Environment.CurrentDirectory;
					// Exited is raised only when EnableRaisingEvents is true; the handler is what
					// clears _ipConfigProcess and allows a later launch.
					_ipConfigProcess.EnableRaisingEvents = true;
					_ipConfigProcess.Exited += new EventHandler(ipConfigProcess_Exited);
					_ipConfigProcess.Start();

					result = true;
				}
				catch(Exception)
				{
					_ipConfigProcess.Close();
					_ipConfigProcess = null;
				}
			}

			return result;
		}

        /// <summary>
        /// Unhooks itself and releases the Process so LaunchIpConfig can start a new one.
        /// </summary>
        private void ipConfigProcess_Exited(object sender, EventArgs e)
		{
			_ipConfigProcess.Exited -= new EventHandler(ipConfigProcess_Exited);
			_ipConfigProcess.Close();
			_ipConfigProcess = null;
		}

        private void buttonThrowException_Click(object sender, EventArgs e)
        {
            throw new Exception("My Exception");
        }

        private void buttonServiceMode_Click(object sender, EventArgs e)
		{
            _core.ChangeMode(ModeSetting.SERVICE);
		}

        private void buttonServiceDoorOpenMode_Click(object sender, EventArgs e)
        {
            _core.ChangeMode(ModeSetting.SERVICEDOOROPEN);
        }

        private void buttonCollectGarbage_Click(object sender, EventArgs e)
		{
			GC.Collect();
		}

        private void buttonLiveMode_Click(object sender, EventArgs e)
		{
            _core.ChangeMode(ModeSetting.LIVE);
		}

        private void buttonDemoMode_Click(object sender, EventArgs e)
		{
            _core.ChangeMode(ModeSetting.DEMO);
		}

        /// <summary>
        /// Flips the core's Cursor flag by reading it back, so the panel keeps no copy of its own.
        /// </summary>
        private void buttonToggleAppCursor_Click(object sender, EventArgs e)
        {
            _core.Cursor = !_core.Cursor;
        }

        private void buttonEnableTaskManager_Click(object sender, EventArgs e)
		{
			Registry.DisableTaskManager(false);
		}

        private void buttonToggleFullScreen_Click(object sender, EventArgs e)
        {
			_core.ToggleFullScreen();
        }

        private void buttonLaunchTaskManager_Click(object sender, EventArgs e)
		{
            Utils.Run(@"taskmgr.exe", null, null, null);
		}

        private void buttonCreateShare_Click(object sender, EventArgs e)
        {
            Utils.Run(@"share.bat", null, null, null);
        }

        /// <summary>
        /// The watchdog is started or stopped to match the new value of watchdogEnabled, not its
        /// actual running state.
        /// </summary>
        private void buttonToggleWatchdog_Click(object sender, EventArgs e)
		{
			watchdogEnabled = !watchdogEnabled;

			if(watchdogEnabled)
				_core.Watchdog.Start();
			else
				_core.Watchdog.Stop();
		}

        private void buttonClearCredit_Click(object sender, EventArgs e)
		{
            _core.Wallet.ClearCredit();
		}

        private void buttonClearBank_Click(object sender, EventArgs e)
		{
            _core.Wallet.ClearBank();
        }

        private void buttonAddCredit_Click(object sender, EventArgs e)
		{
            // Fixed amounts: credit and e-credit add 15, bank and e-bank add 95, in whatever units
            // the wallet uses.
            _core.Wallet.AddCredit(15);
		}

        private void buttonAddBank_Click(object sender, EventArgs e)
		{
            _core.Wallet.AddBank(95);
        }

        private void buttonAddECredit_Click(object sender, EventArgs e)
        {
            _core.Wallet.AddECredit(15);
        }

        private void buttonAddEBank_Click(object sender, EventArgs e)
        {
            _core.Wallet.AddEBank(95);
        }

        /// <summary>
        /// Sets Explorer.exe as the Winlogon shell, then forces a reboot. With a debugger attached
        /// only the registry is changed and no reboot happens.
        /// </summary>
        private void bootToDesktopButton_Click(object sender, EventArgs e)
        {
            // update registry so main shell not called at logon
            Registry.SetWinlogon("Explorer.exe");

            // warm reboot system if not debugging
            if (!Debugger.IsAttached) WindowsController.ExitWindows(RestartOptions.Reboot, true);    
        }
        
        /// <summary>
        /// Does nothing when the requested mode is already current. Otherwise it empties panelMain
        /// and adds the chosen viewer, creating and starting it on first use. Removed viewers stay
        /// in their fields, so switching back re-adds the same running instance and Start is not
        /// called again.
        /// </summary>
        private void ChangeModuleMode(ModuleMode newMode)
        {
            if (_moduleMode != newMode)
            {
                _moduleMode = newMode;

                panelMain.Controls.Clear();

                switch (newMode)
                {
                    case ModuleMode.None:
                        break;
                    case ModuleMode.EventViewer:
						if (_ucEventViewer == null)
						{
							_ucEventViewer = new UCEventViewer(this._core);
							_ucEventViewer.Start(null);
						}

						panelMain.Controls.Add(_ucEventViewer);
                        break;
                    case ModuleMode.CashStoreViewer:
						if (_ucCashStoreViewer == null)
						{
							_ucCashStoreViewer = new UCCashStoreViewer(this._core);
							_ucCashStoreViewer.Start(null);
						}

						panelMain.Controls.Add(_ucCashStoreViewer);
                        break;
                    default:
                        break;
                }
            }
        }

        private void buttonEventViewer_Click(object sender, EventArgs e)
        {
            ChangeModuleMode(ModuleMode.EventViewer);
        }

        private void buttonCashStoreViewer_Click(object sender, EventArgs e)
        {
            ChangeModuleMode(ModuleMode.CashStoreViewer);
        }

        private void buttonManagerMode_Click(object sender, EventArgs e)
        {
            _core.ChangeMode(ModeSetting.MANAGER);
        }

        private void buttonCollectorMode_Click(object sender, EventArgs e)
        {
            _core.ChangeMode(ModeSetting.COLLECTOR);
        }

        /// <summary>
        /// Keeps a single tester window: the first click creates, initialises and shows it, and
        /// later clicks bring the open one to the front.
        /// </summary>
        private void buttonTestCashless_Click(object sender, EventArgs e)
        {
            if (_cashlessTesterForm == null)
            {
                _cashlessTesterForm = new CashlessTesterForm();
                _cashlessTesterForm.Init(_core);
                _cashlessTesterForm.Show();
                _cashlessTesterForm.FormClosed += new FormClosedEventHandler(_cashlessTesterForm_FormClosed);
            }
            else
            {
                _cashlessTesterForm.BringToFront();
            }
        }

        /// <summary>
        /// Detaches the handler and clears the field so the next click builds a new tester.
        /// </summary>
        private void _cashlessTesterForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            _cashlessTesterForm.FormClosed -= new FormClosedEventHandler(_cashlessTesterForm_FormClosed);

            _cashlessTesterForm = null;
        }

        /// <summary>
        /// Sends registration to every IO device that implements the GPT SSU controller interface.
        /// The configuration is fetched from the core once per matching controller, and other
        /// devices are skipped.
        /// </summary>
        private void gptStartRegisterMachineButton_Click(object sender, EventArgs e)
        {            
           foreach (var device in _core.IO.Devices)
            {
                IGptSsuCashlessController controller = device as IGptSsuCashlessController;
                if (controller != null)
                {
                    GptSsuConfiguration config = _core.GetGptSsuConfiguration();                    
                    controller.StartRegistration( config );
                }
            }
        }

        private void gptResetButton_Click(object sender, EventArgs e)
        {            
            foreach (var device in _core.IO.Devices)
            {
                IGptSsuCashlessController controller = device as IGptSsuCashlessController;
                if (controller != null)
                {
                    controller.Reset();
                }
            }
        }

        /// <summary>
        /// Only the primary screen's result is checked, and a failure is posted as a warning event;
        /// the secondary screen, when present, is set the same way and its result is ignored. The
        /// three handlers below follow the same pattern with their own sizes.
        /// </summary>
        private void set800x600(object sender, EventArgs e)
        {
            if (!Windows.SetDisplayResolution( _core.PrimaryScreen.DeviceName, 800, 600, 0 ))
                ReportResolutionNotSet(800, 600);

            if (_core.SecondaryScreen != null)
            {
                Windows.SetDisplayResolution( _core.SecondaryScreen.DeviceName, 800, 600, 0 );
            }
        }

        private void set1024x768(object sender, EventArgs e)
        {
            if (!Windows.SetDisplayResolution(_core.PrimaryScreen.DeviceName, 1024, 768, 0))
                ReportResolutionNotSet(1024, 768);

            if (_core.SecondaryScreen != null)
            {
                Windows.SetDisplayResolution(_core.SecondaryScreen.DeviceName, 1024, 768, 0);
            }
        }

        private void set1280x1024(object sender, EventArgs e)
        {
            if (!Windows.SetDisplayResolution(_core.PrimaryScreen.DeviceName, 1280, 1024, 0))
                ReportResolutionNotSet(1280, 1024);

            if (_core.SecondaryScreen != null)
            {
                Windows.SetDisplayResolution(_core.SecondaryScreen.DeviceName, 1280, 1024, 0);
            }
        }

        private void set1920x1080(object sender, EventArgs e)
        {
            if (!Windows.SetDisplayResolution(_core.PrimaryScreen.DeviceName, 1920, 1080, 0))
                ReportResolutionNotSet(1920, 1080);

            if (_core.SecondaryScreen != null)
            {
                Windows.SetDisplayResolution(_core.SecondaryScreen.DeviceName, 1920, 1080, 0);
            }
        }

        /// <summary>
        /// The display's resolution is set through the Windows API only.
        /// </summary>
        private void ReportResolutionNotSet(int width, int height)
        {
            // On Windows NT the suffix is empty, so a 1024x768 failure reads "Display resolution
            // 1024x768 not set"; on any other platform ": Windows only" is appended.
            _core.CreateCoreEvent(new CoreEvent { Category = CoreCategory.WARNING, Source = CoreSource.CORE,
                Message = string.Format("Display resolution {0}x{1} not set{2}", width, height, Environment.OSVersion.Platform == PlatformID.Win32NT ? string.Empty : ": Windows only") });
        }

        /// <summary>
        /// Pushes an accepted-item event with value 1 for the first matching note device straight
        /// into the current play mode, bypassing the device. Nothing happens if no such device
        /// exists or GetPlayMode returns null.
        /// </summary>
        private void simulateNote1Accepted_Click(object sender, EventArgs e)
        {
            IDevice note = FindNoteAcceptorDevice();
                        
            if (note != null)
            {
                ItemAcceptedArgs args = new ItemAcceptedArgs(note, 1);

                _core.GetPlayMode()?.ItemAccepted(this, args);
            }
        }

        private void simulateNote2Accepted_Click(object sender, EventArgs e)
        {
            IDevice note = FindNoteAcceptorDevice();

            if (note != null)
            {
                ItemAcceptedArgs args = new ItemAcceptedArgs(note, 2);
            
                _core.GetPlayMode()?.ItemAccepted(this, args);
            }
        }

        private void simulateNote3Accepted_Click(object sender, EventArgs e)
        {
            IDevice note = FindNoteAcceptorDevice();

            if (note != null)
            {
                ItemAcceptedArgs args = new ItemAcceptedArgs(note, 3);

                _core.GetPlayMode()?.ItemAccepted(this, args);
            }
        }

        /// <summary>
        /// Dispatches the same value 2 args four times in a row. GetPlayMode is queried before each
        /// dispatch, so a null play mode skips that dispatch only.
        /// </summary>
        private void simulateMultipleNotesAccepted_Click(object sender, EventArgs e)
        {
            IDevice note = FindNoteAcceptorDevice();

            if (note != null)
            {
                ItemAcceptedArgs args = new ItemAcceptedArgs(note, 2);

                _core.GetPlayMode()?.ItemAccepted(this, args);
                _core.GetPlayMode()?.ItemAccepted(this, args);
                _core.GetPlayMode()?.ItemAccepted(this, args);
                _core.GetPlayMode()?.ItemAccepted(this, args);
            }
        }



        #region physical io's

        /// <summary>
        /// Drives all 32 outputs on and records each as on, so later toggles start from on.
        /// </summary>
        private void buttonPhysicalOn_Click(object sender, EventArgs e)
        {
            for (int i = 0; i < 32; i++)
            {
                physicalOutputState[i] = true;
                _core.IO.SetPhysicalOutput(i);
            }
        }

        private void buttonPhysicalOff_Click(object sender, EventArgs e)
        {
            for (int i = 0; i < 32; i++)
            {
                physicalOutputState[i] = false;
                _core.IO.UnsetPhysicalOutput(i);
            }
        }

        /// <summary>
        /// Flips one output based on the recorded state. The index must be 0 to 31, the size of
        /// physicalOutputState.
        /// </summary>
        private void togglePhysical(int i)
        {
            if (physicalOutputState[i])
            {
                physicalOutputState[i] = false;
                _core.IO.UnsetPhysicalOutput(i);
            }
            else
            {
                physicalOutputState[i] = true;
                _core.IO.SetPhysicalOutput(i);
            }
        }
        
        private void buttonPhysicalToggle17_Click(object sender, EventArgs e)
        {
            togglePhysical(17);                      
        }

        private void buttonPhysicalToggle18_Click(object sender, EventArgs e)
        {
            togglePhysical(18);                        
        }

        private void buttonPhysicalToggle19_Click(object sender, EventArgs e)
        {
            togglePhysical(19);           
        }

        private void buttonPhysicalToggle20_Click(object sender, EventArgs e)
        {
            togglePhysical(20);           
        }

        private void buttonPhysicalToggle21_Click(object sender, EventArgs e)
        {
            togglePhysical(21);
        }

        private void buttonPhysicalToggle22_Click(object sender, EventArgs e)
        {
            togglePhysical(22);
        }

        private void buttonPhysicalToggle23_Click(object sender, EventArgs e)
        {
            togglePhysical(23);  
        }

        private void buttonPhysicalToggle24_Click(object sender, EventArgs e)
        {
            togglePhysical(24);
        }

        private void buttonPhysicalToggle25_Click(object sender, EventArgs e)
        {
            togglePhysical(25);         
        }

        private void buttonPhysicalToggle26_Click(object sender, EventArgs e)
        {
            togglePhysical(26); 
        }

        private void buttonPhysicalToggle27_Click(object sender, EventArgs e)
        {
            togglePhysical(27);           
        }

        #endregion

        private void buttonNoAction_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Turns all 32 outputs off first, then sets only 21 and 24, so the result does not depend
        /// on the earlier state.
        /// </summary>
        private void buttonPhysicalRedOn_Click(object sender, EventArgs e)
        {
			for (int i = 0; i < 32; i++)
			{
				physicalOutputState[i] = false;
				_core.IO.UnsetPhysicalOutput(i);
			}

			physicalOutputState[21] = true;
			physicalOutputState[24] = true;

			_core.IO.SetPhysicalOutput(21);
			_core.IO.SetPhysicalOutput(24);
        }

        /// <summary>
        /// Returns the first device, in the IO layer's order, that is an acceptor of one of the two
        /// listed models, or null when none matches; the simulate handlers rely on null to do
        /// nothing.
        /// </summary>
        private IDevice FindNoteAcceptorDevice()
        { 
            foreach (var device in _core.IO.Devices)
            {
                IAcceptor acceptor = device as IAcceptor;

                if (acceptor != null)
                {
                    // note recycler or note acceptor
                    if (acceptor.Model == DeviceModel.ITL_NV11 || acceptor.Model == DeviceModel.EFCO_NOTERECYCLER)
                    {
                        return device;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Delegates entirely to the core's toggle; the panel tracks no window state here.
        /// </summary>
        private void toggleEpic950Window_Click(object sender, EventArgs e)
        {
            _core.ToggleEpic950Window();
        }
    }
}
