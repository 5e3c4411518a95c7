/*
 * Keeps a GSM modem connection up by polling once a second. Start creates the modem under
 * GsmConnectionName if none was given and starts a one-shot timer, and the timer handler runs one
 * pass and then starts the timer again while polling is enabled. Each pass opens the modem, dials
 * it when disconnected, or refreshes its error when it reports one. Stop ends polling, and End
 * also closes the modem.
 */
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Timers;
using DotRas;


namespace Telririx.Unit.Internet
{
    public class ConnectionManager
    {
        /// <summary>
        /// AutoReset is false, so each wait is timed from the end of the previous pass instead of
        /// firing at fixed ticks.
        /// </summary>
        Timer ProcessTimer;
        /// <summary>
        /// Checked after each pass, so a Stop during a pass keeps the timer from being started
        /// again.
        /// </summary>
        bool ProcessTimerEnabled;
        bool _Started;

        /// <summary>
        /// May be assigned before Start; Start creates one only when none is set.
        /// </summary>
        public GsmModem GsmModem;
        /// <summary>
        /// Of these three flags, only GsmEnabled is read in this class.
        /// </summary>
        public bool LanEnabled = true;
        public bool WifiEnabled = true;
        public bool GsmEnabled = true;
        public string LanConnectionName = "LAN";
        public string WifiConnectionName = "Telririx";
        public string GsmConnectionName = "Telririx E160";

        public ConnectionManager()
        {
            NetworkChange.NetworkAvailabilityChanged += new NetworkAvailabilityChangedEventHandler(NetworkChange_NetworkAvailabilityChanged);
            ProcessTimer = new Timer();
            ProcessTimer.AutoReset = false;
            ProcessTimer.Interval = 1000;
            ProcessTimer.Elapsed += new ElapsedEventHandler(ProcessTimer_Elapsed);
        }

        public void End()
        {
            Stop();
            if (GsmModem != null)
            {
                GsmModem.Close();
            }
        }
        private void NetworkChange_NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
        }

        public void Start()
        {
            // A second Start while running does nothing, so the timer and the modem are set up
            // only once.
            if (!_Started)
            {
                if (GsmModem == null)
                    GsmModem = new GsmModem(GsmConnectionName);
                ProcessTimerEnabled = true;
                ProcessTimer.Start();
                _Started = true;
            }
        }

        public void Stop()
        {
            ProcessTimerEnabled = false;
            ProcessTimer.Stop();
            _Started = false;
        }

        /// <summary>
        /// The modem is given the non-loopback interface whose name equals its connection name, or
        /// null when there is none.
        /// </summary>
        public void RefreshNetworkInterfaces()
        {
            NetworkInterface[] nis = NetworkInterface.GetAllNetworkInterfaces();
            bool found = false;
            foreach (NetworkInterface ni in nis)
            {
                if (ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                {
                    if (GsmModem != null && ni.Name == GsmModem.ConnectionName)
                    {
                        GsmModem.UpdateNetworkInterface(ni);
                        found = true;
                    }
                }
            }
            if (! found && GsmModem != null)
            {
                GsmModem.UpdateNetworkInterface(null);
            }
        }

        /// <summary>
        /// Needs GsmModem to be set, either directly or through Start.
        /// </summary>
        public void RequestMetrics()
        {
            GsmModem.RequestModemMetrics();
        }

        void ProcessTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Process();
            if (ProcessTimerEnabled)
            {
                ProcessTimer.Start();
            }
        }

        /// <summary>
        /// Does one step per pass: a pass that opens the modem leaves dialing to a later pass.
        /// </summary>
        private void Process()
        {
            if (GsmEnabled)
            {
                if (!GsmModem.IsOpen)
                {
                    GsmModem.Open();
                }
                else if (GsmModem.ConnectionState == ConnectionState.Disconnected)
                {
                    GsmModem.Connect();
                }
                else if (GsmModem.ConnectionState == ConnectionState.Error)
                {
                    GsmModem.UpdateError();
                }
            }
        }
    }
}
