/*
 * Drives manager mode of a running shell. StartManager waits for LIVE, optionally changes Core
 * state, then feeds the manager key on and waits for MANAGER. Each test therefore begins on
 * whatever screen manager mode opens with. Click finds a button by control name anywhere on the
 * current mode screen, and Module returns that screen's single child, the module shown. Dispose
 * feeds the key off, so a failed test does not leave the next one in manager mode.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Telririx.Unit.Mode.Library.Kiosk;
using Telririx.Unit.Shell;
using Telririx.Unit.Shell.Interfaces;
using Xunit;
using Term = Telririx.Unit.Shell.Interfaces.Blackbox.Term;

namespace Telririx.Tests
{
    [Collection("Shell")]
    public class ManagerTests : IDisposable
    {
        public void Dispose()
        {
            StandIn.Feed("key manager off");
        }

        /// <summary>
        /// before runs after LIVE and before the key goes on, so state it sets, such as a pending
        /// IOU, is in place when manager mode opens.
        /// </summary>
        private static ShellRun StartManager(string bin, Action<Core> before = null)
        {
            ShellRun shell = new ShellRun(bin);
            shell.WaitForMode(ModeSetting.LIVE);
            if (before != null)
                before(shell.Core);
            StandIn.Feed("key manager on");
            shell.WaitForMode(ModeSetting.MANAGER);
            return shell;
        }

        private static Control Module(ShellRun shell)
        {
            // Single throws unless the mode screen holds exactly one control.
            return shell.OnUi(() => shell.Core.MainForm.ModeScreen.Controls.Cast<Control>().Single());
        }

        private static void Click(ShellRun shell, string button)
        {
            shell.OnUi(() => ((Button)shell.Core.MainForm.ModeScreen.Controls.Find(button, true).First()).PerformClick());
        }

        [Fact]
        public void TheKeyOpensTheMenuWhoseButtonsOpenTheModulesAndRemovingItLeaves()
        {
            using (ShellRun shell = StartManager(ShellRun.NewInstall()))
            {
                Assert.Equal(shell.Core.UnitId, shell.Find<Label>("labelUnitId").Text);
                var buttons = new[] { Tuple.Create("buttonRefill", typeof(UCManagerRefill)), Tuple.Create("buttonVolume", typeof(Volume)),
                    Tuple.Create("payoutsButton", typeof(UCManagerPayouts)), Tuple.Create("playsButton", typeof(UCManagerPlays)),
                    Tuple.Create("handpayButton", typeof(UCManagerHandpay)), Tuple.Create("ticketHistoryButton", typeof(UCManagerTickets)) };
                foreach (var button in buttons)
                {
                    Click(shell, button.Item1);
                    Assert.IsType(button.Item2, Module(shell));
                    // Goes back to the menu after each module, so the next button is found on the
                    // menu screen.
                    shell.OnUi(() => ((UCManagerMode)shell.Core.MainForm.ModeScreen).ChangeModuleMode(UCManagerMode.ModuleMode.Menu, null));
                }

                StandIn.Feed("key manager off");
                shell.WaitForMode(ModeSetting.LIVE);
            }
        }

        [Fact]
        public void RefillSetsAStoresCountAndMetersTheCoinsAdded()
        {
            using (ShellRun shell = StartManager(ShellRun.NewInstall()))
            {
                Click(shell, "buttonRefill");
                IItemStore hopper = shell.Core.ItemStoreManager.ItemStores.First(s => s.Name == "£1.00 Hopper");
                // Selects the row whose Tag is the hopper object, and sets the count label
                // directly on the UI thread before the set button is pressed.
                shell.OnUi(() => shell.Find<ListView>("list").Items.Cast<ListViewItem>().First(i => i.Tag == hopper).Selected = true);
                shell.OnUi(() => shell.Find<Label>("countLabel").Text = "50");
                Click(shell, "SetCountButton");

                // Setting 50 coins in the £1.00 hopper meters a refill of 5000, which is 50 × 100
                // minor units.
                Assert.Equal(50, hopper.NumItems);
                Assert.Equal(5000, shell.Core.Blackbox.GetRefill(Term.Long));
                Assert.Equal("50", shell.OnUi(() => shell.Find<ListView>("list").Items.Cast<ListViewItem>().First(i => i.Tag == hopper).SubItems[1].Text));
            }
        }

        [Fact]
        public void PayoutsAndPlaysListTheLastEvents()
        {
            using (ShellRun shell = StartManager(ShellRun.NewInstall()))
            {
                // The message carries 500 and 300, which the payouts list shows as 5 and 3 in
                // currency format, so amounts are in minor units.
                shell.Core.CreateCoreEvent(new CoreEvent { Category = CoreCategory.CASHFLOW, Source = CoreSource.LIVE, Message = "PAYOUT,500|300" });
                // The 20 and 100 of this play show in the plays list as 0.20 and 1.00.
                shell.Core.NewPlay("fruits", 1, 20);
                shell.Core.EndPlay("fruits", 1, 100);

                Click(shell, "payoutsButton");
                // Skip(1) drops the first cell of the newest row, so only the later columns are
                // compared.
                Assert.Equal(new[] { string.Format("{0:C}", 5m), string.Format("{0:C}", 3m) }, shell.OnUi(() => shell.Find<ListView>("list").Items[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Skip(1).Select(i => i.Text).ToArray()));
                Click(shell, "BackButton");
                Click(shell, "playsButton");
                Assert.Equal(new[] { "fruits", string.Format("{0:C}", 0.2m), string.Format("{0:C}", 1m) }, shell.OnUi(() => shell.Find<ListView>("list").Items[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Skip(1).Select(i => i.Text).ToArray()));
            }
        }

        [Fact]
        public void APendingIouOpensPayoutFailureFirstAndRecreditSettlesItOnce()
        {
            // An IOU for 400 created before the key makes manager mode open on the payout failure
            // module instead of the menu.
            using (ShellRun shell = StartManager(ShellRun.NewInstall(), core => core.IouManager.CreateIou(Guid.NewGuid().ToString(), MoneyType.Cash, 400)))
            {
                Assert.IsType<UCManagerPayoutFailure>(Module(shell));
                Click(shell, "RecreditButton");

                Assert.False(shell.Core.IouManager.IsUnsettledIouPending());
                Assert.Equal(400, shell.Core.Wallet.GetWalletState().Credit);
                // Settling a second time must not add credit again, so the credit stays 400.
                shell.Core.IouManager.SettleCurrentIou(SettlementType.Recredit);
                Assert.Equal(400, shell.Core.Wallet.GetWalletState().Credit);
            }
        }

        [Fact]
        public void HandPayPaysTheBankAndMetersIt()
        {
            using (ShellRun shell = StartManager(ShellRun.NewInstall(), core => core.Wallet.AddBank(700)))
            {
                // The first click opens the hand pay module from the menu. The second presses the
                // first control of that name on the new screen, which pays out the 700 bank and
                // meters it as a long-term hand pay.
                Click(shell, "handpayButton");
                Click(shell, "handpayButton");

                Assert.Equal(0, shell.Core.Wallet.GetWalletState().Bank);
                Assert.Equal(700, shell.Core.Blackbox.GetHandPay(Term.Long));
            }
        }

        [Fact]
        public void TheVolumeChangesPlaysTheTuneAndIsKeptAcrossARestart()
        {
            string bin = ShellRun.NewInstall();
            int volume;
            using (ShellRun shell = StartManager(bin))
            {
                Click(shell, "buttonVolume");
                int before = shell.Core.MediaPlayer.GetVolume();
                // Steps in whichever direction is still open, so the volume changes even at 100.
                Click(shell, before < 100 ? "VolumeUpButton" : "VolumeDownButton");
                volume = shell.Core.MediaPlayer.GetVolume();
                Assert.NotEqual(before, volume);
                // The log line carries the new volume, showing the test tune played at that level.
                StandIn.WaitFor(() => StandIn.Log().Contains("media: playing test tune.wav at volume " + volume));
            }
            // The key goes off before the same install starts again, so the restarted shell is not
            // taken into manager mode.
            StandIn.Feed("key manager off");
            using (ShellRun shell = new ShellRun(bin))
            {
                shell.WaitForMode(ModeSetting.LIVE);
                // Same bin folder, so the volume is read back from what the first shell kept.
                Assert.Equal(volume, shell.Core.MediaPlayer.GetVolume());
            }
        }
    }
}
