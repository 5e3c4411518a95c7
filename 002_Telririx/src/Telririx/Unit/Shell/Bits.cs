/*
 * Ensures a volume labelled "BITS" is present. If no ready drive has that label, it looks in the
 * root of each ready drive for "bits.htc" and runs an external mounting program with that file,
 * drive letter Y and a password from the app settings. It then blocks until the program exits and
 * checks the label again. A ManualResetEvent, alive only during Mount, links the launcher to the
 * Exited handler that releases the wait.
 */
using PInvoker.Marshal;
using System;
using System.IO;

namespace Telririx.Unit.Shell
{
    public class Bits
    {
        private System.Diagnostics.Process process;
        private System.Threading.ManualResetEvent processSignal;

        public bool Mount()
        {
            bool ret = false;
            string password = System.Configuration.ConfigurationSettings.AppSettings["BitsPassword"];
            string driveName = "Y";

            processSignal = new System.Threading.ManualResetEvent(false);

            // If the volume is already mounted, no program is run.
            if (FindDrive("BITS") != null)
            {
                ret = true;
            }
            else
            {
                foreach (DriveInfo info in DriveInfo.GetDrives()) {
                    if (info.IsReady)
                    {
                        foreach (FileInfo file in info.RootDirectory.GetFiles("bits.htc"))
                        {
                            if (Mount(file.FullName, password, driveName))
                            {
                                // Waits with no timeout until the mounting program exits. If the
                                // program failed to start, there is no wait.
                                processSignal.WaitOne();
                                if (FindDrive("BITS") != null)
                                {
                                    ret = true;
                                    // Leaves only the inner file loop, and the outer loop goes on
                                    // to the remaining drives.
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            processSignal.Close();
            processSignal = null;

            return (ret);
        }

        /// <summary>
        /// Returns the root name of the first ready drive whose label matches exactly, or null.
        /// </summary>
        private string FindDrive(string volumeName)
        {
            DriveInfo[] list = DriveInfo.GetDrives();
            foreach (DriveInfo info in list)
            {
                if (info.IsReady && info.VolumeLabel == volumeName)
                {
                    return (info.Name);
                }
            }

            return (null);
        }


        private bool Mount(string fileName, string password, string driveName)
        {
            // Passes the container file, the drive letter and the password as arguments.
            string args = string.Format("/q /s /v {0} /l{1} /p {2}", fileName, driveName, password);
            return (LaunchProcess(@"c:\Program Files\TrueCrypt\TrueCrypt.exe", @"c:\Program Files\TrueCrypt\", args));
        }

        private bool LaunchProcess(string fileName, string workingDirectory, string arguments)
        {
            bool ret = false;
            try
            {
                // Reset before starting so that an earlier Set cannot release the next wait early.
                // A start failure is swallowed and returns false.
                processSignal.Reset();

                process = new System.Diagnostics.Process();
                process.StartInfo.FileName = fileName;
                process.StartInfo.Arguments = arguments;
                process.StartInfo.WorkingDirectory = workingDirectory;
                process.EnableRaisingEvents = true;
                process.Exited += new EventHandler(_Process_Exited);
                process.Start();
                ret = true;
            }
            catch { }

            return (ret);
        }

        private void _Process_Exited(object sender, EventArgs e)
        {
            processSignal.Set();
        }
    }

}
