using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Shell
{
    /// <summary>
    /// Keeps running the helper programs that the cabinet's devices need, such as the Paylink
    /// board's driver: a program starts when its item is added and starts again whenever it has
    /// ended, until Stop ends them all. A program that cannot be started is reported once, as an
    /// error, and tried again at each check.
    /// </summary>
    public class ServiceManager : IServiceManager
    {
        /// <summary>
        /// Milliseconds between checks that the programs still run.
        /// </summary>
        private const int CheckInterval = 2000;

        private class Service
        {
            public ServiceItem Item;
            public Process Process;
            public bool Failed;
        }

        private readonly Core core;
        private readonly Dictionary<string, Service> services = new Dictionary<string, Service>();
        private readonly System.Timers.Timer checkTimer;
        private bool stopped;

        public ServiceManager(Core core)
        {
            this.core = core;
            checkTimer = new System.Timers.Timer(CheckInterval);
            // One-shot, restarted at the end of each check, so checks never overlap.
            checkTimer.AutoReset = false;
            checkTimer.Elapsed += new System.Timers.ElapsedEventHandler(checkTimer_Elapsed);
        }

        /// <summary>
        /// Starts the item's program, FileName in the folder RootName (from the shell's folder),
        /// with Arguments, and keeps it running. An item whose Id is kept already is not added
        /// again.
        /// </summary>
        public void AddServiceItem(ServiceItem item)
        {
            lock (services)
            {
                if (stopped || services.ContainsKey(item.Id))
                {
                    return;
                }

                Service service = new Service();
                service.Item = item;
                services.Add(item.Id, service);
                Run(service);
                checkTimer.Start();
            }
        }

        /// <summary>
        /// Stops the checks and ends every program started.
        /// </summary>
        public void Stop()
        {
            lock (services)
            {
                stopped = true;
                checkTimer.Stop();
                foreach (Service service in services.Values)
                {
                    try
                    {
                        if (service.Process != null && !service.Process.HasExited)
                        {
                            service.Process.Kill();
                        }
                    }
                    catch (Exception)
                    {
                        // It has just ended.
                    }
                }
            }
        }

        private void checkTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            lock (services)
            {
                if (stopped)
                {
                    return;
                }

                foreach (Service service in services.Values)
                {
                    if (service.Process == null || service.Process.HasExited)
                    {
                        Run(service);
                    }
                }
                checkTimer.Start();
            }
        }

        private void Run(Service service)
        {
            ServiceItem item = service.Item;
            string action = service.Process == null ? "started" : "restarted";

            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo(Path.GetFullPath(Path.Combine(item.RootName, item.FileName)), item.Arguments ?? string.Empty);
                startInfo.WorkingDirectory = Path.GetFullPath(item.RootName);
                startInfo.UseShellExecute = false;

                Process process = Process.Start(startInfo);
                if (service.Process != null)
                {
                    service.Process.Dispose();
                }
                service.Process = process;
                service.Failed = false;
                core.CreateCoreEvent(new CoreEvent { Category = CoreCategory.INFO, Source = CoreSource.SERVICE, Message = string.Format("{0} {1}", item.Id, action) });
            }
            catch (Exception ex)
            {
                if (!service.Failed)
                {
                    core.CreateCoreEvent(new CoreEvent { Category = CoreCategory.ERROR, Source = CoreSource.SERVICE, Message = string.Format("{0}: {1}", item.Id, ex.Message) });
                }
                service.Failed = true;
            }
        }
    }
}
