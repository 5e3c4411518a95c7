/*
 * Shows the cash collection report as a list with a long and a short column, and ends the mode on
 * request. Start subscribes to the shell's input changes and fills the list. End unsubscribes and
 * raises ModeEnded. End is reached from the Exit button or from an input change that leaves both
 * cabinet doors closed. Each time, the blackbox builds the report afresh into a new XML document,
 * which the Lines table then reads attribute by attribute.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using System.Xml;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Mode.Collector
{
    /// <summary>
    /// The cash collector's mode: it shows the meters' collection report, the long and the short
    /// period side by side, and ends on Exit, or once the collector has closed the cabinet's
    /// doors.
    /// </summary>
    public class CollectorMode : UserControl, IMode
    {
        /// <summary>
        /// The report's attributes of a period, each with its title and whether it is money (in
        /// pence).
        /// </summary>
        private static readonly Tuple<string, string, bool>[] Lines =
        {
            Tuple.Create("start", "Start", false),
            Tuple.Create("end", "End", false),
            Tuple.Create("refill", "Refill", true),
            Tuple.Create("cashIn", "Cash In", true),
            Tuple.Create("cashOut", "Cash Out", true),
            Tuple.Create("vtp", "Vtp", true),
            Tuple.Create("vtw", "Winnings", true),
            Tuple.Create("noteIn", "Note In", true),
            Tuple.Create("noteOut", "Note Out", true),
            Tuple.Create("cashlessIn", "Cashless In", true),
            Tuple.Create("cashlessOut", "Cashless Out", true),
            Tuple.Create("plays", "Plays", false),
            Tuple.Create("handPay", "HandPay", true)
        };

        /// <summary>
        /// This is set by Initialize, which must run before Start, because Start, End and the input
        /// handler all go through it.
        /// </summary>
        private IShell shell;

        private Label labelTitle;
        private Label labelUnit;
        private ListView listViewReport;
        private Button buttonExit;

        public event ModeEndedHandler ModeEnded;
        public event ModeErrorHandler ModeError;
        public event ModeExceptionHandler ModeException;

        public CollectorMode()
        {
            InitializeComponent();
            Dock = DockStyle.Fill;
        }

        public IShell Shell
        {
            get { return shell; }
        }

        public void Initialize(IShell shell)
        {
            this.shell = shell;
        }

        public void Start()
        {
            labelUnit.Text = "Unit " + shell.UnitId;
            // This is paired with the removal in End. A fresh delegate for the same target and
            // method compares equal, so it removes this one.
            shell.IO.InputsChanged += new InputsChangedHandler(IO_InputsChanged);
            ShowReport();
        }

        public void End(ModeSetting newMode)
        {
            shell.IO.InputsChanged -= new InputsChangedHandler(IO_InputsChanged);

            if (ModeEnded != null)
            {
                ModeEnded(this, newMode);
            }
        }

        /// <summary>
        /// The collector has the one view, the report: any view shows it afresh.
        /// </summary>
        public void ChangeView(string view, object target)
        {
            ShowReport();
        }

        /// <summary>
        /// The blackbox's collection report, one line a meter; a report that cannot be made is
        /// raised as the mode's exception.
        /// </summary>
        private void ShowReport()
        {
            listViewReport.Items.Clear();
            try
            {
                XmlDocument report = new XmlDocument();
                XmlElement collection = report.CreateElement("collection");
                report.AppendChild(collection);
                ((Telririx.Unit.Shell.Blackbox)shell.Blackbox).CreateCollectionReport(report, collection);

                // Each XPath takes the first period whose type is LONG or SHORT. A missing period
                // gives null and Value then throws, which lands in the catch below; rows already
                // added stay in the list.
                XmlNode longPeriod = collection.SelectSingleNode("period[@type='LONG']");
                XmlNode shortPeriod = collection.SelectSingleNode("period[@type='SHORT']");
                foreach (Tuple<string, string, bool> line in Lines)
                {
                    ListViewItem item = listViewReport.Items.Add(line.Item2);
                    item.SubItems.Add(Value(longPeriod, line));
                    item.SubItems.Add(Value(shortPeriod, line));
                }
            }
            catch (Exception ex)
            {
                // With no handler attached, a failed report leaves the list as far as it got and
                // shows nothing else.
                if (ModeException != null)
                {
                    ModeException(this, "Collection report", ex);
                }
            }
        }

        /// <summary>
        /// Money is shown in pounds; the report writes numbers in the current culture.
        /// </summary>
        private static string Value(XmlNode period, Tuple<string, string, bool> line)
        {
            // Money text is parsed as whole pence and divided by 100.0, then formatted as currency
            // in the current culture. For example, "12345" becomes 123.45, shown as £123.45 under
            // a UK culture. Lines that are not money, such as Plays, keep the text as it stands.
            string text = period.Attributes[line.Item1].InnerText;
            return line.Item3 ? string.Format("{0:C}", long.Parse(text, CultureInfo.CurrentCulture) / 100.0) : text;
        }

        /// <summary>
        /// A door closed that leaves both doors closed ends the collection.
        /// </summary>
        private void IO_InputsChanged(object sender, InputsChangedEventArgs args)
        {
            ICabinet cabinet = shell.Cabinet;
            // InputsState ^ ChangedBits flips back exactly the bits that changed, giving the
            // inputs before this event: state 0b0110 with changed 0b0100 was 0b0010. So only the
            // change into both doors closed ends the mode, not other inputs changing while the
            // doors stay closed. With no cabinet, the mode never ends this way.
            if (cabinet != null && DoorsClosed(cabinet, args.InputsState) && !DoorsClosed(cabinet, args.InputsState ^ args.ChangedBits))
            {
                End(ModeSetting.MATCHINPUTS);
            }
        }

        private static bool DoorsClosed(ICabinet cabinet, uint inputs)
        {
            return cabinet.ServiceDoorClosed(inputs) && cabinet.CashDoorClosed(inputs);
        }

        private void buttonExit_Click(object sender, EventArgs e)
        {
            End(ModeSetting.MATCHINPUTS);
        }

        /// <summary>
        /// Docking is laid out from the last control in Controls to the first. So labelTitle takes
        /// the top, labelUnit sits below it, buttonExit takes the bottom, and listViewReport, added
        /// first, fills what remains.
        /// </summary>
        private void InitializeComponent()
        {
            labelTitle = new Label();
            labelUnit = new Label();
            listViewReport = new ListView();
            buttonExit = new Button();
            SuspendLayout();
            // 
            // labelTitle
            // 
            labelTitle.Dock = DockStyle.Top;
            labelTitle.Font = new Font("Tahoma", 18F, FontStyle.Bold);
            labelTitle.Name = "labelTitle";
            labelTitle.Size = new Size(640, 40);
            labelTitle.Text = "Collector Mode";
            labelTitle.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // labelUnit
            // 
            labelUnit.Dock = DockStyle.Top;
            labelUnit.Font = new Font("Tahoma", 10F);
            labelUnit.Name = "labelUnit";
            labelUnit.Size = new Size(640, 24);
            labelUnit.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // listViewReport
            // 
            listViewReport.Columns.Add("Meter", 160);
            listViewReport.Columns.Add("Long", 200);
            listViewReport.Columns.Add("Short", 200);
            listViewReport.Dock = DockStyle.Fill;
            listViewReport.Font = new Font("Tahoma", 12F);
            listViewReport.FullRowSelect = true;
            listViewReport.Name = "listViewReport";
            listViewReport.View = View.Details;
            // 
            // buttonExit
            // 
            buttonExit.Dock = DockStyle.Bottom;
            buttonExit.Font = new Font("Tahoma", 14F, FontStyle.Bold);
            buttonExit.Name = "buttonExit";
            buttonExit.Size = new Size(640, 60);
            buttonExit.Text = "Exit";
            buttonExit.Click += new EventHandler(buttonExit_Click);
            // 
            // CollectorMode
            // 
            Controls.Add(listViewReport);
            Controls.Add(buttonExit);
            Controls.Add(labelUnit);
            Controls.Add(labelTitle);
            Name = "CollectorMode";
            Size = new Size(640, 480);
            ResumeLayout(false);
        }
    }
}
