using System;
using System.IO;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Library
{
    /// <summary>
    /// A plain text log: one time-stamped line a Write, appended and flushed at once so that
    /// the lines survive a power cut. Safe to share between threads.
    /// </summary>
    public class Logger : ILogger
    {
        private readonly object padlock = new object();
        private StreamWriter writer;

        /// <summary>
        /// host is the log's folder (empty for the current folder) and fileName the file in it,
        /// which is created if missing. Opening again closes the earlier file first.
        /// </summary>
        public void Open(string host, string fileName)
        {
            lock (this.padlock)
            {
                this.Close();

                string pathName = string.IsNullOrEmpty(host) ? fileName : Path.Combine(host, fileName);
                this.writer = new StreamWriter(pathName, true);
                this.writer.AutoFlush = true;
            }
        }

        /// <summary>
        /// Does nothing while the log is not open.
        /// </summary>
        public void Write(string data)
        {
            lock (this.padlock)
            {
                if (this.writer != null)
                {
                    this.writer.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1}", DateTime.Now, data);
                }
            }
        }

        public void Close()
        {
            lock (this.padlock)
            {
                if (this.writer != null)
                {
                    this.writer.Dispose();
                    this.writer = null;
                }
            }
        }
    }
}
