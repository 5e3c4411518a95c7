using System;
using Telririx.Unit.Mode.Library.Kiosk;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Mode.Service
{
    /// <summary>
    /// The set-up of a new machine, step by step: its cabinet, its touchscreen, its clock, its
    /// WiFi network and its registration. Return goes back to System.
    /// </summary>
    public class SetUp : KioskModule
    {
        public SetUp(IController controller)
            : base(controller, "Set Up")
        {
            AddViewButton("1. Cabinet", "ConfigureCabinet");
            AddViewButton("2. Touchscreen", "Touchscreen");
            AddViewButton("3. Clock", "Clock");
            AddViewButton("4. Configure Wifi", "ConfigureWifi");
            AddViewButton("5. Register Machine", "RegisterMachine");
            AddReturnButton("System");
        }

        public override void Start(object target)
        {
        }
    }
}
