namespace Telririx.Unit.Mode.Service
{
    partial class MainMenu
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private void InitializeComponent()
        {
            this.panelHeader = new System.Windows.Forms.Panel();
            this.buttonExit = new System.Windows.Forms.Button();
            this.labelTitle = new System.Windows.Forms.Label();
            this.labelUnitNo = new System.Windows.Forms.Label();
            this.panelLeftButtons = new System.Windows.Forms.Panel();
            this.buttonUpdates = new System.Windows.Forms.Button();
            this.gameMetersButton = new System.Windows.Forms.Button();
            this.buttonConfig = new System.Windows.Forms.Button();
            this.buttonAccountancy = new System.Windows.Forms.Button();
            this.buttonInfo = new System.Windows.Forms.Button();
            this.buttonEventLogs = new System.Windows.Forms.Button();
            this.panelRightButtons = new System.Windows.Forms.Panel();
            this.changePinButton = new System.Windows.Forms.Button();
            this.systemButton = new System.Windows.Forms.Button();
            this.errorLogButton = new System.Windows.Forms.Button();
            this.buttonPeripherals = new System.Windows.Forms.Button();
            this.setupButton = new System.Windows.Forms.Button();
            this.buttonDemoMode = new System.Windows.Forms.Button();
            this.panelHeader.SuspendLayout();
            this.panelLeftButtons.SuspendLayout();
            this.panelRightButtons.SuspendLayout();
            this.SuspendLayout();
            // 
            // panelHeader
            // 
            this.panelHeader.BackColor = System.Drawing.Color.SlateGray;
            this.panelHeader.Controls.Add(this.buttonExit);
            this.panelHeader.Controls.Add(this.labelTitle);
            this.panelHeader.Controls.Add(this.labelUnitNo);
            this.panelHeader.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panelHeader.Location = new System.Drawing.Point(0, 490);
            this.panelHeader.Name = "panelHeader";
            this.panelHeader.Size = new System.Drawing.Size(800, 110);
            this.panelHeader.TabIndex = 14;
            // 
            // buttonExit
            // 
            this.buttonExit.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.buttonExit.BackColor = System.Drawing.SystemColors.Control;
            this.buttonExit.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.buttonExit.Location = new System.Drawing.Point(20, 15);
            this.buttonExit.Name = "buttonExit";
            this.buttonExit.Size = new System.Drawing.Size(150, 80);
            this.buttonExit.TabIndex = 28;
            this.buttonExit.Text = "Exit";
            this.buttonExit.UseVisualStyleBackColor = false;
            this.buttonExit.Click += new System.EventHandler(this.buttonExit_Click);
            // 
            // labelTitle
            // 
            this.labelTitle.Font = new System.Drawing.Font("Tahoma", 14.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelTitle.ForeColor = System.Drawing.Color.White;
            this.labelTitle.Location = new System.Drawing.Point(175, 15);
            this.labelTitle.Name = "labelTitle";
            this.labelTitle.Size = new System.Drawing.Size(159, 23);
            this.labelTitle.TabIndex = 2;
            this.labelTitle.Text = "{Title}";
            this.labelTitle.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // labelUnitNo
            // 
            this.labelUnitNo.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.labelUnitNo.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelUnitNo.ForeColor = System.Drawing.Color.White;
            this.labelUnitNo.Location = new System.Drawing.Point(179, 74);
            this.labelUnitNo.Name = "labelUnitNo";
            this.labelUnitNo.Size = new System.Drawing.Size(155, 14);
            this.labelUnitNo.TabIndex = 0;
            this.labelUnitNo.Text = "{UnitNo}";
            this.labelUnitNo.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // panelLeftButtons
            // 
            this.panelLeftButtons.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.panelLeftButtons.Controls.Add(this.buttonUpdates);
            this.panelLeftButtons.Controls.Add(this.gameMetersButton);
            this.panelLeftButtons.Controls.Add(this.buttonConfig);
            this.panelLeftButtons.Controls.Add(this.buttonAccountancy);
            this.panelLeftButtons.Controls.Add(this.buttonInfo);
            this.panelLeftButtons.Location = new System.Drawing.Point(20, 22);
            this.panelLeftButtons.Name = "panelLeftButtons";
            this.panelLeftButtons.Size = new System.Drawing.Size(150, 453);
            this.panelLeftButtons.TabIndex = 16;
            // 
            // buttonUpdates
            // 
            this.buttonUpdates.Location = new System.Drawing.Point(0, 287);
            this.buttonUpdates.Name = "buttonUpdates";
            this.buttonUpdates.Size = new System.Drawing.Size(150, 80);
            this.buttonUpdates.TabIndex = 19;
            this.buttonUpdates.Text = "Update Software";
            this.buttonUpdates.UseVisualStyleBackColor = true;
            this.buttonUpdates.Click += new System.EventHandler(this.buttonUpdates_Click);
            // 
            // gameMetersButton
            // 
            this.gameMetersButton.Location = new System.Drawing.Point(0, 201);
            this.gameMetersButton.Name = "gameMetersButton";
            this.gameMetersButton.Size = new System.Drawing.Size(150, 80);
            this.gameMetersButton.TabIndex = 18;
            this.gameMetersButton.Text = "Game Meters";
            this.gameMetersButton.UseVisualStyleBackColor = true;
            this.gameMetersButton.Click += new System.EventHandler(this.gameMetersButton_Click);
            // 
            // buttonConfig
            // 
            this.buttonConfig.Location = new System.Drawing.Point(0, 373);
            this.buttonConfig.Name = "buttonConfig";
            this.buttonConfig.Size = new System.Drawing.Size(150, 80);
            this.buttonConfig.TabIndex = 20;
            this.buttonConfig.Text = "Config";
            this.buttonConfig.UseVisualStyleBackColor = true;
            this.buttonConfig.Click += new System.EventHandler(this.buttonConfig_Click);
            // 
            // buttonAccountancy
            // 
            this.buttonAccountancy.Location = new System.Drawing.Point(0, 115);
            this.buttonAccountancy.Name = "buttonAccountancy";
            this.buttonAccountancy.Size = new System.Drawing.Size(150, 80);
            this.buttonAccountancy.TabIndex = 17;
            this.buttonAccountancy.Text = "Accountancy";
            this.buttonAccountancy.UseVisualStyleBackColor = true;
            this.buttonAccountancy.Click += new System.EventHandler(this.buttonAccountancy_Click);
            // 
            // buttonInfo
            // 
            this.buttonInfo.Location = new System.Drawing.Point(0, 29);
            this.buttonInfo.Name = "buttonInfo";
            this.buttonInfo.Size = new System.Drawing.Size(150, 80);
            this.buttonInfo.TabIndex = 16;
            this.buttonInfo.Text = "System Info";
            this.buttonInfo.UseVisualStyleBackColor = true;
            this.buttonInfo.Click += new System.EventHandler(this.buttonInfo_Click);
            // 
            // buttonEventLogs
            // 
            this.buttonEventLogs.Location = new System.Drawing.Point(219, 26);
            this.buttonEventLogs.Name = "buttonEventLogs";
            this.buttonEventLogs.Size = new System.Drawing.Size(150, 80);
            this.buttonEventLogs.TabIndex = 25;
            this.buttonEventLogs.Text = "Event Logs";
            this.buttonEventLogs.UseVisualStyleBackColor = true;
            this.buttonEventLogs.Visible = false;
            this.buttonEventLogs.Click += new System.EventHandler(this.buttonEventLogs_Click);
            // 
            // panelRightButtons
            // 
            this.panelRightButtons.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.panelRightButtons.Controls.Add(this.changePinButton);
            this.panelRightButtons.Controls.Add(this.systemButton);
            this.panelRightButtons.Controls.Add(this.errorLogButton);
            this.panelRightButtons.Controls.Add(this.buttonPeripherals);
            this.panelRightButtons.Location = new System.Drawing.Point(630, 22);
            this.panelRightButtons.Name = "panelRightButtons";
            this.panelRightButtons.Size = new System.Drawing.Size(150, 453);
            this.panelRightButtons.TabIndex = 17;
            // 
            // changePinButton
            // 
            this.changePinButton.Location = new System.Drawing.Point(0, 115);
            this.changePinButton.Name = "changePinButton";
            this.changePinButton.Size = new System.Drawing.Size(150, 80);
            this.changePinButton.TabIndex = 21;
            this.changePinButton.Text = "Change PIN";
            this.changePinButton.UseVisualStyleBackColor = true;
            this.changePinButton.Click += new System.EventHandler(this.changePinButton_Click);
            // 
            // systemButton
            // 
            this.systemButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.systemButton.Location = new System.Drawing.Point(0, 373);
            this.systemButton.Name = "systemButton";
            this.systemButton.Size = new System.Drawing.Size(150, 80);
            this.systemButton.TabIndex = 24;
            this.systemButton.Text = "System";
            this.systemButton.UseVisualStyleBackColor = true;
            this.systemButton.Click += new System.EventHandler(this.systemButton_Click);
            // 
            // errorLogButton
            // 
            this.errorLogButton.Location = new System.Drawing.Point(0, 201);
            this.errorLogButton.Name = "errorLogButton";
            this.errorLogButton.Size = new System.Drawing.Size(150, 80);
            this.errorLogButton.TabIndex = 22;
            this.errorLogButton.Text = "Error Log";
            this.errorLogButton.UseVisualStyleBackColor = true;
            this.errorLogButton.Click += new System.EventHandler(this.errorLogButton_Click);
            // 
            // buttonPeripherals
            // 
            this.buttonPeripherals.Location = new System.Drawing.Point(0, 287);
            this.buttonPeripherals.Name = "buttonPeripherals";
            this.buttonPeripherals.Size = new System.Drawing.Size(150, 80);
            this.buttonPeripherals.TabIndex = 23;
            this.buttonPeripherals.Text = "Peripherals";
            this.buttonPeripherals.UseVisualStyleBackColor = true;
            this.buttonPeripherals.Click += new System.EventHandler(this.buttonPeripherals_Click);
            // 
            // setupButton
            // 
            this.setupButton.Location = new System.Drawing.Point(219, 112);
            this.setupButton.Name = "setupButton";
            this.setupButton.Size = new System.Drawing.Size(150, 80);
            this.setupButton.TabIndex = 26;
            this.setupButton.Text = "Set Up";
            this.setupButton.UseVisualStyleBackColor = true;
            this.setupButton.Visible = false;
            // 
            // buttonDemoMode
            // 
            this.buttonDemoMode.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonDemoMode.BackColor = System.Drawing.SystemColors.Control;
            this.buttonDemoMode.Enabled = false;
            this.buttonDemoMode.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.buttonDemoMode.Location = new System.Drawing.Point(219, 198);
            this.buttonDemoMode.Name = "buttonDemoMode";
            this.buttonDemoMode.Size = new System.Drawing.Size(150, 80);
            this.buttonDemoMode.TabIndex = 27;
            this.buttonDemoMode.Text = "Demo";
            this.buttonDemoMode.UseVisualStyleBackColor = false;
            this.buttonDemoMode.Visible = false;
            // 
            // MainMenu
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.buttonDemoMode);
            this.Controls.Add(this.setupButton);
            this.Controls.Add(this.panelRightButtons);
            this.Controls.Add(this.panelLeftButtons);
            this.Controls.Add(this.panelHeader);
            this.Controls.Add(this.buttonEventLogs);
            this.Name = "MainMenu";
            this.Size = new System.Drawing.Size(800, 600);
            this.Resize += new System.EventHandler(this.UCMenu_Resize);
            this.panelHeader.ResumeLayout(false);
            this.panelLeftButtons.ResumeLayout(false);
            this.panelRightButtons.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.Panel panelHeader;
        private System.Windows.Forms.Label labelTitle;
        private System.Windows.Forms.Label labelUnitNo;
        private System.Windows.Forms.Panel panelLeftButtons;
        private System.Windows.Forms.Button buttonInfo;
        private System.Windows.Forms.Button buttonConfig;
        private System.Windows.Forms.Button buttonAccountancy;
        private System.Windows.Forms.Button buttonEventLogs;
        private System.Windows.Forms.Panel panelRightButtons;
        private System.Windows.Forms.Button buttonPeripherals;
        private System.Windows.Forms.Button buttonExit;
        private System.Windows.Forms.Button errorLogButton;
        private System.Windows.Forms.Button gameMetersButton;
        private System.Windows.Forms.Button setupButton;
        private System.Windows.Forms.Button buttonDemoMode;
        private System.Windows.Forms.Button systemButton;
        private System.Windows.Forms.Button buttonUpdates;
        private System.Windows.Forms.Button changePinButton;
    }
}
