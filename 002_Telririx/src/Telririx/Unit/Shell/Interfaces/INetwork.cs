/*
 * Declares the Wi-Fi services a network component offers: the underlying WiFiManLib object, IP
 * address validation, names for error, authentication and cipher codes, profile access, and an
 * adapter's current IP settings returned through ref parameters.
 */
namespace Telririx.Unit.Shell.Interfaces
{
    public interface INetwork
    {
        WiFiManLib.WiFiClass WifiManager { get; }

        bool WifiIsValidIPAddress(string ip);

        string WifiErrorDescription(int err);

        string WifiGetAvailableNetworkName(int adapterID, int networkID);

        string WifiAuthModeName(int mode);

        string WifiCipherModeName(int mode);

        string WifiGetTmpProfileOption(int profileHandle, string option);

        void WifiSetDefaultProfile(string profileName);

        int WifiGetAdapterCurrentIPInfo(int adapterID, ref string ip, ref string subnet, ref string gateway);
    }
}
