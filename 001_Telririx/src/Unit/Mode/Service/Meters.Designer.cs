using System.ComponentModel;
using System.Windows.Forms;

namespace Telririx.Unit.Mode.Service
{
    partial class Meters
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private IContainer components = null;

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
            this.panelHeader = new System.Windows.Forms.Panel();
            this.buttonReturn = new System.Windows.Forms.Button();
            this.labelTitle = new System.Windows.Forms.Label();
            this.panelMain = new System.Windows.Forms.Panel();
            this.rbViewCash = new System.Windows.Forms.RadioButton();
            this.rbViewUnits = new System.Windows.Forms.RadioButton();
            this.listViewMeters = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
            this.clearMetersButton = new System.Windows.Forms.Button();
            this.panelHeader.SuspendLayout();
            this.panelMain.SuspendLayout();
            this.SuspendLayout();
            // 
            // panelHeader
            // 
            this.panelHeader.BackColor = System.Drawing.Color.SlateGray;
            this.panelHeader.Controls.Add(this.buttonReturn);
            this.panelHeader.Controls.Add(this.labelTitle);
            this.panelHeader.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panelHeader.Location = new System.Drawing.Point(0, 489);
            this.panelHeader.Name = "panelHeader";
            this.panelHeader.Size = new System.Drawing.Size(700, 110);
            this.panelHeader.TabIndex = 20;
            // 
            // buttonReturn
            // 
            this.buttonReturn.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonReturn.BackColor = System.Drawing.SystemColors.Control;
            this.buttonReturn.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.buttonReturn.Location = new System.Drawing.Point(530, 15);
            this.buttonReturn.Name = "buttonReturn";
            this.buttonReturn.Size = new System.Drawing.Size(150, 80);
            this.buttonReturn.TabIndex = 14;
            this.buttonReturn.Text = "Return";
            this.buttonReturn.UseVisualStyleBackColor = false;
            this.buttonReturn.Click += new System.EventHandler(this.buttonReturn_Click);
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
            this.panelMain.Controls.Add(this.clearMetersButton);
            this.panelMain.Controls.Add(this.rbViewCash);
            this.panelMain.Controls.Add(this.rbViewUnits);
            this.panelMain.Controls.Add(this.listViewMeters);
            this.panelMain.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panelMain.Location = new System.Drawing.Point(0, 41);
            this.panelMain.Name = "panelMain";
            this.panelMain.Size = new System.Drawing.Size(700, 448);
            this.panelMain.TabIndex = 21;
            // 
            // rbViewCash
            // 
            this.rbViewCash.Appearance = System.Windows.Forms.Appearance.Button;
            this.rbViewCash.Checked = true;
            this.rbViewCash.Location = new System.Drawing.Point(20, 352);
            this.rbViewCash.Name = "rbViewCash";
            this.rbViewCash.Size = new System.Drawing.Size(150, 80);
            this.rbViewCash.TabIndex = 17;
            this.rbViewCash.TabStop = true;
            this.rbViewCash.Text = "Display Meters in Cash";
            this.rbViewCash.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.rbViewCash.UseVisualStyleBackColor = true;
            this.rbViewCash.CheckedChanged += new System.EventHandler(this.view_CheckedChanged);
            // 
            // rbViewUnits
            // 
            this.rbViewUnits.Appearance = System.Windows.Forms.Appearance.Button;
            this.rbViewUnits.Location = new System.Drawing.Point(176, 352);
            this.rbViewUnits.Name = "rbViewUnits";
            this.rbViewUnits.Size = new System.Drawing.Size(150, 80);
            this.rbViewUnits.TabIndex = 16;
            this.rbViewUnits.Text = "Display Meters in 0.10 Units";
            this.rbViewUnits.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.rbViewUnits.UseVisualStyleBackColor = true;
            this.rbViewUnits.CheckedChanged += new System.EventHandler(this.view_CheckedChanged);
            // 
            // listViewMeters
            // 
            this.listViewMeters.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.listViewMeters.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2,
            this.columnHeader3,
            this.columnHeader4});
            this.listViewMeters.FullRowSelect = true;
            this.listViewMeters.GridLines = true;
            this.listViewMeters.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.listViewMeters.HideSelection = false;
            this.listViewMeters.Location = new System.Drawing.Point(20, 0);
            this.listViewMeters.MultiSelect = false;
            this.listViewMeters.Name = "listViewMeters";
            this.listViewMeters.Size = new System.Drawing.Size(660, 337);
            this.listViewMeters.TabIndex = 0;
            this.listViewMeters.UseCompatibleStateImageBehavior = false;
            this.listViewMeters.View = System.Windows.Forms.View.Details;
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "Meter";
            this.columnHeader1.Width = 200;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "LCD";
            this.columnHeader2.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.columnHeader2.Width = 150;
            // 
            // columnHeader3
            // 
            this.columnHeader3.Text = "ShortTerm";
            this.columnHeader3.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.columnHeader3.Width = 150;
            // 
            // columnHeader4
            // 
            this.columnHeader4.Text = "Long Term";
            this.columnHeader4.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.columnHeader4.Width = 150;
            // 
            // clearMetersButton
            // 
            this.clearMetersButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.clearMetersButton.BackColor = System.Drawing.SystemColors.Control;
            this.clearMetersButton.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.clearMetersButton.Location = new System.Drawing.Point(530, 352);
            this.clearMetersButton.Name = "clearMetersButton";
            this.clearMetersButton.Size = new System.Drawing.Size(150, 80);
            this.clearMetersButton.TabIndex = 18;
            this.clearMetersButton.Text = "Clear Meters";
            this.clearMetersButton.UseVisualStyleBackColor = false;
            this.clearMetersButton.Click += new System.EventHandler(this.clearMetersButton_Click);
            // 
            // Meters
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.panelMain);
            this.Controls.Add(this.panelHeader);
            this.Name = "Meters";
            this.Size = new System.Drawing.Size(700, 599);
            this.panelHeader.ResumeLayout(false);
            this.panelHeader.PerformLayout();
            this.panelMain.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private Panel panelHeader;
        private Button buttonReturn;
        private Label labelTitle;
        private Panel panelMain;
        private ListView listViewMeters;
        private ColumnHeader columnHeader1;
        private ColumnHeader columnHeader2;
        private ColumnHeader columnHeader3;
        private ColumnHeader columnHeader4;
        private RadioButton rbViewUnits;
        private RadioButton rbViewCash;
        private Button clearMetersButton;
    }
}
