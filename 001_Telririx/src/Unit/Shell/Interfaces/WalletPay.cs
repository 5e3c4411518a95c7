/*
 * Wallet pay handler giving the amount paid and its money type.
 */
namespace Telririx.Unit.Shell.Interfaces
{
    public delegate void WalletPayHandler(object sender, int amount, MoneyType moneyType);
}
