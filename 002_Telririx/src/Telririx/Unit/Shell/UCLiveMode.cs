using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Shell
{
    /// <summary>
    /// Live play: the screen behind the menu's game while the doors are closed. It launches the
    /// game, turns the coins and notes taken into credit (paying a note's change), pays a collect
    /// out through the cabinet's coin and note dispensers, raising an IOU for what a failed payout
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
            _core.IO.ItemDispensed += new ItemDispensedHandler(IO_ItemDispensed);
            _core.IO.InputsChanged += new InputsChangedHandler(IO_InputsChanged);
            ((Wallet)_core.Wallet).PayRequested += new WalletPayHandler(Wallet_PayRequested);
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
            _core.IO.ItemDispensed -= new ItemDispensedHandler(IO_ItemDispensed);
            _core.IO.InputsChanged -= new InputsChangedHandler(IO_InputsChanged);
            ((Wallet)_core.Wallet).PayRequested -= new WalletPayHandler(Wallet_PayRequested);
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
        /// e-money becomes e-credit.
        /// </summary>
        public void ItemAccepted(object sender, ItemAcceptedArgs args)
        {
            IAcceptor acceptor = args.Device as IAcceptor;
            AcceptorItem item = acceptor == null ? null : acceptor.AcceptorItems.Find(i => i.Id == args.ItemId);
            if (item == null)
                return;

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
        /// Change the dispensers cannot pay stays with the player as credit.
        /// </summary>
        private void PayChange(int change)
        {
            int paid = Dispense(change, MoneyType.Cash);
            if (paid < change)
                _core.Wallet.AddCredit(change - paid);
            _core.Blackbox.ChangeAdd(paid);
            _core.Blackbox.SetLastChange(paid);
            _core.Blackbox.Save();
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
            if (Dispensable(amount) < amount)
            {
                wallet.PayoutEnded(0, amount, true);
                _core.ChangeMode(ModeSetting.HANDPAY);
                return;
            }

            int paid = Dispense(amount, moneyType);
            _core.Blackbox.SetLastCollect(amount);
            _core.Blackbox.SetLastPaid(paid);
            _core.Blackbox.Save();
            _core.CreateCoreEvent(new CoreEvent { Category = CoreCategory.CASHFLOW, Source = CoreSource.LIVE, Message = string.Format("PAYOUT,{0}|{1}", amount, paid) });
            wallet.PayoutEnded(paid, amount - paid, false);
        }

        /// <summary>
        /// The cabinet's coin and note dispensers, larger items first.
        /// </summary>
        private List<IDispenser> CashDispensers()
        {
            return _core.IO.Devices.OfType<IDispenser>()
                .Where(d => d.DispenserItems.Count > 0 && (d.DispenserItems[0].Type == DispenserItemType.Coin || d.DispenserItems[0].Type == DispenserItemType.Note))
                .OrderByDescending(d => d.DispenserItems.Max(i => i.Value))
                .ToList();
        }

        private int Dispensable(int amount)
        {
            int remaining = amount;
            foreach (IDispenser dispenser in CashDispensers())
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
                foreach (IDispenser dispenser in CashDispensers())
                {
                    while (!failed && remaining > 0)
                    {
                        int value = dispenser.DetermineDispensability(remaining).DispensableValue;
                        if (value <= 0)
                            break;
                        dispensedValue = 0;
                        DispenseResult result = _core.IO.Dispense(new DispenseArgs { Dispenser = dispenser, Data = value });
                        remaining -= dispensedValue;
                        failed = !result.Success || result.Empty || dispensedValue == 0;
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

            dispensedValue += item.Value;
            if (item.Type == DispenserItemType.Coin)
                _core.Blackbox.CashOutAdd(item.Value);
            else
                _core.Blackbox.NoteOutAdd(item.Value);
        }

        private void EnableAcceptors(bool enable)
        {
            foreach (IAcceptor acceptor in _core.IO.Devices.OfType<IAcceptor>())
            {
                foreach (AcceptorItem item in acceptor.AcceptorItems)
                {
                    acceptor.ConfigureAcceptorItemEnable(item, enable && !item.Disabled);
                }
                acceptor.ConfigureMasterEnable(enable);
            }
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
