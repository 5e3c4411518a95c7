using System;
using System.Windows.Forms;

namespace Telririx.Unit.Shell
{
    /// <summary>
    /// Starts the shell: loads the Core and runs its main window until the shell exits.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            Core core = new Core(Application.ExecutablePath);
            Application.ThreadException += (sender, e) => core.CreateCoreException("Application", e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (sender, e) => core.CreateCoreException("Unhandled", (Exception)e.ExceptionObject);

            core.Load();
            Application.Run(core.MainForm);
            core.Exit();
        }
    }
}
