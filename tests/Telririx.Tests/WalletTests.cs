/*
 * Unit tests for Wallet that use a temporary file for each wallet and check the balances reported
 * by GetWalletState after spends, awards, transfers, collects and demo sessions. Reopening the
 * same file with a new wallet shows which balances were saved.
 */
using System.IO;
using Telririx.Unit.Shell;
using Telririx.Unit.Shell.Interfaces;
using Xunit;

namespace Telririx.Tests
{
    public class WalletTests
    {
        /// <summary>
        /// Open(false) opens the real session; the demo test calls Open(true) instead.
        /// </summary>
        private static Wallet NewWallet(string file)
        {
            Wallet wallet = new Wallet(file);
            wallet.Open(false);
            return wallet;
        }

        [Fact]
        public void SpendTakesFreePlayThenCreditAndRefusesWhatTheyCannotCover()
        {
            Wallet wallet = NewWallet(Path.GetTempFileName());
            wallet.AddCredit(30);
            wallet.Freeplay(10);

            // The 50 stake is more than the 10 free play plus 30 credit can cover, so nothing is
            // taken; 25 then uses the 10 free play first and 15 of the credit, which leaves 15.
            Assert.Equal(0, wallet.Spend("game", 50));
            Assert.Equal(25, wallet.Spend("game", 25));
            WalletState state = wallet.GetWalletState();
            Assert.Equal(new[] { 15, 15, 15 }, new[] { state.Credit, state.Spendable, state.Collectable });
        }

        [Fact]
        public void AwardsGoToTheBankWhichTransfersToCredit()
        {
            Wallet wallet = NewWallet(Path.GetTempFileName());
            wallet.AddCredit(10);
            // The award is held in the bank rather than added to credit, and Transfer then moves
            // it across: 10 + 90 = 100.
            wallet.Award("game", 90);
            Assert.Equal(90, wallet.GetWalletState().Transferable);

            wallet.Transfer();
            WalletState state = wallet.GetWalletState();
            Assert.Equal(new[] { 100, 0 }, new[] { state.Credit, state.Bank });
        }

        [Fact]
        public void ACollectAsksForEverythingAndAHandpayReturnsItToTheBank()
        {
            string file = Path.GetTempFileName();
            Wallet wallet = NewWallet(file);
            int asked = 0;
            wallet.PayRequested += (sender, amount, type) => asked = amount;
            wallet.AddECredit(40);
            wallet.AddBank(60);

            // A collect asks for the 40 of e-credit plus the 60 in the bank, 100 in all, and moves
            // that amount into Paying.
            wallet.Collect();
            Assert.Equal(100, asked);
            Assert.Equal(new[] { 0, 100 }, new[] { wallet.GetWalletState().Collectable, wallet.GetWalletState().Paying });

            // The ended payout puts the 100 back in the bank, and a new wallet opened on the same
            // file reads that balance.
            wallet.PayoutEnded(0, 100, true);
            WalletState state = wallet.GetWalletState();
            Assert.Equal(new[] { 100, 0 }, new[] { state.Bank, state.Paying });
            Assert.Equal(100, NewWallet(file).GetWalletState().Bank);
        }

        [Fact]
        public void ADemoSessionPlaysWithMoneyOfItsOwn()
        {
            string file = Path.GetTempFileName();
            Wallet wallet = NewWallet(file);
            wallet.AddCredit(50);
            // Credit added in the demo session is not collectable, and Close brings back the real
            // 50, which is also what the file holds.
            wallet.Open(true);
            wallet.AddCredit(100);
            int asked = 0;
            wallet.PayRequested += (sender, amount, type) => asked = amount;
            wallet.Collect();
            Assert.Equal(0, asked);
            wallet.Close();

            Assert.Equal(50, wallet.GetWalletState().Credit);
            Assert.Equal(50, NewWallet(file).GetWalletState().Credit);
        }
    }
}
