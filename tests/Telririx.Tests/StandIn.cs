using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace Telririx.Tests
{
    /// <summary>
    /// Drives the device stand-ins as a person does: lines appended to devices.in, what the
    /// devices did read from devices.out, in one folder for the whole test run.
    /// </summary>
    public static class StandIn
    {
        public static readonly string Folder = CreateFolder();

        private static string CreateFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "telririx-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("TELRIRIX_DEVICES", folder);
            return folder;
        }

        public static void Feed(string line)
        {
            File.AppendAllText(Path.Combine(Folder, "devices.in"), line + "\n");
        }

        public static string Log()
        {
            // Read while the stand-ins may write: Mono refuses a writer while a reader that does
            // not share writing holds the file, and the stand-ins drop a line they cannot write.
            string file = Path.Combine(Folder, "devices.out");
            if (!File.Exists(file))
                return string.Empty;
            using (StreamReader reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// How many times a game has connected to the shell's game server.
        /// </summary>
        public static int Games()
        {
            return Log().Split('\n').Count(l => l.StartsWith("game: received 1/ini?ver=FSA.5"));
        }

        public static void WaitFor(Func<bool> condition, int milliseconds = 15000)
        {
            int end = Environment.TickCount + milliseconds;
            while (!condition())
            {
                if (Environment.TickCount > end)
                    throw new TimeoutException("Condition not met in time");
                Thread.Sleep(50);
            }
        }
    }
}
