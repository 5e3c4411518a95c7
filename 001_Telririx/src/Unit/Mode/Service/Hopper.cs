/*
 * Builds a WinForms service screen for testing one dispenser: it shows the dispenser's name and
 * status, lists its items and counts how many of each have been dispensed. Start binds the screen
 * to a target and, if the target is an IDispenser, builds the item rows and subscribes to the
 * dispenser's status event and the shell IO's dispensed event. End removes those subscriptions and
 * clears the panel, so each Start needs a matching End, or the handlers are attached twice. The
 * buttons call Dispense, which sends one request for the first dispenser item through a
 * BackgroundWorker and disables the panel until it finishes. The event handlers hand their work
 * back to the UI thread before touching labels.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;

using Telririx.Unit.Shell.Interfaces;


namespace Telririx.Unit.Mode.Service
{
	public class Hopper : UserControl, IModule
	{
		#region Data members
		
		private IController controller = null;
		private IShell shell = null;
		private IIO io = null;
		private IDispenser dispenser = null;
		/// <summary>
		/// One Item per dispenser item, built by CreateControls; it stays null until Start has
		/// bound a dispenser, and io_ItemDispensed reads it.
		/// </summary>
		private System.Collections.ArrayList items = null;
		/// <summary>
		/// Non-null only while a dispense request is running; Dispense uses it to refuse a second
		/// request.
		/// </summary>
		private BackgroundWorker backgroundWorker = null;
		/// <summary>
		/// Count chosen by the last button click, written on the UI thread before the worker starts
		/// and read by DoWork on the worker thread.
		/// </summary>
		private int numOfItems = 0;

		#endregion


		#region Construction and Destruction
			
	
		public Hopper(IController controller)
		{
			InitializeComponent();
			Dock = DockStyle.Fill;
			this.controller = controller;
			this.shell = controller.Shell;
			this.io = shell.IO;
		}


		/// <summary>
		/// The button captions and the dispense requests both read DispenserItems[0], so a bound
		/// dispenser needs at least one item.
		/// </summary>
		public void Start(object target)
		{
			if(target is IDispenser)
				dispenser = (IDispenser) target;
			else
			{
				dispenser = null;
				labelTitle.Text = String.Empty;
				contentPanel.Controls.Clear();
			}

			if(dispenser != null)
			{
				labelTitle.Text = "Test Dispenser";

				dispenserNameLabel.Text = dispenser.Name;
				dispenserStatusLabel.Text = dispenser.Status.ToString();

				if(dispenser.DispenserItems[0].Type == DispenserItemType.Note)
				{
					dumpButton.Text = "Stack All";
				}
				else
				{
					dumpButton.Text = "Dispense 20";
				}
				


				CreateControls();

				dispenser.DeviceStatusChanged +=new DeviceStatusChangedHandler(dispenser_DeviceStatusChanged);
				io.ItemDispensed += new ItemDispensedHandler(io_ItemDispensed);
			}
		}


		/// <summary>
		/// Removing with a new delegate works because delegates compare equal by target and method,
		/// and removing a handler that was never added does nothing.
		/// </summary>
		public void End()
		{
			if(dispenser != null)
				dispenser.DeviceStatusChanged -= new DeviceStatusChangedHandler(dispenser_DeviceStatusChanged);
			io.ItemDispensed -= new ItemDispensedHandler(io_ItemDispensed);
			contentPanel.Controls.Clear();
		}


		#endregion

		#region Event handling

		private void buttonReturn_Click(object sender, System.EventArgs e)
		{
			controller.ChangeView("Peripherals", null);
		}

		/// <summary>
		/// The dispenser may raise this event off the UI thread, so the call is posted back to the
		/// UI thread and runs again there.
		/// </summary>
		private void dispenser_DeviceStatusChanged(object sender)
		{
			if(InvokeRequired)
			{
				BeginInvoke(new DeviceStatusChangedHandler(this.dispenser_DeviceStatusChanged), new object [] {sender});
				return;
			}
			UpdateControls();
		}

		/// <summary>
		/// For note items, 9999 is passed on and DoWork sends it unchanged; for other items the
		/// count of 20 is later turned into an amount.
		/// </summary>
		private void dumpButton_Click(object sender, System.EventArgs e)
		{
			if(dispenser.DispenserItems[0].Type == DispenserItemType.Note)
			{
				Dispense(9999);
				return;
			}
			Dispense(20);
		}

		private void dispense1Button_Click(object sender, System.EventArgs e)
		{
			Dispense(1);
		}


		#endregion


		#region Private helper methods


		/// <summary>
		/// Disabling contentPanel also disables the dispense buttons inside it, so no new click
		/// arrives until RunWorkerCompleted enables it again.
		/// </summary>
		private void Dispense(int numItems)
		{
			if(dispenser != null)
			{
				if (backgroundWorker == null)
				{
					contentPanel.Enabled = false;
					numOfItems = numItems;
					backgroundWorker = new BackgroundWorker();
					backgroundWorker.DoWork += new DoWorkEventHandler(dispenseBackgroundWorker_DoWork);
					backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(dispenseBackgroundWorker_RunWorkerCompleted);
					backgroundWorker.RunWorkerAsync();
				}
				
			}
		}

		/// <summary>
		/// This also runs when DoWork throws, with the exception in e.Error, so the panel is
		/// enabled again and the next Dispense can start in either case.
		/// </summary>
		private void dispenseBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) 
		{
			backgroundWorker = null;
			contentPanel.Enabled = true;
		}

		/// <summary>
		/// Runs on the worker thread. Data is an amount, not a count: for 20 items of Value 25,
		/// Data is 500; the value 9999 is sent as it is.
		/// </summary>
		private void dispenseBackgroundWorker_DoWork(object sender, DoWorkEventArgs e) 
		{
			DispenserItem item = dispenser.DispenserItems[0];
			DispenseArgs args = new DispenseArgs();
			args.Dispenser = dispenser;
			args.itemId = item.Id;
			if (numOfItems == 9999)
			{
				args.Data = numOfItems; 
			}
			else
			{
				args.Data = numOfItems * item.Value; 
			}
			
			// A null result becomes an exception, which the BackgroundWorker passes to
			// RunWorkerCompleted.
			if(shell.IO.Dispense(args)==null)
				throw new Exception("Null from Dispense()");
		}

		private void io_ItemDispensed(object sender, ItemDispensedArgs args)
		{
			if(InvokeRequired)
			{
				BeginInvoke(new ItemDispensedHandler(this.io_ItemDispensed), new object[]{sender,args});
				return;
			}

			// Events from other dispensers are ignored. Each event adds exactly 1 to every row
			// whose Id matches.
			if(((IDispenser) args.Device).Id == dispenser.Id )
			{
				foreach(Item item in items)
				{
					if(args.ItemId == item.Id)
						item.Add(1);
				}
			}
		}

		/// <summary>
		/// Draws a header row at y=100 with columns at x=20, 120 and 220. Item rows start at y=150
		/// and move down 30 each.
		/// </summary>
		private void CreateControls()
		{
			int x = 20;
			int y = 100;
			int inc = 30;

			Label label = new Label();
			label.Text = "Type";
			label.Left = x;
			label.Top = y;
			label.AutoSize = false;
			label.Width = 80;
			label.BackColor = Color.Gray;
			label.TextAlign = ContentAlignment.MiddleLeft;
			contentPanel.Controls.Add(label);
			label = new Label();
			label.Text = "Value";
			label.Left = x+100;
			label.Top = y;
			label.AutoSize = false;
			label.Width = 80;
			label.BackColor = Color.Gray;
			label.TextAlign = ContentAlignment.MiddleLeft;
			contentPanel.Controls.Add(label);
			label = new Label();
			label.Text = "Dispensed";
			label.Left = x+200;
			label.Top = y;
			label.AutoSize = false;
			label.Width = 80;
			label.BackColor = Color.Gray;
			label.TextAlign = ContentAlignment.MiddleLeft;
			contentPanel.Controls.Add(label);
			y+=50;

			items = new System.Collections.ArrayList();

			foreach(DispenserItem dispItem in dispenser.DispenserItems)
			{
				Item item = new Item(dispItem.Id, dispItem.Type, dispItem.Value, x, y, contentPanel.Width);
				items.Add(item);
				contentPanel.Controls.Add(item.LabelType);
				contentPanel.Controls.Add(item.LabelValue);
				contentPanel.Controls.Add(item.LabelCount);
				y+=inc;
			}

			UpdateControls();
		}



		/// <summary>
		/// Shows Status and State side by side, for example the Status text followed by a space and
		/// the State text.
		/// </summary>
		private void UpdateControls()
		{
			dispenserStatusLabel.Text = dispenser.Status.ToString()+" "+dispenser.State;
		}


		#endregion


		#region Local class

		/// <summary>
		/// One row of the item table: it owns its three labels and keeps a running count of the
		/// items dispensed.
		/// </summary>
		private class Item
		{
			private int id = 0;
			private DispenserItemType type;
			private int value;

			private Label labelType;
			private Label labelValue;
			private Label labelCount;

			private int count;
			
			public Item(int id, DispenserItemType type, int value, int x, int y, int r)
			{
				this.id = id;
				this.type = type;
				this.value = value;
				count = 0;

				labelType = new Label();
				labelType.Text = type.ToString();
				labelType.Left = x;
				labelType.Top = y;
				labelType.AutoSize = false;
				labelType.Width = 100;
				labelType.Height = 80;
				labelType.TextAlign = ContentAlignment.MiddleLeft;

				labelValue = new Label();
				// Value is divided by 100 and shown as currency in the current culture, so 250
				// displays as 2.50 with the local currency sign.
				labelValue.Text = String.Format("{0:C}", ((double) value)/100 );
				labelValue.Left = x+100;
				labelValue.Top = y;
				labelValue.AutoSize = false;
				labelValue.Width = 100;
				labelValue.Height = 80;
				labelValue.TextAlign = ContentAlignment.MiddleLeft;

				labelCount = new Label();
				labelCount.Text = count.ToString();
				labelCount.Left = x+200;
				labelCount.Top = y;
				labelCount.AutoSize = false;
				labelCount.Width = 100;
				labelCount.Height = 80;
				labelCount.TextAlign = ContentAlignment.MiddleLeft;
			}

			public int Id
			{
				get{return id;}
			}

			public int Value
			{
				get{return value;}
			}

			public Label LabelValue
			{
				get{return labelValue;}
			}

			public Label LabelType
			{
				get{return labelType;}
			}
		
			public Label LabelCount
			{
				get{return labelCount;}
			}
			public int Count
			{
				get{return count;}
			}

			/// <summary>
			/// Changes a label, so it must be called on the UI thread, which io_ItemDispensed
			/// ensures before calling it.
			/// </summary>
			public void Add(int amount)
			{
				count += amount;
				labelCount.Text = count.ToString();
			}
		}

		#endregion


		#region Component Designer generated code
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}
		#endregion

		#region Windows Form Designer generated code
		private System.Windows.Forms.Panel menuPanel;
		private System.Windows.Forms.Button buttonReturn;
		private System.Windows.Forms.Label labelTitle;
		private System.Windows.Forms.Panel contentPanel;
		private System.Windows.Forms.Button dumpButton;
		private System.Windows.Forms.Button dispense1Button;
		private System.Windows.Forms.Label dispenserNameLabel;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label dispenserStatusLabel;
		private System.Windows.Forms.Label label1;

		private void InitializeComponent()
		{
			this.menuPanel = new System.Windows.Forms.Panel();
			this.buttonReturn = new System.Windows.Forms.Button();
			this.labelTitle = new System.Windows.Forms.Label();
			this.contentPanel = new System.Windows.Forms.Panel();
			this.dumpButton = new System.Windows.Forms.Button();
			this.dispense1Button = new System.Windows.Forms.Button();
			this.dispenserNameLabel = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.dispenserStatusLabel = new System.Windows.Forms.Label();
			this.label1 = new System.Windows.Forms.Label();
			this.menuPanel.SuspendLayout();
			this.contentPanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// menuPanel
			// 
			this.menuPanel.BackColor = System.Drawing.Color.SlateGray;
			this.menuPanel.Controls.Add(this.buttonReturn);
			this.menuPanel.Controls.Add(this.labelTitle);
			this.menuPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.menuPanel.Location = new System.Drawing.Point(0, 490);
			this.menuPanel.Name = "menuPanel";
			this.menuPanel.Size = new System.Drawing.Size(800, 110);
			this.menuPanel.TabIndex = 19;
			// 
			// buttonReturn
			// 
			this.buttonReturn.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
			this.buttonReturn.BackColor = System.Drawing.SystemColors.Control;
			this.buttonReturn.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.buttonReturn.Location = new System.Drawing.Point(630, 15);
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
			this.labelTitle.Font = new System.Drawing.Font("Tahoma", 14.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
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
			this.contentPanel.Controls.Add(this.dumpButton);
			this.contentPanel.Controls.Add(this.dispense1Button);
			this.contentPanel.Controls.Add(this.dispenserNameLabel);
			this.contentPanel.Controls.Add(this.label3);
			this.contentPanel.Controls.Add(this.dispenserStatusLabel);
			this.contentPanel.Controls.Add(this.label1);
			this.contentPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.contentPanel.Location = new System.Drawing.Point(0, 60);
			this.contentPanel.Name = "contentPanel";
			this.contentPanel.Size = new System.Drawing.Size(800, 430);
			this.contentPanel.TabIndex = 21;
			// 
			// dumpButton
			// 
			this.dumpButton.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
			this.dumpButton.BackColor = System.Drawing.SystemColors.Control;
			this.dumpButton.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.dumpButton.Location = new System.Drawing.Point(630, 248);
			this.dumpButton.Name = "dumpButton";
			this.dumpButton.Size = new System.Drawing.Size(150, 80);
			this.dumpButton.TabIndex = 47;
			this.dumpButton.Text = "Dump";
			this.dumpButton.UseVisualStyleBackColor = false;
			this.dumpButton.Click += new System.EventHandler(this.dumpButton_Click);
			// 
			// dispense1Button
			// 
			this.dispense1Button.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
			this.dispense1Button.BackColor = System.Drawing.SystemColors.Control;
			this.dispense1Button.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.dispense1Button.Location = new System.Drawing.Point(630, 334);
			this.dispense1Button.Name = "dispense1Button";
			this.dispense1Button.Size = new System.Drawing.Size(150, 80);
			this.dispense1Button.TabIndex = 46;
			this.dispense1Button.Text = "Dispense 1";
			this.dispense1Button.UseVisualStyleBackColor = false;
			this.dispense1Button.Click += new System.EventHandler(this.dispense1Button_Click);
			// 
			// dispenserNameLabel
			// 
			this.dispenserNameLabel.AutoSize = true;
			this.dispenserNameLabel.Location = new System.Drawing.Point(132, 11);
			this.dispenserNameLabel.Name = "dispenserNameLabel";
			this.dispenserNameLabel.Size = new System.Drawing.Size(114, 13);
			this.dispenserNameLabel.TabIndex = 45;
			this.dispenserNameLabel.Text = "{dispenserNameLabel}";
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Location = new System.Drawing.Point(20, 11);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(85, 13);
			this.label3.TabIndex = 44;
			this.label3.Text = "Dispenser Name";
			// 
			// dispenserStatusLabel
			// 
			this.dispenserStatusLabel.AutoSize = true;
			this.dispenserStatusLabel.Location = new System.Drawing.Point(132, 35);
			this.dispenserStatusLabel.Name = "dispenserStatusLabel";
			this.dispenserStatusLabel.Size = new System.Drawing.Size(116, 13);
			this.dispenserStatusLabel.TabIndex = 43;
			this.dispenserStatusLabel.Text = "{dispenserStatusLabel}";
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(20, 35);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(90, 13);
			this.label1.TabIndex = 42;
			this.label1.Text = "Dispenser Status:";
			// 
			// Hopper
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.contentPanel);
			this.Controls.Add(this.menuPanel);
			this.Name = "Hopper";
			this.Size = new System.Drawing.Size(800, 600);
			this.menuPanel.ResumeLayout(false);
			this.menuPanel.PerformLayout();
			this.contentPanel.ResumeLayout(false);
			this.contentPanel.PerformLayout();
			this.ResumeLayout(false);

		}
		#endregion

	}
}
