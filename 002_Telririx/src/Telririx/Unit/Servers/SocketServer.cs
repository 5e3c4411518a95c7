/*
 * Runs a TCP server with a fixed table of five connection slots, accepting clients asynchronously
 * and reading UTF-8 messages framed by STX and ETX from each one. Start fills the slot table and
 * begins the accept loop. OnClientConnect claims a free slot under a lock and starts a receive.
 * OnDataReceived splits the buffered text into frames, passes each to RequestReceived, sends back
 * any non-empty reply and then starts the next receive through WaitForData2. Start must run before
 * the other members, because it creates both the slot objects and the listening socket.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;

namespace Telririx.Unit.Servers
{
  public class SocketServer
  {
    #region StartStopListner

    /// <summary>
    /// Every outgoing message is wrapped between STX and ETX, and incoming text is split into
    /// frames on the same pair.
    /// </summary>
    public const char STX = '\u0002';
    public const char ETX = '\u0003';
    private Socket m_mainSocket;

    /// <summary>
    /// Created the first time a receive starts, then shared by every receive on every connection.
    /// </summary>
    public AsyncCallback pfnWorkerCallBack;
    public const int MaxConnections = 5;
    /// <summary>
    /// A slot's index is its connection number, and a slot is free while its status is null.
    /// </summary>
    public SocketConnection[] Connections = new SocketConnection[MaxConnections];
    private readonly object ConnectionsLock = new object();
    public delegate void InfoEventRaisedHandler(object sender, string info);

    public event InfoEventRaisedHandler InfoEventRaised;
    public event EventHandler ConnectionListChanged;

    /// <summary>
    /// The string a handler returns is sent back to the client as the reply; null or empty means no
    /// reply is sent.
    /// </summary>
    public delegate string RequestReceivedHandler(object sender, SocketConnection socketConecction, SocketPacket socketPacket);

    public event RequestReceivedHandler RequestReceived;

    public void SetConnectionSessionId
    (
      int connectionId,
      string sessionId
    )
    {
      // Ids outside 0 to 4 are ignored without an error and raise no event.
      if (connectionId >= 0 && connectionId < MaxConnections)
      {
        this.Connections[connectionId].SessionId = sessionId;
        this.RaiseConnectionListChanged();
      }
    }

    /// <summary>
    /// Returns the lowest free index, or -1 when all five slots are in use; the caller holds
    /// ConnectionsLock so the answer stays valid while the slot is claimed.
    /// </summary>
    private int FindEmptyConnection()
    {
      for (int socket = 0; socket < MaxConnections; socket++)
      {
        if (this.Connections[socket].status == null)
          return socket;
      }
      return -1;
    }

    /// <summary>
    /// Frees the slot so FindEmptyConnection can reuse it; the socket itself is not closed here.
    /// </summary>
    private void ConnectionDelete(int index)
    {
      this.Connections[index].workerSocket = null;
      this.Connections[index].status = null;
      this.Connections[index].SessionId = null;
      this.RaiseConnectionListChanged();
    }

    private void RaiseConnectionListChanged()
    {
      if (this.ConnectionListChanged != null)
        this.ConnectionListChanged(this, EventArgs.Empty);
    }

    private string RaiseRequestReceived(SocketConnection socketConnection, SocketPacket socketPacket)
    {
      // If several handlers are attached, only the last handler's return value is used, as with
      // any multicast delegate.
      return this.RequestReceived == null ? null : this.RequestReceived(this, socketConnection, socketPacket);
    }

    //start listening for connection requests
    public void Start(IPAddress ipAddress, int port)
    {
      for (var index = 0; index < MaxConnections; index++)
      {
        // Replaces every slot object, so session ids from an earlier run are lost.
        this.Connections[index] = new SocketConnection(index);
      }
      this.m_mainSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
      // Lets the port be bound again straight after a restart.
      this.m_mainSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
      IPEndPoint endPoint = new IPEndPoint(ipAddress, port);
      this.m_mainSocket.Bind(endPoint);
      this.m_mainSocket.Listen(MaxConnections);
      this.m_mainSocket.BeginAccept(new AsyncCallback(this.OnClientConnect), null);
    }

    /// <summary>
    /// Stops listening and closes every connection.
    /// </summary>
    public void Stop()
    {
      // Closing the listener makes a pending EndAccept throw ObjectDisposedException, which ends
      // the accept loop without starting a new accept.
      this.m_mainSocket.Close();
      for (int index = 0; index < MaxConnections; index++)
      {
        // The slot is cleared before its socket is closed; unlike ConnectionDelete, Stop raises no
        // ConnectionListChanged.
        Socket workerSocket = this.Connections[index].workerSocket;
        this.Connections[index].workerSocket = null;
        this.Connections[index].status = null;
        if (workerSocket != null)
          workerSocket.Close();
      }
    }

    #endregion

    #region SocketHandling

    //accept connection from client
    public void OnClientConnect(IAsyncResult asyn)
    {
      try
      {
        Socket workerSocket = this.m_mainSocket.EndAccept(asyn);

        int connectionNo = -1;

        // The lock stops two overlapping accept callbacks from claiming the same slot.
        lock (ConnectionsLock)
        {
          connectionNo = FindEmptyConnection();
          if (connectionNo >= 0)
          {
            this.Connections[connectionNo].status = "Connected";
            this.Connections[connectionNo].SessionId = null;
            this.Connections[connectionNo].workerSocket = workerSocket;
          }
        }

        //waiting for other client connection
        if (connectionNo >= 0)
        {
          this.RaiseConnectionListChanged();
          this.WaitForData(this.Connections[connectionNo].workerSocket, connectionNo);
        }
        else
        {
          // A sixth client is accepted and then closed at once, because all slots are taken.
          workerSocket.Close();
        }
        // The next accept starts only after this client has been handled, so the server keeps
        // listening.
        this.m_mainSocket.BeginAccept(new AsyncCallback(this.OnClientConnect), null);
      }
      catch (ObjectDisposedException)
      {
        Debugger.Log(0, "1", "\n OnClientConnection: Socket has been closed\n");
      }
      catch (SocketException se)
      {
        Debugger.Log(0, "1", se.Message);
        // A client lost during its accept leaves the server listening for the next one.
        this.m_mainSocket.BeginAccept(new AsyncCallback(this.OnClientConnect), null);
      }
    }

    public void WaitForData(Socket socket, int clientNumber)
    {
      try
      {
        if (this.pfnWorkerCallBack == null)
        {
          this.pfnWorkerCallBack = new AsyncCallback(this.OnDataReceived);
        }
        // Each connection gets one packet that holds its receive buffer, its connection number and
        // the text carried over between reads.
        SocketPacket theSocPkt = new SocketPacket(socket, clientNumber);
        socket.BeginReceive(theSocPkt.dataBuffer, 0, theSocPkt.dataBuffer.Length, SocketFlags.None, this.pfnWorkerCallBack, theSocPkt);
      }
      catch (SocketException se)
      {
        Debugger.Log(0, "1", se.Message);
      }
    }

    /// <summary>
    /// Reuses the existing packet, so part of a frame left in messageBuffer survives until the next
    /// read.
    /// </summary>
    public void WaitForData2(Socket socket, SocketPacket socketPacket)
    {
      try
      {
        if (this.pfnWorkerCallBack == null)
        {
          this.pfnWorkerCallBack = new AsyncCallback(this.OnDataReceived);
        }
        socket.BeginReceive(socketPacket.dataBuffer, 0, socketPacket.dataBuffer.Length, SocketFlags.None, this.pfnWorkerCallBack, socketPacket);
      }
      catch (SocketException se)
      {
        Debugger.Log(0, "1", se.Message);
        // Only ConnectionAborted frees the slot here; any other error leaves the slot occupied
        // with no receive pending.
        if (se.SocketErrorCode == SocketError.ConnectionAborted)
        {
          // This happens when we kill the client TCP connection (and is reported back via +ve feedback in the info event raised to the Hwb); 
          // we kill it in this way so as to prevent a new TCP connection from being attempted; that is, we want this same client IP address
          // to remain disconnected until the Hwb itself removes its handler for this IP address (and thus prevents any further reconnect attempt)
          this.ConnectionDelete(socketPacket.ConnectionNo);
        }
      }
    }

    private void RaiseInfoEvent(string info)
    {
      if (this.InfoEventRaised != null)
        this.InfoEventRaised(this, info);
    }

    public void Send(Socket workerSocket, string msg)
    {
      // Send writes synchronously and blocks until the frame has been handed to the socket.
      msg = STX + msg + ETX;
      byte[] data = Encoding.UTF8.GetBytes(msg);
      workerSocket.Send(data);
    }

    public void Send(SocketPacket socketPacket, string msg)
    {
      msg = STX + msg + ETX;
      byte[] data = Encoding.UTF8.GetBytes(msg);
      socketPacket.m_currentSocket.Send(data);
    }

    public void Broadcast(string msg)
    {
      // The frame is encoded once, then sent only to slots that are occupied, have a socket, are
      // marked pushable and are still connected.
      msg = STX + msg + ETX;
      byte[] data = Encoding.UTF8.GetBytes(msg);
      for (int index = 0; index < MaxConnections; index++)
      {
        if (this.Connections[index].status != null &&
            this.Connections[index].workerSocket != null &&
            this.Connections[index].IsPushable &&
            this.Connections[index].workerSocket.Connected)
          this.Connections[index].workerSocket.Send(data);
      }
    }

    #endregion

    #region CallBackFunctions

    public void OnDataReceived(IAsyncResult asyn)
    {
      SocketPacket theSockId = (SocketPacket)asyn.AsyncState;
      try
      {
        int count = theSockId.m_currentSocket.EndReceive(asyn);

        if (count > 0)
        {
          // The spare, zero-filled chars become trailing NULs, and these are trimmed before the
          // text is appended.
          char[] chars = new Char[count + 1];
          System.Text.Decoder d = System.Text.Encoding.UTF8.GetDecoder();
          d.GetChars(theSockId.dataBuffer, 0, count, chars, 0);
          string s = new String(chars);

          theSockId.messageBuffer += s.TrimEnd("\0".ToCharArray());

          int iFrameEnd;
          do
          {
            // Example: for the buffer "xx␂AB␃␂C", ETX is at 5 and STX at 2, so "xx" is trimmed and
            // iFrameEnd becomes 3. The request is "AB", and "␂C" stays in the buffer until a later
            // read brings its ETX.
            iFrameEnd = theSockId.messageBuffer.IndexOf(ETX);
            if (iFrameEnd >= 0)
            {
              int iFrameStart = theSockId.messageBuffer.IndexOf(STX);
              // When an ETX has no STX before it, the whole buffer is discarded, including any
              // text after that ETX.
              if (iFrameStart < 0)
              {
                string error = "Error ... message does not contain lead-in char (discard): " + theSockId.messageBuffer;
                RaiseInfoEvent("<- " + error);

                theSockId.messageBuffer = string.Empty;
              }
              else
              {
                if (iFrameStart > 0)
                {
                  string error = "Error ... spurious data at start of buffer (trim start): " + theSockId.messageBuffer;
                  RaiseInfoEvent("<- " + error);

                  theSockId.messageBuffer = theSockId.messageBuffer.Substring(iFrameStart);
                  iFrameEnd -= iFrameStart;
                  iFrameStart = 0;
                }
                theSockId.request = theSockId.messageBuffer.Substring(1, iFrameEnd - iFrameStart - 1);

                string response = this.RaiseRequestReceived(this.Connections[theSockId.ConnectionNo], theSockId);
                if (!string.IsNullOrEmpty(response))
                {
                  this.Send(theSockId, response);
                }

                // Drops the frame just handled, including its ETX, so the next loop pass looks at
                // the remaining text.
                theSockId.messageBuffer = theSockId.messageBuffer.Substring(iFrameEnd + 1);
              }
            }
          } while (iFrameEnd >= 0);
          // The next receive starts only after every complete frame in the buffer has been
          // handled.
          WaitForData2(theSockId.m_currentSocket, theSockId);
        }
        else
        {
          // Zero bytes means the peer closed the connection.
          ConnectionDelete(theSockId.ConnectionNo);
        }
      }
      catch (ObjectDisposedException)
      {
        Debugger.Log(0, "1", "\nOnDataReceived: Socket has been closed\n");
        ConnectionDelete(theSockId.ConnectionNo);
      }
      catch (SocketException se)
      {
        Debugger.Log(0, "1", se.Message);
        // 10054 is the Winsock code for a connection reset and 10053 for an aborted one; other
        // codes leave the slot occupied with no receive pending.
        if (se.ErrorCode == 10054 || se.ErrorCode == 10053) // Error code for Connection reset by peer
        {
          ConnectionDelete(theSockId.ConnectionNo);
        }
      }
      catch (Exception)
      {
        // Any other exception, including one thrown by a RequestReceived handler, frees the slot.
        ConnectionDelete(theSockId.ConnectionNo);
      }
    }

    #endregion
  }
}
