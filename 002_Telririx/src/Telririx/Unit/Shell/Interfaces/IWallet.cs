namespace Telririx.Unit.Shell.Interfaces
{
    /// <summary>
    /// The player's money: credit to play with and a bank of winnings. Open and Close bracket a
    /// session, in demo money or real; every change raises WalletChanged.
    /// </summary>
    public interface IWallet
    {
        event WalletChangedHandler WalletChanged;

        void Open(bool demo);

        void Close();

        WalletState GetWalletState();

        void AddCredit(int amount);

        void AddBank(int amount);

        void AddECredit(int amount);

        void AddEBank(int amount);

        void ClearCredit();

        void ClearBank();

        /// <summary>
        /// Returns the amount spent, which is less than asked when the wallet cannot cover it.
        /// </summary>
        int Spend(string sessionId, int amount);

        void Award(string sessionId, int amount);

        /// <summary>
        /// Moves the bank to credit.
        /// </summary>
        void Transfer();

        /// <summary>
        /// Pays out what can be collected.
        /// </summary>
        void Collect();

        void Freeplay(int amount);

        void RecreditIou(Iou iou);
    }
}
