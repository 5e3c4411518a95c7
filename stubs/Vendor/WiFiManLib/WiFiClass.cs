// Stand-in for the vendor's WiFi manager wrapper (WiFiManLib). The shell only names the type,
// as the type of INetwork.WifiManager; nothing calls its members.
namespace WiFiManLib
{
    public class WiFiClass
    {
    }
}
