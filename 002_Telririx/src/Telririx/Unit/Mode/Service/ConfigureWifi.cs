/*
 * Shows the WiFi adapter's address and the networks it can see, for shells that also implement
 * INetwork, and sets the selected network as the default profile. Start checks the shell on each
 * visit. Without INetwork, it hides the list and Connect and shows a message instead.
 */
using System;
using System.Windows.Forms;
using Telririx.Unit.Mode.Library.Kiosk;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Mode.Service
{
    /// <summary>
    /// The machine's WiFi network, where the shell has one (INetwork): the adapter's address and
    /// the networks in reach; Connect makes the selected one the network to join. A machine with
    /// no WiFi is told so. Return goes back to System.
    /// </summary>
    public class ConfigureWifi : KioskModule
    {
        /// <summary>
        /// Every WiFi call here addresses adapter index 0.
        /// </summary>
        private const int Adapter = 0;

        private readonly ListView list;
        private readonly Label messageLabel;
        private readonly Button connectButton;
        private INetwork network;

        public ConfigureWifi(IController controller)
            : base(controller, "Configure Wifi")
        {
            list = AddList("Network");
            list.Columns[0].Width = 400;
            // The label, added after the list, docks to the top first, so it sits above the list.
            messageLabel = AddLabel("messageLabel", DockStyle.Top);
            AddReturnButton("System");
            connectButton = AddButton("Connect", (s, e) => Connect());
        }

        public override void Start(object target)
        {
            network = shell as INetwork;
            list.Items.Clear();
            list.Visible = network != null;
            connectButton.Visible = network != null;
            if (network == null)
            {
                messageLabel.Text = "This machine has no WiFi network";
                return;
            }

            string ip = string.Empty;
            string subnet = string.Empty;
            string gateway = string.Empty;
            int result = network.WifiGetAdapterCurrentIPInfo(Adapter, ref ip, ref subnet, ref gateway);
            // A result of 0 means the address was read; any other result is shown as the shell's
            // description of that error.
            messageLabel.Text = result == 0 ? string.Format("Address {0}, subnet {1}, gateway {2}", ip, subnet, gateway) : network.WifiErrorDescription(result);

            // Names are fetched by index from 0 until the first null or empty name, which ends the
            // list.
            for (int i = 0; ; i++)
            {
                string name = network.WifiGetAvailableNetworkName(Adapter, i);
                if (string.IsNullOrEmpty(name))
                {
                    break;
                }
                list.Items.Add(name);
            }
        }

        private void Connect()
        {
            if (list.SelectedItems.Count > 0)
            {
                // Only the profile is set here and the label reports it; the screen does not wait
                // for or check the connection.
                network.WifiSetDefaultProfile(list.SelectedItems[0].Text);
                messageLabel.Text = "Connecting to " + list.SelectedItems[0].Text;
            }
        }
    }
}
