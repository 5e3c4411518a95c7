/*
 * Connects game clients on a local socket server to the shell's wallet, outputs, menu and
 * launcher. Initialize must run after Host is set: it subscribes to the socket server's events,
 * starts listening on AllowIPAddress port 6669, builds ConnectionList, and hooks wallet and input
 * change events. Each request is parsed into a GameMessage and dispatched by its action, and the
 * handler returns the reply text, or null for no reply. Wallet changes, input changes, term and
 * activate are pushed to clients by broadcast or by session id. Play state is kept per connection
 * in clientStatus, while the play id counter is shared by all connections.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Telririx.Unit.Shell.Interfaces;
using Telririx.Unit.Shell;
using Telririx.Unit.Servers;
using System.Xml.Serialization;

namespace Telririx.Unit.GameServer.FSA
{
    /// <summary>
    /// Derives from MarshalByRefObject so other application domains reach it through a proxy
    /// instead of a copy.
    /// </summary>
    public class FSAGameServer : MarshalByRefObject, IGameServer
    {
        /// <summary>
        /// Sent back as ver in every ini reply and copied into the InterfaceId of each
        /// ClientConnection.
        /// </summary>
        string _interfaceId = "FSA.5";
        /// <summary>
        /// Fixed listening port, used only by the Start call in Initialize.
        /// </summary>
        private const int _port = 6669;
        IWallet _wallet;
        IIO _io;
        IShell shell;
        private SocketServer _socketServer;
        /// <summary>
        /// Play id counter shared by every connection; it grows by one on each successful newp, and
        /// endp, spend and award fail unless the client's pId equals the current value, so only the
        /// most recently started play can be continued.
        /// </summary>
        private int _pId = 0;
        /// <summary>
        /// Defaults to loopback, so only local clients can connect; it is read once by Start in
        /// Initialize, so a value set later does not change the running listener.
        /// </summary>
        private IPAddress _allowIPAddress = IPAddress.Loopback;

        public event EventHandler ConnectionListChanged;
        public event GameMessageProcessedHandler GameMessageProcessed;
        public event GameServerErrorHandler OnGameServerError;

        /// <summary>
        /// Must be set before Initialize, which reads Host.Shell straight away.
        /// </summary>
        public IGameServerHost Host
        {
            get;
            set;
        }

        /// <summary>
        /// Rebuilt from the socket server's connections whenever they change; Initialize replaces
        /// it with a new list.
        /// </summary>
        public List<ClientConnection> ConnectionList
        {
            get;
            set;
        }

        /// <summary>
        /// Handlers are attached before Start so events raised once listening begins reach this
        /// class; wallet and IO are hooked last and both come from the same shell.
        /// </summary>
        public void Initialize() 
        {
            shell = Host.Shell;
            _socketServer = new SocketServer(); 
            _socketServer.RequestReceived += new SocketServer.RequestReceivedHandler(_socketServer_RequestReceived);
            _socketServer.ConnectionListChanged += new EventHandler(_socketServer_ConnectionListChanged);
            _socketServer.InfoEventRaised += new SocketServer.InfoEventRaisedHandler(_socketServer_InfoEventRaised);
            _socketServer.Start(_allowIPAddress, _port);

            ConnectionList = new List<ClientConnection>();
            // Fills the list from whatever connections already exist at this point.
            UpdateConnectionList();

            _wallet = shell.Wallet;
            _wallet.WalletChanged +=new WalletChangedHandler(_wallet_WalletChanged);

            _io = shell.IO;
            _io.InputsChanged += new InputsChangedHandler(_io_InputsChanged);
       }

        /// <summary>
        /// Informational text from the socket server is passed on unchanged as an OnGameServerError
        /// notification.
        /// </summary>
        void _socketServer_InfoEventRaised(object sender, string info)
        {
            if (OnGameServerError != null)
            {
                OnGameServerError(this, info);
            }
        }

        /// <summary>
        /// Stops the socket server; nothing else is released here.
        /// </summary>
        public void Dispose() 
        {
            _socketServer.Stop();
        }

        public IPAddress AllowIPAddress
        {
            get { return _allowIPAddress; }
            set { _allowIPAddress = value; }
        }

        /// <summary>
        /// The sender argument is not used: subscribers always see this server as the sender.
        /// </summary>
        private void RaiseConnectionListChanged(object sender)
        {
            if (ConnectionListChanged != null)
            {
                ConnectionListChanged(this, new EventArgs());
            }
        }

        /// <summary>
        /// Rebuilds the list from scratch so it mirrors the socket connections exactly. IPAddress
        /// stays null when a connection has no worker socket or its remote end point is not an
        /// IPEndPoint.
        /// </summary>
        private void UpdateConnectionList()
        {
            ConnectionList.Clear();
            foreach (SocketConnection sc in _socketServer.Connections)
            {
                ClientConnection c = new ClientConnection(sc.clientNo);
                c.Status = sc.status;
                c.SessionId = sc.SessionId;
                c.InterfaceId = _interfaceId;
                c.IPAddress = null;
                if (sc.workerSocket != null)
                {
                    IPEndPoint ipEndPoint = sc.workerSocket.RemoteEndPoint as IPEndPoint;
                    if (ipEndPoint != null)
                    {
                        c.IPAddress = ipEndPoint.Address;
                    }
                }
                ConnectionList.Add(c);
            }
        }

        /// <summary>
        /// The list is rebuilt before the event is raised so subscribers read the current
        /// connections.
        /// </summary>
        void _socketServer_ConnectionListChanged(object sender, EventArgs e)
        {
            UpdateConnectionList();
            RaiseConnectionListChanged(sender);
        }

        /// <summary>
        /// Event handler for data received from clients.
        /// </summary>
        string _socketServer_RequestReceived(object sender, SocketConnection socketConnection, SocketPacket socketPacket)
        {
            // Stays null for requests that are ignored, such as most actions on a connection that
            // is not open, and a null result means no reply.
            string response = null;
            GameMessage gameMessage = new GameMessage();
            // Splits the raw request into Id, Action and named values; an empty Action skips
            // dispatch, but the processed event below still fires.
            gameMessage.ProcessReceivedMessage(socketPacket.request);
            if (!string.IsNullOrEmpty(gameMessage.Action))
            { 
                // Apart from ini, every action here is handled only when the connection is open;
                // on a closed connection it gets no reply.
                switch(gameMessage.Action)
                {
                    // ini opens the connection and enables pushes, so it has to come before any
                    // other action from a client.
                    case "ini":
                        socketConnection.IsOpen = true;
                        socketConnection.IsPushable = true;
                        string appId = gameMessage.GetValue("appId", null);
                        // Translate an appId of "mygame.?" to the actual appId of mygame.
                        if (appId != null && appId.EndsWith(".?"))
                        {
                            // An appId ending in ".?" is swapped for the selected option id of the
                            // current menu item with exactly that Id. The break leaves only the
                            // inner loop, so later pages are still searched, now with the
                            // translated id. With no match the id keeps its ".?" ending.
                            foreach (MenuPage menuPage in shell.MenuManager.CurrentMenu.MenuPages)
                            {
                                foreach (MenuItem menuItem in menuPage.MenuItems)
                                {
                                    if (menuItem.Id == appId)
                                    {
                                        appId = menuItem.SelectedMenuItemOptionId;
                                        break;
                                    }
                                }
                            }
                        }
                        // Sessionid changed?
                        if (appId != socketConnection.SessionId)
                        {
                            // A new session id resets clientStatus to 0, so a play in progress
                            // under the old session is no longer tracked on this connection.
                            socketConnection.SessionId = appId;
                            socketConnection.clientStatus = 0;
                            // Update status in connection list
                            foreach (ClientConnection c in ConnectionList)
                            {
                                // Only the matching entry is patched, so the list is not rebuilt;
                                // the event below then tells subscribers about the new session id.
                                if (c.ConnectionNo == socketConnection.clientNo)
                                {
                                    c.SessionId = socketConnection.SessionId;
                                }
                            }
                            RaiseConnectionListChanged(this);
                        }
                        StringBuilder sbIni = new StringBuilder();
                        // For request Id 7 this starts "7/ini?ver=FSA.5", and the shell's settings
                        // for this client follow after "&".
                        sbIni.AppendFormat("{0}/ini?ver={1}", gameMessage.Id, _interfaceId);
                        sbIni.AppendFormat("&{0}", shell.GetAppSettings(socketConnection.clientNo));
                        // The game opening its session is sent the wallet as it stands.
                        _wallet_WalletChanged(_wallet, 0, 0, 0, 0);

                        // The wallet broadcast above goes out before this reply is returned to the
                        // socket server.
                        response = sbIni.ToString();
                        break;
                    // launch is refused while clientStatus shows a play in progress, and the
                    // thrown message becomes the fail reason.
                    case "launch":
                        if (socketConnection.IsOpen)
                        {
                            try
                            {
                                if (socketConnection.clientStatus != 0)
                                    throw new Exception("A play is in progress");
                                string appIdRequest = gameMessage.GetValue("appId", null);
                                bool launched = shell.Launch(appIdRequest);

                                // The flag is lower-cased, so request Id 3 gives
                                // "3/launch?launched=true" or "3/launch?launched=false".
                                response = string.Format("{0}/launch?launched={1}", gameMessage.Id, launched.ToString().ToLower());
                            }
                            catch (Exception e)
                            {
                                // Every fail reply has this shape, for example
                                // "3/fail?action=launch&reason=A play is in progress".
                                response = string.Format("{0}/fail?action={1}&reason={2}", gameMessage.Id, gameMessage.Action, e.Message);
                            }
                        }
                        break;
                    case "end":                      // Webappshell is ending
                        // end is refused during a play, so a client cannot close its session with
                        // money still committed to a play.
                        if (socketConnection.IsOpen)
                        {
                            try
                            {
                                if (socketConnection.clientStatus != 0)
                                    throw new Exception("A play is in progress");

                                socketConnection.IsOpen = false;                      // No longer open
                                socketConnection.IsPushable = false;                  // Not able to receive pushes

                                StringBuilder sb = new StringBuilder();
                                sb.AppendFormat("{0}/end", gameMessage.Id);

                                response = sb.ToString();
                            }
                            catch (Exception e)
                            {
                                response = string.Format("{0}/fail?action={1}&reason={2}", gameMessage.Id, gameMessage.Action, e.Message);
                            }
                        }
                        break;
                    // newp starts a play: spend must parse, and the wallet must spend exactly that
                    // amount, or the request fails and clientStatus stays 0.
                    case "newp":                      // New play
                        if (socketConnection.IsOpen)
                        {
                            try
                            {
                                if (socketConnection.clientStatus != 0)
                                    throw new Exception("Already in play");

                                int spend = 0;
                                if (!gameMessage.TryParseInt("spend", ref spend))
                                {
                                    throw new Exception("Could not parse 'spend'");
                                }

                                // Spend returns the amount actually taken; anything other than the
                                // full request counts as a failure.
                                if (_wallet.Spend(socketConnection.SessionId, spend) != spend)
                                {
                                    throw new Exception("Could not spend the amount requested");
                                }
                                socketConnection.clientStatus = 1;  // In active play
                                // The counter is raised before NewPlay, so the first play after
                                // start-up gets pId 1 and the next any connection starts gets 2.
                                _pId++;
                                shell.NewPlay(
                                    socketConnection.SessionId,
                                    _pId,
                                    spend);

                                // Read after the spend, so the reply shows the balances with the
                                // stake already taken.
                                WalletState walletState = shell.Wallet.GetWalletState(); 

                                // For example "12/newp?pId=1&spendable=…" followed by the other
                                // wallet fields in this fixed order.
                                response = string.Format("{0}/newp?pId={1}&spendable={2}&credit={3}&bank={4}&transferable={5}&collectable={6}&paying={7}&unpaid={8}",
                                    gameMessage.Id,
                                    _pId,
                                    walletState.Spendable,
                                    walletState.Credit,
                                    walletState.Bank,
                                    walletState.Transferable,
                                    walletState.Collectable,
                                    walletState.Paying,
                                    walletState.Unpaid);
                            }
                            catch (Exception e)
                            {
                                response = string.Format("{0}/fail?action={1}&reason={2}", gameMessage.Id, gameMessage.Action, e.Message);
                            }
                        }
                        break;
                    // endp closes the active play: the client must be in play and name the current
                    // pId.
                    case "endp":                      // End play
                        if (socketConnection.IsOpen)
                        {
                            try
                            {
                                if (socketConnection.clientStatus == 0)
                                    throw new Exception("Not in play");

                                int pId = 0;
                                if (!gameMessage.TryParseInt("pId", ref pId))
                                {
                                    throw new Exception("Cannot parse pId");
                                }

                                if (pId != _pId)
                                    throw new Exception("Mismatching pId");
                                int award = 0;
                                // win is optional; if it is missing or does not parse, award stays
                                // 0, the wallet is not touched, and EndPlay is still called with
                                // 0.
                                if (gameMessage.TryParseInt("win", ref award))
                                {
                                    _wallet.Award(socketConnection.SessionId, award);
                                }
                                shell.EndPlay(
                                    socketConnection.SessionId,
                                    _pId,
                                    award);
                                // Read after any award, so the reply carries the balances after
                                // the win.
                                WalletState walletState = shell.Wallet.GetWalletState(); 
                                response = string.Format("{0}/endp?pId={1}&spendable={2}&credit={3}&bank={4}&transferable={5}&collectable={6}&paying={7}&unpaid={8}",
                                  gameMessage.Id,
                                  _pId,
                                  walletState.Spendable,
                                  walletState.Credit,
                                  walletState.Bank,
                                  walletState.Transferable,
                                  walletState.Collectable,
                                  walletState.Paying,
                                  walletState.Unpaid);
                                // Reached only when nothing above threw, so a failed endp leaves
                                // the play open and the client can retry.
                                socketConnection.clientStatus = 0;      // is no active play
                            }
                            catch (Exception e)
                            {
                                response = string.Format("{0}/fail?action={1}&reason={2}", gameMessage.Id, gameMessage.Action, e.Message);
                            }
                        }
                        break;
                    case "sops":
                        // sops - set outputs  - sets any or all outputs to the requested state.
                        if (socketConnection.IsOpen)
                        {
                            // ops is a bit mask over outputs 0 to 15. If ops or state fails to
                            // parse, the break leaves the switch with response still null, so
                            // there is no reply.
                            int ops = 0;
                            if (!gameMessage.TryParseInt("ops", ref ops))
                            {
                                break;
                            }

                            int state = 0;
                            if (!gameMessage.TryParseInt("state", ref state))
                            {
                                break;
                            }

                            // With no IO object the request is dropped without a reply.
                            if (_io != null)
                            {
                                // The mask moves one bit left on each pass: ops 5 (binary 101)
                                // sets outputs 0 and 2 to state, and bits above 15 are ignored.
                                int invMask = 1;
                                for (short index = 0; index < 16; index++)
                                {
                                    if ((ops & invMask) != 0)
                                    {
                                        _io.SetOutputState(index, (byte)state);
                                    }
                                    invMask <<= 1;
                                }
                                response = string.Format("{0}/sops", gameMessage.Id);
                            }
                        }
                        break;
                    case "mops":      // mops - multiple set outputs - allows all outputs (16) to be set individually
                        // mops - multi-set outputs  - sets individual outputs 
                        if (socketConnection.IsOpen)
                        {
                            // ops is a comma list of hex "output:value" pairs.
                            string ops = gameMessage.GetValue("ops", null);
                            if (ops != null)
                            {
                                // The array starts as all zeros, and all 16 outputs are written
                                // below, so any output not listed is set to 0.
                                byte[] outValues = new byte[16];
                                string[] items = ops.Split(",".ToCharArray());
                                for (int index = 0; index < items.Length; index++)
                                {
                                    // value is in form of "9:1"
                                    // 9 is output number, 1 is value.
                                    string[] item = items[index].Split(":".ToCharArray());
                                    // Malformed pairs, unparsable hex and indexes outside 0 to 15
                                    // are skipped without error. For example "a:1,3:2" sets output
                                    // 10 to 1 and output 3 to 2, and every other output to 0.
                                    if (item.Length == 2)
                                    {
                                        try
                                        {
                                            int outputIndex = Convert.ToInt32(item[0], 16);
                                            int newValue = Convert.ToInt32(item[1], 16);
                                            if (outputIndex >= 0 && outputIndex < outValues.Length)
                                            {
                                                outValues[outputIndex] = (byte)newValue;
                                            }
                                        }
                                        catch { }
                                    }
                                }
                                // Now actually set the output pins in one go...
                                for (short bit = 0; bit < outValues.Length; bit++)
                                {
                                    // Written through shell.IO rather than the _io field, and only
                                    // after every pair has been parsed.
                                    shell.IO.SetOutputState(bit, outValues[bit]);
                                }
                            }
                            // Answered even when ops is missing, in which case no output is
                            // changed.
                            response = string.Format("{0}/mops", gameMessage.Id);
                        }
                        break;
                    case "ob":      // on button - turns a "green" lamp on
                    case "ub":      // un button - turns a "light green" lamp on
                        if (socketConnection.IsOpen)
                        {
                            // bs is a comma list of hex values applied in order to outputs 0 to 7,
                            // with each value masked to its low three bits.
                            string bs = null;
                            bs = gameMessage.GetValue("bs", null);
                            if (bs != null)
                            {
                                string[] items = bs.Split(",".ToCharArray());
                                short bit = 0;
                                foreach (string value in items)
                                {
                                    // each value in sequence (0 to 7)
                                    try
                                    {
                                        // For "1,f,3" output 0 gets 1, output 1 gets 7 (f masked
                                        // by 7) and output 2 gets 3; a bad entry is skipped but
                                        // still uses up its output number.
                                        uint invValue = Convert.ToUInt32(value, 16);
                                        invValue = invValue & 0x7;
                                        _io.SetOutputState(bit, (byte)invValue);
                                    }
                                    catch (Exception)
                                    {
                                    }
                                    bit++;
                                    // Values after the eighth are ignored.
                                    if (bit >= 8)
                                        break;
                                }
                            }
                            // The reply echoes the action, for example "4/ob" or "4/ub".
                            response = string.Format("{0}/{1}", gameMessage.Id, gameMessage.Action);
                        }
                        break;
                    // transfer and collect have no play or status check and are answered whenever
                    // the connection is open.
                    case "transfer":
                        if (socketConnection.IsOpen)
                        {
                            _wallet.Transfer();
                            response = string.Format("{0}/transfer", gameMessage.Id);
                        }
                        break;
                    case "collect":
                        if (socketConnection.IsOpen)
                        {
                            _wallet.Collect();
                            response = string.Format("{0}/collect", gameMessage.Id);
                        }
                        break;
                    // freep always passes the same fixed amount of 1000 to the wallet.
                    case "freep":
                        if (socketConnection.IsOpen)
                        {
                            try
                            {
                                _wallet.Freeplay(1000);
                                response = string.Format("{0}/freep", gameMessage.Id);
                            }
                            catch (Exception e)
                            {
                                response = string.Format("{0}/fail?action={1}&reason={2}", gameMessage.Id, gameMessage.Action, e.Message);
                            }
                        }
                        break;
                    // spend takes a further stake inside the current play, with the same status
                    // and pId checks as endp, and the amount must be spent in full.
                    case "spend":
                        if (socketConnection.IsOpen)
                        {
                            try
                            {
                                if (socketConnection.clientStatus == 0)
                                    throw new Exception("Not in play");

                                int pId = 0;
                                if (!gameMessage.TryParseInt("pId", ref pId))
                                {
                                    throw new Exception("Cannot parse pId");
                                }

                                if (pId != _pId)
                                    throw new Exception("Mismatching pId");

                                int spend = 0;
                                if (!gameMessage.TryParseInt("amount", ref spend))
                                {
                                    throw new Exception("Could not parse 'amount'");
                                }

                                if (_wallet.Spend(socketConnection.SessionId, spend) != spend)
                                {
                                    throw new Exception("Could not spend the amount requested");
                                }
                                shell.Spend(
                                    socketConnection.SessionId,
                                    _pId,
                                    spend);

                                // Echoes the pId and the amount spent, for example
                                // "9/spend?pId=2&amount=50".
                                response = string.Format("{0}/spend?pId={1}&amount={2}",
                                    gameMessage.Id,
                                    _pId,
                                    spend);
                            }
                            catch (Exception e)
                            {
                                response = string.Format("{0}/fail?action={1}&reason={2}", gameMessage.Id, gameMessage.Action, e.Message);
                            }
                        }
                        break;
                    // award needs an open play and the matching pId. The amount is optional: if it
                    // is missing, nothing is awarded and the reply reports amount 0.
                    case "award":
                        if (socketConnection.IsOpen)
                        {
                            try
                            {
                                if (socketConnection.clientStatus == 0)
                                    throw new Exception("Not in play");

                                int pId = 0;
                                if (!gameMessage.TryParseInt("pId", ref pId))
                                {
                                    throw new Exception("Cannot parse pId");
                                }

                                if (pId != _pId)
                                    throw new Exception("Mismatching pId");

                                int win = 0;
                                if (gameMessage.TryParseInt("amount", ref win))
                                {
                                    _wallet.Award(socketConnection.SessionId, win);
                                    shell.Award(
                                        socketConnection.SessionId,
                                        _pId,
                                        win);
                                }
                                response = string.Format("{0}/award?pId={1}&amount={2}",
                                    gameMessage.Id,
                                    _pId,
                                    win);
                            }
                            catch (Exception e)
                            {
                                response = string.Format("{0}/fail?action={1}&reason={2}", gameMessage.Id, gameMessage.Action, e.Message);
                            }
                        }
                        break;
                    // inactive and active only pass the session id on to the shell and confirm it.
                    case "inactive":
                        if (socketConnection.IsOpen)
                        {
                            try
                            {
                                shell.Inactive(socketConnection.SessionId);
                                response = string.Format("{0}/inactive", gameMessage.Id);
                            }
                            catch (Exception e)
                            {
                                response = string.Format("{0}/fail?action={1}&reason={2}", gameMessage.Id, gameMessage.Action, e.Message);
                            }
                        }
                        break;
                    case "active":
                        if (socketConnection.IsOpen)
                        {
                            try
                            {
                                shell.Active(socketConnection.SessionId);
                                response = string.Format("{0}/active", gameMessage.Id);
                            }
                            catch (Exception e)
                            {
                                response = string.Format("{0}/fail?action={1}&reason={2}", gameMessage.Id, gameMessage.Action, e.Message);
                            }
                        }
                        break;
                    case "democredit":
                        if (socketConnection.IsOpen)
                        {
                            try
                            {
                                // Credit is added only in show mode, but the request is answered
                                // either way.
                                if (shell.IsShowMode())
                                {
                                    shell.Wallet.AddCredit(100);
                                }
                                response = string.Format("{0}/democredit", gameMessage.Id);
                            }
                            catch (Exception e)
                            {
                                response = string.Format("{0}/fail?action={1}&reason={2}", gameMessage.Id, gameMessage.Action, e.Message);
                            }
                        }
                        break;
                    default:
                        // Unknown actions get a fail reply only on open connections.
                        if (socketConnection.IsOpen)
                        {
                            response = string.Format("{0}/fail?action={1}&reason=unrecognized action", gameMessage.Id, gameMessage.Action);
                        }
                        break;
                 }
                // The action has already run by now; an Id of 0 only drops the reply.
                if (gameMessage.Id == 0)
                {
                    // Don't respond to messages with Id of 0 or None
                    response = null;
                }
            }
            // Sequence number of a request is always the sequence number of the response. If
            // the sequence number is 0 no response is returned so broadcasts don't get
            // responses.

            if (GameMessageProcessed != null)
            {
                GameMessage gm = new GameMessage();
                // The session id is read after the action ran, so an ini that changed it reports
                // the new id.
                gm.SessionId = _socketServer.Connections[socketPacket.ConnectionNo].SessionId;
                gm.Received = socketPacket.request;
                gm.Sent = response;
                GameMessageProcessed(gm);
            }
            return response;
        }

        /// <summary>
        /// The change amounts passed in are not used; the full wallet state is read again and
        /// pushed to clients.
        /// </summary>
        void _wallet_WalletChanged(object sender, int creditUsed, int creditAdded, int bankUsed, int bankAdded)
        {
            IWallet sw = (IWallet)sender;
            WalletState walletState = shell.Wallet.GetWalletState(); 
            // Pushed messages start with "/" and carry no sequence number, unlike replies, which
            // start with the request Id.
            string response = string.Format("/wallet?moneyType={0}&spendable={1}&credit={2}&bank={3}&transferable={4}&collectable={5}&paying={6}&unpaid={7}&message={8}",
                    walletState.MoneyType,
                    walletState.Spendable,
                    walletState.Credit,
                    walletState.Bank,
                    walletState.Transferable,
                    walletState.Collectable,
                    walletState.Paying,
                    walletState.Unpaid, 
                    walletState.Message);
            if (GameMessageProcessed != null)
            {
                GameMessage gm = new GameMessage
                {
                    SessionId = null,
                    Received = null,
                    Sent = response
                };
                GameMessageProcessed(gm);
            }
            _socketServer.Broadcast(response);
        }

        /// <summary>
        /// Sends the input state as text in closed, for example "/ips?closed=" followed by the
        /// state value.
        /// </summary>
        void _io_InputsChanged(object sender, InputsChangedEventArgs args)
        {
            string response = string.Format("/ips?closed={0}", args.InputsState);
            if (GameMessageProcessed != null)
            {
                GameMessage gm = new GameMessage();
                gm.SessionId = null;
                gm.Received = null;
                gm.Sent = response;
                GameMessageProcessed(gm);
            }
            _socketServer.Broadcast(response);
        }

        /// <summary>
        /// A null appId sends term to all clients; otherwise it goes only to open connections with
        /// that session id, and SendMessage then raises GameMessageProcessed again for each of
        /// them.
        /// </summary>
        public void SendTerm(string appId)
        {
            string response = string.Format("/term");
            if (GameMessageProcessed != null)
            {
                GameMessage gm = new GameMessage();
                gm.SessionId = null;
                gm.Received = null;
                gm.Sent = response;
                GameMessageProcessed(gm);
            }
            if (appId == null)
            {
                _socketServer.Broadcast(response);
            }
            else
            {
                SendMessage(appId, response);
            }
        }

        public void SendActivate(bool touched)
        {
            // A bool formats as "True" or "False", so this gives "/activate?touched=True", with a
            // capital letter unlike the lower-cased launch reply.
            string response = string.Format("/activate?touched={0}", touched);
            if (GameMessageProcessed != null)
            {
                GameMessage gm = new GameMessage
                {
                    SessionId = null,
                    Received = null,
                    Sent = response
                };
                GameMessageProcessed(gm);
            }
            _socketServer.Broadcast(response);
        }

        /// <summary>
        /// Builds "/property?name=…&amp;value=…" from the given strings and sends it to the
        /// matching session.
        /// </summary>
        public void SendProperty(string sessionId, string propertyName, string value)
        {
            string response = "/property?name=" + propertyName + "&value=" + value;
            SendMessage(sessionId, response);
        }

        /// <summary>
        /// Sends to every open connection whose session id equals sessionId, which may be several
        /// or none; with no match nothing is sent and no event is raised.
        /// </summary>
        public void SendMessage(string sessionId, string msg)
        {
            foreach (SocketConnection sc in _socketServer.Connections)
            {
                if ( sc.SessionId == sessionId && sc.IsOpen)
                {
                    // GameMessageProcessed event
                    if (GameMessageProcessed != null)
                    {
                        GameMessage gm = new GameMessage();
                        gm.SessionId = sessionId;
                        gm.Received = null;
                        gm.Sent = msg;
                        GameMessageProcessed(gm);
                    }
                    _socketServer.Send(sc.workerSocket, msg);
                }
            }
        }
    }
}
