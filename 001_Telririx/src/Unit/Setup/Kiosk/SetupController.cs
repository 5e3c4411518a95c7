/*
 * Minimal controller for the setup kiosk. Any view change ends the mode with EXIT, and End raises
 * ModeEnded only when a handler is attached, passing itself and the requested mode.
 */
using Telririx.Unit.Shell.Interfaces;
using System;

namespace Telririx.Unit.Setup.Kiosk
{
    public class SetupController : IController
    {
        public readonly IShell shell;

        public event ModeEndedHandler ModeEnded;

        public SetupController(IShell shell)
        {
            this.shell = shell;
        }

        public IShell Shell
        {
            get { return shell; }
        }

        public void ChangeView(String view, object target)
        {
            End(ModeSetting.EXIT);
        }

        public void End(ModeSetting newMode)
        {
            if (ModeEnded != null)
                ModeEnded(this, newMode);
        }
    }
}
