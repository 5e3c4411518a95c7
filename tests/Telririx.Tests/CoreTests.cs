using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Telririx.Unit.Shell;
using Telririx.Unit.Shell.Interfaces;
using Xunit;

namespace Telririx.Tests
{
    [Collection("Shell")]
    public class CoreTests : IDisposable
    {
        public void Dispose()
        {
            // Every test leaves the cabinet closed.
            StandIn.Feed("door service close");
            StandIn.Feed("door cash close");
            StandIn.Feed("key manager off");
        }

        /// <summary>
        /// Types the pin into the current mode screen's inputTextBox and clicks its loginButton on
        /// the UI thread; the search covers nested controls and takes the first match, so it throws
        /// when the screen shown has no such control.
        /// </summary>
        internal static void Login(ShellRun shell, string pin)
        {
            shell.OnUi(() =>
            {
                shell.Core.MainForm.ModeScreen.Controls.Find("inputTextBox", true).First().Text = pin;
                ((Button)shell.Core.MainForm.ModeScreen.Controls.Find("loginButton", true).First()).PerformClick();
            });
        }

        [Fact]
        public void ABootErrorWaitsForOkWhichGoesOnOrExitWhichEnds()
        {
            string bin = ShellRun.NewInstall();
            // Truncated XML for the content file makes content initialisation fail at boot. Both
            // runs below use this same install, so each of them meets the error.
            File.WriteAllText(Path.Combine(bin, "content_C.xml"), "<shell><content><items><item id=");

            using (ShellRun shell = new ShellRun(bin))
            {
                // buttonNext becoming visible shows that boot has stopped on its error screen,
                // which is still in BOOT mode.
                StandIn.WaitFor(() => shell.OnUi(() => shell.Find<Button>("buttonNext").Visible));
                Assert.Equal(ModeSetting.BOOT, shell.Core.CurrentMode);
                Assert.Equal("Errors Found", shell.Find<Label>("messageLabel").Text);
                // The third column of the event list holds the message text; one of the messages
                // names ContentInit as its source.
                Assert.Contains(shell.OnUi(() => shell.Find<ListView>("listViewEvents").Items.Cast<ListViewItem>().Select(i => i.SubItems[2].Text).ToList()), m => m.StartsWith("ContentInit"));

                shell.OnUi(() => shell.Find<Button>("buttonNext").PerformClick());
                shell.WaitForMode(ModeSetting.LIVE);
            }

            // In the second run Exit is chosen instead of OK, and the shell ends instead of going
            // live.
            using (ShellRun shell = new ShellRun(bin))
            {
                StandIn.WaitFor(() => shell.OnUi(() => shell.Find<Button>("buttonExit").Visible));
                shell.OnUi(() => shell.Find<Button>("buttonExit").PerformClick());
                StandIn.WaitFor(() => shell.Ended);
            }
        }

        [Fact]
        public void AfterBootTheCashDoorShowsAndClosingItReturnsThroughTheCountdown()
        {
            // The door is opened before the shell starts, so the first mode after boot is
            // CASHDOOROPEN.
            StandIn.Feed("door cash open");
            using (ShellRun shell = new ShellRun(ShellRun.NewInstall()))
            {
                shell.WaitForMode(ModeSetting.CASHDOOROPEN);
                Assert.IsType<UCCashDoorOpen>(shell.Core.MainForm.ModeScreen);

                StandIn.Feed("door cash close");
                // Closing the door does not go straight to LIVE: ANTISHUDDER comes first, as the
                // countdown.
                shell.WaitForMode(ModeSetting.ANTISHUDDER);
                shell.WaitForMode(ModeSetting.LIVE);
            }
        }

        [Fact]
        public void TheServiceDoorAsksForTheOperatorPinAndThreeWrongPinsEndInError()
        {
            using (ShellRun shell = new ShellRun(ShellRun.NewInstall()))
            {
                shell.WaitForMode(ModeSetting.LIVE);
                StandIn.Feed("door service open");
                shell.WaitForMode(ModeSetting.SERVICEDOOROPEN);

                Login(shell, "0000");
                Assert.Equal("Incorrect password - Please try again", shell.Find<Label>("messageLabel").Text);
                shell.OnUi(() => shell.Find<Button>("cancelButton").PerformClick());
                Assert.Equal(ModeSetting.SERVICEDOOROPEN, shell.Core.CurrentMode);
                // Pressing CLR clears the 0 typed before it, so the pin sent is 1234, and reaching
                // SERVICE shows that it is the operator pin of a fresh install.
                foreach (string key in new[] { "0", "CLR", "1", "2", "3", "4" })
                    shell.OnUi(() => shell.Find<Button>("button" + key).PerformClick());
                shell.OnUi(() => shell.Find<Button>("loginButton").PerformClick());
                shell.WaitForMode(ModeSetting.SERVICE);

                StandIn.Feed("door service close");
                shell.WaitForMode(ModeSetting.LIVE);
                StandIn.Feed("door service open");
                shell.WaitForMode(ModeSetting.SERVICEDOOROPEN);
                // The wrong 0000 entered before the successful login does not count here: after 1
                // and 2 the mode is still SERVICEDOOROPEN, and only the third wrong pin after
                // reopening the door leads to ERROR.
                Login(shell, "1");
                Login(shell, "2");
                Assert.Equal(ModeSetting.SERVICEDOOROPEN, shell.Core.CurrentMode);
                Login(shell, "3");
                shell.WaitForMode(ModeSetting.ERROR);
            }
        }

        [Fact]
        public void TheRequiredModeFollowsTheServiceDoorThenTheCashDoorThenTheKey()
        {
            using (ShellRun shell = new ShellRun(ShellRun.NewInstall()))
            {
                shell.WaitForMode(ModeSetting.LIVE);
                StandIn.Feed("key manager on");
                // Each step adds a source of a higher priority: the key alone requires MANAGER,
                // the cash door takes over from the key, and the service door takes over from
                // both.
                StandIn.WaitFor(() => shell.Core.ModeRequired() == ModeSetting.MANAGER);
                StandIn.Feed("door cash open");
                StandIn.WaitFor(() => shell.Core.ModeRequired() == ModeSetting.CASHDOOROPEN);
                StandIn.Feed("door service open");
                StandIn.WaitFor(() => shell.Core.ModeRequired() == ModeSetting.SERVICEDOOROPEN);
                // All three are undone before the wait, so LIVE is required only once nothing is
                // left open or on.
                StandIn.Feed("door service close");
                StandIn.Feed("door cash close");
                StandIn.Feed("key manager off");
                StandIn.WaitFor(() => shell.Core.ModeRequired() == ModeSetting.LIVE);
            }
        }

        /// <summary>
        /// The game launched after the restart is sent the wallet it starts with.
        /// </summary>
        [Fact]
        public void MetersStoreCountsEventIdsAndTheWalletSurviveARestart()
        {
            // Both runs share this install, so the second run reads what the first one left
            // behind.
            string bin = ShellRun.NewInstall();
            long nextEventId;
            using (ShellRun shell = new ShellRun(bin))
            {
                shell.WaitForMode(ModeSetting.LIVE);
                shell.Core.Wallet.AddCredit(500);
                shell.Core.Blackbox.CashInAdd(100);
                // Only the meters are saved explicitly here; the wallet credit and the item count
                // have to persist by the shell's own means.
                shell.Core.Blackbox.Save();
                shell.Core.ItemStoreManager.ItemStores[0].NumItems = 7;
                nextEventId = shell.Core.CoreEventLog.NextEventId;
            }

            // The log position is taken before the restart, so only lines from the second run can
            // satisfy the wait.
            int logStart = StandIn.Log().Length;
            using (ShellRun shell = new ShellRun(bin))
            {
                shell.WaitForMode(ModeSetting.LIVE);
                StandIn.WaitFor(() => StandIn.Log().Substring(logStart).Split('\n').Any(l => l.StartsWith("game: received /wallet?") && l.Contains("&credit=500&")));
                Assert.Equal(500, shell.Core.Wallet.GetWalletState().Credit);
                Assert.Equal(100, shell.Core.Blackbox.GetCashIn(Telririx.Unit.Shell.Interfaces.Blackbox.Term.Long));
                Assert.Equal(7, shell.Core.ItemStoreManager.ItemStores[0].NumItems);
                // Event ids keep counting upward after the restart instead of starting again.
                Assert.True(shell.Core.CoreEventLog.NextEventId > nextEventId);
            }
        }

        [Fact]
        public void TheEventLogSummaryAddsTheCreditAddedSinceTheLastSummary()
        {
            using (ShellRun shell = new ShellRun(ShellRun.NewInstall()))
            {
                shell.WaitForMode(ModeSetting.LIVE);
                shell.Core.Wallet.AddCredit(500);
                shell.Core.CoreEventLog.Summarize();
                shell.Core.Wallet.AddCredit(300);

                // The first Summarize took in the 500; the ever summary still adds it to the 300
                // that came later, so cadd plus badd over all content items gives 800.
                CoreEventLog.Summary summary = shell.Core.CoreEventLog.Summarize();
                Assert.Equal(800, summary.EverSummary.Hashtable.Values.Cast<CoreEventLog.ContentPerformanceItem>().Sum(u => u.cadd + u.badd));

                // A file archived as Archive does (.evt to .arc) stays in the index, with none of its rows.
                string events = Path.Combine(shell.Core.Paths.ShellVarsRoot, "events");
                // Renaming every .evt file to .arc leaves the index pointing at files that have no
                // rows; Summarize must still return a summary.
                foreach (string file in Directory.GetFiles(events, "*.evt"))
                    File.Move(file, Path.ChangeExtension(file, ".arc"));
                Assert.NotNull(shell.Core.CoreEventLog.Summarize());
            }
        }

        [Fact]
        public void AnEventMessageOfTwoLinesIsLoggedAsOneRow()
        {
            using (ShellRun shell = new ShellRun(ShellRun.NewInstall()))
            {
                shell.WaitForMode(ModeSetting.LIVE);
                // The exception's message carries the parameter name pin after its first line;
                // finding pin in the single row shows the whole message went into one row.
                shell.Core.CreateCoreException("Test", new ArgumentNullException("pin"));
                Assert.Contains("pin", shell.Core.CoreEventLog.GetEventsForErrorLog(1).Single().data);
            }
        }

        /// <summary>
        /// The newest copy is corrupt and the slot before it empty: an older copy is loaded.
        /// </summary>
        [Fact]
        public void MetersComeFromAnOlderCopyWhenTheNewestIsCorrupt()
        {
            string bin = ShellRun.NewInstall();
            string folder;
            using (ShellRun shell = new ShellRun(bin))
            {
                shell.WaitForMode(ModeSetting.LIVE);
                folder = Path.Combine(shell.Core.Paths.VarsRoot, "blackbox");
                shell.Core.Blackbox.CashInAdd(100);
                // CashInAdd comes before the three saves, so every copy written holds 100.
                for (int i = 0; i < 3; i++)
                    shell.Core.Blackbox.Save();
            }

            // The copies are files named by slot number in a ring of five; the one written last is
            // taken as the newest.
            string newest = new DirectoryInfo(folder).GetFiles("*.bb").OrderBy(f => f.LastWriteTimeUtc).Last().FullName;
            int slot = int.Parse(Path.GetFileNameWithoutExtension(newest));
            File.WriteAllBytes(newest, new byte[] { 1, 2, 3 });
            // The corrupted file is dated a minute ahead so that it stays the newest copy.
            File.SetLastWriteTimeUtc(newest, DateTime.UtcNow.AddMinutes(1));
            // (slot + 4) % 5 is the slot before the newest one: slot 2 deletes 1.bb, and slot 0
            // deletes 4.bb.
            File.Delete(Path.Combine(folder, (slot + 4) % 5 + ".bb"));

            using (ShellRun shell = new ShellRun(bin))
            {
                shell.WaitForMode(ModeSetting.LIVE);
                Assert.Equal(100, shell.Core.Blackbox.GetCashIn(Telririx.Unit.Shell.Interfaces.Blackbox.Term.Long));
            }
        }

        [Fact]
        public void SavedSettingsOverTheShippedOnesExceptReadOnly()
        {
            string bin = ShellRun.NewInstall();
            string saved = Path.Combine(bin, "saved.xml");
            // The saved file overrides OperatorPin, tries to change Category, which is read-only,
            // and names Gone, which the shipped settings do not have.
            File.WriteAllText(saved,
                "<Settings><Setting Name=\"OperatorPin\"><Value>9999</Value></Setting>" +
                "<Setting Name=\"Category\"><Value>X</Value></Setting>" +
                "<Setting Name=\"Gone\"><Value>1</Value></Setting></Settings>");
            string current = Directory.GetCurrentDirectory();
            try
            {
                // The shipped settings are found from the current directory, so it points at the
                // install during the test; it is restored in finally because the current directory
                // is shared by the whole process.
                Directory.SetCurrentDirectory(bin);
                Settings settings = Core.LoadSettings(saved);

                Assert.Equal("9999", settings.Get("OperatorPin", null));
                Assert.Equal("C", settings.Get("Category", null));
                Assert.Null(settings.Get("Gone"));
                Assert.Equal("Cashless", settings.GetItems("Cashless").Select(s => s.Section).Distinct().Single());
                Assert.Contains("Efco", settings.GetUnitSettingModel("Cabinet").Options.Select(o => (string)o.Value));
                // A second load of the same file gives the same pin, so the first load left
                // saved.xml in a state that can still be read.
                Assert.Equal("9999", Core.LoadSettings(saved).Get("OperatorPin", null));
            }
            finally
            {
                Directory.SetCurrentDirectory(current);
            }
        }
    }
}
