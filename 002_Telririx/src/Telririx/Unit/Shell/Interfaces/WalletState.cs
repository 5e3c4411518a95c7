namespace Telririx.Unit.Shell.Interfaces
{
    /// <summary>
    /// A snapshot of the wallet, in pence.
    /// </summary>
    public class WalletState
    {
        public MoneyType MoneyType { get; set; }

        /// <summary>
        /// Every amount is an int in pence, so 250 is 2.50.
        /// </summary>
        public int Spendable { get; set; }

        public int Credit { get; set; }

        public int Bank { get; set; }

        public int Transferable { get; set; }

        public int Collectable { get; set; }

        public int Paying { get; set; }

        public int Unpaid { get; set; }

        public string Message { get; set; }
    }
}
