using System;
using System.Windows.Forms;
using Telririx.Unit.Mode.Library.Kiosk;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Mode.Service
{
    /// <summary>
    /// The cabinet's outputs (lamps) with their state; Toggle switches the selected one on, or
    /// off when it is on, as Lighting does. Leaving turns the outputs off. Return goes back to
    /// Peripherals.
    /// </summary>
    public class Outputs : KioskModule
    {
        private const byte On = 0x03;
        private const byte Off = 0x00;

        private readonly ListView list;

        public Outputs(IController controller)
            : base(controller, "Cabinet Outputs")
        {
            list = AddList("Output", "Number", "State");
            AddReturnButton("Peripherals");
            AddButton("Toggle", (s, e) => Toggle());
        }

        public override void Start(object target)
        {
            list.Items.Clear();
            foreach (CabinetOutput output in shell.Cabinet.CabinetOutputs)
            {
                ListViewItem row = new ListViewItem(output.Name);
                row.Tag = output;
                row.SubItems.Add(output.OutputNo.ToString());
                row.SubItems.Add(string.Empty);
                list.Items.Add(row);
            }
            ShowStates();
        }

        public override void End()
        {
            foreach (CabinetOutput output in shell.Cabinet.CabinetOutputs)
            {
                shell.IO.SetOutputState(output.OutputNo, Off);
            }
        }

        private void Toggle()
        {
            if (list.SelectedItems.Count == 0)
            {
                return;
            }

            CabinetOutput output = (CabinetOutput)list.SelectedItems[0].Tag;
            shell.IO.SetOutputState(output.OutputNo, shell.IO.GetOutput(output.OutputNo) != On ? On : Off);
            ShowStates();
        }

        /// <summary>
        /// Only the low two bits count: 0 is off, 3 is on, 1 and 2 flash.
        /// </summary>
        private void ShowStates()
        {
            foreach (ListViewItem row in list.Items)
            {
                switch (shell.IO.GetOutput(((CabinetOutput)row.Tag).OutputNo) & 0x03)
                {
                    case 0x00: row.SubItems[2].Text = "OFF"; break;
                    case 0x03: row.SubItems[2].Text = "ON"; break;
                    default: row.SubItems[2].Text = "FLASH"; break;
                }
            }
        }
    }
}
