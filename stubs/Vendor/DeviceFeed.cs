// Stand-in support shared by the C# device stand-ins (not part of the shell); the C# twin of
// stubs/common/feed.h, which the C stand-ins use.
//
// A person (or a test) feeds device events by appending lines to $TELRIRIX_DEVICES/devices.in
// (default: the current folder), e.g. "coin 100" or "door service open"; each stand-in reads the
// lines added since it started and acts on those it understands. What the devices did is appended
// to $TELRIRIX_DEVICES/devices.out.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Stubs
{
    /// <summary>
    /// One stand-in's reader of devices.in, and the writer of devices.out.
    /// </summary>
    public class DeviceFeed
    {
        private readonly object sync = new object();

        /// <summary>
        /// The byte offset in devices.in of the first line not yet read; -1 until the first look,
        /// which skips what was there before.
        /// </summary>
        private long offset = -1;
        private int polled;
        private bool everPolled;

        private static string FilePath(string name)
        {
            string dir = Environment.GetEnvironmentVariable("TELRIRIX_DEVICES");
            return Path.Combine(string.IsNullOrEmpty(dir) ? "." : dir, name);
        }

        /// <summary>
        /// Hands each complete line added to devices.in since the last look to handler, split on
        /// blanks; looks at most every 20 ms.
        /// </summary>
        public void Poll(Action<string[]> handler)
        {
            List<string[]> lines = new List<string[]>();
            lock (sync)
            {
                if (everPolled && unchecked(Environment.TickCount - polled) < 20)
                {
                    return;
                }
                everPolled = true;
                polled = Environment.TickCount;

                string path = FilePath("devices.in");
                if (!File.Exists(path))
                {
                    if (offset < 0)
                    {
                        offset = 0;
                    }
                    return;
                }

                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    long end = stream.Length;
                    if (offset < 0 || end < offset)
                    {
                        offset = offset < 0 ? end : 0;
                    }
                    stream.Seek(offset, SeekOrigin.Begin);
                    byte[] bytes = new byte[end - offset];
                    int read = 0;
                    while (read < bytes.Length)
                    {
                        int n = stream.Read(bytes, read, bytes.Length - read);
                        if (n <= 0)
                        {
                            break;
                        }
                        read += n;
                    }

                    // Only complete lines are taken; a line still being written waits.
                    int start = 0;
                    for (int i = 0; i < read; i++)
                    {
                        if (bytes[i] == '\n')
                        {
                            string line = Encoding.UTF8.GetString(bytes, start, i - start);
                            string[] words = line.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                            if (words.Length > 0)
                            {
                                lines.Add(words);
                            }
                            start = i + 1;
                        }
                    }
                    offset += start;
                }
            }

            foreach (string[] words in lines)
            {
                handler(words);
            }
        }

        [DllImport("libc", EntryPoint = "open")]
        private static extern int Open(string path, int flags, int mode);

        [DllImport("libc", EntryPoint = "write")]
        private static extern IntPtr Write(int file, byte[] buffer, IntPtr count);

        [DllImport("libc", EntryPoint = "close")]
        private static extern int Close(int file);

        /// <summary>
        /// Appends one line, "device: text", to devices.out, opened with O_APPEND as the C
        /// stand-ins' fopen "a" does: Mono's FileMode.Append seeks to the end before it writes, so
        /// it wrote over a line that another stand-in appended in between.
        /// </summary>
        public static void Log(string device, string format, params object[] args)
        {
            byte[] line = Encoding.UTF8.GetBytes(device + ": " + string.Format(format, args) + "\n");
            lock (typeof(DeviceFeed))
            {
                // O_WRONLY | O_CREAT | O_APPEND, mode 0644
                int file = Open(FilePath("devices.out"), 0x1 | 0x40 | 0x400, 420);
                if (file < 0)
                {
                    // As the C stand-ins do, a line that cannot be written is dropped.
                    return;
                }
                Write(file, line, (IntPtr)line.Length);
                Close(file);
            }
        }
    }
}
