using System;
using System.Collections.Generic;
using Telririx.Models;
using Telririx.Unit.Mode.Library.Kiosk;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Mode.Service
{
    /// <summary>
    /// The configuration screens: the settings of each section (Change Settings), or all of
    /// them; the cabinet, the cashless device and the touchscreen; the games and the game menu.
    /// The sections are those of the settings, less the ReadOnly one and the Cabinet and Cashless
    /// ones, which have screens of their own. Return goes back to the menu.
    /// </summary>
    public class Config : KioskModule
    {
        private static readonly string[] OwnScreens = { "ReadOnly", "Cabinet", "Cashless" };

        public Config(IController controller)
            : base(controller, "Config")
        {
            List<string> sections = new List<string>();
            foreach (UnitSettingModel setting in shell.Settings.GetItems(null))
            {
                if (!sections.Contains(setting.Section) && Array.IndexOf(OwnScreens, setting.Section) < 0)
                {
                    sections.Add(setting.Section);
                }
            }
            shell.Settings.DiscardChanges();

            foreach (string section in sections)
            {
                AddViewButton(section, "ChangeSettings", section);
            }
            AddViewButton("All Settings", "ChangeSettings");
            AddViewButton("Cabinet", "ConfigureCabinet");
            AddViewButton("Cashless", "ConfigureCashless");
            AddViewButton("Touchscreen", "Touchscreen");
            AddViewButton("Games", "ConfigureGames");
            AddViewButton("Game Menu", "ConfigureMenu");
            AddReturnButton("Menu");
        }

        public override void Start(object target)
        {
        }
    }
}
