using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Telririx.Unit.Shell;
using Telririx.Unit.Shell.Interfaces;
using Xunit;

namespace Telririx.Tests
{
    /// <summary>
    /// Money paid out in play, as Main joins it, on a cabinet's stand-ins, the shell in play with
    /// its game: £1 coins fill the hopper, which pays a £10 note's £5 change; a collect takes the
    /// recycler's notes, then the hopper's coins; a hopper that runs dry leaves an IOU; a collect
    /// that the dispensers cannot cover is a hand pay; manager mode then shows Payout Failure.
    /// </summary>
    public static class PlayPayouts
    {
        /// <summary>
        /// emptyHopper: the fed line that empties the hopper; fillHopper: the one that fills it.
        /// </summary>
        public static void Check(ShellRun shell, IDispenser hopper, IDispenser recycler, string emptyHopper, string fillHopper)
        {
            Core core = shell.Core;
            IItemStore coins = hopper.DispenserItems[0].ItemStore;
            IItemStore notes = recycler.DispenserItems[0].ItemStore;
            StandIn.WaitFor(() => core.GameServerHost.Instance.ConnectionList.Any(c => c.SessionId == "fruits"));
            // The acceptors take play's enables on their next poll.
            Thread.Sleep(1000);
            core.Wallet.ClearCredit();
            core.Wallet.ClearBank();
            int held = coins.NumItems;
            Insert(coins, held, 6);
            int stacked = notes.NumItems;
            StandIn.Feed("note 1000");
            StandIn.WaitFor(() => coins.NumItems == held + 1 && notes.NumItems == stacked + 1);
            StandIn.WaitFor(() => core.Wallet.GetWalletState().Credit == 1100);

            StandIn.Feed("game collect");
            StandIn.WaitFor(() => core.CoreEventLog.GetEventsForLastPayouts(1).Any(e => e.data == "PAYOUT,1100|1100"));
            Assert.Equal(new[] { held, stacked, 0 }, new[] { coins.NumItems, notes.NumItems, core.Wallet.GetWalletState().Paying });

            Insert(coins, held, 2);
            // A board takes the store's count on its next poll.
            Thread.Sleep(1000);
            int logStart = StandIn.Log().Length;
            StandIn.Feed(emptyHopper);
            try
            {
                StandIn.WaitFor(() => StandIn.Log().Substring(logStart).Contains("holds 0\n"));
                StandIn.Feed("game collect");
                StandIn.WaitFor(() => core.IouManager.IsUnsettledIouPending());
                Assert.Equal(200, core.IouManager.GetUnsettledIou().Amount);
            }
            finally
            {
                StandIn.Feed(fillHopper);
            }

            core.Wallet.AddCredit(50000);
            StandIn.Feed("game collect");
            shell.WaitForMode(ModeSetting.HANDPAY);
            StandIn.Feed("key manager on");
            shell.WaitForMode(ModeSetting.MANAGER);
            Assert.IsType<UCManagerPayoutFailure>(shell.OnUi(() => shell.Core.MainForm.ModeScreen.Controls.Cast<Control>().Single()));
        }

        /// <summary>
        /// Inserts £1 coins one at a time, each counted in the hopper's store.
        /// </summary>
        private static void Insert(IItemStore coins, int held, int count)
        {
            for (int i = 1; i <= count; i++)
            {
                StandIn.Feed("coin 100");
                StandIn.WaitFor(() => coins.NumItems == held + i);
            }
        }
    }
}
