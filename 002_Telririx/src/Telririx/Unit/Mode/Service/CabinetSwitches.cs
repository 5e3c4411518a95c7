/*
 * Lists each cabinet switch with its input number and shows it ON or OFF from one bit of the I/O
 * input word. Start fills the rows, paints the present inputs and then subscribes to
 * InputsChanged, and End unsubscribes, so live updates stop once the screen ends.
 */
using System;
using System.Windows.Forms;
using Telririx.Unit.Mode.Library.Kiosk;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Mode.Service
{
    /// <summary>
    /// The cabinet's switches (doors, keys and buttons), each ON while its input is set, shown as
    /// they change. Return goes back to Peripherals.
    /// </summary>
    public class CabinetSwitches : KioskModule
    {
        private readonly ListView list;

        public CabinetSwitches(IController controller)
            : base(controller, "Cabinet Switches")
        {
            list = AddList("Switch", "Input", "State");
            AddReturnButton("Peripherals");
        }

        public override void Start(object target)
        {
            list.Items.Clear();
            foreach (CabinetSwitch cabinetSwitch in shell.Cabinet.CabinetSwitches)
            {
                ListViewItem row = new ListViewItem(cabinetSwitch.Name);
                row.Tag = cabinetSwitch;
                row.SubItems.Add(cabinetSwitch.InputNo.ToString());
                row.SubItems.Add(string.Empty);
                list.Items.Add(row);
            }
            ShowInputs(shell.IO.GetInputs());
            shell.IO.InputsChanged += new InputsChangedHandler(IO_InputsChanged);
        }

        public override void End()
        {
            // A new delegate for the same method and instance still removes the one added in
            // Start, since delegates compare by target and method.
            shell.IO.InputsChanged -= new InputsChangedHandler(IO_InputsChanged);
        }

        private void IO_InputsChanged(object sender, InputsChangedEventArgs args)
        {
            if (InvokeRequired)
            {
                // The event may arrive off the UI thread; BeginInvoke re-posts the same call to
                // the control's thread and returns without waiting.
                BeginInvoke(new InputsChangedHandler(IO_InputsChanged), new object[] { sender, args });
                return;
            }

            ShowInputs(args.InputsState);
        }

        private void ShowInputs(uint inputs)
        {
            foreach (ListViewItem row in list.Items)
            {
                CabinetSwitch cabinetSwitch = (CabinetSwitch)row.Tag;
                // Input 3 tests mask 1u << 3 = 8; with inputs 0x0A (binary 1010) bit 3 is set, so
                // that switch shows ON.
                row.SubItems[2].Text = (inputs & (1u << cabinetSwitch.InputNo)) != 0 ? "ON" : "OFF";
            }
        }
    }
}
