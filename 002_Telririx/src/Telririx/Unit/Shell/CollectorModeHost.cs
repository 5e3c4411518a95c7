/*
 * Hosts the collector mode and gives it access to the shell's services. The constructor captures
 * the core singleton and its shell. LoadPlugin creates the mode and initializes it with that
 * shell, and the getters hand out the shell's cabinet, IO, media player and blackbox. Deriving
 * from MarshalByRefObject lets callers in another application domain reach it through a proxy.
 */
using System;
using Telririx.Unit.Mode.Collector;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Shell
{
    public class CollectorModeHost : MarshalByRefObject, ICollectorModeHost
    {
        private Core _core;
        private IShell shell;

        private IMode _instance;

        public CollectorModeHost()
        {
            this._core = Core.Instance;
            this.shell = Core.Instance.Shell;
        }

        public IMode Instance
        {
            get { return this._instance; }
        }

        public void LoadPlugin(string assemblyName)
        {
            // Only the first call creates a mode; later calls keep the existing instance.
            if (_instance == null)
            {
                _instance = new CollectorMode();
                if (_instance != null)
                {
                    _instance.Initialize(this.shell);
                }
            }
        }

        public void ChangeMode(ModeSetting newMode)
        {
            _core.ChangeMode(newMode);
        }

        #region ICollectorModeHost Members

        public IShell Shell
        {
            get { return shell; }
        }

        public ICabinet GetCabinet()
        {
            return shell.Cabinet;
        }

        public IIO GetIO()
        {
            return shell.IO;
        }

        public IMediaPlayer GetMediaPlayer()
        {
            return shell.MediaPlayer;
        }

        public IBlackbox GetBlackbox()
        {
            return shell.Blackbox;
        }
        #endregion
    }
}
