using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Telririx.Tests
{
    /// <summary>
    /// Runs the UIF back-office stand-in (stubs/UifServer/UifServer.py), or another server
    /// stand-in named as its folder (stubs/TitoServer/TitoServer.py), on a free port with a data
    /// folder of its own, and tells it and reads it as a person does through its control commands.
    /// </summary>
    public sealed class UifStandIn : IDisposable
    {
        private Process process;
        private readonly string server;

        public int Port { get; private set; }

        public string DataFolder { get; private set; }

        public string Url
        {
            get { return string.Format("http://127.0.0.1:{0}/UIF.asmx", Port); }
        }

        public UifStandIn(string server = "UifServer")
        {
            this.server = server;
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            DataFolder = Path.Combine(StandIn.Folder, "uif-" + Guid.NewGuid().ToString("N"));
            Start();
        }

        private string Script()
        {
            string folder = Path.GetDirectoryName(typeof(UifStandIn).Assembly.Location);
            while (!File.Exists(Path.Combine(folder, "stubs", server, server + ".py")))
                folder = Path.GetDirectoryName(folder);
            return Path.Combine(folder, "stubs", server, server + ".py");
        }

        public void Start()
        {
            ProcessStartInfo start = new ProcessStartInfo("python3", string.Format("\"{0}\" --port {1} serve --data \"{2}\"", Script(), Port, DataFolder));
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            process = Process.Start(start);
            // It says where it listens once it does.
            process.StandardOutput.ReadLine();
        }

        public void Stop()
        {
            process.Kill();
            process.WaitForExit();
        }

        /// <summary>
        /// An install folder (as ShellRun.NewInstall) whose shipped settings point at this server.
        /// </summary>
        public string NewInstall()
        {
            string bin = ShellRun.NewInstall();
            string settings = Path.Combine(bin, "settings.xml");
            File.WriteAllText(settings, File.ReadAllText(settings).Replace("http://127.0.0.1:8731/UIF.asmx", Url));
            return bin;
        }

        public JObject Show()
        {
            using (WebClient client = new WebClient())
            {
                return JObject.Parse(client.DownloadString(string.Format("http://127.0.0.1:{0}/control/show", Port)));
            }
        }

        /// <summary>
        /// What the server holds of the unit, or null before its first heartbeat.
        /// </summary>
        public JObject Unit(string unitId)
        {
            return (JObject)Show()["units"][unitId];
        }

        public JObject Tell(string command, object args)
        {
            using (WebClient client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                return JObject.Parse(client.UploadString(string.Format("http://127.0.0.1:{0}/control/{1}", Port, command), JsonConvert.SerializeObject(args)));
            }
        }

        public void Dispose()
        {
            if (!process.HasExited)
                Stop();
        }
    }
}
