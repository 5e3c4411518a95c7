/*
 * Wallet change handler giving credit and bank amounts, each split into used and added.
 */
namespace Telririx.Unit.Shell.Interfaces
{
  public delegate void WalletChangedHandler(object sender, int creditUsed, int creditAdded, int bankUsed, int bankAdded);
}
