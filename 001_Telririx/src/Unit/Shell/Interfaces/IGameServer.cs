namespace Telririx.Unit.Shell.Interfaces
{
    using System;
    using System.Collections.Generic;
    using System.Net;

    /// <summary>
    /// Server side of the game connection; the shell uses it to talk to connected game clients by
    /// session or app identifier.
    /// </summary>
    public interface IGameServer
    {
        /// <summary>
        /// Initialize this instance.
        /// </summary>
        void Initialize();

        /// <summary>
        /// Dispose this instance.
        /// </summary>
        void Dispose();

        /// <summary>
        /// Raised when a client connects or disconnects, so views of ConnectionList can refresh.
        /// </summary>
        event EventHandler ConnectionListChanged;

        /// <summary>
        /// Raised after a message from a game client has been handled.
        /// </summary>
        event GameMessageProcessedHandler GameMessageProcessed;

        /// <summary>
        /// Raised when the server hits an error instead of throwing it to the caller.
        /// </summary>
        event GameServerErrorHandler OnGameServerError;

        /// <value>
        /// The connection list.
        /// </value>
        List<ClientConnection> ConnectionList { get; }

        /// <summary>
        /// Sends the term.
        /// </summary>
        /// <param name='appId'>
        /// App identifier.
        /// </param>
        void SendTerm(string appId);

        /// <summary>
        /// Sends the activate.
        /// </summary>
        /// <param name='touched'>
        /// Whether the screen was touched.
        /// </param>
        void SendActivate(bool touched);

        /// <summary>
        /// Sends the message.
        /// </summary>
        /// <param name='sessionId'>
        /// Session identifier.
        /// </param>
        /// <param name='msg'>
        /// Message.
        /// </param>
        void SendMessage(string sessionId, string msg);

        /// <summary>
        /// Sends the property.
        /// </summary>
        /// <param name='sessionId'>
        /// Session identifier.
        /// </param>
        /// <param name='propertyName'>
        /// Property name.
        /// </param>
        /// <param name='value'>
        /// Value.
        /// </param>
        void SendProperty(string sessionId, string propertyName, string value);
   
        /// <value>
        /// The host.
        /// </value>
        IGameServerHost Host { get; set; }

        /// <value>
        /// The allow IP address.
        /// </value>
        IPAddress AllowIPAddress { get; set; }
    }

    /// <summary>
    /// Implemented by the owner of an IGameServer; gives it access to the shell and forwards term,
    /// activate and property sends to it.
    /// </summary>
    public interface IGameServerHost
    {
        /// <value>
        /// The shell.
        /// </value>
        IShell Shell { get; }
        
        /// <summary>
        /// Sends the term.
        /// </summary>
        /// <param name='appId'>
        /// App identifier.
        /// </param>
        void SendTerm(string appId);

        /// <summary>
        /// Sends the activate.
        /// </summary>
        /// <param name='touched'>
        /// Whether the screen was touched.
        /// </param>
        void SendActivate(bool touched);
        
        /// <summary>
        /// Sends the property.
        /// </summary>
        /// <param name='sessionId'>
        /// Session identifier.
        /// </param>
        /// <param name='propertyName'>
        /// Property name.
        /// </param>
        /// <param name='value'>
        /// Value.
        /// </param>
        void SendProperty(string sessionId, string propertyName, string value);

        /// <value>
        /// The instance.
        /// </value>
        IGameServer Instance { get; }

        /// <summary>
        /// Loads the plugin.
        /// </summary>
        /// <param name='fileName'>
        /// File name.
        /// </param>
        void LoadPlugin(string fileName);
    }
}
