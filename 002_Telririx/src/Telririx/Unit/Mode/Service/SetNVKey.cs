/*
 * Service screen that collects a key on an on-screen keypad, saves it in the shell settings and
 * sends it to the acceptor passed to Start. Start wires up the keypad, a one-shot timer and the
 * acceptor's status event. Keypad clicks edit the text box. Set saves the key and, if the acceptor
 * accepts it, locks the screen and starts a 10-second timer. Whichever comes first, a status
 * change or the timer expiring, reports the outcome and re-enables the controls. End removes the
 * acceptor and timer subscriptions and clears the main panel.
 */
using System;
using System.Windows.Forms;
using Telririx.Unit.Shell.Interfaces;
using Timer = System.Timers.Timer;
using ElapsedEventHandler = System.Timers.ElapsedEventHandler;
using ElapsedEventArgs = System.Timers.ElapsedEventArgs;

namespace Telririx.Unit.Mode.Service
{
    public partial class SetNVKey : UserControl, IModule
    {
        private IController controller;
        private IShell shell;
        private IIO io;

        /// <summary>
        /// One-shot timeout for a pending key set: AutoReset is false, so Elapsed fires once per
        /// Start, and a status change from the acceptor stops it.
        /// </summary>
        private Timer _timer;

		/// <summary>
		/// Stays null when Start was not given an acceptor; SetKey then returns -1 after it has
		/// still saved the key.
		/// </summary>
		private IAcceptor acceptor;

        #region Properties
		#endregion

		#region Constructor
        public SetNVKey(IController controller)
        {
            InitializeComponent();

            this.Dock = DockStyle.Fill;

            this.controller = controller;
            this.shell = controller.Shell;
            this.io = shell.IO;
        }
        #endregion

        #region IModule

        /// <summary>
        /// The target must be an IAcceptor for Set to reach a device; anything else, null included,
        /// leaves acceptor null.
        /// </summary>
        public void Start(object target)
        {
            labelTitle.Text = "Set BNV Key";
            labelPrompt.Text = "Please enter the acceptor's security key";

            _timer = new Timer();
            _timer.AutoReset = false;
            _timer.Elapsed += _timer_Elapsed;

            ucKeypadMain.Clicked += ucKeypadMain_Clicked;

			if (target is IAcceptor)
            {
				acceptor = (IAcceptor)target;
				acceptor.DeviceStatusChanged += acceptor_DeviceStatusChanged;
            }
            else
            {
                acceptor = null;
            }
        }

        public void End()
        {
			if (acceptor != null)
			{
				acceptor.DeviceStatusChanged -= acceptor_DeviceStatusChanged;
			}

            _timer.Elapsed -= _timer_Elapsed;

            panelMain.Controls.Clear();
        }

        #endregion

		#region Event Handlers

        #region Form
        private void buttonReturn_Click(object sender, EventArgs e)
        {
            controller.ChangeView("Peripherals", null);
        }

		/// <summary>
		/// With width 700 and keypad width 327, Left = (700 - 327) / 2 = 186 under integer
		/// division.
		/// </summary>
		private void UCSetNVKey_Resize(object sender, EventArgs e)
		{
			// Centre the keypad
            panelKeypad.Left = (Width - panelKeypad.Width) / 2;
		}
        #endregion

        #region Keypad

        void ucKeypadMain_Clicked(object sender, EventArgs e)
        {
            // Keypad events may arrive off the UI thread, so the handler re-invokes itself on the
            // control's thread before it touches the text box.
            if (InvokeRequired)
            {
                Invoke(new EventHandler(ucKeypadMain_Clicked), new object[] { sender, e });
                return;
            }

            this.HandleKey(((Keypad)sender).LastKey());
        }
        /// <summary>
        /// Keys are told apart by their text: a one-character key is appended, DEL drops the last
        /// character, CLR empties the box, and Enter or any other longer key does nothing. For
        /// example, 1, 2, DEL leaves "1".
        /// </summary>
        private void HandleKey(string key)
        {
            if (key == "Enter")
            {
                ;
            }
            else if (key.Length == 1)
            {
                // A character - add it to any existing character in the buffer
                textBoxKey.Text += key;
            }
            else if (key == "DEL")
            {
                // Remove the right most character
                if (textBoxKey.Text.Length > 0)
                {
                    textBoxKey.Text = textBoxKey.Text.Remove(textBoxKey.Text.Length - 1, 1);
                }
            }
            else if (key == "CLR")
            {
                // clear the buffer
                textBoxKey.Text = "";
            }
        }
		#endregion 

        private void buttonSet_Click(object sender, EventArgs e)
        {
            // An empty box makes the button do nothing, not even change the prompt.
            if (!string.IsNullOrEmpty(textBoxKey.Text))
            {
                labelPrompt.Text = "Attempting to set key ... Please wait";
                buttonReturn.Enabled = false;
                buttonSet.Enabled = false;
                panelKeypad.Enabled = false;

                // Only 1 (the acceptor took the key) counts as success. Both 0 (rejected) and -1
                // (no acceptor) show the invalid-key message and unlock the screen.
                if (SetKey(textBoxKey.Text) > 0)
                {
                    _timer.Interval = 10000; // 10 seconds
                    _timer.Start();
                }
                else
                {
                    labelPrompt.Text = "The key you entered was invalid ... please correct and try again";

                    buttonReturn.Enabled = true;
                    buttonSet.Enabled = true;
                    panelKeypad.Enabled = true;
                }
            }
        }

        private int SetKey(string key)
        {
            // The key is saved before the acceptor is checked, so it stays in settings even when
            // the result is 0 or -1.
            shell.Settings.Set("BNVKey", key);
            shell.Settings.SaveChanges();

            if (acceptor == null)
            {
                return -1; // Failed because no acceptor
            }
            
            if (acceptor.SetEncryptionKey(key))
            {
                return 1;
            }

            return 0;
        }

        #endregion Event Handlers

        #region Timer

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a pool thread, so the handler marshals itself onto
        /// the UI thread before it changes any control.
        /// </summary>
        void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new ElapsedEventHandler(_timer_Elapsed), new object[] { sender, e });
            }
            else
            {
                labelPrompt.Text = "Operation timed out ... please try again";

                buttonReturn.Enabled = true;
                buttonSet.Enabled = true;
                panelKeypad.Enabled = true;
            }
        }

        #endregion Timer

		void acceptor_DeviceStatusChanged(object sender)
		{
			IAcceptor acceptor = (IAcceptor)sender;
			// The timer is stopped first so a late timeout cannot overwrite the status text. After
			// the marshal the call runs again, and stopping an already stopped timer changes
			// nothing.
			_timer.Stop();

			if (this.InvokeRequired)
			{
                Invoke(new DeviceStatusChangedHandler(this.acceptor_DeviceStatusChanged), new object[] { sender });
			}
			else
			{
				labelPrompt.Text = "Acceptor status ... " + acceptor.Status.ToString();

				buttonReturn.Enabled = true;
				buttonSet.Enabled = true;
				panelKeypad.Enabled = true;
			}
		}

    }
}
