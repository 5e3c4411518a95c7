using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Epic950Tester;
using Telririx.Unit.Shell;
using Telririx.Unit.Shell.Interfaces;
using Xunit;
using Term = Telririx.Unit.Shell.Interfaces.Blackbox.Term;

namespace Telririx.Tests
{
    [Collection("Shell")]
    public class TicketTests : IDisposable
    {
        /// <summary>
        /// Group 1 is the amount after the pound sign and group 2 the 18-digit barcode, so the
        /// sample line "VOUCHER # 00001 | £0.00 | … | 123456789012345678 |" gives "0.00" and
        /// "123456789012345678".
        /// </summary>
        private static readonly Regex Printed = new Regex(@"printer: ticket VOUCHER # \d+ \| £(\S+) \| [A-Z ]+ \| [\d-]+ \| (\d{18}) \|");
        /// <summary>
        /// xUnit builds a new instance for each test, so this offset marks where the current test's
        /// part of the run-wide log begins.
        /// </summary>
        private readonly int logStart = StandIn.Log().Length;

        /// <summary>
        /// The manager key and the paper are the device states these tests change, so both are put
        /// back even after a test fails.
        /// </summary>
        public void Dispose()
        {
            StandIn.Feed("key manager off");
            StandIn.Feed("printer paper in");
        }

        private string Since()
        {
            return StandIn.Log().Substring(logStart);
        }

        /// <summary>
        /// The unit in play with PayoutType payoutType, the game connected, the printer ready and
        /// ten tickets in stock.
        /// </summary>
        private static ShellRun Start(string bin, string payoutType)
        {
            string settings = Path.Combine(bin, "settings.xml");
            // The shipped Cash value is swapped for the requested payout type, which relies on
            // that exact text being in settings.xml.
            File.WriteAllText(settings, File.ReadAllText(settings).Replace("Section=\"Payout\"><Value>Cash</Value>", "Section=\"Payout\"><Value>" + payoutType + "</Value>"));
            // Connections are counted before the shell starts, so the wait below needs a new game
            // connection and cannot be met by one from an earlier test.
            int games = StandIn.Games();
            ShellRun shell = new ShellRun(bin);
            shell.WaitForMode(ModeSetting.LIVE);
            StandIn.WaitFor(() => StandIn.Games() > games);
            StandIn.WaitFor(() => shell.Core.IO.Devices.Any(d => d.Model == DeviceModel.EPIC950 && d.Status == DeviceStatus.Idle));
            // The stock is reset to ten on every start, so a test that expects nine sees exactly
            // one ticket taken.
            shell.Core.ItemStoreManager.SetItemStore(TicketStock(shell), 10, 0);
            return shell;
        }

        private static IItemStore TicketStock(ShellRun shell)
        {
            return shell.Core.ItemStoreManager.ItemStores.First(s => s.Name == "Ticket Stock");
        }

        /// <summary>
        /// The credit given collected as a ticket, which the player takes: its barcode.
        /// </summary>
        private string Collect(ShellRun shell, int credit)
        {
            shell.Core.Wallet.AddCredit(credit);
            StandIn.Feed("game collect");
            StandIn.WaitFor(() => Printed.IsMatch(Since()));
            Match ticket = Printed.Match(Since());
            // Credit is in pence, so 250 becomes 2.50m and then "2.50", which must equal the
            // printed amount.
            Assert.Equal((credit / 100m).ToString("0.00"), ticket.Groups[1].Value);
            // The ticket is only taken after its line has been matched, so the printer holds it
            // until the test has read its barcode.
            StandIn.Feed("printer take");
            return ticket.Groups[2].Value;
        }

        /// <summary>
        /// Feeds a ticket to the note acceptor: whether it was taken rather than given back.
        /// </summary>
        private static bool Insert(string barcode)
        {
            // The same barcode is inserted more than once, so only the lines after this offset are
            // searched; otherwise an earlier "accepted" would match a later insert.
            int mark = StandIn.Log().Length;
            Regex ended = new Regex("efco: ticket " + barcode + " (accepted|returned)");
            StandIn.Feed("barcode " + barcode);
            StandIn.WaitFor(() => ended.IsMatch(StandIn.Log().Substring(mark)));
            return ended.Match(StandIn.Log().Substring(mark)).Groups[1].Value == "accepted";
        }

        private static int Credit(ShellRun shell)
        {
            return shell.Core.Wallet.GetWalletState().Credit;
        }

        [Fact]
        public void ACollectPrintsATicketThatRedeemsOnceAndManagerModeListsIt()
        {
            using (ShellRun shell = Start(ShellRun.NewInstall(), "Ticket"))
            {
                string barcode = Collect(shell, 250);
                // The first wait lets the payout finish before the credit is checked.
                StandIn.WaitFor(() => shell.Core.Wallet.GetWalletState().Paying == 0);
                Assert.Equal(0, Credit(shell));

                // The first insert is accepted and adds the credit back; the second and a barcode
                // this test never printed are both returned, and the credit stays at 250.
                Assert.True(Insert(barcode));
                StandIn.WaitFor(() => Credit(shell) == 250);
                Assert.False(Insert(barcode));
                Assert.False(Insert("612345678901234567"));
                Assert.Equal(250, Credit(shell));
                // The long-term counters show 250 out and 250 in, and the printed ticket took the
                // stock from 10 to 9.
                Assert.Equal(new long[] { 250, 250, 9 }, new long[] { shell.Core.Blackbox.GetTicketOut(Term.Long), shell.Core.Blackbox.GetTicketIn(Term.Long), TicketStock(shell).NumItems });

                StandIn.Feed("key manager on");
                shell.WaitForMode(ModeSetting.MANAGER);
                shell.OnUi(() => shell.Find<Button>("ticketHistoryButton").PerformClick());
                // Column index 3 of the history list is read, and Single requires exactly one
                // ListView named "list" on the mode screen.
                List<string> redeemed = shell.OnUi(() => shell.Core.MainForm.ModeScreen.Controls.Find("list", true).Cast<ListView>().Single()
                    .Items.Cast<ListViewItem>().Select(i => i.SubItems[3].Text).ToList());
                Assert.Equal(new[] { "Yes" }, redeemed);
            }
        }

        [Fact]
        public void PlaysafeTicketsAreIssuedAndRedeemedThroughTheTitoService()
        {
            using (UifStandIn tito = new UifStandIn("TitoServer"))
            {
                string bin = ShellRun.NewInstall();
                string settings = Path.Combine(bin, "settings.xml");
                // Payout is then rewritten by Start on this same file, so the install ends up with
                // both edits.
                File.WriteAllText(settings, File.ReadAllText(settings).Replace("http://127.0.0.1:8732/", string.Format("http://127.0.0.1:{0}/", tito.Port)));
                using (ShellRun shell = Start(bin, "PlaysafeTicket"))
                {
                    Assert.True(shell.Core.PlaysafeGBGTitoService.IsSignedOn);
                    string barcode = Collect(shell, 400);
                    StandIn.WaitFor(() => (string)tito.Show()["tickets"][barcode]["state"] == "issued");

                    Assert.True(Insert(barcode));
                    StandIn.WaitFor(() => Credit(shell) == 400);
                    Assert.Equal("redeemed", (string)tito.Show()["tickets"][barcode]["state"]);
                    Assert.False(Insert(barcode));
                    Assert.False(Insert("019999999999999999"));
                    Assert.Equal(400, Credit(shell));
                }
            }
        }

        /// <summary>
        /// Out of paper after a ticket has printed and been taken, the next ticket does not print:
        /// the collect is hand paid, and that ticket is neither kept, counted out nor taken from
        /// the stock.
        /// </summary>
        [Fact]
        public void ATicketThatDoesNotPrintIsHandPaidAndNotCounted()
        {
            using (ShellRun shell = Start(ShellRun.NewInstall(), "Ticket"))
            {
                string printed = Collect(shell, 100);
                StandIn.WaitFor(() => shell.Core.Wallet.GetWalletState().Paying == 0);
                // The paper runs out only after the first ticket has been printed and taken, so
                // that ticket stays the last one on record.
                StandIn.Feed("printer paper out");
                StandIn.WaitFor(() => Since().Contains("printer: paper out"));
                shell.Core.Wallet.AddCredit(300);
                StandIn.Feed("game collect");
                // The printer is given 20 seconds to print.
                StandIn.WaitFor(() => shell.Core.CurrentMode == ModeSetting.HANDPAY, 40000);
                // The 300 collect leaves no trace: the counter still shows 100 out, the stock
                // still shows 9, and only the first barcode is among the last tickets.
                Assert.Equal(new long[] { 100, 9 }, new long[] { shell.Core.Blackbox.GetTicketOut(Term.Long), TicketStock(shell).NumItems });
                Assert.Equal(new[] { printed }, ((TicketManager)shell.Core.TicketManager).GetLastTickets(10).Select(t => t.Barcode));
            }
        }

        [Fact]
        public void TheEpic950WindowOpensFromTheShellAndDrivesThePrinter()
        {
            // The shell is started directly rather than through Start, so the payout settings are
            // left as shipped.
            using (ShellRun shell = new ShellRun(ShellRun.NewInstall()))
            {
                shell.WaitForMode(ModeSetting.LIVE);
                shell.OnUi(() => shell.Core.ToggleEpic950Window());
                Epic950Form form = (Epic950Form)shell.Core.CreateTicketDispenser();
                Assert.True(shell.OnUi(() => form.Visible));

                // The buttons are clicked in order, opening the port before the test print and the
                // template print.
                foreach (string button in new[] { "openPortButton", "testButton", "executeTemplateButton" })
                    shell.OnUi(() => ((Button)form.Controls.Find(button, true).Single()).PerformClick());
                Assert.Contains(@"printer: port USBPRINT\UNKNOWNPRINTER\7&36F5E260&0&USB001 opened", Since());
                Assert.Contains("printer: ticket This is a test ticket", Since());
                Assert.Contains("printer: ticket VOUCHER # 00001 | £0.00 | ZERO POUNDS AND NO PENCE | 12-3456-7890-1234-5678 | 123456789012345678 | Sample Tavern", Since());

                // A second toggle hides the same form instead of creating another one.
                shell.OnUi(() => shell.Core.ToggleEpic950Window());
                Assert.False(shell.OnUi(() => form.Visible));
            }
        }

        /// <summary>
        /// A ticket file cut short, as by a power loss while it was written, is passed over at
        /// start: the shell boots and numbers tickets on from the last one it can read.
        /// </summary>
        [Fact]
        public void ATicketFileCutShortDoesNotStopTheBoot()
        {
            string bin = ShellRun.NewInstall();
            int number;
            using (ShellRun shell = new ShellRun(bin))
            {
                shell.WaitForMode(ModeSetting.LIVE);
                TicketManager tickets = (TicketManager)shell.Core.TicketManager;
                // The number of the first ticket is kept; the second ticket's file is then cut to
                // 40 characters.
                number = tickets.IssueLocalTicket("0", 5m).TicketNo;
                tickets.IssueLocalTicket("0", 5m);
                string file = tickets.GetTicketTransactionFilePathName(tickets.GetLastTicketTransactionId());
                File.WriteAllText(file, File.ReadAllText(file).Substring(0, 40));
            }

            using (ShellRun shell = new ShellRun(bin))
            {
                shell.WaitForMode(ModeSetting.LIVE);
                Assert.DoesNotContain(shell.Core.CoreEventLog.GetEventsForErrorLog(10), e => e.category == "EXCEPTION" && e.data.StartsWith("Boot"));
                // The cut-short ticket is passed over, so its number is given out again: if the
                // first ticket was 7, the next one issued after reboot is 8.
                Assert.Equal(number + 1, ((TicketManager)shell.Core.TicketManager).IssueLocalTicket("0", 5m).TicketNo);
            }
        }

        /// <summary>
        /// A ticket whose file was changed fails its checksum, one past its 30 days has expired,
        /// and the Playsafe service takes only its own barcodes.
        /// </summary>
        [Fact]
        public void TicketsFailTheirChecksumWhenChangedAndExpireAfterThirtyDays()
        {
            using (ShellRun shell = new ShellRun(ShellRun.NewInstall()))
            {
                shell.WaitForMode(ModeSetting.LIVE);
                TicketManager tickets = (TicketManager)shell.Core.TicketManager;

                TicketTransaction changed = tickets.IssueLocalTicket("0", 5m);
                string file = tickets.GetTicketTransactionFilePathName(tickets.GetLastTicketTransactionId());
                // Only the amount in the file is changed, so the stored hash no longer matches and
                // validation reports a checksum failure.
                File.WriteAllText(file, File.ReadAllText(file).Replace("<Amount>5</Amount>", "<Amount>50</Amount>"));
                Assert.Equal("Checksum Failure", tickets.ValidateBarcode(changed.Barcode).ResultText);

                TicketTransaction old = tickets.IssueLocalTicket("0", 5m);
                old.WhenIssued = DateTime.UtcNow.AddDays(-31);
                // The hash is recomputed after the date is moved back, so this ticket passes its
                // checksum and fails only on age, 31 days against the 30-day limit.
                old.HashCode = tickets.GetHashCode(old);
                tickets.WriteTicketTransaction(old, tickets.GetTicketTransactionFilePathName(tickets.GetLastTicketTransactionId()));
                Assert.Equal("Ticket Expired", tickets.ValidateBarcode(old.Barcode).ResultText);

                // After switching to PlaysafeTicket, a barcode issued locally is refused as
                // unsupported.
                tickets.Initialise("PlaysafeTicket");
                Assert.Equal("Unsupported Barcode", tickets.ValidateBarcode(tickets.IssueLocalTicket("0", 5m).Barcode).ResultText);
            }
        }
    }
}
