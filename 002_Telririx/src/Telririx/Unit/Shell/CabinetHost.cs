/*
 * Wraps one cabinet implementation, chosen by class name, and exposes it to callers together with
 * the shell and its IO. Initialize must succeed before any switch, output, calibration or door
 * query, since each of those simply forwards to Instance.
 */
using System;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Shell
{
    public class CabinetHost : ICabinetHost
    {
        private IShell shell;
        public ICabinet Instance { get; set; }

        /// <summary>
        /// Reads Core.Instance.Shell once, so Core must already hold its shell when this host is
        /// built, and a later change to Core's shell is not seen here.
        /// </summary>
        public CabinetHost()
        {
            shell = Core.Instance.Shell;
        }

        public void Initialize(string className, string assemblyName)
        {
            // Matching is by substring, so GwhPaylink must be tested before Paylink, because a
            // name such as GwhPaylinkCabinet also contains Paylink. An unmatched name returns with
            // Instance left as it was.
            if (className.Contains("GwhPaylink"))
                Instance = new Cabinets.GwhPaylinkCabinet();
            else if (className.Contains("Paylink"))
                Instance = new Cabinets.PaylinkCabinet();
            else if (className.Contains("Quixant"))
                Instance = new Cabinets.QuixantCabinet();
            else if (className.Contains("Efco"))
                Instance = new Cabinets.EfcoCabinet();
            else return;

            // Load runs only after Host points back here, so the cabinet can reach Shell and GetIO
            // while it loads.
            Instance.Initialize();
            Instance.Host = this;
            Instance.Load();
        }

        public IShell Shell
        {
            get { return shell; }
        }
        public IIO GetIO()
        {
            return shell.IO;
        }

        public System.Collections.Generic.List<CabinetSwitch> CabinetSwitches { get { return Instance.CabinetSwitches; } }
        public System.Collections.Generic.List<CabinetOutput> CabinetOutputs { get { return Instance.CabinetOutputs; } }
        public TouchscreenParameters BasicTouchscreenCalibrationParameters { get { return Instance.BasicTouchscreenCalibrationParameters; } }

        public bool ServiceDoorClosed(UInt32 ips)
        {
            return Instance.ServiceDoorClosed(ips);
        }

        public bool CashDoorClosed(UInt32 ips)
        {
            return Instance.CashDoorClosed(ips);
        }

        public bool ServiceSWClosed(UInt32 ips)
        {
            return Instance.ServiceSWClosed(ips);
        }

        public bool ManagersKeyClosed(UInt32 ips)
        {
            return Instance.ManagersKeyClosed(ips);
        }
        public bool CalibrateSWClosed(UInt32 ips)
        {
            return Instance.CalibrateSWClosed(ips);
        }
    }
}
