namespace Telririx.Unit.Shell.Interfaces
{
    /// <summary>
    /// How an IOU was settled: not yet, or put back on the wallet.
    /// </summary>
    public enum SettlementType
    {
        None,
        Recredit
    }
}
