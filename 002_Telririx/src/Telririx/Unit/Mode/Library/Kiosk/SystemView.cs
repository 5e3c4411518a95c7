using System;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Mode.Library.Kiosk
{
    /// <summary>
    /// The machine's own settings: its volume, its clock, its WiFi network, its registration and
    /// its set-up. Return goes back to the menu.
    /// </summary>
    public class SystemView : KioskModule
    {
        public SystemView(IController controller)
            : base(controller, "System")
        {
            AddViewButton("Volume", "Volume");
            AddViewButton("Clock", "Clock");
            AddViewButton("Configure Wifi", "ConfigureWifi");
            AddViewButton("Register Machine", "RegisterMachine");
            AddViewButton("Set Up", "SetUp");
            AddReturnButton("Menu");
        }

        public override void Start(object target)
        {
        }
    }
}
