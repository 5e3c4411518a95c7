/*
 * Maps a coin value to its cashbox and dispenser paths, which are fixed at construction.
 */
namespace Telririx.Unit.Shell.Interfaces
{
  public class CoinMapping
  {
    public int Value { get; protected set; }

    public int CashboxPath { get; protected set; }

    public int DispenserPath { get; protected set; }

    public CoinMapping(int value, int cashboxPath, int dispenserPath)
    {
      this.Value = value;
      this.CashboxPath = cashboxPath;
      // A dispenser path of 0 or below falls back to the cashbox path, so (50, 3, 0) gives
      // DispenserPath 3.
      this.DispenserPath = dispenserPath > 0 ? dispenserPath : this.CashboxPath;
    }
  }
}
