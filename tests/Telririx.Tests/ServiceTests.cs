/*
 * Drives the service-mode screens of a fresh install through their WinForms controls. Each fact
 * starts its own shell, opens the service door and logs in with PIN 1234 typed into the login
 * screen. It then finds controls by name inside the single control the mode screen hosts, and
 * clicks or sets them on the UI thread through OnUi. Results are checked in the screens, in the
 * Core's settings and devices, in settings.xml on disk, and in lines the devices write to the
 * StandIn log, read from a length marked before the action. Dispose closes the service door after
 * every fact, so the next shell can reach LIVE.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Telririx.Models;
using Telririx.Unit.Mode.Library.Kiosk;
using Telririx.Unit.Mode.Service;
using Telririx.Unit.Shell;
using Telririx.Unit.Shell.Interfaces;
using Xunit;
using CoinAcceptor = Telririx.Unit.Mode.Service.CoinAcceptor;
using MainMenu = Telririx.Unit.Mode.Service.MainMenu;
using Term = Telririx.Unit.Shell.Interfaces.Blackbox.Term;

namespace Telririx.Tests
{
    /// <summary>
    /// Shares the "Shell" collection, so these facts never run alongside the cabinet or
    /// registration tests that feed the same StandIn log.
    /// </summary>
    [Collection("Shell")]
    public class ServiceTests : IDisposable
    {
        /// <summary>
        /// Runs even when a fact fails, so the door opened by StartService is not left open for the
        /// next shell.
        /// </summary>
        public void Dispose()
        {
            StandIn.Feed("door service close");
        }

        /// <summary>
        /// The shell from a fresh install, in service mode: service door opened, operator PIN
        /// entered.
        /// </summary>
        private static ShellRun StartService(string bin = null, Action<Core> before = null)
        {
            // With no bin given, a fresh install is made, so each fact starts from default
            // settings.
            ShellRun shell = new ShellRun(bin ?? ShellRun.NewInstall());
            shell.WaitForMode(ModeSetting.LIVE);
            // The callback runs once LIVE is reached but before the door opens, so meters or
            // content it changes are in place when the service screens first read them.
            if (before != null)
                before(shell.Core);
            // SERVICEDOOROPEN is where the login screen is shown, and LogIn fills it.
            StandIn.Feed("door service open");
            shell.WaitForMode(ModeSetting.SERVICEDOOROPEN);
            LogIn(shell);
            return shell;
        }

        private static void LogIn(ShellRun shell)
        {
            // Controls are touched only on the UI thread. Find searches nested controls, and First
            // throws if the login screen lacks either control.
            shell.OnUi(() =>
            {
                shell.Core.MainForm.ModeScreen.Controls.Find("inputTextBox", true).First().Text = "1234";
                ((Button)shell.Core.MainForm.ModeScreen.Controls.Find("loginButton", true).First()).PerformClick();
            });
            // Login is confirmed by the mode change, not by the click returning.
            shell.WaitForMode(ModeSetting.SERVICE);
        }

        private static Control Module(ShellRun shell)
        {
            // Single throws unless the mode screen hosts exactly one control, the current view;
            // facts use it both to find controls and to assert the view's type.
            return shell.OnUi(() => shell.Core.MainForm.ModeScreen.Controls.Cast<Control>().Single());
        }

        private static T Find<T>(ShellRun shell, string name) where T : Control
        {
            // Searches the current view and all of its children; First throws if the name is
            // missing, and the cast throws if the control is not a T.
            return shell.OnUi(() => (T)Module(shell).Controls.Find(name, true).First());
        }

        private static void Click(ShellRun shell, string button)
        {
            // PerformClick runs the button's click handler; WinForms ignores it on a disabled
            // button, which is why some facts wait for Enabled first.
            shell.OnUi(() => Find<Button>(shell, button).PerformClick());
        }

        private static void Open(ShellRun shell, string view, object target = null)
        {
            // Switches view by name, as a button would, without clicking; target is passed to
            // ChangeView unchanged.
            shell.OnUi(() => ((IController)shell.Core.MainForm.ModeScreen).ChangeView(view, target));
        }

        /// <summary>
        /// Peripherals, with the first device the test picks selected.
        /// </summary>
        private static void SelectDevice(ShellRun shell, Func<IDevice, bool> which)
        {
            Open(shell, "Peripherals");
            // The row's Tag holds its IDevice, and selecting it makes that device the one the
            // device buttons act on. First throws if no row matches.
            shell.OnUi(() => Find<ListView>(shell, "list").Items.Cast<ListViewItem>().First(i => which((IDevice)i.Tag)).Selected = true);
        }

        private static string[] Row(ShellRun shell, string listName, string first)
        {
            // Returns every cell of the first row whose first column equals first, including that
            // first column, so index 1 is the second column. For example, Row(..., "Unit Id")[1]
            // is the unit id.
            return shell.OnUi(() => Find<ListView>(shell, listName).Items.Cast<ListViewItem>().First(i => i.Text == first)
                .SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray());
        }

        /// <summary>
        /// What the devices did since mark, a length of the log.
        /// </summary>
        private static string LogSince(int mark)
        {
            // mark must not exceed the log's current length; callers take it from
            // StandIn.Log().Length before acting.
            return StandIn.Log().Substring(mark);
        }

        /// <summary>
        /// An acceptor takes the enables of the screen just opened at its next poll: an item it
        /// turns away before then is fed again.
        /// </summary>
        private static void FeedTaken(string line, string taken, string refused)
        {
            // Tries up to 20 times, 100 ms apart. If the item is never taken, the method returns
            // without failing, and the fact's next wait is what fails.
            for (int i = 0; i < 20; i++)
            {
                // A new mark on each attempt, so a refusal from an earlier try is not read as this
                // one's result.
                int mark = StandIn.Log().Length;
                StandIn.Feed(line);
                StandIn.WaitFor(() => LogSince(mark).Contains(taken) || LogSince(mark).Contains(refused));
                // Both outcomes end the wait; only taken ends the loop.
                if (LogSince(mark).Contains(taken))
                    return;
                System.Threading.Thread.Sleep(100);
            }
        }

        private static int Count(string text, string part)
        {
            // Counts non-overlapping occurrences from how much the text shrinks when they are
            // removed. For example, "ab-ab-a" with "ab" is (7 - 3) / 2 = 2. part must not be
            // empty, since its length is the divisor.
            return (text.Length - text.Replace(part, string.Empty).Length) / part.Length;
        }

        [Fact]
        public void TheMenuShowsTheUnitAndItsButtonsOpenTheirScreens()
        {
            using (ShellRun shell = StartService())
            {
                Assert.IsType<ServiceMode>(shell.Core.MainForm.ModeScreen);
                Assert.IsType<MainMenu>(Module(shell));
                Assert.Equal(shell.Core.UnitId, Find<Label>(shell, "labelUnitNo").Text);

                // Each pair is a menu button and the view type it must open.
                var buttons = new[] { Tuple.Create("buttonInfo", typeof(Info)), Tuple.Create("buttonAccountancy", typeof(Meters)),
                    Tuple.Create("gameMetersButton", typeof(GameMeters)), Tuple.Create("buttonUpdates", typeof(SoftwareUpdate)),
                    Tuple.Create("buttonConfig", typeof(Config)), Tuple.Create("changePinButton", typeof(ChangePin)),
                    Tuple.Create("errorLogButton", typeof(ErrorLog)), Tuple.Create("buttonPeripherals", typeof(Peripherals)),
                    Tuple.Create("systemButton", typeof(SystemView)) };
                foreach (var button in buttons)
                {
                    Click(shell, button.Item1);
                    Assert.IsType(button.Item2, Module(shell));
                    // Goes back to the menu through ChangeView, so the next button is clicked on
                    // the main menu.
                    Open(shell, "Menu");
                }
            }
        }

        [Fact]
        public void ExitLeavesServiceModeForTheModeTheDoorsRequire()
        {
            using (ShellRun shell = StartService())
            {
                Control menu = Module(shell);
                // With the service door still open, Exit returns to SERVICEDOOROPEN rather than
                // LIVE.
                Click(shell, "buttonExit");
                shell.WaitForMode(ModeSetting.SERVICEDOOROPEN);

                // Coming back opens a new menu.
                LogIn(shell);
                Assert.IsType<MainMenu>(Module(shell));
                // The menu after a second login is a new control, not the one shown before Exit.
                Assert.NotSame(menu, Module(shell));
            }
        }

        [Fact]
        public void AccountancyShowsTheMetersAndClearMetersClearsThem()
        {
            // The meter is added to and saved before the door opens. 150 then shows as 1.5 in the
            // culture's currency format, for example £1.50.
            using (ShellRun shell = StartService(before: core => { core.Blackbox.CashInAdd(150); core.Blackbox.Save(); }))
            {
                Click(shell, "buttonAccountancy");
                // The row is name, an empty second column, and the value twice.
                Assert.Equal(new[] { "Cash In", string.Empty, string.Format("{0:C}", 1.5), string.Format("{0:C}", 1.5) }, Row(shell, "listViewMeters", "Cash In"));

                Button clear = Find<Button>(shell, "clearMetersButton");
                // The click is posted with BeginInvoke so this thread is not held while the click
                // shows its confirmation form; the test then polls for that form.
                shell.Core.MainForm.BeginInvoke(new Action(clear.PerformClick));
                // Looks for an OK button on any visible top-level form other than the main form,
                // which is the confirmation; it is null until that form appears.
                Func<Button> ok = () => Application.OpenForms.Cast<Form>().Where(f => f.TopLevel && f.Visible && f != shell.Core.MainForm)
                    .SelectMany(f => f.Controls.OfType<Button>()).FirstOrDefault(b => b.Text == "OK");
                StandIn.WaitFor(() => shell.OnUi(() => ok() != null));
                shell.OnUi(() => ok().PerformClick());

                // Waits for the row's value column, index 2, to show zero in currency format.
                StandIn.WaitFor(() => Row(shell, "listViewMeters", "Cash In")[2] == string.Format("{0:C}", 0));
                // Checks the Blackbox itself as well as the screen: the short-term cash-in is
                // zero.
                Assert.Equal(0, shell.Core.Blackbox.GetCashIn(Term.Short));
            }
        }

        [Fact]
        public void ChangeSettingsSavesAnEditMadeOnTheKeyboardAndRefusesALetterInANumber()
        {
            using (ShellRun shell = StartService())
            {
                Click(shell, "buttonConfig");
                Click(shell, "GeneralButton");
                Assert.Equal("Change General Settings", Find<Label>(shell, "labelTitle").Text);
                // Each setting's text box carries its UnitSettingModel in Tag, and the box is
                // picked by that model's Name. The cast throws if any TextBox in mainPanel has
                // another kind of Tag.
                Func<string, TextBox> box = name => shell.OnUi(() => Module(shell).Controls.Find("mainPanel", true)[0].Controls.OfType<TextBox>().First(t => ((UnitSettingModel)t.Tag).Name == name));
                KeyboardForm keyboard = shell.OnUi(() => Module(shell).Controls.OfType<KeyboardForm>().Single());

                // Focusing a setting's box is what shows the on-screen keyboard, so the fact waits
                // for it to become visible.
                shell.OnUi(() => box("SiteName").Focus());
                StandIn.WaitFor(() => shell.OnUi(() => keyboard.Visible));
                // CLR clears the current text, the four letters type CLUB, and OK writes it back
                // to the box.
                foreach (string key in new[] { "keyCLR", "keyC", "keyL", "keyU", "keyB", "keyOK" })
                    shell.OnUi(() => ((Button)keyboard.Controls.Find(key, true)[0]).PerformClick());
                Assert.Equal("CLUB", shell.OnUi(() => box("SiteName").Text));

                shell.OnUi(() => box("OperatorPin").Focus());
                StandIn.WaitFor(() => shell.OnUi(() => keyboard.Visible));
                // For a numeric setting the letter keys are disabled, so the text is set directly
                // to reach OK's own check.
                Assert.False(shell.OnUi(() => keyboard.Controls.Find("keyA", true)[0].Enabled));
                shell.OnUi(() => keyboard.InputTextBox.Text = "12a4");
                shell.OnUi(() => ((Button)keyboard.Controls.Find("keyOK", true)[0]).PerformClick());
                // A rejected entry keeps the keyboard open with its message; Cancel then closes
                // it, leaving OperatorPin at 1234.
                Assert.True(shell.OnUi(() => keyboard.Visible));
                Assert.Equal("Please enter numbers only", shell.OnUi(() => keyboard.Controls.Find("messageLabel", true)[0].Text));
                shell.OnUi(() => ((Button)keyboard.Controls.Find("keyCancel", true)[0]).PerformClick());

                Click(shell, "buttonReturn");
                Assert.IsType<Config>(Module(shell));
                Assert.Equal("CLUB", shell.Core.Settings.Get("SiteName", string.Empty));
                Assert.Equal("1234", shell.Core.Settings.Get("OperatorPin", string.Empty));
                // A fresh Settings loaded from the file shows the edit was written to disk, not
                // only held in the Core.
                Settings saved = new Settings(Path.Combine(shell.Core.Paths.ShellVarsRoot, "settings.xml"));
                saved.Load();
                Assert.Equal("CLUB", saved.Get("SiteName", string.Empty));
            }
        }

        [Fact]
        public void PeripheralsListsTheDevicesWithTheirStatus()
        {
            using (ShellRun shell = StartService())
            {
                Click(shell, "buttonPeripherals");
                ListViewItem[] rows = shell.OnUi(() => Find<ListView>(shell, "list").Items.Cast<ListViewItem>().ToArray());
                // Rows must list exactly the IO devices, in the same order, each tagged with its
                // device.
                Assert.Equal(shell.Core.IO.Devices, rows.Select(r => (IDevice)r.Tag));
                // The fourth column, index 3, shows each device's status as the enum's name.
                Assert.Equal(shell.Core.IO.Devices.Select(d => d.Status.ToString()), shell.OnUi(() => rows.Select(r => r.SubItems[3].Text).ToArray()));
                Assert.Contains(rows, r => shell.OnUi(() => r.Text) == "Note");
            }
        }

        [Fact]
        public void TestAcceptorShowsACoinFedToTheAcceptor()
        {
            using (ShellRun shell = StartService())
            {
                // The Efco coin acceptor row must exist; First throws otherwise.
                SelectDevice(shell, d => d.Model == DeviceModel.EFCO_COINACCEPTOR);
                Click(shell, "TestAcceptorButton");
                Assert.IsType<CoinAcceptor>(Module(shell));

                // FeedTaken is used because the test screen's enables reach the acceptor only at
                // its next poll.
                FeedTaken("coin 100", "coin 100 accepted", "coin 100 rejected");
                StandIn.WaitFor(() => Find<Label>(shell, "lastAcceptLabel").Text.EndsWith(string.Format("{0:C}", 1m)));
            }
        }

        [Fact]
        public void TestAcceptorAcceptsOrRejectsAnEscrowedNote()
        {
            using (ShellRun shell = StartService())
            {
                SelectDevice(shell, d => d.Model == DeviceModel.EFCO_NOTERECYCLER);
                Click(shell, "TestAcceptorButton");
                // Marked before the first feed, so both the stacked and the returned lines are
                // looked for only among this fact's lines.
                int mark = StandIn.Log().Length;

                // The note is held in escrow, and the screen then asks to accept or reject it.
                FeedTaken("note 1000", "note 1000 held in escrow", "note 1000 returned");
                StandIn.WaitFor(() => Find<Panel>(shell, "acceptRejectPanel").Visible);
                Assert.Equal(string.Format("{0:C} Inserted", 10m), Find<Label>(shell, "acceptRejectPromptLabel").Text);
                Click(shell, "acceptButton");
                StandIn.WaitFor(() => LogSince(mark).Contains("note 1000 stacked"));
                StandIn.WaitFor(() => Find<Label>(shell, "lastAcceptLabel").Text.EndsWith(string.Format("{0:C}", 10m)));

                // The enables are already in force by now, so the second note is fed once, without
                // FeedTaken.
                StandIn.Feed("note 500");
                StandIn.WaitFor(() => Find<Panel>(shell, "acceptRejectPanel").Visible);
                Click(shell, "rejectButton");
                StandIn.WaitFor(() => LogSince(mark).Contains("note 500 returned"));
            }
        }

        [Fact]
        public void TestDispenserPaysOneAndTwentyCoinsAndCountsThem()
        {
            using (ShellRun shell = StartService())
            {
                // Fills the hopper to 50 coins, enough for the 21 the fact pays.
                StandIn.Feed("hopper 0 coins 50");
                SelectDevice(shell, d => d.Model == DeviceModel.EFCO_COINDISPENSER);
                Click(shell, "TestDispenserButton");
                Assert.IsType<Hopper>(Module(shell));
                // True when any label in the content panel reads exactly n, which is how the
                // screen's running count is found.
                Func<string, bool> counted = n => shell.OnUi(() => Find<Panel>(shell, "contentPanel").Controls.OfType<Label>().Any(l => l.Text == n));
                // Earlier payouts remain in the log, so the fact counts from this baseline.
                int paid = Count(StandIn.Log(), "hopper 0 paid a coin");

                Click(shell, "dispense1Button");
                StandIn.WaitFor(() => counted("1"));
                // The panel stays disabled while paying, and a click on a disabled button is
                // ignored, so the dump waits for it to be enabled again.
                StandIn.WaitFor(() => Find<Panel>(shell, "contentPanel").Enabled);
                Click(shell, "dumpButton");
                // The count runs on from the first coin: 1 + 20 = 21. The longer 30-second timeout
                // allows for twenty coins. For example, a baseline of 5 paid lines must become 26.
                StandIn.WaitFor(() => counted("21"), 30000);
                Assert.Equal(paid + 21, Count(StandIn.Log(), "hopper 0 paid a coin"));
            }
        }

        [Fact]
        public void LightingTogglesTheCabinetLamps()
        {
            using (ShellRun shell = StartService())
            {
                Open(shell, "Lighting");
                int mark = StandIn.Log().Length;
                Click(shell, "toggleRedButton");
                // Waits for the output's on line, then checks the value IO reports for the red
                // lamp.
                StandIn.WaitFor(() => LogSince(mark).Contains("output 24 on"));
                Assert.Equal(3, shell.Core.IO.GetOutput(CabinetConfigurationEnumeration.CabinetOutputsEnum.Lamp1Red));
                Click(shell, "toggleRedButton");
                // A second toggle must turn the same output off.
                StandIn.WaitFor(() => LogSince(mark).Contains("output 24 off"));
            }
        }

        [Fact]
        public void SetNVKeyStoresTheKeyEnteredOnTheKeypad()
        {
            using (ShellRun shell = StartService())
            {
                SelectDevice(shell, d => d.Model == DeviceModel.EFCO_NOTERECYCLER);
                Click(shell, "SetBNVKeyButton");
                Assert.IsType<SetNVKey>(Module(shell));
                // DEL removes the last digit: 9, 8, 7 give 987, DEL leaves 98, and 6 makes 986.
                foreach (string key in new[] { "9", "8", "7", "DEL", "6" })
                    Click(shell, "button" + key);
                Assert.Equal("986", Find<TextBox>(shell, "textBoxKey").Text);

                Click(shell, "buttonSet");
                // Set stores the key both in the Core's settings and in settings.xml on disk.
                Assert.Equal("986", shell.Core.Settings.Get("BNVKey", string.Empty));
                Assert.Contains("<Value>986</Value>", File.ReadAllText(Path.Combine(shell.Core.Paths.ShellVarsRoot, "settings.xml")));
            }
        }

        [Fact]
        public void SoftwareUpdateFindsAnUpdateOnARemovableDrive()
        {
            // A uniquely named folder under StandIn.Folder holds the drive's contents, so runs do
            // not collide.
            string drive = Path.Combine(StandIn.Folder, "usb-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(drive, "update"));
            // The update descriptor the update screen is expected to find under update on the
            // drive.
            File.WriteAllText(Path.Combine(drive, "update", "telririx.hwu"),
                "<Hwu><EditionID>5.0</EditionID><PatchableEditions><EditionID>4</EditionID></PatchableEditions><UpdaterFileName>pieces</UpdaterFileName></Hwu>");
            // The folder is bind-mounted under /media, where the update screen looks for removable
            // drives. The mount must exit with 0, so the test needs permission to mount.
            string media = "/media/telririx-test-" + Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(media);
            Assert.Equal(0, Run("mount", "--bind " + drive + " " + media));
            try
            {
                using (ShellRun shell = StartService())
                {
                    Click(shell, "buttonUpdates");
                    Click(shell, "buttonNext");
                    // Next starts the search, and the prompt must report the download as ready to
                    // install.
                    StandIn.WaitFor(() => Find<Label>(shell, "labelPrompt").Text == "Downloaded Ok ... Press Next to Install");
                }
            }
            finally
            {
                Run("umount", media);
                Directory.Delete(media);
            }
        }

        [Fact]
        public void SoftwareUpdateSaysNoneWithoutARemovableDrive()
        {
            using (ShellRun shell = StartService())
            {
                Click(shell, "buttonUpdates");
                Click(shell, "buttonNext");
                // With no drive mounted, the search reports no updates.
                StandIn.WaitFor(() => Find<Label>(shell, "labelPrompt").Text.StartsWith("No updates found"));
            }
        }

        private static int Run(string program, string arguments)
        {
            // UseShellExecute false starts the program directly; the method blocks until the
            // program exits and returns its exit code.
            using (Process process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false }))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        [Fact]
        public void TouchscreenRunsTheCabinetsCalibrationProgram()
        {
            using (ShellRun shell = StartService())
            {
                Click(shell, "buttonConfig");
                Click(shell, "TouchscreenButton");
                // Marked before the click, so only this fact's calibrate line counts.
                int mark = StandIn.Log().Length;
                Click(shell, "calibrateButton");
                StandIn.WaitFor(() => LogSince(mark).Contains("touchscreen: calibrate"));
                // Return is enabled again once the calibration program has run.
                StandIn.WaitFor(() => Find<Button>(shell, "returnButton").Enabled);
            }
        }

        [Fact]
        public void InfoShowsTheUnitAndItsSoftware()
        {
            using (ShellRun shell = StartService())
            {
                Click(shell, "buttonInfo");
                Assert.Equal(shell.Core.UnitId, Row(shell, "list", "Unit Id")[1]);
                // The install's edition and cabinet as Info lists them, in the second column.
                Assert.Equal("4.2.1", Row(shell, "list", "Software Edition")[1]);
                Assert.Equal("Efco", Row(shell, "list", "Cabinet")[1]);
            }
        }

        [Fact]
        public void CabinetSwitchesShowASwitchAsItChanges()
        {
            using (ShellRun shell = StartService())
            {
                Open(shell, "CabinetSwitches");
                // The door was opened to enter service, so its switch reads ON. The Hold 3 Button
                // row then follows switch 13 fed on and off.
                Assert.Equal("ON", Row(shell, "list", "Service Door")[2]);
                Assert.Equal("OFF", Row(shell, "list", "Hold 3 Button")[2]);
                StandIn.Feed("switch 13 on");
                StandIn.WaitFor(() => Row(shell, "list", "Hold 3 Button")[2] == "ON");
                StandIn.Feed("switch 13 off");
                StandIn.WaitFor(() => Row(shell, "list", "Hold 3 Button")[2] == "OFF");
            }
        }

        [Fact]
        public void OutputsToggleTheSelectedOutputAndLeavingTurnsItOff()
        {
            using (ShellRun shell = StartService())
            {
                Open(shell, "CabinetOutputs");
                // Selecting the row picks which output ToggleButton acts on.
                shell.OnUi(() => Find<ListView>(shell, "list").Items.Cast<ListViewItem>().First(i => i.Text == "Cabinet Lighting Blue").Selected = true);
                int mark = StandIn.Log().Length;
                Click(shell, "ToggleButton");
                StandIn.WaitFor(() => LogSince(mark).Contains("output 26 on"));
                Assert.Equal("ON", Row(shell, "list", "Cabinet Lighting Blue")[2]);
                // Leaving the screen must turn the toggled output off again.
                Click(shell, "ReturnButton");
                StandIn.WaitFor(() => LogSince(mark).Contains("output 26 off"));
            }
        }

        [Fact]
        public void ConfigOpensEachSectionTheCabinetAndTheCashlessScreen()
        {
            using (ShellRun shell = StartService())
            {
                Click(shell, "buttonConfig");
                // The read-only button must not be present for this login.
                Assert.Null(shell.OnUi(() => Module(shell).Controls.Find("ReadOnlyButton", true).FirstOrDefault()));
                // Each section's Cancel returns to Config, so the next section button can be
                // clicked.
                foreach (string section in new[] { "General", "Payout", "Notes" })
                {
                    Click(shell, section + "Button");
                    Assert.Equal("Change " + section + " Settings", Find<Label>(shell, "labelTitle").Text);
                    Click(shell, "buttonCancel");
                }

                Click(shell, "CabinetButton");
                // The cabinet section opens a ChangeSettings view, like the three sections before
                // it.
                Assert.IsType<ChangeSettings>(Module(shell));
                Assert.Equal("Change Cabinet Settings", Find<Label>(shell, "labelTitle").Text);
                Click(shell, "buttonCancel");

                Click(shell, "CashlessButton");
                Assert.IsType<ConfigureCashless>(Module(shell));
            }
        }

        [Fact]
        public void ConfigureCashlessListsTheApisOperatorsAndMachineTypesAndSavesTheChosenTokens()
        {
            using (ShellRun shell = StartService())
            {
                Click(shell, "buttonConfig");
                Click(shell, "CashlessButton");
                // The editor panel shows only after the screen has read its option lists.
                StandIn.WaitFor(() => Find<Panel>(shell, "mainPanel").Visible);
                // Lists each combo box's option titles; the cast throws if an item is not a
                // UnitSettingOptionModel.
                Func<string, string[]> titles = name => shell.OnUi(() => Find<ComboBox>(shell, name).Items.Cast<UnitSettingOptionModel>().Select(o => o.Title).ToArray());
                Assert.Equal(new[] { "AWP Cat C", "Skill With Prizes Cat D", "AWP Cat B3" }, titles("machineTypeComboBox"));
                Assert.Equal(new[] { "Acme Amusements", "Seaside Arcades", "Northern Leisure" }, titles("operatorComboBox"));

                shell.OnUi(() =>
                {
                    // Picks the second cashless device, the third machine type and the second
                    // operator in the lists asserted above, plus an asset token.
                    Find<ComboBox>(shell, "cashlessDeviceComboBox").SelectedIndex = 1;
                    Find<ComboBox>(shell, "machineTypeComboBox").SelectedIndex = 2;
                    Find<ComboBox>(shell, "operatorComboBox").SelectedIndex = 1;
                    Find<TextBox>(shell, "gptAssetTokenTextBox").Text = "A-2002";
                });
                Click(shell, "okButton");

                Assert.IsType<Config>(Module(shell));
                Settings saved = new Settings(Path.Combine(shell.Core.Paths.ShellVarsRoot, "settings.xml"));
                saved.Load();
                // The saved machine-type and operator settings hold the token followed by further
                // comma-separated fields, while the device configuration below holds only the
                // token.
                Assert.Equal(new[] { "GPT-SSU", "A-2002", "mt-93a5-awp-b3,AWP,B3", "op-2c91-seaside,Seaside Arcades" },
                    new[] { "CashlessDevice", "GptAssetToken", "GptMachineTypeToken", "GptOperatorToken" }.Select(n => saved.Get(n, string.Empty)));
                // The cabinet takes the new cashless device at once, with the tokens.
                StandIn.WaitFor(() => shell.Core.IO.Devices.OfType<IGptSsuCashlessController>().Any());
                GptSsuConfiguration configuration = shell.Core.IO.Devices.OfType<IGptSsuCashlessController>().Single().GetGptSsuConfiguration();
                Assert.Equal(new[] { "A-2002", "mt-93a5-awp-b3", "op-2c91-seaside" }, new[] { configuration.AssetToken, configuration.MachineTypeToken, configuration.OperatorToken });
            }
        }

        [Fact]
        public void ConfigureCashlessShowsTheApisFailureAndContinueOpensTheEditor()
        {
            string bin = ShellRun.NewInstall();
            // Removing the API file makes the Cashless screen show its read failure.
            File.Delete(Path.Combine(bin, "gpt-mapi.xml"));
            using (ShellRun shell = StartService(bin))
            {
                Click(shell, "buttonConfig");
                Click(shell, "CashlessButton");
                StandIn.WaitFor(() => Find<Button>(shell, "okButton").Visible);
                Assert.StartsWith("Cannot read gpt-mapi.xml", Find<Label>(shell, "apiStatusLabel").Text);
                Assert.Equal("Continue", Find<Button>(shell, "okButton").Text);
                // With no API file, okButton becomes Continue and Cancel is hidden.
                Assert.False(Find<Button>(shell, "cancelButton").Visible);

                Click(shell, "okButton");
                Assert.True(Find<Panel>(shell, "mainPanel").Visible);
                // Continue opens the editor with None as the cashless device.
                Assert.Equal("None", shell.OnUi(() => ((UnitSettingOptionModel)Find<ComboBox>(shell, "cashlessDeviceComboBox").SelectedItem).Title));
            }
        }

        /// <summary>
        /// Register in the Cashless screen registers the GPT SSU with the manufacturer API's
        /// stand-in, with the tokens as Configure Cashless keeps them; Reset forgets it.
        /// </summary>
        [Fact]
        public void RegisterInTheCashlessScreenRegistersTheSsu()
        {
            // Marked before the shell starts, so lines the SSU writes at startup are also
            // searched.
            int mark = StandIn.Log().Length;
            using (ShellRun shell = StartService(CashlessTests.Install("GPT-SSU")))
            {
                IGptSsuCashlessController ssu = shell.Core.IO.Devices.OfType<IGptSsuCashlessController>().Single();
                // The SSU starts unregistered, and Register is tested from that state.
                StandIn.WaitFor(() => ssu.Status == DeviceStatus.NotRegistered);
                SelectDevice(shell, d => d == ssu);
                // For the SSU, the device button named TestDispenserButton opens the Cashless
                // screen.
                Click(shell, "TestDispenserButton");
                Assert.IsType<Cashless>(Module(shell));

                Click(shell, "registerButton");
                StandIn.WaitFor(() => Find<Label>(shell, "deviceStateLabel").Text == "Registered");
                Assert.Equal(DeviceStatus.Idle, ssu.Status);
                Assert.Contains("gpt-mapi: gmRegisterRequest : 0 OK", LogSince(mark));
                Assert.Contains("gpt: Registered with Acme Amusements", LogSince(mark));
                // Registration leaves a gpt-registration file in the SSU's dynamic directory, and
                // Reset must remove it.
                Assert.True(File.Exists(Path.Combine(shell.Core.GetGptSsuConfiguration().DynamicDirectory, "gpt-registration")));

                ssu.Reset();
                StandIn.WaitFor(() => ssu.Status == DeviceStatus.NotRegistered);
                Assert.False(File.Exists(Path.Combine(shell.Core.GetGptSsuConfiguration().DynamicDirectory, "gpt-registration")));
            }
        }

        [Fact]
        public void TheSystemAndSetUpScreensOpenTheirScreens()
        {
            using (ShellRun shell = StartService())
            {
                var views = new[] { Tuple.Create("VolumeButton", typeof(Volume)), Tuple.Create("ClockButton", typeof(Clock)),
                    Tuple.Create("ConfigureWifiButton", typeof(ConfigureWifi)), Tuple.Create("RegisterMachineButton", typeof(Register)),
                    Tuple.Create("SetUpButton", typeof(SetUp)) };
                // Each system screen is opened from the System view, so the loop reopens it after
                // returning to the menu.
                foreach (var view in views)
                {
                    Click(shell, "systemButton");
                    Click(shell, view.Item1);
                    Assert.IsType(view.Item2, Module(shell));
                    Open(shell, "Menu");
                }

                Click(shell, "systemButton");
                Click(shell, "SetUpButton");
                // The set-up screen's first step opens the cabinet settings editor.
                Click(shell, "1.CabinetButton");
                Assert.Equal("Change Cabinet Settings", Find<Label>(shell, "labelTitle").Text);
            }
        }

        [Fact]
        public void ErrorLogListsTheLatestErrorsUntilCleared()
        {
            using (ShellRun shell = StartService())
            {
                // 150 boot-info entries are written before the two errors, so the list must still
                // put the two errors first among many other events.
                for (int i = 0; i < 150; i++)
                    shell.Core.CreateBootInfo("filler " + i);
                shell.Core.CreateCoreEvent(new CoreEvent { Category = CoreCategory.ERROR, Source = CoreSource.CORE, Message = "first error" });
                shell.Core.CreateCoreEvent(new CoreEvent { Category = CoreCategory.ERROR, Source = CoreSource.CORE, Message = "last error" });

                Click(shell, "errorLogButton");
                string[] messages = shell.OnUi(() => Find<ListView>(shell, "list").Items.Cast<ListViewItem>().Select(i => i.SubItems[3].Text).ToArray());
                // Newest first: the error created last heads the list.
                Assert.Equal(new[] { "last error", "first error" }, messages.Take(2));

                Click(shell, "ClearButton");
                // After Clear, the list holds a single CLEARED row.
                Assert.Equal(new[] { "CLEARED" }, shell.OnUi(() => Find<ListView>(shell, "list").Items.Cast<ListViewItem>().Select(i => i.SubItems[3].Text).ToArray()));
            }
        }

        [Fact]
        public void GameMetersShowEachGamesMeters()
        {
            using (ShellRun shell = StartService(before: core =>
            {
                // The content item's meters are set before the door opens. 60 then shows as 0.6
                // and 100 as 1 in currency format.
                ContentItem fruits = (ContentItem)core.Content.Find("fruits");
                fruits.TotalPlays = 3;
                fruits.TotalVtp = 60;
                fruits.TotalWin = 100;
            }))
            {
                Click(shell, "gameMetersButton");
                Assert.Equal(new[] { "Fruits", "3", string.Format("{0:C}", 0.6m), string.Format("{0:C}", 1m) }, Row(shell, "list", "Fruits"));
            }
        }

        [Fact]
        public void ConfigureGamesTurnsAGameOffAndKeepsIt()
        {
            string bin = ShellRun.NewInstall();
            using (ShellRun shell = StartService(bin))
            {
                Click(shell, "buttonConfig");
                Click(shell, "GamesButton");
                // Columns are the game title, whether it is enabled, and its configuration title.
                Assert.Equal(new[] { "Fruits", "Yes", "Fruits 20p" }, Row(shell, "list", "Fruits"));
                shell.OnUi(() => Find<ListView>(shell, "list").Items[0].Selected = true);
                Click(shell, "Enable/DisableButton");
                Assert.Equal("No", Row(shell, "list", "Fruits")[1]);
                Click(shell, "ChangeConfigButton");
                // After ChangeConfig the row still shows the same configuration title.
                Assert.Equal("Fruits 20p", Row(shell, "list", "Fruits")[2]);
            }
            // The door state fed here outlasts the shell, so it is closed before the next shell
            // must reach LIVE.
            StandIn.Feed("door service close");
            using (ShellRun shell = new ShellRun(bin))
            {
                shell.WaitForMode(ModeSetting.LIVE);
                // The restarted shell reads the disabled flag from what the first shell saved.
                Assert.False(((ContentItem)shell.Core.Content.Find("fruits")).Enabled);
            }
        }

        [Fact]
        public void ChangePinSetsTheOperatorPinOnlyWhenEnteredTwiceAlike()
        {
            using (ShellRun shell = StartService())
            {
                Click(shell, "changePinButton");
                // Each entry taps the digits and presses Set; two entries are needed, the PIN and
                // then its confirmation.
                Action<string> enter = pin =>
                {
                    foreach (char key in pin)
                        Click(shell, "button" + key);
                    Click(shell, "SetButton");
                };

                enter("5678");
                // Entries that do not match leave OperatorPin at 1234.
                enter("5679");
                Assert.StartsWith("The PINs did not match", Find<Label>(shell, "promptLabel").Text);
                Assert.Equal("1234", shell.Core.Settings.Get("OperatorPin", string.Empty));

                enter("5678");
                enter("5678");
                Assert.Equal("The PIN has been changed", Find<Label>(shell, "promptLabel").Text);
                Assert.Equal("5678", shell.Core.Settings.Get("OperatorPin", string.Empty));
            }
        }

        [Fact]
        public void DataportShowsTheDataPortAndItsSerialPort()
        {
            using (ShellRun shell = StartService())
            {
                // The dataport row is chosen by type, not by model.
                SelectDevice(shell, d => d is IDataport);
                Click(shell, "DataportButton");
                Assert.IsType<Dataport>(Module(shell));
                Assert.Equal("COM1", Row(shell, "list", "Port")[1]);
            }
        }

        [Fact]
        public void ConfigureMenuChangesAnItemsGameAndKeepsTheMenu()
        {
            string bin = ShellRun.NewInstall();
            string menu = File.ReadAllText(Path.Combine(bin, "menu.xml"));
            // Adds a second option for the same app before the closing tag, so the menu item has
            // another option to change to. Replace acts on every closing tag in the file.
            File.WriteAllText(Path.Combine(bin, "menu.xml"), menu.Replace("</MenuItemOptions>",
                "<MenuItemOption Id=\"cherries\"><Title>Cherries</Title><AppId>fruits</AppId></MenuItemOption></MenuItemOptions>"));
            using (ShellRun shell = StartService(bin))
            {
                Click(shell, "buttonConfig");
                Click(shell, "GameMenuButton");
                // The first row, page1, shows its current option's title in the third column.
                Assert.Equal("Fruits", Row(shell, "list", "page1")[2]);
                shell.OnUi(() => Find<ListView>(shell, "list").Items[0].Selected = true);
                Click(shell, "ChangeOptionButton");
                Assert.Equal("Cherries", Row(shell, "list", "page1")[2]);
                Click(shell, "OKButton");

                Assert.IsType<Config>(Module(shell));
                // OK stores the chosen option id in the live menu and writes menu.xml under the
                // Vars root.
                Assert.Equal("cherries", shell.Core.MenuManager.CurrentMenu.MenuPages[0].MenuItems[0].SelectedMenuItemOptionId);
                Assert.True(File.Exists(Path.Combine(shell.Core.Paths.ShellVarsRoot, "menu.xml")));
            }
        }

        [Fact]
        public void ConfigureWifiSaysTheMachineHasNoWifi()
        {
            using (ShellRun shell = StartService())
            {
                Open(shell, "ConfigureWifi");
                Assert.Equal("This machine has no WiFi network", Find<Label>(shell, "messageLabel").Text);
                // With no WiFi network, the Connect button is hidden.
                Assert.False(Find<Button>(shell, "ConnectButton").Visible);
            }
        }

        [Fact]
        public void RegisterRegistersTheMachineWithTheBackOffice()
        {
            using (UifStandIn server = new UifStandIn())
            {
                // The company is given credentials, so the screen's register attempts test both
                // wrong and right passwords.
                server.Tell("company", new { id = 7, name = "Seaside Leisure", user = "operator", password = "secret" });
                using (ShellRun shell = StartService(server.NewInstall()))
                {
                    Open(shell, "RegisterMachine");
                    Assert.Equal("Not registered", Find<Label>(shell, "registrationLabel").Text);
                    Action<string, string> enter = (box, text) => shell.OnUi(() => Find<TextBox>(shell, box).Text = text);
                    enter("UserNameTextBox", "operator");
                    enter("PasswordTextBox", "wrong");
                    enter("PlatformTextBox", "P1");
                    enter("TerminalReferenceTextBox", "T1");
                    Click(shell, "RegisterButton");
                    // A failed attempt reports the server's message in the registration label.
                    Assert.Equal("Invalid username or password", Find<Label>(shell, "registrationLabel").Text);

                    enter("PasswordTextBox", "secret");
                    Click(shell, "RegisterButton");
                    // Success shows the company name in the label and marks the Core's
                    // registration manager as registered.
                    Assert.StartsWith("Registered to Seaside Leisure", Find<Label>(shell, "registrationLabel").Text);
                    Assert.True(shell.Core.RegistrationManager.IsRegistered);
                }
            }
        }

        [Fact]
        public void ClockShowsTheTimeAndSaysWhenItCannotSetIt()
        {
            using (ShellRun shell = StartService())
            {
                Open(shell, "Clock");
                // The time label starts with today's date in year-month-day form.
                Assert.StartsWith(DateTime.Now.ToString("yyyy-MM-dd"), Find<Label>(shell, "timeLabel").Text);
                Click(shell, "SetButton");
                // Set does not change the clock; it shows this message.
                Assert.Equal("The clock cannot be set on this system", Find<Label>(shell, "messageLabel").Text);
            }
        }

        [Fact]
        public void TheAcceptorScreenOpenedWithNoDeviceIsLeftWithNoError()
        {
            using (ShellRun shell = StartService())
            {
                // The acceptor screen is opened with no device target, then left for the menu.
                Open(shell, "CoinAcceptor");
                Open(shell, "Menu");
                Assert.IsType<MainMenu>(Module(shell));
                Open(shell, "Info");
                Assert.IsType<Info>(Module(shell));
                // Passes when none of the last ten error-log events is an EXCEPTION whose data
                // starts with "End of CoinAcceptor".
                Assert.DoesNotContain(shell.Core.CoreEventLog.GetEventsForErrorLog(10), e => e.category == "EXCEPTION" && e.data.StartsWith("End of CoinAcceptor"));
            }
        }
    }
}
