using System;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Shell
{
    /// <summary>
    /// Provides a remoting interface for service mode
    /// </summary>
    public class ServiceModeHost : MarshalByRefObject, IServiceModeHost
    {
        private IShell shell;

        public ServiceModeHost()
        {
            shell = Core.Instance.Shell;
        }

        // So far, only one mode being supported

        private IMode _instance;
        /// <summary>
        /// Null until LoadPlugin has run.
        /// </summary>
        public IMode Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// Always creates the built-in service mode, whatever assembly name is passed; later calls
        /// do nothing once an instance exists.
        /// </summary>
        public void LoadPlugin(string assemblyName)
        {
            if (_instance == null)
            {
                _instance = new Telririx.Unit.Mode.Service.ServiceMode();

                if (_instance != null)
                    _instance.Initialize(shell);
            }
        }
    }
}
