// Stand-in for the attract player that AttractMode launches:
//   Telririx.Unit.Attract.exe -filename="<file>" -mode=<mode> -loop=<true|false>
// It has no video to show, so it writes "attract: playing <file> (mode <mode>, loop <loop>)" to
// devices.out, plays for three seconds, again and again while -loop=true, and exits with 0; a file
// that is not there ends it with 1.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Stubs;

namespace Telririx.Unit.Attract
{
    public static class Attract
    {
        private const int PlayMilliseconds = 3000;

        public static int Main(string[] args)
        {
            string fileName = Value(args, "-filename");
            string mode = Value(args, "-mode") ?? "top";
            bool loop = Value(args, "-loop") == "true";

            if (fileName == null || !File.Exists(fileName))
            {
                DeviceFeed.Log("attract", "no file {0}", fileName);
                return 1;
            }

            do
            {
                DeviceFeed.Log("attract", "playing {0} (mode {1}, loop {2})", Path.GetFileName(fileName), mode, loop.ToString().ToLower());
                Thread.Sleep(PlayMilliseconds);
            }
            while (loop);
            return 0;
        }

        private static string Value(string[] args, string name)
        {
            return args.Select(a => a.Split(new[] { '=' }, 2)).Where(a => a[0] == name && a.Length > 1).Select(a => a[1].Trim('"')).FirstOrDefault();
        }
    }
}
