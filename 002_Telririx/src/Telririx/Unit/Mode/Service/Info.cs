/*
 * Shows the unit's identity and what it runs as item and value rows, rebuilt on each Start. The
 * unit id, edition and settings come from the shell, and the version comes from the assembly
 * holding this class. The serial number and MAC address come from a Computer made afresh on each
 * visit.
 */
using System;
using System.Windows.Forms;
using Telririx.Unit.Library;
using Telririx.Unit.Mode.Library.Kiosk;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Mode.Service
{
    /// <summary>
    /// System Info: who this machine is and what it runs, read fresh on each visit. Return goes
    /// back to the menu.
    /// </summary>
    public class Info : KioskModule
    {
        private readonly ListView list;

        public Info(IController controller)
            : base(controller, "System Info")
        {
            list = AddList("Item", "Value");
            list.Columns[1].Width = 400;
            AddReturnButton("Menu");
        }

        public override void Start(object target)
        {
            Computer computer = new Computer();

            list.Items.Clear();
            AddRow(list, "Unit Id", shell.UnitId);
            AddRow(list, "Software Edition", shell.SoftwareEdition);
            AddRow(list, "Shell Version", typeof(Info).Assembly.GetName().Version.ToString());
            // A setting that is not set shows as an empty value.
            AddRow(list, "Site Name", shell.Settings.Get("SiteName", string.Empty));
            AddRow(list, "Cabinet", shell.Settings.Get("Cabinet", string.Empty));
            AddRow(list, "Hardware Serial Number", computer.HardwareSerialNumber);
            AddRow(list, "MAC Address", computer.MacAddress);
        }
    }
}
