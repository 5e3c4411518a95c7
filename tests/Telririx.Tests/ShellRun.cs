using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Telririx.Unit.Shell;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Tests
{
    /// <summary>
    /// Runs the shell as Program.Main does, on a UI thread of its own, from an install folder
    /// made for the test: the shipped files in "bin", the unit's data beside it.
    /// </summary>
    public sealed class ShellRun : IDisposable
    {
        private readonly Thread ui;
        private readonly ManualResetEvent shown = new ManualResetEvent(false);

        public Core Core { get; private set; }

        /// <summary>
        /// A new install folder's bin folder, holding the shipped files.
        /// </summary>
        public static string NewInstall()
        {
            string bin = Path.Combine(StandIn.Folder, "install-" + Guid.NewGuid().ToString("N"), "bin");
            Directory.CreateDirectory(bin);
            string shipped = Path.GetDirectoryName(typeof(ShellRun).Assembly.Location);
            foreach (string file in Directory.GetFiles(shipped, "*.xml").Concat(Directory.GetFiles(shipped, "*.png")))
                File.Copy(file, Path.Combine(bin, Path.GetFileName(file)));
            File.Copy(Path.Combine(shipped, "Telririx.Unit.Shell.exe.config"), Path.Combine(bin, "Telririx.Unit.Shell.exe.config"));
            File.Copy(Path.Combine(shipped, "touchscreen"), Path.Combine(bin, "touchscreen"));
            foreach (string file in new[] { "res", "menu", "Attract" }.SelectMany(folder => Directory.GetFiles(Path.Combine(shipped, folder), "*", SearchOption.AllDirectories)).Concat(Directory.GetFiles(shipped, "*.exe")).Concat(Directory.GetFiles(shipped, "Vendor.Stubs.dll")))
            {
                string copy = Path.Combine(bin, file.Substring(shipped.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            return bin;
        }

        /// <summary>
        /// loaded, if given, sees the shell once it has read the unit, before it boots.
        /// </summary>
        public ShellRun(string bin, Action<Core> loaded = null)
        {
            ui = new Thread(() =>
            {
                Core = new Core(Path.Combine(bin, "Telririx.Unit.Shell.exe"));
                Core.Load();
                if (loaded != null)
                    loaded(Core);
                Core.MainForm.Shown += (s, e) => shown.Set();
                // Mono's WindowsFormsSynchronizationContext posts to the first UI thread of the
                // process, which an earlier run has ended: this run's posts (a BackgroundWorker's
                // completion) go to its own window instead.
                WindowsFormsSynchronizationContext.AutoInstall = false;
                SynchronizationContext.SetSynchronizationContext(new FormContext(Core.MainForm));
                Application.Run(Core.MainForm);
                Core.Exit();
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            if (!shown.WaitOne(30000))
                throw new TimeoutException("The shell did not start");
        }

        private sealed class FormContext : SynchronizationContext
        {
            private readonly Control control;

            public FormContext(Control control)
            {
                this.control = control;
            }

            public override void Post(SendOrPostCallback callback, object state)
            {
                control.BeginInvoke(callback, state);
            }

            public override void Send(SendOrPostCallback callback, object state)
            {
                control.Invoke(callback, state);
            }

            public override SynchronizationContext CreateCopy()
            {
                return this;
            }
        }

        public bool Ended
        {
            get { return !ui.IsAlive; }
        }

        public void WaitForMode(ModeSetting mode)
        {
            StandIn.WaitFor(() => Core.CurrentMode == mode, 20000);
        }

        /// <summary>
        /// Runs on the shell's UI thread.
        /// </summary>
        public T OnUi<T>(Func<T> function)
        {
            return (T)Core.MainForm.Invoke(function);
        }

        public void OnUi(Action action)
        {
            Core.MainForm.Invoke(action);
        }

        /// <summary>
        /// The named control of the screen on show.
        /// </summary>
        public T Find<T>(string name) where T : Control
        {
            return OnUi(() => (T)Core.MainForm.ModeScreen.Controls.Find(name, true).First());
        }

        public void Dispose()
        {
            if (ui.IsAlive)
            {
                try
                {
                    OnUi(() => Core.MainForm.Close());
                }
                catch (InvalidOperationException)
                {
                    // It has just closed.
                }
                ui.Join(30000);
            }
        }
    }
}
