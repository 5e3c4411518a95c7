/*
 * A service screen that launches external touchscreen tools: a configuration tool, a basic
 * calibration and an advanced calibration. Start copies each tool's program, working folder and
 * arguments from the shell's cabinet into fields, and each button starts its tool through
 * LaunchProcess. While a tool runs, all four buttons stay disabled, so only one process is tracked
 * at a time. When it exits, process_Exited shows the shell again, releases the process and
 * re-enables the buttons on the UI thread.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

using Telririx.Unit.Shell.Interfaces;
using Telririx.Unit.Library;


namespace Telririx.Unit.Mode.Service
{
    public class Touchscreen : UserControl, IModule
    {
        /// <summary>
        /// The controller switches views; the shell supplies the cabinet settings and is hidden
        /// while some tools run.
        /// </summary>
        private IController controller;
        private IShell shell;

        /// <summary>
        /// These fields are filled by Start; a button does nothing while its program field is null.
        /// </summary>
        private string _ConfigurationExe;
        private string _ConfigurationRoot;
        private string _ConfigurationArgs;
        private string _BasicExe;
        private string _BasicRoot;
        private string _BasicArgs;
        private string _AdvancedExe;
        private string _AdvancedRoot;
        private string _AdvancedArgs;
        /// <summary>
        /// Holds the running tool, set in LaunchProcess and cleared in process_Exited.
        /// </summary>
        private Process process;


        public Touchscreen(IController controller)
        {
            InitializeComponent();
            this.Dock = DockStyle.Fill;
            this.controller = controller;
            this.shell = controller.Shell;
        }

        public void Start(object target)
        {
            // Setup GUI display options
            this.labelTitle.Text = "Touchscreen";

            // Driver the advanced utility from those available
            // in the cabinine

            TouchscreenParameters basicParameters = shell.Cabinet.BasicTouchscreenCalibrationParameters;
            // When the cabinet gives null, the fields keep whatever an earlier Start stored, which
            // is null on the first call.
            if (basicParameters != null)
            {
                _BasicExe = basicParameters.ExeName;
                _BasicRoot = basicParameters.WorkingDirectory;
                _BasicArgs = basicParameters.Arguments;
            }

            TouchscreenParameters advancedParameters = shell.Cabinet.AdvancedTouchscreenCalibrationParameters;
            if (advancedParameters != null)
            {
                _AdvancedExe = advancedParameters.ExeName;
                _AdvancedRoot = advancedParameters.WorkingDirectory;
                _AdvancedArgs = advancedParameters.Arguments;
            }

            TouchscreenParameters configurationParameters = shell.Cabinet.TouchscreenConfigurationParameters;
            if (configurationParameters != null)
            {
                _ConfigurationExe = configurationParameters.ExeName;
                _ConfigurationRoot = configurationParameters.WorkingDirectory;
                _ConfigurationArgs = configurationParameters.Arguments;
            }
       }

        public void End()
        {
        }

        private void returnButton_Click(object sender, EventArgs e)
        {
            this.controller.ChangeView("Menu", null);
        }

        /// <summary>
        /// Returns 1 once the process has started and -1 if setting up or starting it throws, so
        /// callers only lock the screen after a successful launch.
        /// </summary>
        private int LaunchProcess(string fileName, string workingDirectory, string arguments)
        {
            int result = -1;
            try
            {
                process = new Process();
                process.StartInfo.FileName = fileName;
                process.StartInfo.WorkingDirectory = workingDirectory;
                process.StartInfo.Arguments = arguments;
                
                // Tell it to launch maximised
                process.StartInfo.WindowStyle = ProcessWindowStyle.Maximized;

                // Exited is raised only when EnableRaisingEvents is true. The handler is attached
                // before Start, so even a tool that quits at once still restores the screen.
                process.EnableRaisingEvents = true;
                process.Exited += new EventHandler(process_Exited);

                process.Start();
                result = 1;
            }
            catch (Exception)
            {
            }
            return result;
        }

        /// <summary>
        /// A parameterless delegate used to marshal UpdateControls onto the UI thread.
        /// </summary>
        private delegate void NullDelegate();

        private void UpdateControls()
        {
            // Exited arrives on a worker thread because no SynchronizingObject is set, so the call
            // is re-sent to the control's own thread before touching buttons.
            if (InvokeRequired)
            {
                Invoke(new NullDelegate(UpdateControls));
                return;
            }

            this.returnButton.Enabled = true;
            this.configurationButton.Enabled = true;
            this.calibrateButton.Enabled = true;
            this.advancedCalibrationButton.Enabled = true;
        }

        /// <summary>
        /// Runs after any of the three tools ends. It calls shell.Show even for the basic
        /// calibration, which never hid the shell, and it nulls process before the buttons are
        /// unlocked.
        /// </summary>
        void process_Exited(object sender, System.EventArgs e)
        {
            shell.Show();
            process.Close();
            process = null;
            UpdateControls();
        }

        private void calibrateButton_Click(object sender, EventArgs e)
        {
            // Unlike the other two tools, the basic calibration leaves the shell visible while it
            // runs.
            if (_BasicExe != null)
            {
                if (LaunchProcess(_BasicExe, _BasicRoot, _BasicArgs) > 0)
                {
                    this.returnButton.Enabled = false;
                    this.configurationButton.Enabled = false;
                    this.calibrateButton.Enabled = false;
                    this.advancedCalibrationButton.Enabled = false;
                }
            }
        }

        private void advancedCalibrationButton_Click(object sender, EventArgs e)
        {
            if (_AdvancedExe != null)
            {
                if (LaunchProcess(_AdvancedExe, _AdvancedRoot, _AdvancedArgs) > 0)
                {
                    // The shell is hidden only after a successful launch; if starting throws, the
                    // screen stays as it was.
                    shell.Hide();
                    this.returnButton.Enabled = false;
                    this.configurationButton.Enabled = false;
                    this.calibrateButton.Enabled = false;
                    this.advancedCalibrationButton.Enabled = false;
                }
            }
        }

        private void configurationButton_Click(object sender, EventArgs e)
        {
            if (_ConfigurationExe != null)
            {
                if (LaunchProcess(_ConfigurationExe, _ConfigurationRoot, _ConfigurationArgs) > 0)
                {
                    shell.Hide();
                    this.returnButton.Enabled = false;
                    this.configurationButton.Enabled = false;
                    this.calibrateButton.Enabled = false;
                    this.advancedCalibrationButton.Enabled = false;
                }
            }
        }

        private IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// The menu panel docks to the bottom at 110 high, and the content panel fills the
        /// remaining 490 of the 800 by 600 control.
        /// </summary>
        private void InitializeComponent()
        {
            this.menuPanel = new System.Windows.Forms.Panel();
            this.returnButton = new System.Windows.Forms.Button();
            this.labelTitle = new System.Windows.Forms.Label();
            this.contentPanel = new System.Windows.Forms.Panel();
            this.advancedCalibrationButton = new System.Windows.Forms.Button();
            this.calibrateButton = new System.Windows.Forms.Button();
            this.configurationButton = new System.Windows.Forms.Button();
            this.menuPanel.SuspendLayout();
            this.contentPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // menuPanel
            // 
            this.menuPanel.BackColor = System.Drawing.Color.SlateGray;
            this.menuPanel.Controls.Add(this.returnButton);
            this.menuPanel.Controls.Add(this.labelTitle);
            this.menuPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.menuPanel.Location = new System.Drawing.Point(0, 490);
            this.menuPanel.Name = "menuPanel";
            this.menuPanel.Size = new System.Drawing.Size(800, 110);
            this.menuPanel.TabIndex = 20;
            // 
            // returnButton
            // 
            this.returnButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.returnButton.BackColor = System.Drawing.SystemColors.Control;
            this.returnButton.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.returnButton.Location = new System.Drawing.Point(630, 15);
            this.returnButton.Name = "returnButton";
            this.returnButton.Size = new System.Drawing.Size(150, 80);
            this.returnButton.TabIndex = 20;
            this.returnButton.Text = "Return";
            this.returnButton.UseVisualStyleBackColor = false;
            this.returnButton.Click += new System.EventHandler(this.returnButton_Click);
            // 
            // labelTitle
            // 
            this.labelTitle.AutoSize = true;
            this.labelTitle.Font = new System.Drawing.Font("Tahoma", 14.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelTitle.ForeColor = System.Drawing.Color.White;
            this.labelTitle.Location = new System.Drawing.Point(20, 41);
            this.labelTitle.Name = "labelTitle";
            this.labelTitle.Size = new System.Drawing.Size(77, 23);
            this.labelTitle.TabIndex = 2;
            this.labelTitle.Text = "{Title}";
            this.labelTitle.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // contentPanel
            // 
            this.contentPanel.Controls.Add(this.configurationButton);
            this.contentPanel.Controls.Add(this.advancedCalibrationButton);
            this.contentPanel.Controls.Add(this.calibrateButton);
            this.contentPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.contentPanel.Location = new System.Drawing.Point(0, 0);
            this.contentPanel.Name = "contentPanel";
            this.contentPanel.Size = new System.Drawing.Size(800, 490);
            this.contentPanel.TabIndex = 22;
            // 
            // advancedCalibrationButton
            // 
            this.advancedCalibrationButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.advancedCalibrationButton.BackColor = System.Drawing.SystemColors.Control;
            this.advancedCalibrationButton.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.advancedCalibrationButton.Location = new System.Drawing.Point(630, 308);
            this.advancedCalibrationButton.Name = "advancedCalibrationButton";
            this.advancedCalibrationButton.Size = new System.Drawing.Size(150, 80);
            this.advancedCalibrationButton.TabIndex = 18;
            this.advancedCalibrationButton.Text = "Advanced Calibration";
            this.advancedCalibrationButton.UseVisualStyleBackColor = false;
            this.advancedCalibrationButton.Click += new System.EventHandler(this.advancedCalibrationButton_Click);
            // 
            // calibrateButton
            // 
            this.calibrateButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.calibrateButton.BackColor = System.Drawing.SystemColors.Control;
            this.calibrateButton.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.calibrateButton.Location = new System.Drawing.Point(630, 394);
            this.calibrateButton.Name = "calibrateButton";
            this.calibrateButton.Size = new System.Drawing.Size(150, 80);
            this.calibrateButton.TabIndex = 19;
            this.calibrateButton.Text = "Calibrate";
            this.calibrateButton.UseVisualStyleBackColor = false;
            this.calibrateButton.Click += new System.EventHandler(this.calibrateButton_Click);
            // 
            // configurationButton
            // 
            this.configurationButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.configurationButton.BackColor = System.Drawing.SystemColors.Control;
            this.configurationButton.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.configurationButton.Location = new System.Drawing.Point(630, 222);
            this.configurationButton.Name = "configurationButton";
            this.configurationButton.Size = new System.Drawing.Size(150, 80);
            this.configurationButton.TabIndex = 17;
            this.configurationButton.Text = "Choose Touchscreen";
            this.configurationButton.UseVisualStyleBackColor = false;
            this.configurationButton.Click += new System.EventHandler(this.configurationButton_Click);
            // 
            // Touchscreen
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.contentPanel);
            this.Controls.Add(this.menuPanel);
            this.Name = "Touchscreen";
            this.Size = new System.Drawing.Size(800, 600);
            this.menuPanel.ResumeLayout(false);
            this.menuPanel.PerformLayout();
            this.contentPanel.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.Panel menuPanel;
        private System.Windows.Forms.Button returnButton;
        private System.Windows.Forms.Label labelTitle;
        private System.Windows.Forms.Panel contentPanel;
        private System.Windows.Forms.Button advancedCalibrationButton;
        private System.Windows.Forms.Button calibrateButton;
        private System.Windows.Forms.Button configurationButton;
    }
}
