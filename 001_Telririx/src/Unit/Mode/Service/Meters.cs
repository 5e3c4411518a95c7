/*
 * Shows accounting meters as a grid with one row per meter: an LCD column with the live hardware
 * counter from the IO service, and short-term and long-term totals read from the blackbox. The
 * constructor takes the blackbox and IO services from the controller's shell. Start resets to cash
 * display and fills the list. The radio buttons switch the number format and rebuild the whole
 * list. The clear button wipes both terms, saves and rebuilds, and End removes the main panel's
 * child controls.
 */
using System;
using System.Windows.Forms;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Mode.Service
{
    public partial class Meters : UserControl, IModule
    {
        private IController controller;
        private IShell shell;
        private IBlackbox blackbox;
        private IIO io;

        /// <summary>
        /// Chooses the number format for both FormatCash and FormatCounter: true gives currency,
        /// false gives plain units. It is set to true by Start and copied from rbViewCash whenever
        /// the radio selection changes.
        /// </summary>
        private bool displayInCash;

        /// <summary>
        /// Caches blackbox and io from controller.Shell once, so the shell and its services must
        /// already exist when this control is constructed.
        /// </summary>
        public Meters(IController controller)
        {
            this.InitializeComponent();

            Dock = DockStyle.Fill;

            this.controller = controller;

            shell = controller.Shell;
            blackbox = shell.Blackbox;
            io = shell.IO;
        }

        #region IModule Members
        public void Start(Object target)
        {
            labelTitle.Text = "Accountancy";

            // Forces cash display on every Start, whatever mode was chosen in the previous visit.
            displayInCash = true;

            UpdateControls();
        }

        public void End()
        {
            // Takes the list, both radio buttons and the clear button out of the main panel.
            panelMain.Controls.Clear();
        }
        #endregion

        private void buttonReturn_Click(object sender, EventArgs e)
        {
            // Hands control back to the view registered as "Menu", passing no target.
            controller.ChangeView("Menu", null);
        }

        /// <summary>
        /// Blackbox amounts are divided by 100 for currency and by 10 for units, matching the "0.10
        /// Units" button label. For example, 12345 gives 123.45 as a currency string in the current
        /// culture, or 1234.5 in unit mode.
        /// </summary>
        private string FormatCash(long v)
        {
            if (displayInCash)
                return String.Format("{0:C}", v / 100.0);
            else
                return String.Format("{0}", v / 10.0);
        }

        private string FormatCounter(int v)
        {
            // -1 is the answer of a cabinet with no meter board: there is no count to show.
            if (v < 0)
                return String.Empty;
            // Hardware counters step in tenths, so cash mode divides by 10 (25 gives 2.50 as
            // currency) while unit mode prints the raw count, 25.
            if (displayInCash)
                return String.Format("{0:C}", v / 10.0);
            else
                return String.Format("{0}", v);
        }

        /// <summary>
        /// Rebuilds every row from scratch on each call. Each row needs exactly three sub-items
        /// after its name, in the header order LCD, short term, long term, or the values land under
        /// the wrong column.
        /// </summary>
        private void UpdateControls()
        {
            listViewMeters.Items.Clear();

            var li = new ListViewItem();

            li.Text = "When Cleared";
            li.SubItems.Add(String.Empty);
            // The start time of each term is stored in UTC and converted to local time for
            // display.
            li.SubItems.Add(blackbox.GetWhenStartedUTC(Blackbox.Term.Short).ToLocalTime().ToString());
            li.SubItems.Add(blackbox.GetWhenStartedUTC(Blackbox.Term.Long).ToLocalTime().ToString());

            listViewMeters.Items.Add(li);

            li = new ListViewItem();

            li.Text = "Refill";
            // The IO.Counters enum value is cast to the int index that GetCounterValue expects.
            li.SubItems.Add(FormatCounter(io.GetCounterValue((int)IO.Counters.Handpanel)));
            li.SubItems.Add(FormatCash(blackbox.GetRefill(Blackbox.Term.Short)));
            li.SubItems.Add(FormatCash(blackbox.GetRefill(Blackbox.Term.Long)));

            listViewMeters.Items.Add(li);

            li = new ListViewItem();

            li.Text = "Cash In";
            li.SubItems.Add(FormatCounter(io.GetCounterValue((int)IO.Counters.Coin)));
            li.SubItems.Add(FormatCash(blackbox.GetCashIn(Blackbox.Term.Short)));
            li.SubItems.Add(FormatCash(blackbox.GetCashIn(Blackbox.Term.Long)));

            listViewMeters.Items.Add(li);

            li = new ListViewItem();

            li.Text = "Cash Out";
            li.SubItems.Add(FormatCounter(io.GetCounterValue((int)IO.Counters.Hopper)));
            li.SubItems.Add(FormatCash(blackbox.GetCashOut(Blackbox.Term.Short)));
            li.SubItems.Add(FormatCash(blackbox.GetCashOut(Blackbox.Term.Long)));

            listViewMeters.Items.Add(li);

            li = new ListViewItem();

            li.Text = "Note In";
            li.SubItems.Add(FormatCounter(io.GetCounterValue((int)IO.Counters.NoteIn)));
            li.SubItems.Add(FormatCash(blackbox.GetNoteIn(Blackbox.Term.Short)));
            li.SubItems.Add(FormatCash(blackbox.GetNoteIn(Blackbox.Term.Long)));

            listViewMeters.Items.Add(li);

            li = new ListViewItem();

            li.Text = "Note Out";
            li.SubItems.Add(FormatCounter(io.GetCounterValue((int)IO.Counters.NoteOut)));
            li.SubItems.Add(FormatCash(blackbox.GetNoteOut(Blackbox.Term.Short)));
            li.SubItems.Add(FormatCash(blackbox.GetNoteOut(Blackbox.Term.Long)));

            listViewMeters.Items.Add(li);

            li = new ListViewItem();

            li.Text = "Cashless In";
            li.SubItems.Add(FormatCounter(io.GetCounterValue((int)IO.Counters.CashlessIn)));
            li.SubItems.Add(FormatCash(blackbox.GetCashlessIn(Blackbox.Term.Short)));
            li.SubItems.Add(FormatCash(blackbox.GetCashlessIn(Blackbox.Term.Long)));

            listViewMeters.Items.Add(li);

            li = new ListViewItem();

            li.Text = "Cashless Out";
            li.SubItems.Add(FormatCounter(io.GetCounterValue((int)IO.Counters.CashlessOut)));
            li.SubItems.Add(FormatCash(blackbox.GetCashlessOut(Blackbox.Term.Short)));
            li.SubItems.Add(FormatCash(blackbox.GetCashlessOut(Blackbox.Term.Long)));

            listViewMeters.Items.Add(li);

            li = new ListViewItem();

            li.Text = "Ticket In";
            // Rows with no hardware counter still add an empty LCD cell, so the term totals stay
            // under their own headers.
            li.SubItems.Add(String.Empty);
            li.SubItems.Add(FormatCash(blackbox.GetTicketIn(Blackbox.Term.Short)));
            li.SubItems.Add(FormatCash(blackbox.GetTicketIn(Blackbox.Term.Long)));

            listViewMeters.Items.Add(li);

            li = new ListViewItem();

            li.Text = "Ticket Out";
            li.SubItems.Add(String.Empty);
            li.SubItems.Add(FormatCash(blackbox.GetTicketOut(Blackbox.Term.Short)));
            li.SubItems.Add(FormatCash(blackbox.GetTicketOut(Blackbox.Term.Long)));

            listViewMeters.Items.Add(li);

            li = new ListViewItem();

            li.Text = "HandPay";
            li.SubItems.Add(String.Empty);
            li.SubItems.Add(FormatCash(blackbox.GetHandPay(Blackbox.Term.Short)));
            li.SubItems.Add(FormatCash(blackbox.GetHandPay(Blackbox.Term.Long)));

            listViewMeters.Items.Add(li);

            li = new ListViewItem();

            li.Text = "Vtp";
            li.SubItems.Add(FormatCounter(io.GetCounterValue((int)IO.Counters.Played)));
            li.SubItems.Add(FormatCash(blackbox.GetSpent(Blackbox.Term.Short)));
            li.SubItems.Add(FormatCash(blackbox.GetSpent(Blackbox.Term.Long)));

            listViewMeters.Items.Add(li);

            li = new ListViewItem();

            li.Text = "Winnings";
            li.SubItems.Add(String.Empty);
            li.SubItems.Add(FormatCash(blackbox.GetWon(Blackbox.Term.Short)));
            li.SubItems.Add(FormatCash(blackbox.GetWon(Blackbox.Term.Long)));

            listViewMeters.Items.Add(li);
            
            li = new ListViewItem();

            li.Text = "Plays";
            li.SubItems.Add(String.Empty);
            // Plays are a count rather than money, so they bypass both formatters and do not
            // change with the display mode.
            li.SubItems.Add(blackbox.GetPlays(Blackbox.Term.Short).ToString());
            li.SubItems.Add(blackbox.GetPlays(Blackbox.Term.Long).ToString());

            listViewMeters.Items.Add(li);
        }

        private void view_CheckedChanged(object sender, EventArgs e)
        {
            // Both radio buttons share this handler, and a switch raises it on the button losing
            // the check as well as the one gaining it. Reading rbViewCash.Checked gives the right
            // mode whichever sender fired.
            displayInCash = rbViewCash.Checked;

            UpdateControls();
        }

        private void clearMetersButton_Click(object sender, EventArgs e)
        {
            // Only OK goes ahead; Cancel or closing the box leaves every meter unchanged.
            if (MessageBox.Show("Are you sure you would like to clear all meters?", "Warning", MessageBoxButtons.OKCancel) == DialogResult.OK)
            {
                blackbox.ClearShort();
                blackbox.ClearLong();

                // Save comes after both clears so that the persisted state holds both terms
                // cleared. UpdateControls then shows whatever the blackbox reports afterwards.
                blackbox.Save();

                UpdateControls();
            }
        }
    }
}
