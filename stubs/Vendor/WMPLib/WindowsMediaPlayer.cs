// Stand-in for the Windows Media Player COM interop (WMPLib) that the shell's MediaPlayer uses.
// It plays a wav file through a Debian player (aplay or paplay) where one is installed; else it
// writes what it would play to devices.out (see README, "Driving the device stand-ins") and
// takes as long as the file lasts. PlayStateChange reports playing, then stopped at the end.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace WMPLib
{
    public delegate void _WMPOCXEvents_PlayStateChangeEventHandler(int NewState);

    public class WindowsMediaPlayer : IWMPControls, IWMPSettings
    {
        private static readonly string[] Players = { "/usr/bin/aplay", "/usr/bin/paplay" };

        private readonly object playLock = new object();
        private Process process;
        private Timer timer;
        private int playing;

        public event _WMPOCXEvents_PlayStateChangeEventHandler PlayStateChange;

        public string URL { get; set; }

        public IWMPControls controls { get { return this; } }

        public IWMPSettings settings { get { return this; } }

        public int volume { get; set; }

        public void play()
        {
            Cancel();
            if (string.IsNullOrEmpty(URL) || !File.Exists(URL))
                return;

            int session;
            lock (playLock)
            {
                session = ++playing;
                string player = Array.Find(Players, File.Exists);
                if (player != null)
                {
                    process = new Process();
                    process.StartInfo = new ProcessStartInfo(player, "\"" + URL + "\"") { UseShellExecute = false };
                    process.EnableRaisingEvents = true;
                    process.Exited += (s, e) => Ended(session);
                    process.Start();
                }
                else
                {
                    int milliseconds = Duration(URL);
                    Stubs.DeviceFeed.Log("media", "playing {0} at volume {1} ({2} ms)", Path.GetFileName(URL), volume, milliseconds);
                    timer = new Timer(s => Ended(session), null, milliseconds, Timeout.Infinite);
                }
            }
            Raise(WMPPlayState.wmppsPlaying);
        }

        public void stop()
        {
            if (Cancel())
            {
                Stubs.DeviceFeed.Log("media", "stopped");
                Raise(WMPPlayState.wmppsStopped);
            }
        }

        /// <summary>
        /// Ends what is playing without a state change; true when something was playing.
        /// </summary>
        private bool Cancel()
        {
            lock (playLock)
            {
                bool wasPlaying = process != null || timer != null;
                playing++;
                if (process != null && !process.HasExited)
                    process.Kill();
                process = null;
                if (timer != null)
                    timer.Dispose();
                timer = null;
                return wasPlaying;
            }
        }

        private void Ended(int session)
        {
            lock (playLock)
            {
                if (session != playing)
                    return;
                process = null;
                timer = null;
            }
            Raise(WMPPlayState.wmppsStopped);
        }

        private void Raise(WMPPlayState state)
        {
            if (PlayStateChange != null)
                PlayStateChange((int)state);
        }

        /// <summary>
        /// The length of a PCM wav file: its data size over its bytes per second.
        /// </summary>
        private static int Duration(string fileName)
        {
            using (BinaryReader reader = new BinaryReader(File.OpenRead(fileName)))
            {
                reader.BaseStream.Seek(28, SeekOrigin.Begin);
                int bytesPerSecond = reader.ReadInt32();
                reader.BaseStream.Seek(40, SeekOrigin.Begin);
                int dataSize = reader.ReadInt32();
                return bytesPerSecond > 0 ? (int)(dataSize * 1000L / bytesPerSecond) : 0;
            }
        }
    }
}
