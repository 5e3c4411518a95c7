/*
 * Full-screen control shown while a handpay is pending. Start subscribes to the core IO
 * InputsChanged event and shows the current bank. End removes that subscription and raises
 * ModeEnded with the next mode. The mode ends with MATCHINPUTS when the Cancel button is pressed
 * or when the inputs no longer require LIVE mode.
 */
using System;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Shell
{
    public class UCHandpayMode : System.Windows.Forms.UserControl
    {
        public event ModeEndedHandler ModeEnded;

        Core _core;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Panel statusPanel;
        private System.Windows.Forms.Label labelStatus;
        private System.Windows.Forms.Label labelTitle;
        private System.Windows.Forms.Panel mainPanel;
        private System.Windows.Forms.Button cancelButton;

        public UCHandpayMode(Core core)
        {
            _core = core;

            InitializeComponent();

            this.Dock = System.Windows.Forms.DockStyle.Fill;
        }

        /// <summary>
        /// Centres the status panel in the control and places the button panel directly below it.
        /// </summary>
        private void UCHandpayMode_Resize(object sender, EventArgs e)
        {
            statusPanel.Location = new System.Drawing.Point((this.Width - statusPanel.Width)/2, (this.Height - statusPanel.Height)/2);
            mainPanel.Location = new System.Drawing.Point((this.Width - mainPanel.Width)/2, statusPanel.Bottom);
        }

        public void Start()
        {
            System.Diagnostics.Trace.WriteLine("Start","HandpayMode");

            // The subscription lasts until End removes it. End builds a new delegate for the same
            // method, which delegate equality treats as the one added here.
            _core.IO.InputsChanged += new InputsChangedHandler(IO_InputsChanged);

            UpdateGUI();
        }

        private delegate void NullDelegate();
        private void UpdateGUI()
        {
            // When called from another thread, this method re-runs itself on the control's thread,
            // since labels may only be changed there.
            if(this.InvokeRequired)
            {
                this.Invoke(new NullDelegate(UpdateGUI));
                return;
            }

            WalletState walletState = _core.Wallet.GetWalletState();

            labelTitle.Text = "Handpay Required - Please call an attendant to collect your winnings";
            // Bank is in hundredths: 12345 shows as 123.45 in the current culture's currency
            // format.
            labelStatus.Text = String.Format("Handpay {0:C}",walletState.Bank/100.0);
        }

        private void IO_InputsChanged(object sender, InputsChangedEventArgs args)
        {
            // if the hw inputs don't require LIVE mode... end the mode
            if (_core.ModeRequired() != ModeSetting.LIVE)
            {
                End(ModeSetting.MATCHINPUTS);
            }
        }

        public void End(ModeSetting newMode)
        {
            System.Diagnostics.Trace.WriteLine("End", "HandpayMode");

            _core.IO.InputsChanged -= new InputsChangedHandler(IO_InputsChanged);

            if (ModeEnded != null)
            {
                ModeEnded(this, newMode);
            }
        }

        private void cancelButton_Click(object sender, EventArgs e)
        {
            End(ModeSetting.MATCHINPUTS);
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
            this.statusPanel = new System.Windows.Forms.Panel();
            this.labelStatus = new System.Windows.Forms.Label();
            this.labelTitle = new System.Windows.Forms.Label();
            this.mainPanel = new System.Windows.Forms.Panel();
            this.cancelButton = new System.Windows.Forms.Button();
            this.statusPanel.SuspendLayout();
            this.mainPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // statusPanel
            // 
            this.statusPanel.Controls.Add(this.labelStatus);
            this.statusPanel.Controls.Add(this.labelTitle);
            this.statusPanel.Location = new System.Drawing.Point(152, 197);
            this.statusPanel.Name = "statusPanel";
            this.statusPanel.Size = new System.Drawing.Size(405, 88);
            this.statusPanel.TabIndex = 26;
            // 
            // labelStatus
            // 
            this.labelStatus.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.labelStatus.Location = new System.Drawing.Point(48, 43);
            this.labelStatus.Name = "labelStatus";
            this.labelStatus.Size = new System.Drawing.Size(316, 13);
            this.labelStatus.TabIndex = 26;
            this.labelStatus.Text = "{labelStatus}";
            this.labelStatus.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // labelTitle
            // 
            this.labelTitle.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.labelTitle.Location = new System.Drawing.Point(31, 15);
            this.labelTitle.Name = "labelTitle";
            this.labelTitle.Size = new System.Drawing.Size(354, 13);
            this.labelTitle.TabIndex = 25;
            this.labelTitle.Text = "{labelTitle}";
            this.labelTitle.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // mainPanel
            // 
            this.mainPanel.Controls.Add(this.cancelButton);
            this.mainPanel.Location = new System.Drawing.Point(120, 317);
            this.mainPanel.Name = "mainPanel";
            this.mainPanel.Size = new System.Drawing.Size(470, 91);
            this.mainPanel.TabIndex = 27;
            // 
            // cancelButton
            // 
            this.cancelButton.Location = new System.Drawing.Point(159, 3);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(150, 80);
            this.cancelButton.TabIndex = 23;
            this.cancelButton.Text = "Cancel";
            this.cancelButton.UseVisualStyleBackColor = true;
            this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
            // 
            // UCHandpayMode
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.mainPanel);
            this.Controls.Add(this.statusPanel);
            this.Name = "UCHandpayMode";
            this.Size = new System.Drawing.Size(700, 599);
            this.Resize += new System.EventHandler(this.UCHandpayMode_Resize);
            this.statusPanel.ResumeLayout(false);
            this.mainPanel.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
