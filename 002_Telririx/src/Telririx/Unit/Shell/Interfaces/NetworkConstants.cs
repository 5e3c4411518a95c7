/*
 * Exposes an assignable static offset for Wi-Fi error codes.
 */
namespace Telririx.Unit.Shell.Interfaces
{
  public class NetworkConstants
  {
    public static int WIFI_ERROR_OFFSET = 0x70000000;

    public NetworkConstants() { }
  }
}
