/*
 * Lists the IO devices with their type, model, status and state, and opens a test view for the
 * selected one. Start fills one row per device, tags the row with its device and subscribes to
 * each device's status changes; End unsubscribes, so Start and End must come in pairs. Status
 * events are marshalled to the UI thread and refresh the row whose tag is the sender. A change of
 * selection enables only the buttons that fit the selected device's interfaces.
 */
using System;
using System.Windows.Forms;
using Telririx.Unit.Mode.Library.Kiosk;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Mode.Service
{
    /// <summary>
    /// The cabinet's devices with their status, kept up to date. The selected device opens its
    /// test: an acceptor in Test Acceptor, a dispenser in Test Dispenser (a cashless controller
    /// in Cashless), an acceptor's key in Set BNV Key, the data port in Dataport; the lamps,
    /// switches and outputs of the cabinet open from here too. Return goes back to the menu.
    /// </summary>
    public class Peripherals : KioskModule
    {
        private readonly ListView list;
        private readonly Button acceptorButton;
        private readonly Button dispenserButton;
        private readonly Button keyButton;
        private readonly Button dataportButton;

        public Peripherals(IController controller)
            : base(controller, "Peripherals")
        {
            list = AddList("Name", "Type", "Model", "Status", "State");
            // Every change of selection, including to none, sets the buttons again from the new
            // selection.
            list.SelectedIndexChanged += (s, e) => UpdateButtons();
            acceptorButton = AddContentButton("Test Acceptor", (s, e) => Open("CoinAcceptor"));
            // A dispenser that is also a cashless controller opens Cashless; any other dispenser
            // opens Hopper.
            dispenserButton = AddContentButton("Test Dispenser", (s, e) => Open(Selected is ICashlessController ? "Cashless" : "Hopper"));
            keyButton = AddContentButton("Set BNV Key", (s, e) => Open("SetNVKey"));
            dataportButton = AddContentButton("Dataport", (s, e) => Open("Dataport"));
            AddViewButton("Lighting", "Lighting");
            AddViewButton("Switches", "CabinetSwitches");
            AddViewButton("Outputs", "CabinetOutputs");
            AddReturnButton("Menu");
        }

        public override void Start(object target)
        {
            list.Items.Clear();
            foreach (IDevice device in shell.IO.Devices)
            {
                ListViewItem row = new ListViewItem(device.Name);
                row.Tag = device;
                // One empty sub-item is added for each column after the name, so ShowStatus can
                // set sub-items 1 to 4.
                for (int i = 1; i < list.Columns.Count; i++)
                {
                    row.SubItems.Add(string.Empty);
                }
                list.Items.Add(row);
                ShowStatus(row);
                // End removes this handler with a fresh delegate, which works because delegates of
                // one method on one object compare equal.
                device.DeviceStatusChanged += new DeviceStatusChangedHandler(device_DeviceStatusChanged);
            }
            UpdateButtons();
        }

        public override void End()
        {
            foreach (IDevice device in shell.IO.Devices)
            {
                device.DeviceStatusChanged -= new DeviceStatusChangedHandler(device_DeviceStatusChanged);
            }
        }

        private IDevice Selected
        {
            get { return list.SelectedItems.Count == 0 ? null : (IDevice)list.SelectedItems[0].Tag; }
        }

        private void Open(string view)
        {
            if (Selected != null)
            {
                // The selected device goes to the new view as its target.
                controller.ChangeView(view, Selected);
            }
        }

        private void UpdateButtons()
        {
            IDevice device = Selected;
            acceptorButton.Enabled = device is IAcceptor;
            dispenserButton.Enabled = device is IDispenser;
            // The MCL_SR5I acceptor never gets the key button.
            keyButton.Enabled = device is IAcceptor && device.Model != DeviceModel.MCL_SR5I;
            dataportButton.Enabled = device is IDataport;
        }

        private void ShowStatus(ListViewItem row)
        {
            IDevice device = (IDevice)row.Tag;
            row.SubItems[1].Text = device.Type.ToString();
            row.SubItems[2].Text = device.Model.ToString();
            row.SubItems[3].Text = device.Status.ToString();
            row.SubItems[4].Text = device.State;
        }

        private void device_DeviceStatusChanged(object sender)
        {
            if (InvokeRequired)
            {
                // Status may change on a device's thread; BeginInvoke reposts the call to the UI
                // thread without blocking that thread.
                BeginInvoke(new DeviceStatusChangedHandler(device_DeviceStatusChanged), new object[] { sender });
                return;
            }

            foreach (ListViewItem row in list.Items)
            {
                // Rows are matched by reference, so only the sender's row is refreshed.
                if (row.Tag == sender)
                {
                    ShowStatus(row);
                }
            }
        }
    }
}
