/*
 * Shows a data port's name, model and status, adding the serial port and message counts when it is
 * an Olga, and rebuilds the list every second while shown. Start picks the port and starts the
 * timer, and End stops it.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Telririx.Unit.Devices;
using Telririx.Unit.Mode.Library.Kiosk;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Mode.Service
{
    /// <summary>
    /// The data port (the target, else the cabinet's first): its status and, for an OLGA port,
    /// its serial port and the messages sent and answered, refreshed every second. Return goes
    /// back to Peripherals.
    /// </summary>
    public class Dataport : KioskModule
    {
        private readonly ListView list;
        private readonly Timer timer;
        private IDataport dataport;

        public Dataport(IController controller)
            : base(controller, "Dataport")
        {
            list = AddList("Item", "Value");
            list.Columns[1].Width = 400;
            // A Windows Forms timer ticks on the UI thread, so ShowStatus can touch the list
            // without Invoke.
            timer = new Timer();
            timer.Interval = 1000;
            timer.Tick += (s, e) => ShowStatus();
            AddReturnButton("Peripherals");
        }

        public override void Start(object target)
        {
            // A target that is an IDataport wins; otherwise the first IDataport among the I/O
            // devices is used, or null when there is none.
            dataport = target as IDataport ?? shell.IO.Devices.OfType<IDataport>().FirstOrDefault();
            ShowStatus();
            timer.Start();
        }

        public override void End()
        {
            timer.Stop();
        }

        private void ShowStatus()
        {
            // Each tick clears and refills the rows, so any selection is lost on every refresh.
            list.Items.Clear();
            if (dataport == null)
            {
                AddRow(list, "Dataport", "This cabinet has no data port");
                return;
            }

            AddRow(list, "Name", dataport.Name);
            AddRow(list, "Model", dataport.Model.ToString());
            AddRow(list, "Status", dataport.Status + " " + dataport.State);
            Olga olga = dataport as Olga;
            if (olga != null)
            {
                AddRow(list, "Port", olga.PortName);
                AddRow(list, "Messages Sent", olga.NumOfMessagesSent.ToString());
                AddRow(list, "ACKs", olga.NumOfAcks.ToString());
                AddRow(list, "NAKs", olga.NumOfNaks.ToString());
            }
        }
    }
}
