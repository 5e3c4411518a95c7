namespace Telririx.Unit.Shell.Interfaces
{
    /// <summary>
    /// Test hooks that simulate a cashless device, so the payment flow can be driven without
    /// hardware.
    /// </summary>
    public interface IEfcoCctalkLibTester
    {
        /// <summary>
        /// The AcceptEMoney command is sent to the CCTalkIoNotification delegate when money is accepted on
        /// the cashless device.
        /// </summary>
        void AcceptEMoney(int amount);
        
        /// <summary>
        /// Tells the cctalk library to either pay the credit out or cancel the payout
        /// </summary>
        void DispenseEMoney(bool isSuccessful);
    }
}
