namespace Telririx.Unit.Shell
{
    partial class UCManagerMenu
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

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.panelRightButtons = new System.Windows.Forms.Panel();
            this.handpayButton = new System.Windows.Forms.Button();
            this.panelLeftButtons = new System.Windows.Forms.Panel();
            this.playsButton = new System.Windows.Forms.Button();
            this.payoutsButton = new System.Windows.Forms.Button();
            this.buttonVolume = new System.Windows.Forms.Button();
            this.buttonRefill = new System.Windows.Forms.Button();
            this.panelHeader = new System.Windows.Forms.Panel();
            this.buttonExit = new System.Windows.Forms.Button();
            this.labelTitle = new System.Windows.Forms.Label();
            this.labelUnitId = new System.Windows.Forms.Label();
            this.ticketHistoryButton = new System.Windows.Forms.Button();
            this.panelRightButtons.SuspendLayout();
            this.panelLeftButtons.SuspendLayout();
            this.panelHeader.SuspendLayout();
            this.SuspendLayout();
            // 
            // panelRightButtons
            // 
            this.panelRightButtons.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.panelRightButtons.Controls.Add(this.ticketHistoryButton);
            this.panelRightButtons.Controls.Add(this.handpayButton);
            this.panelRightButtons.Location = new System.Drawing.Point(530, 76);
            this.panelRightButtons.Name = "panelRightButtons";
            this.panelRightButtons.Size = new System.Drawing.Size(150, 400);
            this.panelRightButtons.TabIndex = 20;
            // 
            // handpayButton
            // 
            this.handpayButton.Location = new System.Drawing.Point(0, 317);
            this.handpayButton.Name = "handpayButton";
            this.handpayButton.Size = new System.Drawing.Size(150, 80);
            this.handpayButton.TabIndex = 20;
            this.handpayButton.Text = "Hand Pay";
            this.handpayButton.UseVisualStyleBackColor = true;
            this.handpayButton.Click += new System.EventHandler(this.handpayButton_Click);
            // 
            // panelLeftButtons
            // 
            this.panelLeftButtons.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this.panelLeftButtons.Controls.Add(this.playsButton);
            this.panelLeftButtons.Controls.Add(this.payoutsButton);
            this.panelLeftButtons.Controls.Add(this.buttonVolume);
            this.panelLeftButtons.Controls.Add(this.buttonRefill);
            this.panelLeftButtons.Location = new System.Drawing.Point(20, 26);
            this.panelLeftButtons.Name = "panelLeftButtons";
            this.panelLeftButtons.Size = new System.Drawing.Size(150, 453);
            this.panelLeftButtons.TabIndex = 19;
            // 
            // playsButton
            // 
            this.playsButton.Location = new System.Drawing.Point(0, 112);
            this.playsButton.Name = "playsButton";
            this.playsButton.Size = new System.Drawing.Size(150, 80);
            this.playsButton.TabIndex = 21;
            this.playsButton.Text = "Play History";
            this.playsButton.UseVisualStyleBackColor = true;
            this.playsButton.Click += new System.EventHandler(this.playsButton_Click);
            // 
            // payoutsButton
            // 
            this.payoutsButton.Location = new System.Drawing.Point(0, 198);
            this.payoutsButton.Name = "payoutsButton";
            this.payoutsButton.Size = new System.Drawing.Size(150, 80);
            this.payoutsButton.TabIndex = 20;
            this.payoutsButton.Text = "Payout History";
            this.payoutsButton.UseVisualStyleBackColor = true;
            this.payoutsButton.Click += new System.EventHandler(this.payoutsButton_Click);
            // 
            // buttonVolume
            // 
            this.buttonVolume.Location = new System.Drawing.Point(0, 370);
            this.buttonVolume.Name = "buttonVolume";
            this.buttonVolume.Size = new System.Drawing.Size(150, 80);
            this.buttonVolume.TabIndex = 19;
            this.buttonVolume.Text = "Volume";
            this.buttonVolume.UseVisualStyleBackColor = true;
            this.buttonVolume.Click += new System.EventHandler(this.buttonVolume_Click);
            // 
            // buttonRefill
            // 
            this.buttonRefill.Location = new System.Drawing.Point(0, 284);
            this.buttonRefill.Name = "buttonRefill";
            this.buttonRefill.Size = new System.Drawing.Size(150, 80);
            this.buttonRefill.TabIndex = 18;
            this.buttonRefill.Text = "Refill";
            this.buttonRefill.UseVisualStyleBackColor = true;
            this.buttonRefill.Click += new System.EventHandler(this.buttonRefill_Click);
            // 
            // panelHeader
            // 
            this.panelHeader.BackColor = System.Drawing.Color.SlateGray;
            this.panelHeader.Controls.Add(this.buttonExit);
            this.panelHeader.Controls.Add(this.labelTitle);
            this.panelHeader.Controls.Add(this.labelUnitId);
            this.panelHeader.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panelHeader.Location = new System.Drawing.Point(0, 489);
            this.panelHeader.Name = "panelHeader";
            this.panelHeader.Size = new System.Drawing.Size(700, 110);
            this.panelHeader.TabIndex = 18;
            // 
            // buttonExit
            // 
            this.buttonExit.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this.buttonExit.BackColor = System.Drawing.SystemColors.Control;
            this.buttonExit.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.buttonExit.Location = new System.Drawing.Point(20, 15);
            this.buttonExit.Name = "buttonExit";
            this.buttonExit.Size = new System.Drawing.Size(150, 80);
            this.buttonExit.TabIndex = 14;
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
            // labelUnitId
            // 
            this.labelUnitId.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this.labelUnitId.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelUnitId.ForeColor = System.Drawing.Color.White;
            this.labelUnitId.Location = new System.Drawing.Point(179, 74);
            this.labelUnitId.Name = "labelUnitId";
            this.labelUnitId.Size = new System.Drawing.Size(155, 14);
            this.labelUnitId.TabIndex = 0;
            this.labelUnitId.Text = "{UnitId}";
            this.labelUnitId.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // ticketHistoryButton
            // 
            this.ticketHistoryButton.Location = new System.Drawing.Point(0, 231);
            this.ticketHistoryButton.Name = "ticketHistoryButton";
            this.ticketHistoryButton.Size = new System.Drawing.Size(150, 80);
            this.ticketHistoryButton.TabIndex = 22;
            this.ticketHistoryButton.Text = "Ticket History";
            this.ticketHistoryButton.UseVisualStyleBackColor = true;
            this.ticketHistoryButton.Click += new System.EventHandler(this.ticketHistoryButton_Click);
            // 
            // UCManagerMenu
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.panelRightButtons);
            this.Controls.Add(this.panelLeftButtons);
            this.Controls.Add(this.panelHeader);
            this.Name = "UCManagerMenu";
            this.Size = new System.Drawing.Size(700, 599);
            this.Resize += new System.EventHandler(this.UCManagerMenu_Resize);
            this.panelRightButtons.ResumeLayout(false);
            this.panelLeftButtons.ResumeLayout(false);
            this.panelHeader.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Panel panelRightButtons;
        private System.Windows.Forms.Panel panelLeftButtons;
        private System.Windows.Forms.Button buttonVolume;
        private System.Windows.Forms.Button buttonRefill;
        private System.Windows.Forms.Panel panelHeader;
        private System.Windows.Forms.Button buttonExit;
        private System.Windows.Forms.Label labelTitle;
        private System.Windows.Forms.Label labelUnitId;
        private System.Windows.Forms.Button payoutsButton;
        private System.Windows.Forms.Button playsButton;
        private System.Windows.Forms.Button handpayButton;
        private System.Windows.Forms.Button ticketHistoryButton;
    }
}
