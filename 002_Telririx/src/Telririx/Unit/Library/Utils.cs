using System;
using System.Diagnostics;

namespace Telririx.Unit.Library
{
    /// <summary>
    /// Small helpers for the shell's tools.
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// True on Windows, where the calls into the Windows API do their work.
        /// </summary>
        internal static bool IsWindows
        {
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT; }
        }

        /// <summary>
        /// Starts fileName with arguments in workingDirectory (null for none and the current
        /// folder); exited, when given, is raised when the program ends. Gives the started
        /// process, or null when it could not be started (e.g. no such program on this machine).
        /// </summary>
        public static Process Run(string fileName, string arguments, string workingDirectory, EventHandler exited)
        {
            Process process = new Process();
            process.StartInfo.FileName = fileName;
            process.StartInfo.Arguments = arguments ?? string.Empty;
            process.StartInfo.WorkingDirectory = workingDirectory ?? string.Empty;
            process.StartInfo.UseShellExecute = false;

            if (exited != null)
            {
                process.EnableRaisingEvents = true;
                process.Exited += exited;
            }

            try
            {
                process.Start();
                return process;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(String.Format("Utils.Run {0}: {1}", fileName, ex.Message));
                process.Dispose();
                return null;
            }
        }
    }
}
