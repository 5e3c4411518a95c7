/*
 * Lists the states a connection can be in, with Unknown as the zero default.
 */
namespace Telririx.Unit.Internet
{
    public enum ConnectionState
    {
        Unknown = 0,
        Closed = 1,
        Connecting = 2,
        Connected = 3,
        Disconnecting = 4,
        Disconnected = 5,
        Error = 6,
    }
}
