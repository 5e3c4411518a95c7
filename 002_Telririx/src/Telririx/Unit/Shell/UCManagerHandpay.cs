/*
 * Manager menu page that pays out the whole bank by hand. Start takes the Core from the owning
 * UCManagerMode and draws the bank. The Hand Pay button moves the bank into the handpay record,
 * and Cancel, relabelled OK after a payment, returns to the menu.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Shell
{
    public class UCManagerHandpay : UserControl, IModule
    {
        UCManagerMode ucMain;
        Core core;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Panel panelHeader;
        private System.Windows.Forms.Button handpayButton;
        private System.Windows.Forms.Label labelTitle;
        private System.Windows.Forms.Panel panelMain;
        private System.Windows.Forms.Label promptLabel;
        private System.Windows.Forms.Button cancelButton;
        private System.Windows.Forms.Label bankLabel;

        public UCManagerHandpay(UCManagerMode ucMain)
        {
            this.ucMain = ucMain;
            InitializeComponent();
            Dock = DockStyle.Fill;
        }

        public void Start(object target)
        {
            labelTitle.Text = "Hand Pay";
            cancelButton.Text = "Cancel";

            core = ucMain.GetCore();
            Draw();
        }

        public void End()
        {
        }

        /// <summary>
        /// The bank is read before ClearBank, so the amount recorded, saved and sent is the balance
        /// before clearing; the wallet is opened before these steps and closed after them.
        /// </summary>
        private void handpayButton_Click(object sender, EventArgs e)
        {
            core.Wallet.Open(false);
            int bank = core.Wallet.GetWalletState().Bank;
            core.Wallet.ClearBank();
            core.Blackbox.HandPayAdd(bank);
            core.Blackbox.Save();

            // Dataport Handpay Message
            if (core.Dataport != null)
            {
                // Sent only when a Dataport exists; the handpay is already saved either way.
                core.Dataport.SendHandPay(bank);
            }

            core.Wallet.Close();
            // Draw now sees a zero bank and disables Hand Pay, then its prompt is replaced with
            // the paid amount, so a bank of 2550 shows Paid 25.50 in currency format.
            Draw();
            promptLabel.Text = string.Format("Paid {0:C}. Press OK to finish", (decimal)bank / 100m);
            cancelButton.Text = "OK";
        }

        private void Draw()
        {
            WalletState walletState = core.Wallet.GetWalletState();
            bankLabel.Text = string.Format(@"Bank {0:C}", (decimal)walletState.Bank / 100m);

            // A zero or negative bank leaves nothing to pay, so the button is disabled.
            if (walletState.Bank > 0)
            {
                promptLabel.Text = string.Format(@"Please press 'Hand Pay' button when bank is paid");
                handpayButton.Enabled = true;
            }
            else
            {
                promptLabel.Text = string.Format(@"Nothing to Pay");
                handpayButton.Enabled = false;
            }
        }

        private void cancelButton_Click(object sender, EventArgs e)
        {
            ucMain.ChangeModuleMode(UCManagerMode.ModuleMode.Menu, null);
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
            this.panelHeader = new System.Windows.Forms.Panel();
            this.cancelButton = new System.Windows.Forms.Button();
            this.handpayButton = new System.Windows.Forms.Button();
            this.labelTitle = new System.Windows.Forms.Label();
            this.panelMain = new System.Windows.Forms.Panel();
            this.promptLabel = new System.Windows.Forms.Label();
            this.bankLabel = new System.Windows.Forms.Label();
            this.panelHeader.SuspendLayout();
            this.panelMain.SuspendLayout();
            this.SuspendLayout();
            // 
            // panelHeader
            // 
            this.panelHeader.BackColor = System.Drawing.Color.SlateGray;
            this.panelHeader.Controls.Add(this.cancelButton);
            this.panelHeader.Controls.Add(this.handpayButton);
            this.panelHeader.Controls.Add(this.labelTitle);
            this.panelHeader.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panelHeader.Location = new System.Drawing.Point(0, 489);
            this.panelHeader.Name = "panelHeader";
            this.panelHeader.Size = new System.Drawing.Size(700, 110);
            this.panelHeader.TabIndex = 30;
            // 
            // cancelButton
            // 
            this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.cancelButton.BackColor = System.Drawing.SystemColors.Control;
            this.cancelButton.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.cancelButton.Location = new System.Drawing.Point(530, 15);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(150, 80);
            this.cancelButton.TabIndex = 15;
            this.cancelButton.Text = "Cancel";
            this.cancelButton.UseVisualStyleBackColor = false;
            this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
            // 
            // handpayButton
            // 
            this.handpayButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.handpayButton.BackColor = System.Drawing.SystemColors.Control;
            this.handpayButton.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.handpayButton.Location = new System.Drawing.Point(374, 15);
            this.handpayButton.Name = "handpayButton";
            this.handpayButton.Size = new System.Drawing.Size(150, 80);
            this.handpayButton.TabIndex = 14;
            this.handpayButton.Text = "Hand Pay";
            this.handpayButton.UseVisualStyleBackColor = false;
            this.handpayButton.Click += new System.EventHandler(this.handpayButton_Click);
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
            // panelMain
            // 
            this.panelMain.Controls.Add(this.bankLabel);
            this.panelMain.Controls.Add(this.promptLabel);
            this.panelMain.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panelMain.Location = new System.Drawing.Point(0, 41);
            this.panelMain.Name = "panelMain";
            this.panelMain.Size = new System.Drawing.Size(700, 448);
            this.panelMain.TabIndex = 31;
            // 
            // promptLabel
            // 
            this.promptLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.promptLabel.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.promptLabel.Location = new System.Drawing.Point(24, 282);
            this.promptLabel.Name = "promptLabel";
            this.promptLabel.Size = new System.Drawing.Size(656, 19);
            this.promptLabel.TabIndex = 29;
            this.promptLabel.Text = "{Prompt}";
            this.promptLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // bankLabel
            // 
            this.bankLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.bankLabel.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bankLabel.Location = new System.Drawing.Point(22, 215);
            this.bankLabel.Name = "bankLabel";
            this.bankLabel.Size = new System.Drawing.Size(656, 19);
            this.bankLabel.TabIndex = 30;
            this.bankLabel.Text = "{Bank}";
            this.bankLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // UCManagerHandpay
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.panelMain);
            this.Controls.Add(this.panelHeader);
            this.Name = "UCManagerHandpay";
            this.Size = new System.Drawing.Size(700, 599);
            this.panelHeader.ResumeLayout(false);
            this.panelHeader.PerformLayout();
            this.panelMain.ResumeLayout(false);
            this.ResumeLayout(false);
        }
     }
}
