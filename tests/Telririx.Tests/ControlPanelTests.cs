/*
 * Tests the control panel and collector mode end to end. Each test goes through Start, which edits
 * settings.xml before the shell launches, waits for LIVE mode and waits for the StandIn game count
 * to rise. The test then clicks panel buttons by caption on the UI thread and waits on the StandIn
 * log or on mode changes. Log checks read only text added after the test object was built, so
 * output from earlier tests cannot satisfy them. Dispose feeds a cash door close after every test,
 * so a door opened in one test is closed before the next starts.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Telririx.Unit.Mode.Collector;
using Telririx.Unit.Shell;
using Telririx.Unit.Shell.Interfaces;
using Xunit;
using Term = Telririx.Unit.Shell.Interfaces.Blackbox.Term;

namespace Telririx.Tests
{
    /// <summary>
    /// The control panel of a unit whose PrivilegeLevel setting is 4, and the collector mode that
    /// its Collector button leads to.
    /// </summary>
    [Collection("Shell")]
    public class ControlPanelTests : IDisposable
    {
        /// <summary>
        /// Taken when the test instance is built. xUnit builds a new instance for each test, so
        /// Since returns only what this test added to the log.
        /// </summary>
        private readonly int logStart = StandIn.Log().Length;

        public void Dispose()
        {
            // This runs even when a test fails midway, so the cash door is left closed for later
            // tests in the Shell collection.
            StandIn.Feed("door cash close");
        }

        /// <summary>
        /// The shell in play from a fresh install with the given privilege level, its game
        /// connected.
        /// </summary>
        private static ShellRun Start(int privilegeLevel)
        {
            string bin = ShellRun.NewInstall();
            string settings = Path.Combine(bin, "settings.xml");
            // The lazy .*? stops at the first <Value> after the PrivilegeLevel name, and the
            // replacement applies only when that value is -1. If the file held any other value,
            // nothing would change and the shell would keep that value. For example, Start(4)
            // turns <Value>-1< into <Value>4<.
            File.WriteAllText(settings, Regex.Replace(File.ReadAllText(settings), "(Name=\"PrivilegeLevel\".*?<Value>)-1<", "${1}" + privilegeLevel + "<"));
            // Read before the shell starts, so the wait below passes only once this shell's game
            // has connected, not on a count left from an earlier run.
            int games = StandIn.Games();
            ShellRun shell = new ShellRun(bin);
            shell.WaitForMode(ModeSetting.LIVE);
            StandIn.WaitFor(() => StandIn.Games() > games);
            return shell;
        }

        private string Since()
        {
            // This relies on the log only growing past logStart. It is read fresh on every call,
            // so WaitFor loops see new lines.
            return StandIn.Log().Substring(logStart);
        }

        private static Form Panel(ShellRun shell)
        {
            // The panel can appear after LIVE mode, so this polls until a FormControlPanel is
            // open. Single below then fails if more than one is open.
            StandIn.WaitFor(() => shell.OnUi(() => Application.OpenForms.OfType<FormControlPanel>().Any()));
            return shell.OnUi(() => (Form)Application.OpenForms.OfType<FormControlPanel>().Single());
        }

        internal static void Click(ShellRun shell, string caption)
        {
            Form panel = Panel(shell);
            // Looks up the button by its Text inside the panelMenu container, searching nested
            // controls. First throws if no button has that caption.
            shell.OnUi(() => panel.Controls.Find("panelMenu", true)[0].Controls.OfType<Button>().First(b => b.Text == caption).PerformClick());
        }

        /// <summary>
        /// The rows of the list that the panel shows beside its buttons, each as its cells.
        /// </summary>
        private static string[][] Rows(ShellRun shell)
        {
            Form panel = Panel(shell);
            // Expects panelMain to hold exactly one child, which holds exactly one ListView.
            // SubItems includes the item's own text as its first entry, so cell 0 of each row is
            // the item text.
            return shell.OnUi(() => panel.Controls.Find("panelMain", true)[0].Controls.Cast<Control>().Single().Controls.OfType<ListView>().Single()
                .Items.Cast<ListViewItem>().Select(i => i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray()).ToArray());
        }

        [Fact]
        public void TestCreditAndASimulatedNoteShowInTheGame()
        {
            using (ShellRun shell = Start(4))
            {
                Click(shell, "Add Credit");
                // The trailing & keeps a longer number such as credit=150 from matching.
                StandIn.WaitFor(() => Since().Contains("credit=15&"));

                Click(shell, "Simulate Note 1 Accepted");
                // The simulated note adds 500 to the 15 already there, giving 515. The long-term
                // note-in meter then reads 500.
                StandIn.WaitFor(() => Since().Contains("credit=515&"));
                Assert.Equal(500, shell.Core.Blackbox.GetNoteIn(Term.Long));

                Click(shell, "Add Bank");
                // Checks that the bank reads 95 while the credit stays 515, with both in one
                // adjacent run of the query.
                StandIn.WaitFor(() => Since().Contains("credit=515&bank=95&"));
            }
        }

        [Fact]
        public void TheViewersListTheEventsAndTheCashStores()
        {
            using (ShellRun shell = Start(4))
            {
                Click(shell, "Event Viewer");
                Click(shell, "800x600");
                // Skip(1) drops each row's first cell, so only the level, source and message are
                // compared against the warning the 800x600 button is expected to log.
                StandIn.WaitFor(() => Rows(shell).Any(r => r.Skip(1).SequenceEqual(new[] { "WARNING", "CORE", "Display resolution 800x600 not set: Windows only" })));

                Click(shell, "CashStore Viewer");
                // The viewer must list every item store by name, in the same order
                // ItemStoreManager holds them.
                Assert.Equal(shell.Core.ItemStoreManager.ItemStores.Select(s => s.Name), Rows(shell).Select(r => r[0]));
            }
        }

        [Fact]
        public void WithTheDefaultPrivilegeLevelNoControlPanelShows()
        {
            // With -1 the regex writes -1 back, so settings.xml keeps its default privilege level.
            using (ShellRun shell = Start(-1))
            {
                Assert.False(shell.OnUi(() => Application.OpenForms.OfType<FormControlPanel>().Any()));
            }
        }

        [Fact]
        public void TheCollectorLogsInSeesTheCollectionReportAndExitLeaves()
        {
            using (ShellRun shell = Start(4))
            {
                // The amount is in minor units: 150 shows in the report as 1.5 in the current
                // culture's currency format, in both value columns.
                shell.Core.Blackbox.CashInAdd(150);
                Click(shell, "Collector Mode");
                shell.WaitForMode(ModeSetting.SERVICEDOOROPEN);
                // Collector Mode passes through SERVICEDOOROPEN first, and that screen shows the
                // operator login.
                Assert.Equal("Login / Operator", shell.Find<Label>("titleLabel").Text);

                CoreTests.Login(shell, "1234");
                shell.WaitForMode(ModeSetting.COLLECTOR);
                Assert.IsType<CollectorMode>(shell.Core.MainForm.ModeScreen);
                string[] cashIn = shell.OnUi(() => shell.Find<ListView>("listViewReport").Items.Cast<ListViewItem>().First(i => i.Text == "Cash In")
                    .SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray());
                Assert.Equal(new[] { "Cash In", string.Format("{0:C}", 1.5), string.Format("{0:C}", 1.5) }, cashIn);

                shell.OnUi(() => shell.Find<Button>("buttonExit").PerformClick());
                // Exit goes through ANTISHUDDER on the way back to LIVE.
                shell.WaitForMode(ModeSetting.ANTISHUDDER);
                shell.WaitForMode(ModeSetting.LIVE);
            }
        }

        [Fact]
        public void TheCollectionEndsWhenTheCollectorHasClosedTheDoors()
        {
            using (ShellRun shell = Start(4))
            {
                Click(shell, "Collector Mode");
                shell.WaitForMode(ModeSetting.SERVICEDOOROPEN);
                CoreTests.Login(shell, "1234");
                shell.WaitForMode(ModeSetting.COLLECTOR);

                StandIn.Feed("door cash open");
                // Opening the cash door makes ModeRequired report CASHDOOROPEN.
                StandIn.WaitFor(() => shell.Core.ModeRequired() == ModeSetting.CASHDOOROPEN);
                System.Threading.Thread.Sleep(1000);
                // Even a second later the current mode is still COLLECTOR, so an open door does
                // not end the collection.
                Assert.Equal(ModeSetting.COLLECTOR, shell.Core.CurrentMode);

                StandIn.Feed("door cash close");
                // Closing the door ends the collection and moves on to ANTISHUDDER.
                shell.WaitForMode(ModeSetting.ANTISHUDDER);
            }
        }
    }
}
