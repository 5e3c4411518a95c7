namespace Telririx.Unit.Shell.Interfaces
{
    /// <summary>
    /// Returned by IIO.GetCoinAcceptor; the device layer has none to return.
    /// </summary>
    public class CoinAcceptor
    {
    }
}
