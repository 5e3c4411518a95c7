/*
 * Lists the kinds of network link; None, valued zero, is the default.
 */
namespace Telririx.Unit.Internet
{
    public enum ConnectionType
    {
        None = 0,
        Lan = 1,
        Wifi = 2,
        Modem = 3
    }
}
