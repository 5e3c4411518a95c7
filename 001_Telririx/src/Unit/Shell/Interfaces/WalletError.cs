/*
 * Wallet error handler carrying a description and the amount of money involved.
 */
namespace Telririx.Unit.Shell.Interfaces
{
    public delegate void WalletErrorHandler(object sender, string description, int amount);
}
