using System;
using Telririx.Unit.GameServer.FSA;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Shell
{
    /// <summary>
    /// Hosts the game server the games talk to and passes the shell's messages to it.
    /// </summary>
    public class GameServerHost : MarshalByRefObject, IGameServerHost
    {
        private IGameServer _instance;

        public GameServerHost()
        {
            Shell = Core.Instance.Shell;
        }

        public IShell Shell { get; private set; }

        /// <summary>
        /// Null until LoadPlugin has run.
        /// </summary>
        public IGameServer Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// Always starts the built-in FSA server, whatever file is named; later calls do nothing.
        /// </summary>
        public void LoadPlugin(string fileName)
        {
            if (_instance == null)
            {
                _instance = new FSAGameServer();
                _instance.Host = this;
                _instance.Initialize();
            }
        }

        public void SendTerm(string appId)
        {
            if (_instance != null)
                _instance.SendTerm(appId);
        }

        public void SendActivate(bool touched)
        {
            if (_instance != null)
                _instance.SendActivate(touched);
        }

        public void SendProperty(string sessionId, string propertyName, string value)
        {
            if (_instance != null)
                _instance.SendProperty(sessionId, propertyName, value);
        }
    }
}
