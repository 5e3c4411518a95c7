namespace Telririx.Unit.Shell.Interfaces
{
    /// <summary>
    /// The data port that reports play and payouts to an external collector.
    /// </summary>
    public interface IDataport : IDevice
    {
        void SendGameSelected(int gamePosition, string gameIdentifier);

        void SendHandPay(int pence);
    }
}
