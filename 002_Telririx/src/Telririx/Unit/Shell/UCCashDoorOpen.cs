/*
 * Fills the screen while the cash door is open and watches the IO inputs from Start onwards. On
 * each input change it ends the mode with MATCHINPUTS once the core no longer requires
 * CASHDOOROPEN. Otherwise, when the cabinet's CalibrateSWClosed check passes on the current
 * inputs, it starts the cabinet's touchscreen calibration program. The process field holds the
 * running program, which blocks a second launch until its Exited event clears the field.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Shell
{
    public partial class UCCashDoorOpen : UserControl
    {
        // Events
        public event ModeEndedHandler ModeEnded;

        // Private Fields
        private Core _core;
        private System.Diagnostics.Process process;
        private IContainer components;
        private Label labelTitle;

        // Constructor
        public UCCashDoorOpen(Core core)
        {
            _core = core;
            InitializeComponent();
            this.Dock = DockStyle.Fill;
        }

        private void UCCashDoorOpen_Resize(object sender, EventArgs e)
        {
            labelTitle.Location = new Point((this.Width - labelTitle.Width) / 2, this.Height / 2);
        }

        public void Start()
        {
            _core.IO.InputsChanged += new InputsChangedHandler(IO_InputsChanged);
        }

        private void IO_InputsChanged(object sender, InputsChangedEventArgs args)
        {
            // Checked first, so leaving the mode takes priority over launching.
            if (_core.ModeRequired() != ModeSetting.CASHDOOROPEN)
            {
                End(ModeSetting.MATCHINPUTS);
            }
            else
            {
                // The process == null test keeps repeated input changes from starting another
                // copy, and a null parameter set launches nothing.
                if (_core.Cabinet.CalibrateSWClosed(_core.IO.GetInputs()) && (process == null))
                {
                    TouchscreenParameters parms = _core.Cabinet.BasicTouchscreenCalibrationParameters;
                    if (parms != null)
                    {
                        LaunchProcess(parms.ExeName, parms.WorkingDirectory, parms.Arguments);
                    }
                }

            }
        }

        public void End(ModeSetting newMode)
        {
            // Removes the handler added in Start; a new delegate on the same method and instance
            // matches it.
            _core.IO.InputsChanged -= new InputsChangedHandler(IO_InputsChanged);
            if (ModeEnded != null) ModeEnded(this, newMode);
        }

        //Load a process, as defined by our config parameters
        private int LaunchProcess(string fileName, string workingDirectory, string arguments)
        {
            // Returns 1 when the program was started or one is already running, and -1 when
            // starting threw; the exception is reported to the core under the TestTouchscreen
            // name.
            int result = -1;


            try
            {
                if (process == null)
                {
                    process = new System.Diagnostics.Process();
                    process.StartInfo.FileName = fileName;
                    process.StartInfo.WorkingDirectory = workingDirectory;
                    process.StartInfo.Arguments = arguments;
                    process.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Maximized;
                    process.EnableRaisingEvents = true;                    // Enable raising events because Process does not raise events by default.
                    process.Exited += new EventHandler(process_Exited);  // Register a event handler that will be notified when this process exits.
                    process.Start();
                }
                result = 1;
            }
            catch (Exception e)
            {
                _core.CreateCoreException("TestTouchscreen", e);
            }

            return result;
        }

        /// <summary>
        /// Runs when the launched program exits, possibly off the UI thread. It detaches, closes
        /// and clears the process so that the next qualifying input change can launch the program
        /// again.
        /// </summary>
        private void process_Exited(object sender, EventArgs e)
        {
            process.Exited -= new EventHandler(process_Exited);
            process.Close();
            process = null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.labelTitle = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // labelTitle
            // 
            this.labelTitle.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.labelTitle.AutoSize = true;
            this.labelTitle.Location = new System.Drawing.Point(145, 176);
            this.labelTitle.Name = "labelTitle";
            this.labelTitle.Size = new System.Drawing.Size(86, 13);
            this.labelTitle.TabIndex = 4;
            this.labelTitle.Text = "Cash Door Open";
            // 
            // UCCashDoorOpen
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.labelTitle);
            this.Name = "UCCashDoorOpen";
            this.Size = new System.Drawing.Size(370, 365);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
