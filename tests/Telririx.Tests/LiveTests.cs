/*
 * Starts the whole shell from a new install in LIVE mode with its game connected, and drives it
 * through fed lines and direct calls on Core to check credit, meters, payouts, IOUs, hand pays,
 * mode changes, lamps, the comms viewer and the game server's socket protocol. Each test builds
 * and disposes its own ShellRun. The log length taken when the test object is built lets Since and
 * Count look only at log text written during that test. Being in the "Shell" collection, these
 * tests run one after another with the other shell tests rather than in parallel.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Telririx.Unit.Servers;
using Telririx.Unit.Shell;
using Telririx.Unit.Shell.Interfaces;
using Xunit;
using Term = Telririx.Unit.Shell.Interfaces.Blackbox.Term;

namespace Telririx.Tests
{
    [Collection("Shell")]
    public class LiveTests : IDisposable
    {
        private readonly ShellRun shell;
        /// <summary>
        /// A field initializer runs before the constructor body, so the mark is taken before the
        /// shell starts and its start-up lines count as this test's.
        /// </summary>
        private readonly int logStart = StandIn.Log().Length;

        /// <summary>
        /// The shell in play with the game connected; the hopper store holds what the test needs.
        /// </summary>
        public LiveTests()
        {
            // Waits until the game count rises past its value before start, so each test begins
            // with a newly launched game.
            int games = StandIn.Games();
            shell = new ShellRun(ShellRun.NewInstall());
            shell.WaitForMode(ModeSetting.LIVE);
            StandIn.WaitFor(() => StandIn.Games() > games);
        }

        public void Dispose()
        {
            shell.Dispose();
            // Fed after the shell is gone so that no later test starts with the manager's key on.
            StandIn.Feed("key manager off");
        }

        private int Count(string line)
        {
            // Counts this test's log lines that start with the given text, e.g. five "efco: hopper
            // 0 paid a coin" lines for £5 of change.
            return Since().Split('\n').Count(l => l.StartsWith(line));
        }

        /// <summary>
        /// What the devices did during this test.
        /// </summary>
        private string Since()
        {
            return StandIn.Log().Substring(logStart);
        }

        private void FillHopper(int coins)
        {
            IItemStore hopper = shell.Core.ItemStoreManager.ItemStores.First(s => s.Name == "£1.00 Hopper");
            // Sets the store's count and its value in pence, e.g. 10 coins worth 1000, then waits
            // for the board to log that float so the hopper pays from it.
            shell.Core.ItemStoreManager.SetItemStore(hopper, coins, coins * 100);
            StandIn.WaitFor(() => Since().Contains("efco: hopper 0 float " + coins));
        }

        [Fact]
        public void WithTheDoorsClosedTheGameRunsAndIsConnected()
        {
            Assert.Contains(shell.Core.GameServerHost.Instance.ConnectionList, c => c.SessionId == "fruits");
            Assert.Contains("fruits", shell.Core.Content.RunningApps());
        }

        [Fact]
        public void ACoinAndANoteBecomeCreditTheGameShowsAndTheNotesChangeIsPaid()
        {
            // Ten coins cover the five that the note's change needs.
            FillHopper(10);
            // Two coins within one poll of the acceptor: the board reports them as one rise of 70.
            StandIn.Feed("coin 50");
            StandIn.Feed("coin 20");
            StandIn.WaitFor(() => Since().Contains("credit=70&"));
            StandIn.Feed("note 1000");
            // The £10 note adds 500 credit (70 + 500 = 570) while 1000 is metered as notes in and
            // 500 is paid as change in five £1 coins.
            StandIn.WaitFor(() => Since().Contains("credit=570&"));
            StandIn.WaitFor(() => shell.Core.Blackbox.GetChange(Term.Long) == 500);

            Assert.Equal(5, Count("efco: hopper 0 paid a coin"));
            Assert.Equal(570, shell.Core.Wallet.GetWalletState().Credit);
            Assert.Equal(70, shell.Core.Blackbox.GetCashIn(Term.Long));
            Assert.Equal(1000, shell.Core.Blackbox.GetNoteIn(Term.Long));
        }

        [Fact]
        public void APlayStakesAndAwardsAndTheMetersCountIt()
        {
            // Staking 20 of 100 leaves 80 credit, and the 100 win goes to the bank, as the wallet
            // assert shows.
            shell.Core.Wallet.AddCredit(100);
            StandIn.Feed("game play 20");
            StandIn.WaitFor(() => Since().Contains("/newp?pId="));
            StandIn.Feed("game win 100");
            StandIn.WaitFor(() => Regex.IsMatch(Since(), @"received \d+/endp\?pId="));

            WalletState wallet = shell.Core.Wallet.GetWalletState();
            Assert.Equal(new[] { 80, 100 }, new[] { wallet.Credit, wallet.Bank });
            Assert.Equal(new long[] { 1, 20, 100 }, new[] { shell.Core.Blackbox.GetPlays(Term.Long), shell.Core.Blackbox.GetSpent(Term.Long), shell.Core.Blackbox.GetWon(Term.Long) });
            Assert.Equal("ENDPLAY,1|fruits|20|100", shell.Core.CoreEventLog.GetEventsForLastPlays(1).Single().data);
        }

        [Fact]
        public void ACollectPaysFromTheHopperAndAnEmptyHopperLeavesAnIouThatManagerModeShows()
        {
            // Three coins exactly cover the 300 collect, so nothing is left collectable.
            FillHopper(3);
            shell.Core.Wallet.AddCredit(300);
            StandIn.Feed("game collect");
            StandIn.WaitFor(() => shell.Core.CoreEventLog.GetEventsForLastPayouts(1).Any(e => e.data == "PAYOUT,300|300"));
            Assert.Equal(3, Count("efco: hopper 0 paid a coin"));
            Assert.Equal(0, shell.Core.Wallet.GetWalletState().Collectable);

            FillHopper(2);
            // The store still counts two coins but the hopper is set to hold none, so the 200
            // collect cannot be paid and an unsettled IOU for 200 is left.
            StandIn.Feed("hopper 0 coins 0");
            shell.Core.Wallet.AddCredit(200);
            StandIn.Feed("game collect");
            StandIn.WaitFor(() => shell.Core.IouManager.IsUnsettledIouPending());
            Assert.Equal(200, shell.Core.IouManager.GetUnsettledIou().Amount);

            StandIn.Feed("key manager on");
            shell.WaitForMode(ModeSetting.MANAGER);
            // Manager mode shows the payout failure screen as the mode screen's single control;
            // OnUi reads it on the UI thread.
            Assert.IsType<UCManagerPayoutFailure>(shell.OnUi(() => shell.Core.MainForm.ModeScreen.Controls.Cast<Control>().Single()));
        }

        [Fact]
        public void WhatTheDispensersCannotPayIsHandPaid()
        {
            // The hopper is not filled here, so the bank cannot be paid by the dispensers, the
            // shell enters HANDPAY and the bank stays at 300.
            shell.Core.Wallet.AddBank(300);
            StandIn.Feed("game collect");
            shell.WaitForMode(ModeSetting.HANDPAY);
            Assert.Equal(300, shell.Core.Wallet.GetWalletState().Bank);
        }

        [Fact]
        public void DemoLaunchesTheFirstGameAndTermAndKillEndIt()
        {
            int games = StandIn.Games();
            shell.Core.ChangeMode(ModeSetting.DEMO);
            shell.WaitForMode(ModeSetting.DEMO);
            StandIn.WaitFor(() => StandIn.Games() > games);

            shell.OnUi(() => shell.Find<Button>("buttonTerm").PerformClick());
            StandIn.WaitFor(() => shell.Core.Content.RunningApps() == string.Empty);
            // Launch is clicked only once it is enabled again after the game has ended.
            StandIn.WaitFor(() => shell.OnUi(() => shell.Find<Button>("buttonLaunch").Enabled));
            shell.OnUi(() => shell.Find<Button>("buttonLaunch").PerformClick());
            StandIn.WaitFor(() => shell.Core.Content.RunningApps().Contains("fruits"));
            shell.OnUi(() => shell.Find<Button>("buttonKill").PerformClick());
            StandIn.WaitFor(() => shell.Core.Content.RunningApps() == string.Empty);
        }

        [Fact]
        public void TheAttractRunsWhileTheGameIsInactiveAndTheLampsChange()
        {
            StandIn.Feed("game inactive");
            // An inactive game starts the attract video, and the lamp outputs must then switch on.
            StandIn.WaitFor(() => Since().Contains("attract: playing attract.avi (mode top, loop false)"));
            StandIn.WaitFor(() => Count("efco: output 0 on") > 0 && Count("efco: output 1 on") > 0);
            Assert.Contains("efco: output 24 on", Since());
        }

        [Fact]
        public void TheCommsViewerListsTheGamesMessages()
        {
            // The viewer is created and shown on the UI thread; its list rows are read there too,
            // with the message text in the third column.
            FormGamesServerViewer viewer = shell.OnUi(() =>
            {
                FormGamesServerViewer form = new FormGamesServerViewer();
                form.Init(shell.Core.GameServerHost);
                form.Show();
                return form;
            });
            shell.Core.Wallet.AddCredit(20);
            StandIn.Feed("game play 20");

            // The play's newp request must appear as a row in the viewer's message list.
            StandIn.WaitFor(() => shell.OnUi(() => ((ListView)viewer.Controls.Find("messagesList", false).Single()).Items.Cast<ListViewItem>().Any(i => i.SubItems[2].Text.Contains("/newp?spend=20"))));
            Assert.Contains("fruits", shell.OnUi(() => ((ListView)viewer.Controls.Find("connectionsList", false).Single()).Items.Cast<ListViewItem>().Select(i => i.SubItems[2].Text).ToList()));
        }

        /// <summary>
        /// Requests the game server checks: numbers that do not parse, a play that is not running,
        /// an unknown action, and id 0, which gets no reply.
        /// </summary>
        [Fact]
        public void TheGameServerRefusesBadRequests()
        {
            // Requests go straight to the game server's local socket, each framed between STX and
            // ETX.
            using (TcpClient client = new TcpClient("127.0.0.1", 6669))
            {
                NetworkStream stream = client.GetStream();
                // A reply that never comes makes Read throw after ten seconds instead of blocking
                // the test.
                stream.ReadTimeout = 10000;
                // Keeps text read past one message's ETX for the next ask, since one read can hold
                // several messages.
                string received = string.Empty;
                Action<string> send = request =>
                {
                    byte[] data = Encoding.UTF8.GetBytes(SocketServer.STX + request + SocketServer.ETX);
                    stream.Write(data, 0, data.Length);
                };
                // The reply to a request, skipping the wallet messages the server sends unasked.
                Func<string, string> ask = request =>
                {
                    send(request);
                    while (true)
                    {
                        // Reads until an ETX arrives, takes the text before it with leading STX
                        // trimmed, and keeps the rest. Messages starting with "/" carry no id and
                        // are skipped; the first that has one is returned.
                        int end = received.IndexOf(SocketServer.ETX);
                        if (end < 0)
                        {
                            byte[] reply = new byte[1024];
                            received += Encoding.UTF8.GetString(reply, 0, stream.Read(reply, 0, reply.Length));
                            continue;
                        }
                        string message = received.Substring(0, end).TrimStart(SocketServer.STX);
                        received = received.Substring(end + 1);
                        if (!message.StartsWith("/"))
                            return message;
                    }
                };

                // Each reply starts with the id of the request it answers.
                Assert.StartsWith("1/ini?ver=FSA.5", ask("1/ini?appId=tester"));
                Assert.Equal("2/fail?action=newp&reason=Could not parse 'spend'", ask("2/newp?spend=lots"));
                Assert.Equal("3/fail?action=endp&reason=Not in play", ask("3/endp?pId=1&win=5"));
                // A spend the wallet cannot cover is refused.
                Assert.Equal("4/fail?action=newp&reason=Could not spend the amount requested", ask("4/newp?spend=500"));
                Assert.Equal("5/fail?action=dance&reason=unrecognized action", ask("5/dance"));
                // Id 0 gets no reply, so the next message read answers id 6; anything sent for id
                // 0 would arrive first and fail the assert.
                send("0/transfer");
                Assert.Equal("6/transfer", ask("6/transfer"));
            }
        }
    }
}
