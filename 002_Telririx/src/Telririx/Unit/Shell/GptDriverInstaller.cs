/*
 * Installs the SSU drivers once per machine. When C:\drivers\ssu is missing, it creates that
 * folder, copies wdi-simple.bat and wdi-simple.exe into it from the given directory, and runs the
 * batch through an elevated cmd.exe, blocking until it exits. The folder itself marks a finished
 * install, so later calls skip the work. Each failure path removes a folder this call created, so
 * that the next call can try again. Status records the stage reached, for callers to read after
 * EnsureInstalled returns.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Telririx.Unit.Shell
{
    public class GptDriverInstaller
    {
        private Process process;
        private string rootName;
        private string fileName;
        private ProcessWindowStyle windowStyle;
        private string status;
        private StringBuilder stdoutStringBuilder;

        /// <summary>
        /// Holds "Running" while installing and "Exited" once cmd.exe returns or fails to start.
        /// After a failed launch, EnsureInstalled overwrites it with its own failure text. It stays
        /// unchanged when the folder already exists.
        /// </summary>
        public string Status
        {
            get
            {
                return status;
            }
            protected set
            {
                status = value;
            }
        }

        /// <summary>
        /// Returns true only when the batch was launched and cmd.exe exited. It returns false when
        /// the folder already exists, when the launch fails, or when any step throws, such as
        /// File.Copy with a missing source file.
        /// </summary>
        public bool EnsureInstalled(string ssuStaticDirectory)
        {
            string installDirectory = @"C:\drivers\ssu";
            bool created = false;
            try
            {
                LogMessage(MessageSource.GptDriverInstaller, "Installing SSU drivers from " + ssuStaticDirectory);
                // The folder's existence is the only test; its contents are not checked.
                if (Directory.Exists(installDirectory))
                {
                    LogMessage(MessageSource.GptDriverInstaller, installDirectory + " directory already exists so skipping installation");
                    return false;
                }

                Status = "Running";

                Directory.CreateDirectory(installDirectory);
                // Set right after creation, so the catch removes only a folder this call made and
                // never one that was already there.
                created = true;
                File.Copy(Path.Combine(ssuStaticDirectory, "wdi-simple.bat"), Path.Combine(installDirectory, "wdi-simple.bat"));
                File.Copy(Path.Combine(ssuStaticDirectory, "wdi-simple.exe"), Path.Combine(installDirectory, "wdi-simple.exe"));

                rootName = installDirectory;
                fileName = Path.Combine(rootName, "wdi-simple.bat");

                string args = null;
                LogMessage(MessageSource.GptDriverInstaller, "Launching " + fileName + " from " + rootName + " using args " + args);
                // A negative result means starting or waiting on cmd.exe threw, for example when
                // the elevation prompt is declined.
                if (LaunchCmdWithShellExecute(fileName, rootName, args) < 0)
                {
                    LogMessage(MessageSource.GptDriverInstaller, "Failed to launch " + fileName + " from " + rootName);
                    Status = "Failed to launch wdi installer";
                    // Cleared before the delete, so that if Directory.Delete throws, the catch
                    // does not try to delete the folder a second time.
                    created = false;
                    Directory.Delete(installDirectory, true);
                    return false;
                }

                LogMessage(MessageSource.GptDriverInstaller, "Process finished");
                return true;
            }
            catch (Exception e)
            {
                LogMessage(MessageSource.GptDriverInstaller, e.Message);
                if (created)
                {
                    try
                    {
                        // Cleanup errors are swallowed, so false is still returned after a failed
                        // delete.
                        Directory.Delete(installDirectory, true);
                    }
                    catch (Exception)
                    {
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Runs the batch file inside cmd.exe with the runas verb and waits on the calling thread
        /// until it exits. It returns 0 then, and -1 if starting or waiting throws. Status becomes
        /// "Exited" in either case.
        /// </summary>
        private int LaunchCmdWithShellExecute(string fileName, string workingDirectory, string args)
        {
            int result = -1;
            try
            {

                string subcommand = fileName;

                ProcessStartInfo processInfo = new ProcessStartInfo(); // Create new ProcessStartInfo obj
                processInfo.WorkingDirectory = workingDirectory; // Working directory of the cmd file
                processInfo.CreateNoWindow = true; // prevents creation of window for process
                processInfo.UseShellExecute = true; // necessary to invoke run as administrator. causes window to be used for process
                processInfo.FileName = "cmd.exe"; // sets the name of an app to run in the process to cmd
                processInfo.Verb = "runas"; // run as administrator, simulates a right click action
                // With args null this builds "/C C:\drivers\ssu\wdi-simple.bat ", since null
                // concatenates as an empty string. /C makes cmd.exe exit once the batch ends,
                // which is what lets WaitForExit return.
                processInfo.Arguments = "/C " + subcommand + " " + args; // subcommand is the batch file that installs the drivers
                Process myProcess = new Process() { StartInfo = processInfo }; // Create new process with ProcessStartInfo
                myProcess.Start(); // Start the process
                myProcess.WaitForExit();

                LogMessage(MessageSource.GptDriverInstaller, "Finished");
                result = 0;
            }
            catch (Exception e)
            {
                LogMessage(MessageSource.GptDriverInstaller, e.Message);
            }
            Status = "Exited";
            return result;
        }

        private int LaunchProcess(string fileName, string workingDirectory, string args)
        {
            int result = -1;
            try
            {
                stdoutStringBuilder = new StringBuilder();

                process = new Process();
                process.StartInfo.FileName = fileName;
                process.StartInfo.WorkingDirectory = workingDirectory;
                process.StartInfo.Arguments = args;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;
                process.EnableRaisingEvents = true;
                process.Exited += new EventHandler(process_Exited);
                process.OutputDataReceived += new DataReceivedEventHandler(process_OutputDataReceived);
                process.ErrorDataReceived += Process_ErrorDataReceived;
                process.Start();
                process.BeginOutputReadLine();
                result = 0;
            }
            catch (Exception)
            {
                process.Close();
                process = null;
            }
            return result;
        }

        private void Process_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            System.Console.WriteLine("stdout: {0}", e.Data);
            LogMessage(MessageSource.GptDriverInstaller, "stdout: " + e.Data);
            if (stdoutStringBuilder != null)
            {
                stdoutStringBuilder.Append(e.Data);
            }
        }

        void process_Exited(object sender, EventArgs e)
        {
            if (process != null)
            {
                // Waits until the asynchronous stdout reader has delivered every line.
                process.WaitForExit();
                process.Exited -= new EventHandler(process_Exited);
                process.OutputDataReceived -= new DataReceivedEventHandler(process_OutputDataReceived);
                process.Close();
                process = null;
            }
            Status = "Exited";
        }

        void process_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            System.Console.WriteLine("stdout: {0}", e.Data);
            LogMessage(MessageSource.GptDriverInstaller, "stdout: " + e.Data);
            if (stdoutStringBuilder != null)
            {
                stdoutStringBuilder.Append(e.Data);
            }
        }

        public void Close()
        {
            if (process != null)
                process.CloseMainWindow();
        }

        private enum MessageSource
        {
            GptDriverInstaller
        };

        private void LogMessage(MessageSource messageSource, String description)
        {
        }
    }
}
