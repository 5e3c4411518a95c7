using System;

namespace Telririx.Unit.Shell.Interfaces
{
    /// <summary>
    /// A cashless device; it asks for a cash-out through CashoutRequested.
    /// </summary>
    public interface ICashlessController : IDevice
    {
        event EventHandler CashoutRequested;

        void ConfirmDeposit(bool success, CashlessMeterState cashlessMeterState);

        void UpdateMeters(CashlessMeterState cashlessMeterState);
    }
}
