using System;
using System.IO;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Shell
{
    /// <summary>
    /// The player's money, in pence: credit to play with, a bank of winnings, and free play that
    /// can be spent but not collected. A mode opens the wallet for its session and closes it after;
    /// a demo session plays with money of its own that is dropped on close. The real balance is
    /// kept in wallet.nvr, so it survives a restart.
    /// </summary>
    public class Wallet : IWallet
    {
        private const int FileVersion = 1;

        private readonly string fileName;
        private readonly object walletLock = new object();

        private int credit, bank, freeplay, paying, unpaid;
        private MoneyType moneyType;
        private string message;

        private bool demo;
        private int demoCredit, demoBank;

        public event WalletChangedHandler WalletChanged;

        /// <summary>
        /// Raised by Collect with the amount to pay out and how.
        /// </summary>
        public event WalletPayHandler PayRequested;

        public Wallet(string fileName)
        {
            this.fileName = fileName;
            Load();
        }

        public void Open(bool demo)
        {
            lock (walletLock)
            {
                this.demo = demo;
                demoCredit = 0;
                demoBank = 0;
            }
        }

        public void Close()
        {
            lock (walletLock)
            {
                demo = false;
                demoCredit = 0;
                demoBank = 0;
            }
        }

        public WalletState GetWalletState()
        {
            lock (walletLock)
            {
                int c = demo ? demoCredit : credit;
                int b = demo ? demoBank : bank;
                return new WalletState
                {
                    MoneyType = moneyType,
                    Credit = c,
                    Bank = b,
                    Spendable = c + (demo ? 0 : freeplay),
                    Transferable = b,
                    Collectable = demo ? 0 : c + b,
                    Paying = paying,
                    Unpaid = unpaid,
                    Message = message
                };
            }
        }

        public void AddCredit(int amount)
        {
            Add(amount, 0, MoneyType.Cash);
        }

        public void AddBank(int amount)
        {
            Add(0, amount, MoneyType.Cash);
        }

        public void AddECredit(int amount)
        {
            Add(amount, 0, MoneyType.EMoney);
        }

        public void AddEBank(int amount)
        {
            Add(0, amount, MoneyType.EMoney);
        }

        public void ClearCredit()
        {
            Change(() => { int used = Credit; Credit = 0; return new[] { used, 0, 0, 0 }; });
        }

        public void ClearBank()
        {
            Change(() => { int used = Bank; Bank = 0; return new[] { 0, 0, used, 0 }; });
        }

        /// <summary>
        /// Spends free play first, then credit; spends nothing and returns 0 when they cannot
        /// cover the amount.
        /// </summary>
        public int Spend(string sessionId, int amount)
        {
            int spent = 0;
            Change(() =>
            {
                int fromFreeplay = demo ? 0 : Math.Min(freeplay, amount);
                if (amount <= 0 || Credit + fromFreeplay < amount)
                {
                    return null;
                }
                freeplay -= fromFreeplay;
                Credit -= amount - fromFreeplay;
                spent = amount;
                return new[] { amount - fromFreeplay, 0, 0, 0 };
            });
            return spent;
        }

        public void Award(string sessionId, int amount)
        {
            if (amount > 0)
            {
                Change(() => { Bank += amount; return new[] { 0, 0, 0, amount }; });
            }
        }

        public void Transfer()
        {
            Change(() => { int moved = Bank; Bank = 0; Credit += moved; return new[] { 0, moved, moved, 0 }; });
        }

        /// <summary>
        /// Takes credit and bank out to be paid and asks for the payout; nothing is paid from a
        /// demo session.
        /// </summary>
        public void Collect()
        {
            int amount = 0;
            MoneyType type = MoneyType.None;
            Change(() =>
            {
                if (demo || credit + bank == 0)
                {
                    return null;
                }
                int c = credit, b = bank;
                amount = c + b;
                type = moneyType;
                credit = 0;
                bank = 0;
                paying += amount;
                return new[] { c, 0, b, 0 };
            });
            if (amount > 0 && PayRequested != null)
            {
                PayRequested(this, amount, type);
            }
        }

        /// <summary>
        /// Free play can be spent but is never collected or transferred.
        /// </summary>
        public void Freeplay(int amount)
        {
            if (amount <= 0)
            {
                throw new ArgumentOutOfRangeException("amount");
            }
            Change(() => { freeplay += amount; return new[] { 0, 0, 0, 0 }; });
        }

        public void RecreditIou(Iou iou)
        {
            Change(() =>
            {
                credit += iou.Amount;
                unpaid = Math.Max(0, unpaid - iou.Amount);
                moneyType = iou.MoneyType;
                return new[] { 0, iou.Amount, 0, 0 };
            });
        }

        /// <summary>
        /// Records the end of a payout that Collect asked for: what was paid, and what was not,
        /// which is owed (an IOU) or, for a hand pay, goes back to the bank.
        /// </summary>
        public void PayoutEnded(int paid, int notPaid, bool handpay)
        {
            Change(() =>
            {
                paying = Math.Max(0, paying - paid - notPaid);
                if (handpay)
                {
                    bank += notPaid;
                    return new[] { 0, 0, 0, notPaid };
                }
                unpaid += notPaid;
                return new[] { 0, 0, 0, 0 };
            });
        }

        private void Add(int creditAdded, int bankAdded, MoneyType type)
        {
            Change(() =>
            {
                if (Credit + Bank == 0 || type == MoneyType.Cash)
                {
                    moneyType = type;
                }
                Credit += creditAdded;
                Bank += bankAdded;
                return new[] { 0, creditAdded, 0, bankAdded };
            });
        }

        private int Credit
        {
            get { return demo ? demoCredit : credit; }
            set { if (demo) demoCredit = value; else credit = value; }
        }

        private int Bank
        {
            get { return demo ? demoBank : bank; }
            set { if (demo) demoBank = value; else bank = value; }
        }

        /// <summary>
        /// Applies a change that returns credit used, credit added, bank used and bank added, or
        /// null when it changed nothing; saves a real balance and reports the change.
        /// </summary>
        private void Change(Func<int[]> change)
        {
            int[] amounts;
            lock (walletLock)
            {
                amounts = change();
                if (amounts == null)
                {
                    return;
                }
                if (!demo)
                {
                    Save();
                }
            }
            if (WalletChanged != null)
            {
                WalletChanged(this, amounts[0], amounts[1], amounts[2], amounts[3]);
            }
        }

        private void Save()
        {
            using (FileStream fs = File.Create(fileName))
            using (BinaryWriter writer = new BinaryWriter(fs))
            {
                writer.Write(FileVersion);
                writer.Write(credit);
                writer.Write(bank);
                writer.Write(freeplay);
                writer.Write((int)moneyType);
                writer.Write(paying);
                writer.Write(unpaid);
                writer.Flush();
                fs.Flush(true);
            }
        }

        /// <summary>
        /// A missing or unreadable file leaves an empty wallet.
        /// </summary>
        private void Load()
        {
            if (!File.Exists(fileName))
            {
                return;
            }
            try
            {
                using (BinaryReader reader = new BinaryReader(File.OpenRead(fileName)))
                {
                    if (reader.ReadInt32() != FileVersion)
                    {
                        return;
                    }
                    credit = reader.ReadInt32();
                    bank = reader.ReadInt32();
                    freeplay = reader.ReadInt32();
                    moneyType = (MoneyType)reader.ReadInt32();
                    paying = reader.ReadInt32();
                    unpaid = reader.ReadInt32();
                }
            }
            catch (IOException)
            {
                credit = bank = freeplay = paying = unpaid = 0;
            }
        }
    }
}
