using System;
using System.Globalization;
using System.IO;
using System.Threading;

namespace Telririx.Unit.Library
{
    /// <summary>
    /// While started, rewrites a stamp file with the current UTC time every few seconds, so
    /// that a supervisor outside the shell can tell the shell is alive and act when the stamp
    /// goes stale. Stopping removes the stamp, which tells the supervisor to stand down (e.g.
    /// while a developer debugs). The shell itself never restarts anything.
    /// </summary>
    public class Watchdog
    {
        private static readonly TimeSpan KickInterval = TimeSpan.FromSeconds(5);

        private readonly object padlock = new object();
        private readonly string stampFileName;
        private Timer timer;

        public Watchdog(string stampFileName)
        {
            this.stampFileName = stampFileName;
        }

        /// <summary>
        /// Writes the first stamp at once; starting a started watchdog changes nothing.
        /// </summary>
        public void Start()
        {
            lock (this.padlock)
            {
                if (this.timer == null)
                {
                    this.timer = new Timer(this.Kick, null, TimeSpan.Zero, KickInterval);
                }
            }
        }

        public void Stop()
        {
            lock (this.padlock)
            {
                if (this.timer != null)
                {
                    this.timer.Dispose();
                    this.timer = null;
                }

                try
                {
                    File.Delete(this.stampFileName);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// A failed write is skipped; the next kick tries again.
        /// </summary>
        private void Kick(object state)
        {
            lock (this.padlock)
            {
                if (this.timer == null)
                {
                    return;
                }

                try
                {
                    File.WriteAllText(this.stampFileName, DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
