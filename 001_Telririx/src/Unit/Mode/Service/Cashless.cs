/*
 * Service screen for a cashless or dispensing device handed in through Start, showing its name,
 * status and state and offering register and dispense actions. Start keeps the target as device,
 * as an IGptSsuCashlessController if it is one, and as a dispenser if it is one. Only the
 * dispenser path wires the status and dispensed-item events, which End removes again. Dispense
 * requests run one at a time on a BackgroundWorker that calls shell.IO.Dispense while the content
 * panel is disabled. Dispensed-item notifications are moved onto the UI thread and add to per-item
 * counters kept in items.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Mode.Service
{
	public class Cashless : System.Windows.Forms.UserControl, IModule
	{
		/// <summary>
		/// One row of the per-item table: type, currency value and a dispensed counter, each shown
		/// in a 100-pixel-wide label, placed side by side from x at the same y.
		/// </summary>
		class Item
		{
			public Item( int id, DispenserItemType type, int value, int x, int y, int r )
			{
				this.id = id;
				this.type = type;
				this.value = value;
				this.count = 0;

				this.labelType = new Label();
				this.labelType.Text = type.ToString();
				this.labelType.Left = x;
				this.labelType.Top = y;
				this.labelType.AutoSize = false;
				this.labelType.Width = 100;
				this.labelType.Height = 80;
				this.labelType.TextAlign = ContentAlignment.MiddleLeft;
				
				this.labelValue = new Label();
				// Value is held in hundredths, so 500 shows as 5.00 in the current culture's
				// currency format.
				this.labelValue.Text = System.String.Format( "{0:C}", value / 100.00 );
				this.labelValue.Left = x + 100;
				this.labelValue.Top = y;
				this.labelValue.AutoSize = false;
				this.labelValue.Width = 100;
				this.labelValue.Height = 80;
				this.labelValue.TextAlign = ContentAlignment.MiddleLeft;

				this.labelCount = new Label();
				this.labelCount.Text = this.count.ToString();
				this.labelCount.Left = x + 200;
				this.labelCount.Top = y;
				this.labelCount.AutoSize = false;
				this.labelCount.Width = 100;
				this.labelCount.Height = 80;
				this.labelCount.TextAlign = ContentAlignment.MiddleLeft;
			}

			
			public int Id 
			{
				get{ return this.id; }
			}
			public int Value 
			{
				get{ return this.value; }
			}
			public Label LabelValue 
			{
				get{ return this.labelValue; }
			}
			public Label LabelType 
			{
				get{ return this.labelType; }
			}
			public Label LabelCount 
			{
				get{ return this.labelCount; }
			}
			public int Count 
			{
				get{ return this.count; }
			}

			/// <summary>
			/// Keeps the counter and its label in step; the caller must be on the UI thread because
			/// the label text is set directly.
			/// </summary>
			public void Add( int amount )
			{
				this.count += amount;
				this.labelCount.Text = this.count.ToString();
			}

			private int id;
			private DispenserItemType type;
			private int value;
			private Label labelType;
			private Label labelValue;
			private Label labelCount;
			private int count;
		}

		private IController controller;
		private IShell shell;
		private IIO io;
		private IDispenser dispenser;
		/// <summary>
		/// Item rows for the current dispenser; it stays null until the table is built, and
		/// io_ItemDispensed counts nothing while it is null.
		/// </summary>
		private ArrayList items;
		/// <summary>
		/// Non-null only while a dispense is running; Dispense uses it as the busy flag, so a
		/// second request made during a run is ignored.
		/// </summary>
		private BackgroundWorker backgroundWorker;
		/// <summary>
		/// Quantity handed from the UI thread to DoWork for the request that is running.
		/// </summary>
		private int numOfItems;
		IDevice device;

        IGptSsuCashlessController gptCashlessController;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;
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
		private System.Windows.Forms.Button registerButton;
		private System.Windows.Forms.Label deviceStateLabel;

		public Cashless( IController controller )
		{
			InitializeComponent();
			
			this.Dock = DockStyle.Fill;
			this.controller = controller;
			this.shell = controller.Shell;
			this.io = this.shell.IO;
		}

		public void Start( object target )
		{
			this.labelTitle.Text = "Cashless Controller";
			this.deviceStateLabel.Text = System.String.Empty;

			// The cast is unconditional, so a non-null target that is not an IDevice makes it
			// throw, even when the target is neither a dispenser nor a controller.
			this.device = (IDevice)target;

            // registerButton_Click acts only when this field has been set.
            if (target is IGptSsuCashlessController)
            {
                this.gptCashlessController = (IGptSsuCashlessController)target;
            }

			if( target is IDispenser )
			{
				this.dispenser = (IDispenser)target;
			}
			else
			{
				this.dispenser = null;
				// Without a dispenser the content panel is emptied, so no status labels or buttons
				// remain for this target.
				this.contentPanel.Controls.Clear();
			}
			
			if ( this.dispenser != null )
			{
				this.dispenserNameLabel.Text = this.dispenser.Name;
                this.dispenserStatusLabel.Text = this.dispenser.Status.ToString();
			
				// Reads the first item, so the dispenser must list at least one; note dispensers
				// get Stack All, which requests 9999, and all others get Dispense 20, matching
				// dumpButton_Click.
				if(this.dispenser.DispenserItems[0].Type ==  DispenserItemType.Note)
				{
					this.dumpButton.Text="Stack All";
				}
				else
				{
					this.dumpButton.Text="Dispense 20";
				}
				// Subscribed on every Start that finds a dispenser and removed in End, so Start
				// and End must be called in pairs or the handlers pile up.
				dispenser.DeviceStatusChanged += new DeviceStatusChangedHandler( dispenser_DeviceStatusChanged );
				io.ItemDispensed += new ItemDispensedHandler( io_ItemDispensed );
			}
		}

		public void End()
		{	
			if ( this.dispenser != null )
			{
				dispenser.DeviceStatusChanged -= new DeviceStatusChangedHandler( dispenser_DeviceStatusChanged );
			}
			// Removed even when Start found no dispenser; removing a delegate that was never added
			// leaves the event unchanged.
			io.ItemDispensed -= new ItemDispensedHandler( io_ItemDispensed );			
			this.contentPanel.Controls.Clear();							
		}

		private void buttonReturn_Click(object sender, System.EventArgs e)
		{
			this.controller.ChangeView("Peripherals", null );							
		}

		private void dispenser_DeviceStatusChanged( object sender )
		{
			// Status events may arrive on another thread; BeginInvoke re-posts the call to the UI
			// thread without blocking the sender, and that second pass reaches UpdateControls.
			if ( this.InvokeRequired )
			{
				this.BeginInvoke ( new DeviceStatusChangedHandler ( dispenser_DeviceStatusChanged ), new object[] { sender }  );
				return;
			}
			
			this.UpdateControls();
		}

		private void Dispense( int numItems )
		{
			// Ignored when there is no dispenser or a previous dispense is still running;
			// disabling the panel keeps its buttons from being pressed until the worker completes.
			if ( this.dispenser != null && this.backgroundWorker == null )
			{
				this.contentPanel.Enabled = false;
				this.numOfItems = numItems;
				this.backgroundWorker = new BackgroundWorker();
				this.backgroundWorker.DoWork += new DoWorkEventHandler( this.dispenseBackgroundWorker_DoWork );
				this.backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler( this.dispenseBackgroundWorker_RunWorkerCompleted );
				this.backgroundWorker.RunWorkerAsync();
			}
		}

		/// <summary>
		/// BackgroundWorker raises this on the thread that started it, the UI thread here, so
		/// touching contentPanel is allowed; clearing the worker lets Dispense run again.
		/// </summary>
		private void dispenseBackgroundWorker_RunWorkerCompleted( object sender, RunWorkerCompletedEventArgs e )
		{
			this.backgroundWorker = null;
			this.contentPanel.Enabled = true;
		}

		/// <summary>
		/// Runs on a pool thread and always dispenses the first item. An exception thrown here is
		/// caught by BackgroundWorker and handed to RunWorkerCompleted as e.Error.
		/// </summary>
		private void dispenseBackgroundWorker_DoWork( object sender, DoWorkEventArgs e )
		{
			DispenserItem di = this.dispenser.DispenserItems[ 0 ];
			
			DispenseArgs args = new DispenseArgs();
			args.Dispenser = dispenser;
			args.itemId = di.Id;

			// 9999 is passed through unchanged; any other count is turned into an amount in the
			// item's value units, for example 20 items of value 100 gives Data 2000.
			if(this.numOfItems==9999)
			{
				args.Data = this.numOfItems;
			}
			else
			{
				args.Data = this.numOfItems * di.Value;
			}

			DispenseResult data = shell.IO.Dispense( args );

			if ( data == null )
			{
				throw new Exception("Null from Dispense()");
			}
		}		

		private void io_ItemDispensed( object sender, ItemDispensedArgs args )
		{
			if ( this.InvokeRequired )
			{
				this.BeginInvoke ( new ItemDispensedHandler ( io_ItemDispensed ), new object[] { sender, args }  );
				return;
			}
			
			// The cast takes the event's device to be a dispenser; only events from this screen's
			// dispenser whose item id matches a row add to a counter.
			IDispenser device = (IDispenser)args.Device;
			
			if ( device.Id == this.dispenser.Id && this.items != null )
			{
				foreach ( Item item in this.items )
				{
					if ( args.ItemId == item.Id )
					{
						item.Add( 1 );
					}
				}
			}
		}

		/// <summary>
		/// Lays out a grey header row at y 100 with columns at x 20, 120 and 220, then one row per
		/// dispenser item, 30 pixels apart from y 150, and ends by refreshing the status.
		/// </summary>
		private void CreateControls()
		{
			int x = 20;
			int y = 100;
			int rowHeight = 30;
			
			Label label;

			label = new Label();
			label.Text = "Type";
			label.Left = x;
			label.Top = y;
			label.AutoSize = false;
			label.Width = 80;
			label.BackColor = Color.Gray;
			label.TextAlign = ContentAlignment.MiddleLeft;
			this.contentPanel.Controls.Add( label );

			label = new Label();
			label.Text = "Value";
			label.Left = x + 100;
			label.Top = y;
			label.AutoSize = false;
			label.Width = 80;
			label.BackColor = Color.Gray;
			label.TextAlign = ContentAlignment.MiddleLeft;
			this.contentPanel.Controls.Add( label );
			
			label = new Label();
			label.Text = "Dispensed";
			label.Left = x + 200;
			label.Top = y;
			label.AutoSize = false;
			label.Width = 80;
			label.BackColor = Color.Gray;
			label.TextAlign = ContentAlignment.MiddleLeft;
			this.contentPanel.Controls.Add( label );

			y+= 50;

			this.items = new ArrayList();
			foreach ( DispenserItem di in this.dispenser.DispenserItems )
			{
				Item item = new Item( di.Id, di.Type, di.Value, x, y, this.contentPanel.Width );
				this.items.Add( item );
				this.contentPanel.Controls.Add( item.LabelType );
				this.contentPanel.Controls.Add( item.LabelValue );
				this.contentPanel.Controls.Add( item.LabelCount );
				y += rowHeight;
			}

			this.UpdateControls();
		}

		/// <summary>
		/// Needs a dispenser; shows the name of its status value and its state text.
		/// </summary>
		private void UpdateControls()
		{
			this.dispenserStatusLabel.Text = this.dispenser.Status.ToString();
			this.deviceStateLabel.Text = this.dispenser.State;
		}

		/// <summary>
		/// Must agree with the label chosen in Start: note dispensers send 9999 and all others send
		/// 20.
		/// </summary>
		private void dumpButton_Click(object sender, System.EventArgs e)
		{
			if(this.dispenser.DispenserItems[0].Type == DispenserItemType.Note)
			{
				this.Dispense(9999);
			}
			else
			{
				this.Dispense(20);
			}
		}	

		private void dispense1Button_Click(object sender, System.EventArgs e)
		{
			this.Dispense(1);
		}

		private void registerButton_Click(object sender, System.EventArgs e)
		{
            if (this.gptCashlessController != null)
            {
                // Nothing in this class enables the button again, so one instance starts
                // registration only once.
                this.registerButton.Enabled = false;

                GptSsuConfiguration gptSsuConfiguration = this.shell.GetGptSsuConfiguration();

                this.gptCashlessController.StartRegistration(gptSsuConfiguration);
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
			this.menuPanel = new System.Windows.Forms.Panel();
			this.buttonReturn = new System.Windows.Forms.Button();
			this.labelTitle = new System.Windows.Forms.Label();
			this.contentPanel = new System.Windows.Forms.Panel();
			this.deviceStateLabel = new System.Windows.Forms.Label();
			this.registerButton = new System.Windows.Forms.Button();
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
			this.buttonReturn.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.buttonReturn.BackColor = System.Drawing.SystemColors.Control;
			this.buttonReturn.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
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
			this.contentPanel.Controls.Add(this.deviceStateLabel);
			this.contentPanel.Controls.Add(this.registerButton);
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
			// deviceStateLabel
			// 
			this.deviceStateLabel.Location = new System.Drawing.Point(132, 61);
			this.deviceStateLabel.Name = "deviceStateLabel";
			this.deviceStateLabel.Size = new System.Drawing.Size(473, 109);
			this.deviceStateLabel.TabIndex = 49;
			this.deviceStateLabel.Text = "{deviceStateLabel}";
			// 
			// registerButton
			// 
			this.registerButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.registerButton.BackColor = System.Drawing.SystemColors.Control;
			this.registerButton.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.registerButton.Location = new System.Drawing.Point(630, 333);
			this.registerButton.Name = "registerButton";
			this.registerButton.Size = new System.Drawing.Size(150, 80);
			this.registerButton.TabIndex = 48;
			this.registerButton.Text = "Register";
			this.registerButton.UseVisualStyleBackColor = false;
			this.registerButton.Click += new System.EventHandler(this.registerButton_Click);
			// 
			// dumpButton
			// 
			this.dumpButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.dumpButton.BackColor = System.Drawing.SystemColors.Control;
			this.dumpButton.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.dumpButton.Location = new System.Drawing.Point(630, 120);
			this.dumpButton.Name = "dumpButton";
			this.dumpButton.Size = new System.Drawing.Size(150, 80);
			this.dumpButton.TabIndex = 47;
			this.dumpButton.Text = "Dump";
			this.dumpButton.UseVisualStyleBackColor = false;
			this.dumpButton.Visible = false;
			this.dumpButton.Click += new System.EventHandler(this.dumpButton_Click);
			// 
			// dispense1Button
			// 
			this.dispense1Button.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.dispense1Button.BackColor = System.Drawing.SystemColors.Control;
			this.dispense1Button.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.dispense1Button.Location = new System.Drawing.Point(630, 206);
			this.dispense1Button.Name = "dispense1Button";
			this.dispense1Button.Size = new System.Drawing.Size(150, 80);
			this.dispense1Button.TabIndex = 46;
			this.dispense1Button.Text = "Dispense 1";
			this.dispense1Button.UseVisualStyleBackColor = false;
			this.dispense1Button.Visible = false;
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
			this.label3.Text = "Controller  Name";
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
			this.label1.Size = new System.Drawing.Size(87, 13);
			this.label1.TabIndex = 42;
			this.label1.Text = "Controller Status:";
			// 
			// Cashless
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.contentPanel);
			this.Controls.Add(this.menuPanel);
			this.Name = "Cashless";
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
