using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Telririx.Unit.Shell;
using Telririx.Unit.Shell.Interfaces;
using Xunit;
using Term = Telririx.Unit.Shell.Interfaces.Blackbox.Term;

namespace Telririx.Tests
{
    /// <summary>
    /// The GPT cashless controllers in play: e-money deposited from the player's account becomes
    /// credit, and a collect of it goes back to the account.
    /// </summary>
    [Collection("Shell")]
    public class CashlessTests : IDisposable
    {
        private readonly int logStart = StandIn.Log().Length;
        private ShellRun shell;

        public void Dispose()
        {
            if (shell != null)
                shell.Dispose();
            StandIn.Feed("door cash close");
        }

        /// <summary>
        /// A fresh install whose shipped settings name the cashless device, and the tokens as
        /// Configure Cashless keeps them; its control panel shows every button.
        /// </summary>
        public static string Install(string cashlessDevice, string operatorToken = "op-7f3a-acme,Acme Amusements")
        {
            string bin = ShellRun.NewInstall();
            string file = Path.Combine(bin, "settings.xml");
            string settings = File.ReadAllText(file);
            foreach (var setting in new[] { Tuple.Create("CashlessDevice", cashlessDevice), Tuple.Create("GptAssetToken", "A-1001"),
                Tuple.Create("GptOperatorToken", operatorToken), Tuple.Create("GptMachineTypeToken", "mt-11e0-awp-c,AWP,C"), Tuple.Create("PrivilegeLevel", "4") })
            {
                settings = Regex.Replace(settings, "(<Setting Name=\"" + setting.Item1 + "\"[^>]*><Value>)[^<]*", "${1}" + setting.Item2);
            }
            File.WriteAllText(file, settings);
            return bin;
        }

        /// <summary>
        /// What the devices did during this test.
        /// </summary>
        private string Since()
        {
            return StandIn.Log().Substring(logStart);
        }

        /// <summary>
        /// The shell in play, its game connected.
        /// </summary>
        private void Start(string cashlessDevice, string operatorToken = "op-7f3a-acme,Acme Amusements")
        {
            shell = new ShellRun(Install(cashlessDevice, operatorToken));
            shell.WaitForMode(ModeSetting.LIVE);
            StandIn.WaitFor(() => Since().Contains("game: received 1/ini?ver=FSA.5"));
        }

        private T Device<T>()
        {
            return shell.Core.IO.Devices.OfType<T>().Single();
        }

        /// <summary>
        /// The shell in play with its GPT SSU registered and taking electronic funds.
        /// </summary>
        private void StartRegisteredSsu()
        {
            Start("GPT-SSU");
            IGptSsuCashlessController ssu = Device<IGptSsuCashlessController>();
            StandIn.WaitFor(() => ssu.Status == DeviceStatus.NotRegistered);
            Assert.True(ssu.StartRegistration(shell.Core.GetGptSsuConfiguration()));
            StandIn.WaitFor(() => Since().Contains("gpt: the machine takes electronic funds"));
            Assert.Equal(DeviceStatus.Idle, ssu.Status);
        }

        /// <summary>
        /// The shell in play with its GPT SLU accepting e-money, which it is told 10 s after it
        /// starts.
        /// </summary>
        private void StartSlu()
        {
            Start("GPT-SLU");
            StandIn.WaitFor(() => Since().Contains("efco: emoney accept on"), 30000);
        }

        /// <summary>
        /// The manufacturer API refuses an operator it does not know: the registration fails and
        /// the controller says why.
        /// </summary>
        [Fact]
        public void ARegistrationTheApiRefusesLeavesTheSsuFailed()
        {
            Start("GPT-SSU", "op-0000-gone,Gone Leisure");
            IGptSsuCashlessController ssu = Device<IGptSsuCashlessController>();
            StandIn.WaitFor(() => ssu.Status == DeviceStatus.NotRegistered);
            Assert.True(ssu.StartRegistration(shell.Core.GetGptSsuConfiguration()));
            StandIn.WaitFor(() => ssu.Status == DeviceStatus.Fatal);
            Assert.Equal("Response status code indicates error: 400, Unknown operator op-0000-gone", ssu.State);
        }

        [Fact]
        public void AnSsuDepositFromTheAccountBecomesCredit()
        {
            StartRegisteredSsu();
            StandIn.Feed("gpt account 1000");
            StandIn.WaitFor(() => Since().Contains("gpt: account holds 1000"));
            StandIn.Feed("gpt deposit 300");

            StandIn.WaitFor(() => Since().Contains("gpt: deposit 300 credited (account holds 700, machine credit 300)"));
            WalletState wallet = shell.Core.Wallet.GetWalletState();
            Assert.Equal(new object[] { 300, MoneyType.EMoney }, new object[] { wallet.Credit, wallet.MoneyType });
            Assert.Equal(300, shell.Core.Blackbox.GetCashlessIn(Term.Long));
        }

        [Fact]
        public void AnSsuCollectOfECreditIsPaidBackToTheAccount()
        {
            StartRegisteredSsu();
            StandIn.Feed("gpt account 500");
            StandIn.Feed("gpt deposit 500");
            StandIn.WaitFor(() => shell.Core.Wallet.GetWalletState().Credit == 500);

            StandIn.Feed("game collect");
            StandIn.WaitFor(() => shell.Core.CoreEventLog.GetEventsForLastPayouts(1).Any(e => e.data == "PAYOUT,500|500"));
            Assert.Contains("gpt: payout 500 paid to the account (account holds 500, machine credit 0)", Since());
            Assert.Equal(0, shell.Core.Wallet.GetWalletState().Collectable);
            Assert.Equal(500, shell.Core.Blackbox.GetCashlessOut(Term.Long));
        }

        /// <summary>
        /// The player asks the GPT SSU to pay everything out: the credit is collected and the
        /// controller's answer to the cash-out pays it to the account.
        /// </summary>
        [Fact]
        public void AnSsuCashOutPaysTheCreditBackToTheAccount()
        {
            StartRegisteredSsu();
            StandIn.Feed("gpt account 400");
            StandIn.Feed("gpt deposit 400");
            StandIn.WaitFor(() => shell.Core.Wallet.GetWalletState().Credit == 400);

            StandIn.Feed("gpt cashout");
            StandIn.WaitFor(() => Since().Contains("gpt: cash-out 400 paid to the account (account holds 400)"));
            StandIn.WaitFor(() => shell.Core.CoreEventLog.GetEventsForLastPayouts(1).Any(e => e.data == "PAYOUT,400|400"));
            Assert.Equal(0, shell.Core.Wallet.GetWalletState().Collectable);
            StandIn.WaitFor(() => Device<IGptSsuCashlessController>().Status == DeviceStatus.Idle);
        }

        /// <summary>
        /// A settings change, made with the cash door open, rebuilds the cabinet's devices; the
        /// controller it takes away no longer answers the library, so every deposit reaches the
        /// new one once play is back.
        /// </summary>
        [Fact]
        public void AfterTheDevicesAreRebuiltEveryDepositIsCredited()
        {
            StartRegisteredSsu();
            IDevice old = Device<IGptSsuCashlessController>();
            StandIn.Feed("door cash open");
            shell.WaitForMode(ModeSetting.CASHDOOROPEN);
            shell.OnUi(() =>
            {
                shell.Core.Settings.Set("SiteName", "Rebuilt");
                shell.Core.Settings.ApplyChanges();
            });
            StandIn.WaitFor(() => shell.Core.IO.Devices.OfType<IGptSsuCashlessController>().Any(d => d != old && d.Status == DeviceStatus.Idle));
            StandIn.Feed("door cash close");
            shell.WaitForMode(ModeSetting.LIVE);
            StandIn.WaitFor(() => Since().Split('\n').Count(l => l == "gpt: the machine takes electronic funds") == 2);

            StandIn.Feed("gpt account 300");
            for (int i = 1; i <= 3; i++)
            {
                StandIn.Feed("gpt deposit 100");
                StandIn.WaitFor(() => Since().Contains("gpt: deposit 100 credited (account holds " + (300 - i * 100)));
            }
            Assert.Equal(300, shell.Core.Wallet.GetWalletState().Credit);
        }

        [Fact]
        public void WithTheSluADepositBecomesCreditAndACollectIsPaidBackToTheAccount()
        {
            StartSlu();
            StandIn.Feed("emoney account 1000");
            StandIn.Feed("emoney 400");
            StandIn.WaitFor(() => shell.Core.Wallet.GetWalletState().Credit == 400);
            StandIn.WaitFor(() => Since().Contains("efco: emoney machine credit 400 (credit change 400, pay change 0)"));

            StandIn.Feed("game collect");
            StandIn.WaitFor(() => shell.Core.CoreEventLog.GetEventsForLastPayouts(1).Any(e => e.data == "PAYOUT,400|400"));
            Assert.Contains("efco: emoney 400 paid out to the account (account holds 1000)", Since());
            Assert.Equal(new long[] { 400, 400 }, new[] { shell.Core.Blackbox.GetCashlessIn(Term.Long), shell.Core.Blackbox.GetCashlessOut(Term.Long) });
        }

        /// <summary>
        /// The tester's Accept EMoney deposits 100 from the account; a payout then waits for its
        /// Dispense buttons: Success pays it to the account, Failed cancels it, which leaves an
        /// IOU of e-money.
        /// </summary>
        [Fact]
        public void TheCashlessTesterAcceptsAndDispensesEMoney()
        {
            StartSlu();
            StandIn.Feed("emoney account 200");
            StandIn.WaitFor(() => Since().Contains("efco: emoney account holds 200"));
            ControlPanelTests.Click(shell, "Test Cashless");
            CashlessTesterForm tester = shell.OnUi(() => Application.OpenForms.OfType<CashlessTesterForm>().Single());
            Action<string> click = name => shell.OnUi(() => ((Button)tester.Controls.Find(name, false).Single()).PerformClick());
            Assert.False(shell.OnUi(() => tester.Controls.Find("acceptEMoneyButton", false).Single().Enabled));
            click("initialiseButton");
            Assert.True(shell.OnUi(() => tester.Controls.Find("acceptEMoneyButton", false).Single().Enabled));

            click("acceptEMoneyButton");
            StandIn.WaitFor(() => shell.Core.Wallet.GetWalletState().Credit == 100);
            StandIn.Feed("game collect");
            StandIn.WaitFor(() => Since().Contains("efco: emoney 100 payout waits for the tester"));
            click("dispenseEMoneyButtonSuccess");
            StandIn.WaitFor(() => shell.Core.CoreEventLog.GetEventsForLastPayouts(1).Any(e => e.data == "PAYOUT,100|100"));
            Assert.Contains("efco: emoney 100 paid out to the account (account holds 200)", Since());

            click("acceptEMoneyButton");
            StandIn.WaitFor(() => shell.Core.Wallet.GetWalletState().Credit == 100);
            StandIn.Feed("game collect");
            StandIn.WaitFor(() => Since().Split('\n').Count(l => l == "efco: emoney 100 payout waits for the tester") == 2);
            click("dispenseEMoneyFailed");
            StandIn.WaitFor(() => shell.Core.IouManager.IsUnsettledIouPending());
            Iou iou = shell.Core.IouManager.GetUnsettledIou();
            Assert.Equal(new object[] { 100, MoneyType.EMoney }, new object[] { iou.Amount, iou.MoneyType });
            Assert.Contains("efco: emoney 100 payout cancelled", Since());
            shell.OnUi(() => tester.Close());
        }
    }
}
