/*
 * Two plain data holders for a socket server. SocketConnection records one client's number,
 * session, socket and open and pushable flags. SocketPacket pairs a socket and connection number
 * with a 1024-byte receive buffer and two string buffers.
 */
using System.Net.Sockets;

namespace Telririx.Unit.Servers
{
    public class SocketConnection
    {
        public int clientNo;
        public string status;
        public string SessionId;
        public Socket workerSocket;
        public bool IsOpen;
        public bool IsPushable;

        public int clientStatus;

        public SocketConnection(int connectionId)
        {
            this.clientNo = connectionId;
        }
    }

    public class SocketPacket
    {
        public Socket m_currentSocket;
        public byte[] dataBuffer = new byte[1024];
        public int ConnectionNo;
        public string messageBuffer;
        public string request;

        public SocketPacket(Socket socket, int connectionNo)
        {
            m_currentSocket = socket;
            this.ConnectionNo = connectionNo;
        }
    }

}
