using System.Runtime.InteropServices;
using static Telririx.Unit.Shell.Interfaces.EfcoCctalkLibTypes;

namespace Telririx.Unit.Shell.Interfaces
{
    /// <summary>
    /// Wraps the ccTalk library; the library is loaded at runtime, so Initialise must succeed
    /// before any other call, including LibVersion.
    /// </summary>
    public interface IEfcoCctalkLib
    {
        // Takes pointer to CCTVERSION and fills it with the version of the dll
        // NOTE, CANNOT BE RUN UNTIL AFTER INITIALISE AS THE DLL IS LOADED AT RUNTIME
        void LibVersion(ref CCTVERSION cctVersion);

        // Sets the cashless counter value
        void CashlessCounterSet(int value);

        // Returns number of ccTalk devices found or < 0 for error
        short Initialise(ref CCTALKLIB_INIT cctalklibInit);

        // Finalises ccTalk library
        void Deinitialise();

        // Rescan for all devices
        void RescanForDevices();

        // Number of devices found
        short DevicesFound();

        // Gets data for all devices on up to 4 ports
        void GetData(ref CCTALKDATA cctalkData);

        // Pays the specified amount of money home
        void EMoneyPayout(int amount);

        // Gets the status of the cashless payout device
        void PayStatus(ref PAY_STATUS payStatus);

        // Tells the cashless device the state we are in.
        void CashlessStateUpdate(ref EMONEY_STATE emoneyState);

        // Tells the cashless device whether to accept or reject credit
        void EmoneyAccept([MarshalAs(UnmanagedType.Bool)] bool accept);

        // Used to send initialize packet for Efco device (non CC Talk packet)
        int EfcoLibInitialise();
    }
}
