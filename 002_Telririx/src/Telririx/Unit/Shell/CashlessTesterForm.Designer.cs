namespace Telririx.Unit.Shell
{
    partial class CashlessTesterForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support.
        /// </summary>
        private void InitializeComponent()
        {
            this.acceptEMoneyButton = new System.Windows.Forms.Button();
            this.initialiseButton = new System.Windows.Forms.Button();
            this.dispenseEMoneyButtonSuccess = new System.Windows.Forms.Button();
            this.dispenseEMoneyFailed = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // acceptEMoneyButton
            // 
            this.acceptEMoneyButton.Enabled = false;
            this.acceptEMoneyButton.Location = new System.Drawing.Point(12, 71);
            this.acceptEMoneyButton.Name = "acceptEMoneyButton";
            this.acceptEMoneyButton.Size = new System.Drawing.Size(101, 31);
            this.acceptEMoneyButton.TabIndex = 0;
            this.acceptEMoneyButton.Text = "Accept EMoney";
            this.acceptEMoneyButton.UseVisualStyleBackColor = true;
            this.acceptEMoneyButton.Click += new System.EventHandler(this.acceptEMoneyButton_Click);
            // 
            // initialiseButton
            // 
            this.initialiseButton.Location = new System.Drawing.Point(12, 12);
            this.initialiseButton.Name = "initialiseButton";
            this.initialiseButton.Size = new System.Drawing.Size(101, 31);
            this.initialiseButton.TabIndex = 1;
            this.initialiseButton.Text = "Initialise";
            this.initialiseButton.UseVisualStyleBackColor = true;
            this.initialiseButton.Click += new System.EventHandler(this.initialiseButton_Click);
            // 
            // dispenseEMoneyButtonSuccess
            // 
            this.dispenseEMoneyButtonSuccess.Enabled = false;
            this.dispenseEMoneyButtonSuccess.Location = new System.Drawing.Point(12, 108);
            this.dispenseEMoneyButtonSuccess.Name = "dispenseEMoneyButtonSuccess";
            this.dispenseEMoneyButtonSuccess.Size = new System.Drawing.Size(157, 31);
            this.dispenseEMoneyButtonSuccess.TabIndex = 2;
            this.dispenseEMoneyButtonSuccess.Text = "Dispense EMoney Success";
            this.dispenseEMoneyButtonSuccess.UseVisualStyleBackColor = true;
            this.dispenseEMoneyButtonSuccess.Click += new System.EventHandler(this.dispenseEMoneyButton_Click);
            // 
            // dispenseEMoneyFailed
            // 
            this.dispenseEMoneyFailed.Enabled = false;
            this.dispenseEMoneyFailed.Location = new System.Drawing.Point(12, 145);
            this.dispenseEMoneyFailed.Name = "dispenseEMoneyFailed";
            this.dispenseEMoneyFailed.Size = new System.Drawing.Size(157, 31);
            this.dispenseEMoneyFailed.TabIndex = 3;
            this.dispenseEMoneyFailed.Text = "Dispense EMoney Failed";
            this.dispenseEMoneyFailed.UseVisualStyleBackColor = true;
            this.dispenseEMoneyFailed.Click += new System.EventHandler(this.dispenseEMoneyFailed_Click);
            // 
            // CashlessTesterForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(308, 257);
            this.Controls.Add(this.dispenseEMoneyFailed);
            this.Controls.Add(this.dispenseEMoneyButtonSuccess);
            this.Controls.Add(this.initialiseButton);
            this.Controls.Add(this.acceptEMoneyButton);
            this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Name = "CashlessTesterForm";
            this.Text = "Cashless Tester";
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Button acceptEMoneyButton;
        private System.Windows.Forms.Button initialiseButton;
        private System.Windows.Forms.Button dispenseEMoneyButtonSuccess;
        private System.Windows.Forms.Button dispenseEMoneyFailed;
    }
}
