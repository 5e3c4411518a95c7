/*
 * Drives a live test of a single IAcceptor from a service screen, letting an operator insert
 * items, settle each escrowed item and watch counts and routing. Start binds the device: it builds
 * one row per acceptor item, turns on escrow mode, enables every item, subscribes to device events
 * and applies the current route. An ItemEscrowed event opens the accept/reject panel with a
 * four-second countdown; Accept, Reject or the countdown running out settles the item and closes
 * the panel. ItemAccepted events refresh the status, bump the matching row's count and show the
 * last accepted item. End inhibits every item, leaves escrow mode and drops the subscriptions, so
 * Start and End must be called in pairs.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Collections;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Mode.Service
{
    public class CoinAcceptor : UserControl, IModule
    {
        /// <summary>
        /// Used only to switch views: Return goes to "Peripherals", and the key button passes the
        /// bound acceptor to "SetNVKey".
        /// </summary>
        private IController controller;
        private IShell shell;
        private ICabinet cabinet;

        private IIO io;

        /// <summary>
        /// Holds one CoinNote per acceptor item and is rebuilt by each CreateControls call, so
        /// counts restart at zero on every Start; rows are matched to items and events by Id.
        /// </summary>
        private ArrayList coinsNotes;
        /// <summary>
        /// True routes items to their cashbox path and false to their dispenser path. Start resets
        /// it to true, the Divert button flips it, and on an NV11 UpdateControls recomputes it from
        /// how full the dispenser is.
        /// </summary>
        private bool divertToCashbox;

        /// <summary>
        /// Null when Start was given something other than an IAcceptor; SetAllInhibits,
        /// SetAllDiverts, End and UnsetAcceptRejectMode check for that.
        /// </summary>
        private IAcceptor acceptor;
        private Timer acceptRejectTimer;
        /// <summary>
        /// Countdown for the accept/reject panel; SetAcceptRejectMode sets it to 4 and each timer
        /// tick lowers it by one.
        /// </summary>
        private int secondsRemaining;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Panel menuPanel;
        private System.Windows.Forms.Button buttonReturn;
        private System.Windows.Forms.Label labelTitle;
        private System.Windows.Forms.Panel contentPanel;
        private System.Windows.Forms.Label lastAcceptLabel;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Button buttonSetNVKey;
        private System.Windows.Forms.Button buttonDivert;
        private System.Windows.Forms.Label acceptorNameLabel;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label acceptorStatusLabel;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Panel acceptRejectPanel;
        private System.Windows.Forms.Button rejectButton;
        private System.Windows.Forms.Button acceptButton;
        private System.Windows.Forms.Label acceptRejectPromptLabel;
        private System.Windows.Forms.Label acceptRejectTimerLabel;

        public CoinAcceptor(IController controller)
        {
            InitializeComponent();
            Dock = DockStyle.Fill;

            this.controller = controller;
            // Reads the shell through the controller, so a null controller fails here.
            this.shell = controller.Shell;
            this.cabinet = shell.Cabinet;
            this.io = shell.IO;

            // No Tick handler is attached here; Start attaches it and End removes it.
            acceptRejectTimer = new System.Windows.Forms.Timer();
        }

        /// <summary>
        /// Tick trace: SetAcceptRejectMode sets 4, then ticks show 3, 2, 1 and 0. At 0 the item is
        /// returned and the panel closed, about four seconds after the escrow. When the count is
        /// already 0, a tick does nothing.
        /// </summary>
        private void AcceptRejectTimer_Tick(object sender, EventArgs e)
        {
            if (InvokeRequired)
            {
                Invoke(new EventHandler(AcceptRejectTimer_Tick), new object[] { sender, e });
                return;
            }

            if (secondsRemaining > 0)
            {
                secondsRemaining--;
                acceptRejectTimerLabel.Text = secondsRemaining.ToString();

                if (secondsRemaining <= 0)
                {
                    // Running out of time counts as a reject: the escrowed item goes back out of
                    // the device.
                    acceptor.ReturnItem();
                    UnsetAcceptRejectMode();
                }
                else
                {
                    // Re-arms the one-second interval so the next tick follows.
                    acceptRejectTimer.Interval = 1000;
                    acceptRejectTimer.Start();
                }
            }
        }

        public void Start(object target)
        {
            // Start and End must alternate. A second Start without an End attaches a second
            // handler, and the countdown then steps twice per tick.
            acceptRejectTimer.Tick += new EventHandler(AcceptRejectTimer_Tick);

            acceptorStatusLabel.Text = string.Empty;
            lastAcceptLabel.Text = string.Empty;

            if (target is IAcceptor)
            {
                acceptor = (IAcceptor)target;
            }
            else
            {
                // Without an acceptor the title and content panel are cleared and the rest of the
                // setup below is skipped.
                acceptor = null;
                labelTitle.Text = string.Empty;
                contentPanel.Controls.Clear();
            }


            if (acceptor != null)
            {
                labelTitle.Text = "Test Acceptor";

                // SR5I hides the key button; UnsetAcceptRejectMode applies the same rule when it
                // restores the buttons.
                if (acceptor.Model == DeviceModel.MCL_SR5I)
                {
                    buttonSetNVKey.Visible = false;
                }
                else
                {
                    buttonSetNVKey.Visible = true;
                }

                buttonDivert.Enabled = true;

                // Rows are built before the events are subscribed and before UpdateControls runs,
                // because both walk coinsNotes.
                CreateControls();

                // With escrow mode on, inserted items arrive through ItemEscrowed and are settled
                // from this screen by AcceptItem or ReturnItem.
                acceptor.SetEscrowMode(true);
                acceptor.DeviceStatusChanged += new DeviceStatusChangedHandler(acceptor_DeviceStatusChanged);
                acceptor.ItemEscrowed += new ItemEscrowedHandler(acceptor_ItemEscrowed);
                acceptor.ItemAccepted += new ItemAcceptedHandler(acceptor_ItemAccepted);

                // Order matters: reset the route flag, enable every item, push the routes and
                // status through UpdateControls, then make sure the accept/reject panel is hidden.
                divertToCashbox = true;
                SetAllInhibits(false);
                UpdateControls();
                UnsetAcceptRejectMode();
            }
        }

        public void End()
        {
            acceptRejectTimer.Tick -= new EventHandler(AcceptRejectTimer_Tick);

            // Inhibit everything before leaving escrow mode so no item is taken while the screen
            // is closing. When Start was given no IAcceptor there is no device to release.
            SetAllInhibits(true);
            if (acceptor != null)
            {
                acceptor.SetEscrowMode(false);
                acceptor.DeviceStatusChanged -= new DeviceStatusChangedHandler(acceptor_DeviceStatusChanged);
                acceptor.ItemAccepted -= new ItemAcceptedHandler(acceptor_ItemAccepted);
                acceptor.ItemEscrowed -= new ItemEscrowedHandler(acceptor_ItemEscrowed);
            }

            // Removes the rows that CreateControls added.
            contentPanel.Controls.Clear();
        }

        private void buttonReturn_Click(object sender, EventArgs e)
        {
            controller.ChangeView("Peripherals", null);
        }

        /// <summary>
        /// One display row per acceptor item: five labels 100 px apart from x, and a running count
        /// of accepted items. Value is in hundredths of the currency unit, so 250 is shown as 2.50
        /// in the current culture's currency format.
        /// </summary>
        private class CoinNote
        {
            private int id;
            private AcceptorItemType type;
            private int value;
            private Label labelType;
            private Label labelValue;
            private Label labelCount;
            private Label labelPath;
            private Label labelStatus;
            private int count;
            private string Status { get; set; }

            public CoinNote(int id, AcceptorItemType type, int value, int x, int y, string status)
            {
                this.id = id;
                this.type = type;
                this.value = value;
                this.count = 0;
                this.Status = status;

                this.labelType = new Label();
                this.labelType.Text = type.ToString();
                this.labelType.Left = x;
                this.labelType.Top = y;

                this.labelValue = new Label();
                this.labelValue.Text = string.Format("{0:C}", (double)value / 100);
                this.labelValue.Left = x + 100;
                this.labelValue.Top = y;

                this.labelCount = new Label();
                this.labelCount.Text = count.ToString();
                this.labelCount.Left = x + 200;
                this.labelCount.Top = y;

                this.labelPath = new Label();
                // Path has not been set yet at this point, so the label starts blank until
                // UpdateControls writes the route text into it.
                this.labelPath.Text = Path;
                this.labelPath.Left = x + 300;
                this.labelPath.Top = y;

                this.labelStatus = new Label();
                this.labelStatus.Text = Status;
                this.labelStatus.Left = x + 400;
                this.labelStatus.Top = y;
            }

            public int Id { get { return id; } }
            public int Value { get { return value; } }
            public Label LabelValue { get { return labelValue; } }
            public Label LabelType { get { return labelType; } }
            public Label LabelCount { get { return labelCount; } }
            public Label LabelPath { get { return labelPath; } }
            public Label LabelStatus { get { return labelStatus; } }
            public string Path { get; set; }
            public int Count { get { return count; } }


            /// <summary>
            /// ItemAccepted calls this with 1; it updates the count and the label together.
            /// </summary>
            public void Add(int amount)
            {
                count += amount;
                labelCount.Text = count.ToString();
            }
        }

        /// <summary>
        /// Layout: a grey heading row at y = 100 with four 80 px headings 100 px apart, then one
        /// row every 30 px. With three items, rows sit at y = 130, 160 and 190. The fifth (status)
        /// column has no heading.
        /// </summary>
        private void CreateControls()
        {
            int x = 20;
            int y = 100;

            int spaceY = 30;

            // heading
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
            label.Left = x + 100;
            label.Top = y;
            label.AutoSize = false;
            label.Width = 80;
            label.BackColor = Color.Gray;
            label.TextAlign = ContentAlignment.MiddleLeft;
            contentPanel.Controls.Add(label);

            label = new Label();
            label.Text = "Accepted";
            label.Left = x + 200;
            label.Top = y;
            label.AutoSize = false;
            label.Width = 80;
            label.BackColor = Color.Gray;
            label.TextAlign = ContentAlignment.MiddleLeft;
            contentPanel.Controls.Add(label);

            label = new Label();
            label.Text = "Divert";
            label.Left = x + 300;
            label.Top = y;
            label.AutoSize = false;
            label.Width = 80;
            label.BackColor = Color.Gray;
            label.TextAlign = ContentAlignment.MiddleLeft;
            contentPanel.Controls.Add(label);

            y += spaceY;

            coinsNotes = new ArrayList();
            acceptorNameLabel.Text = acceptor.Name;

            foreach (AcceptorItem item in acceptor.AcceptorItems)
            {
                // Items flagged Disabled get "Disabled In Game" in the status column; all others
                // show blank.
                CoinNote coinNote = new CoinNote(item.Id, item.Type, item.Value, x, y, item.Disabled ? "Disabled In Game" : string.Empty);

                coinsNotes.Add(coinNote);

                contentPanel.Controls.Add(coinNote.LabelType);
                contentPanel.Controls.Add(coinNote.LabelValue);
                contentPanel.Controls.Add(coinNote.LabelCount);
                contentPanel.Controls.Add(coinNote.LabelPath);
                contentPanel.Controls.Add(coinNote.LabelStatus);

                y += spaceY;
            }
        }

        /// <summary>
        /// Needs a bound acceptor and built rows. For each item with a matching row, it refreshes
        /// the count label, sets the route text and pushes the route to the device. Because of that
        /// last step, every status change re-applies the routing.
        /// </summary>
        private void UpdateControls()
        {
            acceptorStatusLabel.Text = acceptor.Status.ToString() + " " + acceptor.State;

            foreach (AcceptorItem item in acceptor.AcceptorItems)
            {
                foreach (CoinNote coinNote in coinsNotes)
                {
                    if (item.Id == coinNote.Id)
                    {
                        coinNote.LabelCount.Text = coinNote.Count.ToString();

                        // the dispenser path can only exist if there is separate dispensing for this acceptor type
                        // else its just divert and its the cash storg door that we are interested in
                        if (item.DispenserPath != item.CashboxPath)
                        {
                            // On an NV11 the route follows the dispenser store: 30 of 30 gives
                            // true (cashbox), and 12 of 30 gives false (dispenser). The field is
                            // shared, so the value worked out for one item carries into the items
                            // after it and overrides the Divert button.
                            if (acceptor.Model == DeviceModel.ITL_NV11)
                            {
                                divertToCashbox = item.DispenserItemStore.NumItems >= item.DispenserItemStore.MaxItems;
                            }

                            coinNote.LabelPath.Text = divertToCashbox ? "Cashbox" : "Dispenser";
                        }
                        else
                        {
                            // When both paths are the same, the route label stays blank, but the
                            // route below is still configured.
                            coinNote.LabelPath.Text = string.Empty;
                        }

                        if (divertToCashbox)
                        {
                            acceptor.ConfigureAcceptorItemPath(item, item.CashboxPath);
                        }
                        else
                        {
                            acceptor.ConfigureAcceptorItemPath(item, item.DispenserPath);
                        }
                    }
                }
            }
        }

        private void acceptor_ItemEscrowed(object sender, ItemEscrowedArgs args)
        {
            // Logged before the thread check, so a marshalled call writes this line twice: once on
            // the event thread and once after Invoke.
            Trace.WriteLine("acceptor_ItemEscrowed");

            if (InvokeRequired)
            {
                Invoke(new ItemEscrowedHandler(acceptor_ItemEscrowed), new object[] { sender, args });
                return;
            }

            // args.Value is divided by 100 for display, so 500 shows as 5.00.
            SetAcceptRejectMode(args.Value);
        }

        private void acceptor_ItemAccepted(object sender, ItemAcceptedArgs args)
        {
            if (InvokeRequired)
            {
                Invoke(new ItemAcceptedHandler(acceptor_ItemAccepted), new object[] { sender, args });
                return;
            }

            // Status and routes are refreshed first; the count is then raised through Add, which
            // writes its own label.
            UpdateControls();

            IAcceptor iAcceptor = (IAcceptor)sender;

            foreach (CoinNote coinNote in coinsNotes)
            {
                if (args.ItemId == coinNote.Id)
                {
                    string lastAccept = string.Empty;

                    // A barcode is shown by its barcode text. Any other type is shown with the
                    // value from the matching row, not from args, converted from hundredths.
                    if (args.Type == AcceptorItemType.Barcode)
                    {
                        lastAccept = args.Type.ToString() + " " + args.Barcode;
                    }
                    else
                    {
                        lastAccept = string.Format("{0} {1:C}", args.Type.ToString(), (decimal)coinNote.Value / 100.0m);
                    }

                    lastAcceptLabel.Text = lastAccept;
                    coinNote.Add(1);
                }
            }
        }

        /// <summary>
        /// True disables every item and false enables every item; nothing happens without an
        /// acceptor.
        /// </summary>
        private void SetAllInhibits(bool inhibit)
        {
            if(acceptor != null)
            {
                foreach (AcceptorItem acceptorItem in acceptor.AcceptorItems)
                {
                    acceptor.ConfigureAcceptorItemEnable(acceptorItem, !inhibit);
                }
            }
        }

        /// <summary>
        /// Sets every item's route directly. The UpdateControls call at the end then re-applies the
        /// routes from divertToCashbox, which this method leaves unchanged, so the final route
        /// follows that field.
        /// </summary>
        private void SetAllDiverts(bool toCashbox)
        {
            if (acceptor != null)
            {
                foreach (AcceptorItem acceptorItem in acceptor.AcceptorItems)
                {
                    if (toCashbox)
                    {
                        acceptor.ConfigureAcceptorItemPath(acceptorItem, acceptorItem.CashboxPath);
                    }
                    else
                    {
                        acceptor.ConfigureAcceptorItemPath(acceptorItem, acceptorItem.DispenserPath);
                    }
                }

                UpdateControls();
            }
        }

        private void acceptor_DeviceStatusChanged(object sender)
        {
            if (InvokeRequired)
            {
                Invoke(new DeviceStatusChangedHandler(acceptor_DeviceStatusChanged), new object[] { sender });
                return;
            }

            UpdateControls();
        }

        private void buttonDivert_Click(object sender, EventArgs e)
        {
            // The flip reaches the device through UpdateControls. On an NV11 it is recomputed for
            // any item that has a separate dispenser path.
            divertToCashbox = !divertToCashbox;

            UpdateControls();
        }

        private void buttonSetNVKey_Click(object sender, EventArgs e)
        {
            // Hands the bound acceptor to the "SetNVKey" view.
            controller.ChangeView("SetNVKey", acceptor);
        }

        private void rejectButton_Click(object sender, EventArgs e)
        {
            // Sends the escrowed item back and closes the panel, which also stops the countdown.
            acceptor.ReturnItem();
            UnsetAcceptRejectMode();
        }

        private void acceptButton_Click(object sender, EventArgs e)
        {
            // Takes the escrowed item. The device's later ItemAccepted event is what raises the
            // row count.
            acceptor.AcceptItem();
            UnsetAcceptRejectMode();
        }

        /// <summary>
        /// Starts the four-second countdown, disables the menu panel so the operator can't leave
        /// mid-escrow, and hides the Divert and key buttons. The accept/reject panel is laid out
        /// over the area where those buttons sit.
        /// </summary>
        private void SetAcceptRejectMode(decimal value)
        {
            acceptRejectTimer.Interval = 1000;
            acceptRejectTimer.Enabled = true;
            acceptRejectTimer.Start();

            secondsRemaining = 4;
            acceptRejectTimerLabel.Text = secondsRemaining.ToString();

            menuPanel.Enabled = false;
            buttonSetNVKey.Visible = false;
            buttonDivert.Visible = false;

            acceptRejectPromptLabel.Text = string.Format("{0:C} Inserted", value / 100);
            acceptRejectPanel.Visible = true;
        }

        /// <summary>
        /// Stops the countdown and restores the menu and buttons. The key button follows the same
        /// SR5I rule as Start, and it also shows when no acceptor is bound.
        /// </summary>
        private void UnsetAcceptRejectMode()
        {
            acceptRejectTimer.Stop();

            menuPanel.Enabled = true;
            buttonSetNVKey.Visible = acceptor == null || acceptor.Model != DeviceModel.MCL_SR5I;
            buttonDivert.Visible = true;

            acceptRejectPanel.Visible = false;
        }

        /// <summary>
        /// Disposes the designer container when present. The timer and device subscriptions are not
        /// released here; End handles those.
        /// </summary>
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
        /// Layout: a 110 px menu panel docked at the bottom with a 440 px content panel above it.
        /// The accept/reject panel starts visible until Start or UnsetAcceptRejectMode hides it.
        /// </summary>
        private void InitializeComponent()
        {
            this.menuPanel = new System.Windows.Forms.Panel();
            this.buttonReturn = new System.Windows.Forms.Button();
            this.labelTitle = new System.Windows.Forms.Label();
            this.contentPanel = new System.Windows.Forms.Panel();
            this.lastAcceptLabel = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.buttonSetNVKey = new System.Windows.Forms.Button();
            this.buttonDivert = new System.Windows.Forms.Button();
            this.acceptorNameLabel = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.acceptorStatusLabel = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.acceptRejectPromptLabel = new System.Windows.Forms.Label();
            this.acceptRejectPanel = new System.Windows.Forms.Panel();
            this.rejectButton = new System.Windows.Forms.Button();
            this.acceptButton = new System.Windows.Forms.Button();
            this.acceptRejectTimerLabel = new System.Windows.Forms.Label();
            this.menuPanel.SuspendLayout();
            this.contentPanel.SuspendLayout();
            this.acceptRejectPanel.SuspendLayout();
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
            this.menuPanel.TabIndex = 20;
            // 
            // buttonReturn
            // 
            this.buttonReturn.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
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
            this.contentPanel.Controls.Add(this.lastAcceptLabel);
            this.contentPanel.Controls.Add(this.label4);
            this.contentPanel.Controls.Add(this.buttonSetNVKey);
            this.contentPanel.Controls.Add(this.buttonDivert);
            this.contentPanel.Controls.Add(this.acceptorNameLabel);
            this.contentPanel.Controls.Add(this.label3);
            this.contentPanel.Controls.Add(this.acceptorStatusLabel);
            this.contentPanel.Controls.Add(this.label1);
            this.contentPanel.Controls.Add(this.acceptRejectPanel);
            this.contentPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.contentPanel.Location = new System.Drawing.Point(0, 50);
            this.contentPanel.Name = "contentPanel";
            this.contentPanel.Size = new System.Drawing.Size(800, 440);
            this.contentPanel.TabIndex = 21;
            // 
            // lastAcceptLabel
            // 
            this.lastAcceptLabel.AutoSize = true;
            this.lastAcceptLabel.Location = new System.Drawing.Point(132, 58);
            this.lastAcceptLabel.Name = "lastAcceptLabel";
            this.lastAcceptLabel.Size = new System.Drawing.Size(91, 13);
            this.lastAcceptLabel.TabIndex = 45;
            this.lastAcceptLabel.Text = "{lastAcceptLabel}";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(20, 58);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(67, 13);
            this.label4.TabIndex = 44;
            this.label4.Text = "Last Accept:";
            // 
            // buttonSetNVKey
            // 
            this.buttonSetNVKey.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.buttonSetNVKey.BackColor = System.Drawing.SystemColors.Control;
            this.buttonSetNVKey.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.buttonSetNVKey.Location = new System.Drawing.Point(630, 257);
            this.buttonSetNVKey.Name = "buttonSetNVKey";
            this.buttonSetNVKey.Size = new System.Drawing.Size(150, 80);
            this.buttonSetNVKey.TabIndex = 43;
            this.buttonSetNVKey.Text = "Set BNV Key";
            this.buttonSetNVKey.UseVisualStyleBackColor = false;
            this.buttonSetNVKey.Visible = false;
            this.buttonSetNVKey.Click += new System.EventHandler(this.buttonSetNVKey_Click);
            // 
            // buttonDivert
            // 
            this.buttonDivert.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.buttonDivert.BackColor = System.Drawing.SystemColors.Control;
            this.buttonDivert.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.buttonDivert.Location = new System.Drawing.Point(630, 343);
            this.buttonDivert.Name = "buttonDivert";
            this.buttonDivert.Size = new System.Drawing.Size(150, 80);
            this.buttonDivert.TabIndex = 42;
            this.buttonDivert.Text = "Divert";
            this.buttonDivert.UseVisualStyleBackColor = false;
            this.buttonDivert.Click += new System.EventHandler(this.buttonDivert_Click);
            // 
            // acceptorNameLabel
            // 
            this.acceptorNameLabel.AutoSize = true;
            this.acceptorNameLabel.Location = new System.Drawing.Point(132, 11);
            this.acceptorNameLabel.Name = "acceptorNameLabel";
            this.acceptorNameLabel.Size = new System.Drawing.Size(111, 13);
            this.acceptorNameLabel.TabIndex = 41;
            this.acceptorNameLabel.Text = "{acceptorNameLabel}";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(20, 11);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(81, 13);
            this.label3.TabIndex = 40;
            this.label3.Text = "Acceptor Name";
            // 
            // acceptorStatusLabel
            // 
            this.acceptorStatusLabel.AutoSize = true;
            this.acceptorStatusLabel.Location = new System.Drawing.Point(132, 35);
            this.acceptorStatusLabel.Name = "acceptorStatusLabel";
            this.acceptorStatusLabel.Size = new System.Drawing.Size(113, 13);
            this.acceptorStatusLabel.TabIndex = 39;
            this.acceptorStatusLabel.Text = "{acceptorStatusLabel}";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(20, 35);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(86, 13);
            this.label1.TabIndex = 38;
            this.label1.Text = "Acceptor Status:";
            // 
            // acceptRejectPromptLabel
            // 
            this.acceptRejectPromptLabel.Location = new System.Drawing.Point(3, 10);
            this.acceptRejectPromptLabel.Name = "acceptRejectPromptLabel";
            this.acceptRejectPromptLabel.Size = new System.Drawing.Size(150, 29);
            this.acceptRejectPromptLabel.TabIndex = 49;
            this.acceptRejectPromptLabel.Text = "{acceptRejectPromptLabel}";
            this.acceptRejectPromptLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // acceptRejectPanel
            // 
            this.acceptRejectPanel.BackColor = System.Drawing.SystemColors.ActiveCaption;
            this.acceptRejectPanel.Controls.Add(this.acceptRejectTimerLabel);
            this.acceptRejectPanel.Controls.Add(this.rejectButton);
            this.acceptRejectPanel.Controls.Add(this.acceptButton);
            this.acceptRejectPanel.Controls.Add(this.acceptRejectPromptLabel);
            this.acceptRejectPanel.Location = new System.Drawing.Point(627, 172);
            this.acceptRejectPanel.Name = "acceptRejectPanel";
            this.acceptRejectPanel.Size = new System.Drawing.Size(156, 257);
            this.acceptRejectPanel.TabIndex = 50;
            // 
            // rejectButton
            // 
            this.rejectButton.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.rejectButton.BackColor = System.Drawing.SystemColors.Control;
            this.rejectButton.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.rejectButton.Location = new System.Drawing.Point(3, 86);
            this.rejectButton.Name = "rejectButton";
            this.rejectButton.Size = new System.Drawing.Size(150, 80);
            this.rejectButton.TabIndex = 51;
            this.rejectButton.Text = "Reject";
            this.rejectButton.UseVisualStyleBackColor = false;
            this.rejectButton.Click += new System.EventHandler(this.rejectButton_Click);
            // 
            // acceptButton
            // 
            this.acceptButton.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.acceptButton.BackColor = System.Drawing.SystemColors.Control;
            this.acceptButton.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.acceptButton.Location = new System.Drawing.Point(3, 172);
            this.acceptButton.Name = "acceptButton";
            this.acceptButton.Size = new System.Drawing.Size(150, 80);
            this.acceptButton.TabIndex = 50;
            this.acceptButton.Text = "Accept";
            this.acceptButton.UseVisualStyleBackColor = false;
            this.acceptButton.Click += new System.EventHandler(this.acceptButton_Click);
            // 
            // acceptRejectTimerLabel
            // 
            this.acceptRejectTimerLabel.Location = new System.Drawing.Point(3, 39);
            this.acceptRejectTimerLabel.Name = "acceptRejectTimerLabel";
            this.acceptRejectTimerLabel.Size = new System.Drawing.Size(150, 29);
            this.acceptRejectTimerLabel.TabIndex = 52;
            this.acceptRejectTimerLabel.Text = "{acceptRejectTimerLabel}";
            this.acceptRejectTimerLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // CoinAcceptor
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.contentPanel);
            this.Controls.Add(this.menuPanel);
            this.Name = "CoinAcceptor";
            this.Size = new System.Drawing.Size(800, 600);
            this.menuPanel.ResumeLayout(false);
            this.menuPanel.PerformLayout();
            this.contentPanel.ResumeLayout(false);
            this.contentPanel.PerformLayout();
            this.acceptRejectPanel.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
