using System.Net;

namespace Telririx.Unit.Shell.Interfaces
{
    /// <summary>
    /// A game client's connection as the game server lists it.
    /// </summary>
    public class ClientConnection
    {
        public int ConnectionNo { get; private set; }

        public string Status { get; set; }

        public string SessionId { get; set; }

        public string InterfaceId { get; set; }

        public IPAddress IPAddress { get; set; }

        public ClientConnection(int connectionNo)
        {
            this.ConnectionNo = connectionNo;
        }
    }
}
