using System;
using System.Windows.Forms;
using Telririx.Unit.Mode.Library.Kiosk;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Shell
{
    /// <summary>
    /// A screen of manager mode laid out as UCManagerHandpay is: a grey bar at the bottom with the
    /// title and the buttons, the module's content above it. Back returns to the menu.
    /// </summary>
    public abstract class UCManagerModule : KioskModule
    {
        protected readonly UCManagerMode ucMain;
        protected readonly Core core;
        protected readonly Panel panelMain;

        protected UCManagerModule(UCManagerMode ucMain, string title)
            : base(ucMain, title)
        {
            this.ucMain = ucMain;
            core = ucMain.GetCore();
            panelMain = contentPanel;
            AddButton("Back", (s, e) => ucMain.ChangeModuleMode(UCManagerMode.ModuleMode.Menu, null));
        }
    }
}
