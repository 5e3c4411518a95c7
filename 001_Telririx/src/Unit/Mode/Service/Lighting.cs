/*
 * Service screen for testing cabinet lighting outputs through the shell's IO. Each colour button
 * and the master button toggle one output number between fully on (0x03) and off (0x00), reading
 * the current state first. End sets every cabinet output to 0x00 before clearing the panel, so
 * leaving the screen turns off all outputs and not only the lamps touched here.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Mode.Service
{
	public class Lighting : System.Windows.Forms.UserControl, IModule
	{
		private IController controller;
		private IShell shell;
		private ICabinet cabinet;
		private IIO io;
	
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.Panel panelHeader;
		private System.Windows.Forms.Button buttonReturn;
		private System.Windows.Forms.Label labelTitle;
		private System.Windows.Forms.Panel panelMain;
		private System.Windows.Forms.Button toggleRedButton;
		private System.Windows.Forms.Button toggleGreenButton;
		private System.Windows.Forms.Button toggleBlueButton;
		private System.Windows.Forms.Button toggleMasterControlButton;

		public Lighting( IController controller )
		{
			InitializeComponent();
			
			this.Dock = DockStyle.Fill;
			this.controller = controller;
			this.shell = controller.Shell;
			this.cabinet = shell.Cabinet;
			this.io = this.shell.IO;
		}

		public void Start( object target )
		{
			this.labelTitle.Text = "Test Lighting";			
		}

		public void End()
		{		
			// Covers every output in cabinet.CabinetOutputs, lighting or not, and runs before the
			// panel is cleared.
			SetAll( 0x00 );	
			this.panelMain.Controls.Clear();
		}

		private void Lighting_Resize(object sender, System.EventArgs e)
		{
		
		}
	
		private void buttonReturn_Click(object sender, System.EventArgs e)
		{
			this.controller.ChangeView("Peripherals", null );							
		}

		/// <summary>
		/// Only the low two bits count, so 0x07 masks to 0x03 and reads ON, while 1 and 2 both read
		/// FLASH.
		/// </summary>
		private string StateToString( byte state )
		{
			switch ( (state & 0x03) )
			{
				case 0x00: return "OFF";
				case 0x01: return "FLASH";
				case 0x02: return "FLASH";
				case 0x03: return "ON";
				default: return state.ToString();
			}
		}
	
		/// <summary>
		/// Makes one SetOutputState call per cabinet output; an empty list changes nothing.
		/// </summary>
		private void SetAll( byte state )
		{
			foreach ( CabinetOutput output in cabinet.CabinetOutputs )
			{
				this.io.SetOutputState( output.OutputNo, state );
			}
		}

		private void toggleMasterControlButton_Click(object sender, System.EventArgs e)
		{
			
			// Uses the LightingRank value as the output number and goes through the same
			// read-then-set path as the colour lamps.
			ToggleLightingLamp(Telririx.Unit.Shell.LightingRank.LightingRanks);
		}

		private void toggleRedButton_Click(object sender, System.EventArgs e)
		{
			ToggleLightingLamp(CabinetConfigurationEnumeration.CabinetOutputsEnum.Lamp1Red);
		}

		private void toggleGreenButton_Click(object sender, System.EventArgs e)
		{
			ToggleLightingLamp(CabinetConfigurationEnumeration.CabinetOutputsEnum.Lamp1Green);
		}

		private void toggleBlueButton_Click(object sender, System.EventArgs e)
		{
			ToggleLightingLamp(CabinetConfigurationEnumeration.CabinetOutputsEnum.Lamp1Blue);
		}

		private void ToggleLightingLamp(short outputNumber)
		{
			// Any state other than 0x03, including the flash values 0x01 and 0x02, turns the
			// output fully on; only the fully-on state turns it off.
			if (this.io.GetOutput((short)outputNumber) != 0x03)
			{
				this.io.SetOutputState((short)outputNumber, 0x03);	// on
			}
			else
			{
				this.io.SetOutputState((short)outputNumber, 0x00);	// off
			}
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing && components != null )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support.
		/// </summary>
		private void InitializeComponent()
		{
			this.panelHeader = new System.Windows.Forms.Panel();
			this.buttonReturn = new System.Windows.Forms.Button();
			this.labelTitle = new System.Windows.Forms.Label();
			this.panelMain = new System.Windows.Forms.Panel();
			this.toggleMasterControlButton = new System.Windows.Forms.Button();
			this.toggleGreenButton = new System.Windows.Forms.Button();
			this.toggleBlueButton = new System.Windows.Forms.Button();
			this.toggleRedButton = new System.Windows.Forms.Button();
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
			this.panelHeader.TabIndex = 17;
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
			this.panelMain.Controls.Add(this.toggleMasterControlButton);
			this.panelMain.Controls.Add(this.toggleGreenButton);
			this.panelMain.Controls.Add(this.toggleBlueButton);
			this.panelMain.Controls.Add(this.toggleRedButton);
			this.panelMain.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panelMain.Location = new System.Drawing.Point(0, 0);
			this.panelMain.Name = "panelMain";
			this.panelMain.Size = new System.Drawing.Size(700, 489);
			this.panelMain.TabIndex = 18;
			// 
			// toggleMasterControlButton
			// 
			this.toggleMasterControlButton.BackColor = System.Drawing.SystemColors.Control;
			this.toggleMasterControlButton.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.toggleMasterControlButton.Location = new System.Drawing.Point(3, 35);
			this.toggleMasterControlButton.Name = "toggleMasterControlButton";
			this.toggleMasterControlButton.Size = new System.Drawing.Size(150, 80);
			this.toggleMasterControlButton.TabIndex = 21;
			this.toggleMasterControlButton.Text = "Toggle Master On/Off";
			this.toggleMasterControlButton.UseVisualStyleBackColor = false;
			this.toggleMasterControlButton.Click += new System.EventHandler(this.toggleMasterControlButton_Click);
			// 
			// toggleGreenButton
			// 
			this.toggleGreenButton.BackColor = System.Drawing.SystemColors.Control;
			this.toggleGreenButton.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.toggleGreenButton.Location = new System.Drawing.Point(3, 207);
			this.toggleGreenButton.Name = "toggleGreenButton";
			this.toggleGreenButton.Size = new System.Drawing.Size(150, 80);
			this.toggleGreenButton.TabIndex = 20;
			this.toggleGreenButton.Text = "Toggle Green";
			this.toggleGreenButton.UseVisualStyleBackColor = false;
			this.toggleGreenButton.Click += new System.EventHandler(this.toggleGreenButton_Click);
			// 
			// toggleBlueButton
			// 
			this.toggleBlueButton.BackColor = System.Drawing.SystemColors.Control;
			this.toggleBlueButton.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.toggleBlueButton.Location = new System.Drawing.Point(3, 293);
			this.toggleBlueButton.Name = "toggleBlueButton";
			this.toggleBlueButton.Size = new System.Drawing.Size(150, 80);
			this.toggleBlueButton.TabIndex = 19;
			this.toggleBlueButton.Text = "Toggle Blue";
			this.toggleBlueButton.UseVisualStyleBackColor = false;
			this.toggleBlueButton.Click += new System.EventHandler(this.toggleBlueButton_Click);
			// 
			// toggleRedButton
			// 
			this.toggleRedButton.BackColor = System.Drawing.SystemColors.Control;
			this.toggleRedButton.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.toggleRedButton.Location = new System.Drawing.Point(3, 121);
			this.toggleRedButton.Name = "toggleRedButton";
			this.toggleRedButton.Size = new System.Drawing.Size(150, 80);
			this.toggleRedButton.TabIndex = 18;
			this.toggleRedButton.Text = "Toggle Red";
			this.toggleRedButton.UseVisualStyleBackColor = false;
			this.toggleRedButton.Click += new System.EventHandler(this.toggleRedButton_Click);
			// 
			// Lighting
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.panelMain);
			this.Controls.Add(this.panelHeader);
			this.Name = "Lighting";
			this.Size = new System.Drawing.Size(700, 599);
			this.Resize += new System.EventHandler(this.Lighting_Resize);
			this.panelHeader.ResumeLayout(false);
			this.panelHeader.PerformLayout();
			this.panelMain.ResumeLayout(false);
			this.ResumeLayout(false);
		}
		#endregion
	}
}
