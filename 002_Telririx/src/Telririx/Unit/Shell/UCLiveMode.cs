using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Shell
{
    /// <summary>
    /// Live play: the screen behind the menu's game while the doors are closed. It launches the
    /// game, turns the coins and notes taken into credit (paying a note's change), pays a collect
    /// out through the cabinet's coin and note dispensers (a collect of e-credit through its
    /// cashless controllers), raising an IOU for what a failed payout
    /// leaves and handing pay what the dispensers cannot pay, and runs the attract and the cabinet
    /// lighting. It leaves when the inputs ask for another mode and no payout is running.
    /// </summary>
    public class UCLiveMode : UserControl
    {
        private const int TermTimeout = 5000;

        private readonly Core _core;
        private readonly AttractMode attractMode;
        private readonly LightingController lightingController;
        private readonly Label labelStatus;
        private readonly object payoutLock = new object();
        private string _appId;
        private bool ended;
        private int left;
        private ModeSetting _newMode;
        private System.Threading.Timer killTimer;
        private int dispensedValue;
        private object cashoutController;

        public event ModeEndedHandler ModeEnded;

        public UCLiveMode(Core core)
        {
            _core = core;
            attractMode = new AttractMode(core.Shell);
            lightingController = new LightingController(core.Shell);

            labelStatus = new Label();
            labelStatus.Name = "labelStatus";
            labelStatus.Dock = DockStyle.Fill;
            labelStatus.TextAlign = ContentAlignment.MiddleCenter;
            labelStatus.Font = new Font("Tahoma", 18F, FontStyle.Bold);
            labelStatus.BackColor = Color.Black;
            labelStatus.ForeColor = Color.White;
            Controls.Add(labelStatus);
            Dock = DockStyle.Fill;
        }

        public void Start()
        {
            _core.Wallet.Open(false);
            _core.IO.ItemAccepted += new ItemAcceptedHandler(ItemAccepted);
            _core.IO.ItemEscrowed += new ItemEscrowedHandler(IO_ItemEscrowed);
            _core.IO.ItemDispensed += new ItemDispensedHandler(IO_ItemDispensed);
            _core.IO.InputsChanged += new InputsChangedHandler(IO_InputsChanged);
            ((Wallet)_core.Wallet).PayRequested += new WalletPayHandler(Wallet_PayRequested);
            foreach (ICashlessController controller in _core.IO.Devices.OfType<ICashlessController>())
                controller.CashoutRequested += Cashless_CashoutRequested;
            _core.Content.ContentChanged += new ContentChangedHandler(Content_ContentChanged);
            EnableAcceptors(true);
            lightingController.Start();

            Telririx.Unit.Shell.Interfaces.MenuItem menuItem = _core.MenuManager.CurrentMenu.MenuPages.SelectMany(p => p.MenuItems).FirstOrDefault();
            _appId = menuItem == null ? _core.Content.GetAppIdAt(0) : menuItem.SelectedMenuItemOptionId;
            labelStatus.Text = _core.Content.Launch(_appId) ? "Playing " + _appId : "No game";
        }

        /// <summary>
        /// Stops taking money and ends the game; the mode ends once no game runs. Only the first
        /// call counts.
        /// </summary>
        public void End(ModeSetting newMode)
        {
            if (ended)
                return;
            ended = true;
            _newMode = newMode;

            EnableAcceptors(false);
            _core.IO.ItemAccepted -= new ItemAcceptedHandler(ItemAccepted);
            _core.IO.ItemEscrowed -= new ItemEscrowedHandler(IO_ItemEscrowed);
            _core.IO.ItemDispensed -= new ItemDispensedHandler(IO_ItemDispensed);
            _core.IO.InputsChanged -= new InputsChangedHandler(IO_InputsChanged);
            ((Wallet)_core.Wallet).PayRequested -= new WalletPayHandler(Wallet_PayRequested);
            foreach (ICashlessController controller in _core.IO.Devices.OfType<ICashlessController>())
                controller.CashoutRequested -= Cashless_CashoutRequested;
            attractMode.Stop();
            lightingController.Stop();
            _core.Wallet.Close();

            // A game that does not end on Term is killed.
            _core.GameServerHost.SendTerm(null);
            killTimer = new System.Threading.Timer(s => _core.Content.KillAll(), null, TermTimeout, Timeout.Infinite);
            Content_ContentChanged();
        }

        /// <summary>
        /// The game gone quiet: attract until it is played again.
        /// </summary>
        public void Inactive()
        {
            attractMode.Start();
            lightingController.SetInAttract();
        }

        public void Active()
        {
            attractMode.Stop();
            lightingController.SetInPlay();
        }

        /// <summary>
        /// A coin or note taken becomes credit as its item says, and a note's change is paid out;
        /// e-money becomes e-credit, which the cashless controller is told of, and a ticket taken is
        /// redeemed as credit.
        /// </summary>
        public void ItemAccepted(object sender, ItemAcceptedArgs args)
        {
            IAcceptor acceptor = args.Device as IAcceptor;
            AcceptorItem item = acceptor == null ? null : acceptor.AcceptorItems.Find(i => i.Id == args.ItemId);
            if (item == null)
                return;
            RouteItem(acceptor, item);

            switch (item.Type)
            {
                case AcceptorItemType.Coin:
                    _core.Blackbox.CashInAdd(item.Value);
                    _core.Blackbox.UpdateCoinAcceptRate(true);
                    _core.Wallet.AddCredit(item.Credit);
                    break;
                case AcceptorItemType.Note:
                    _core.Blackbox.NoteInAdd(item.Value);
                    _core.Blackbox.SetLastNote(item.Value);
                    _core.Wallet.AddCredit(item.Credit);
                    break;
                case AcceptorItemType.EMoney:
                    _core.Blackbox.EMoneyInAdd((int)args.Value);
                    _core.Wallet.AddECredit((int)args.Value);
                    ((ICashlessController)args.Device).ConfirmDeposit(true, new CashlessMeterState { Credit = _core.Wallet.GetWalletState().Credit, CreditChange = (int)args.Value });
                    break;
                case AcceptorItemType.Barcode:
                    RedeemBarcodeResponse redeem = _core.TicketManager.RedeemBarcode(args.Barcode);
                    if (!redeem.Success)
                        return;
                    int value = (int)(redeem.Amount * 100m);
                    _core.Blackbox.TicketInAdd(value);
                    _core.Wallet.AddCredit(value);
                    break;
                default:
                    return;
            }
            _core.Blackbox.Save();

            if (item.Change > 0)
            {
                int change = item.Change;
                new Thread(() => PayChange(change)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// A ticket held by the note acceptor is taken if it is valid, else given back; checked on
        /// a thread of its own, since the Playsafe service may be slow to answer.
        /// </summary>
        private void IO_ItemEscrowed(object sender, ItemEscrowedArgs args)
        {
            IAcceptor acceptor = args.Device as IAcceptor;
            if (acceptor == null || args.Type != AcceptorItemType.Barcode)
                return;
            new Thread(() =>
            {
                if (_core.TicketManager.ValidateBarcode(args.Barcode).Success)
                    acceptor.AcceptItem();
                else
                    acceptor.ReturnItem();
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Change the dispensers cannot pay stays with the player as credit; what a payout that
        /// fails leaves of the rest is an IOU.
        /// </summary>
        private void PayChange(int change)
        {
            int payable = Dispensable(change, MoneyType.Cash);
            int paid = Dispense(payable, MoneyType.Cash);
            if (payable < change)
                _core.Wallet.AddCredit(change - payable);
            _core.Blackbox.ChangeAdd(paid);
            _core.Blackbox.SetLastChange(paid);
            _core.Blackbox.Save();
        }

        /// <summary>
        /// A cashless controller asks for a cash-out: the credit is collected, and the payout to
        /// that controller answers its request (Flags 1).
        /// </summary>
        private void Cashless_CashoutRequested(object sender, EventArgs args)
        {
            cashoutController = sender;
            _core.Wallet.Collect();
        }

        /// <summary>
        /// A collect: paid on a thread of its own, since a dispense blocks until it ends.
        /// </summary>
        private void Wallet_PayRequested(object sender, int amount, MoneyType moneyType)
        {
            new Thread(() => Pay(amount, moneyType)) { IsBackground = true }.Start();
        }

        private void Pay(int amount, MoneyType moneyType)
        {
            Wallet wallet = (Wallet)_core.Wallet;
            string payoutType = _core.Settings.Get("PayoutType", "Cash");
            bool tickets = moneyType != MoneyType.EMoney && (payoutType == "Ticket" || payoutType == "PlaysafeTicket");
            if (tickets ? !PayTicket(amount) : Dispensable(amount, moneyType) < amount)
            {
                wallet.PayoutEnded(0, amount, true);
                _core.ChangeMode(ModeSetting.HANDPAY);
                return;
            }

            int paid = tickets ? amount : Dispense(amount, moneyType);
            _core.Blackbox.SetLastCollect(amount);
            _core.Blackbox.SetLastPaid(paid);
            _core.Blackbox.Save();
            _core.CreateCoreEvent(new CoreEvent { Category = CoreCategory.CASHFLOW, Source = CoreSource.LIVE, Message = string.Format("PAYOUT,{0}|{1}", amount, paid) });
            wallet.PayoutEnded(paid, amount - paid, false);
        }

        /// <summary>
        /// Pays the amount as one ticket from the cabinet's printer: issued, printed, then reported
        /// printed or failed to the ticket manager. False when no ticket was printed.
        /// </summary>
        private bool PayTicket(int amount)
        {
            IDispenser printer = _core.IO.Devices.OfType<IDispenser>().FirstOrDefault(d => d.DispenserItems.Count > 0 && d.DispenserItems[0].Type == DispenserItemType.Ticket);
            if (printer == null || !printer.IsUsable() || !printer.DetermineDispensability(amount).IsDispensable)
                return false;
            TicketTransaction ticket = _core.TicketManager.IssueTicket(_core.UnitId, amount / 100m);
            if (ticket == null)
                return false;

            DispenseResult result = _core.IO.Dispense(new DispenseArgs { Dispenser = printer, Data = Voucher(ticket) });
            if (!result.Success)
            {
                _core.TicketManager.TicketPrintFailed(ticket);
                return false;
            }
            _core.TicketManager.TicketPrintComplete(ticket);
            _core.Blackbox.TicketOutAdd(amount);
            return true;
        }

        /// <summary>
        /// The ticket's face, as the printer's template takes it: each field ends in a carriage
        /// return, and the amount's first character stands for the pound sign.
        /// </summary>
        private CashoutVoucher Voucher(TicketTransaction ticket)
        {
            DateTime issued = ticket.WhenIssued.ToLocalTime();
            return new CashoutVoucher
            {
                ValueInPence = (int)(ticket.Amount * 100m),
                ValidationNumber = ticket.ValidationNo + "\r",
                EstablishmentName = _core.Settings.Get("SiteName", string.Empty) + "\r",
                StreetAddress = "\r",
                City = "\r",
                Date = issued.ToString("dd/MM/yyyy") + "\r",
                Time = issued.ToString("HH:mm:ss") + "\r",
                VoucherNumber = string.Format("VOUCHER # {0:D5}\r", ticket.TicketNo),
                AlphabeticAmount = InWords(ticket.Amount) + "\r",
                NumericAmount = string.Format(CultureInfo.InvariantCulture, "X{0:0.00}\r", ticket.Amount),
                Expiration = string.Format("{0} days\r", ticket.ExpiryPeriodInDays),
                MachineNumber = string.Format("MACHINE # {0}\r", _core.UnitId),
                BarcodeNumber = ticket.Barcode + "\r"
            };
        }

        private static readonly string[] Units = { "ZERO", "ONE", "TWO", "THREE", "FOUR", "FIVE", "SIX", "SEVEN", "EIGHT", "NINE", "TEN",
            "ELEVEN", "TWELVE", "THIRTEEN", "FOURTEEN", "FIFTEEN", "SIXTEEN", "SEVENTEEN", "EIGHTEEN", "NINETEEN" };
        private static readonly string[] Tens = { "", "", "TWENTY", "THIRTY", "FORTY", "FIFTY", "SIXTY", "SEVENTY", "EIGHTY", "NINETY" };

        /// <summary>
        /// An amount as the ticket spells it, e.g. 12.05 as "TWELVE POUNDS AND FIVE PENCE".
        /// </summary>
        private static string InWords(decimal amount)
        {
            int pounds = (int)amount;
            int pence = (int)((amount - pounds) * 100m);
            return string.Format("{0} POUNDS AND {1}", Number(pounds), pence == 0 ? "NO PENCE" : Number(pence) + " PENCE");
        }

        private static string Number(int n)
        {
            if (n >= 1000)
                return Number(n / 1000) + " THOUSAND" + (n % 1000 == 0 ? string.Empty : " " + Number(n % 1000));
            if (n >= 100)
                return Units[n / 100] + " HUNDRED" + (n % 100 == 0 ? string.Empty : " AND " + Number(n % 100));
            if (n >= 20)
                return Tens[n / 10] + (n % 10 == 0 ? string.Empty : " " + Units[n % 10]);
            return Units[n];
        }

        /// <summary>
        /// The cabinet's coin and note dispensers, larger items first; for e-money, its cashless
        /// controllers.
        /// </summary>
        private List<IDispenser> CashDispensers(MoneyType moneyType)
        {
            return _core.IO.Devices.OfType<IDispenser>()
                .Where(d => d.DispenserItems.Count > 0 && (moneyType == MoneyType.EMoney ? d.DispenserItems[0].Type == DispenserItemType.EMoney
                    : d.DispenserItems[0].Type == DispenserItemType.Coin || d.DispenserItems[0].Type == DispenserItemType.Note))
                .OrderByDescending(d => d.DispenserItems.Max(i => i.Value))
                .ToList();
        }

        private int Dispensable(int amount, MoneyType moneyType)
        {
            int remaining = amount;
            foreach (IDispenser dispenser in CashDispensers(moneyType))
            {
                remaining -= dispenser.DetermineDispensability(remaining).DispensableValue;
            }
            return amount - remaining;
        }

        /// <summary>
        /// Pays the amount from each dispenser in turn as far as it can; returns what was paid. What
        /// a failed payout leaves is kept as an IOU.
        /// </summary>
        private int Dispense(int amount, MoneyType moneyType)
        {
            lock (payoutLock)
            {
                int remaining = amount;
                bool failed = false;
                foreach (IDispenser dispenser in CashDispensers(moneyType))
                {
                    while (!failed && remaining > 0)
                    {
                        int value = dispenser.DetermineDispensability(remaining).DispensableValue;
                        if (value <= 0)
                            break;
                        dispensedValue = 0;
                        int flags = Interlocked.CompareExchange(ref cashoutController, null, dispenser) == dispenser ? 1 : 0;
                        DispenseResult result = _core.IO.Dispense(new DispenseArgs { Dispenser = dispenser, itemId = dispenser.DispenserItems[0].Id, Data = value, Flags = flags });
                        remaining -= dispensedValue;
                        failed = !result.Success || dispensedValue < value;
                    }
                }

                if (failed && remaining > 0)
                {
                    _core.IouManager.CreateIou(Guid.NewGuid().ToString(), moneyType, remaining);
                    _core.Blackbox.SetLastIOU(remaining);
                    _core.CreateCoreEvent(new CoreEvent { Category = CoreCategory.ERROR, Source = CoreSource.LIVE, Message = string.Format("IOU,{0}", remaining) });
                }
                return amount - remaining;
            }
        }

        private void IO_ItemDispensed(object sender, ItemDispensedArgs args)
        {
            IDispenser dispenser = args.Device as IDispenser;
            DispenserItem item = dispenser == null ? null : dispenser.DispenserItems.Find(i => i.Id == args.ItemId);
            if (item == null)
                return;

            // A cashless controller pays out a value of its own.
            int value = item.Type == DispenserItemType.EMoney ? (int)args.Value : item.Value;
            dispensedValue += value;
            if (item.Type == DispenserItemType.Coin)
                _core.Blackbox.CashOutAdd(value);
            else if (item.Type == DispenserItemType.EMoney)
                _core.Blackbox.EMoneyOutAdd(value);
            else if (item.Type == DispenserItemType.Note)
                _core.Blackbox.NoteOutAdd(value);
        }

        private void EnableAcceptors(bool enable)
        {
            foreach (IAcceptor acceptor in _core.IO.Devices.OfType<IAcceptor>())
            {
                foreach (AcceptorItem item in acceptor.AcceptorItems)
                {
                    acceptor.ConfigureAcceptorItemEnable(item, enable && !item.Disabled);
                    RouteItem(acceptor, item);
                }
                acceptor.ConfigureMasterEnable(enable);
            }
        }

        /// <summary>
        /// A coin or note that a dispenser pays out goes to it while its store has room, else to
        /// the cashbox; routed again after each one taken, so the route runs one item behind.
        /// </summary>
        private static void RouteItem(IAcceptor acceptor, AcceptorItem item)
        {
            if (item.DispenserItemStore != null)
                acceptor.ConfigureAcceptorItemPath(item, item.DispenserItemStore.NumItems < item.DispenserItemStore.MaxItems ? item.DispenserPath : item.CashboxPath);
        }

        /// <summary>
        /// The game is run again if it ends while in play, unless the shell is ending; once ended,
        /// the mode is left when no game runs.
        /// </summary>
        private void Content_ContentChanged()
        {
            bool running = !string.IsNullOrEmpty(_core.Content.RunningApps());
            if (!ended)
            {
                if (!running && !_core.Exiting)
                    _core.Content.Launch(_appId);
            }
            else if (!running && Interlocked.Exchange(ref left, 1) == 0)
            {
                killTimer.Dispose();
                _core.Content.ContentChanged -= new ContentChangedHandler(Content_ContentChanged);
                if (ModeEnded != null)
                    ModeEnded(this, _newMode);
            }
        }

        private void IO_InputsChanged(object sender, InputsChangedEventArgs args)
        {
            if (_core.ModeRequired() != ModeSetting.LIVE && _core.Wallet.GetWalletState().Paying == 0)
                End(ModeSetting.MATCHINPUTS);
        }
    }
}
