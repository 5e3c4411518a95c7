// Stand-in for a game that the shell launches (content_C.xml names it): a window that connects
// to the shell's game server (FSA.5 on 127.0.0.1:6669), shows the wallet the server pushes, and
// lets a person play: Play stakes 20p (a new play), Win and Lose end it, Collect and Transfer
// act on the wallet. The same comes from the shared feed, e.g. "game play 20", "game win 100",
// "game lose", "game collect", "game transfer", "game inactive", "game active". The cabinet's
// START and COLLECT buttons (pushed as /ips) play and collect. It ends on /term. What it does goes
// to devices.out as "game: ...".
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Stubs;

namespace Telririx.Stub.Game
{
    public class Game : Form
    {
        private const char STX = '\u0002';
        private const char ETX = '\u0003';
        private const uint CollectButton = 0x02;
        private const uint StartButton = 0x80;

        private readonly string appId;
        private readonly TcpClient client = new TcpClient();
        private readonly DeviceFeed feed = new DeviceFeed();
        private readonly Label walletLabel = new Label();
        private readonly Label statusLabel = new Label();
        private readonly System.Windows.Forms.Timer feedTimer = new System.Windows.Forms.Timer();
        private NetworkStream stream;
        private int nextId = 1;
        private int pId;
        private uint lastInputs;

        public Game(string appId)
        {
            this.appId = appId;
            Text = "Game " + appId;
            Size = new Size(520, 300);
            walletLabel.SetBounds(10, 10, 480, 30);
            statusLabel.SetBounds(10, 45, 480, 30);
            Controls.Add(walletLabel);
            Controls.Add(statusLabel);
            string[] buttons = { "Play", "Win", "Lose", "Collect", "Transfer" };
            for (int i = 0; i < buttons.Length; i++)
            {
                Button button = new Button { Text = buttons[i], Bounds = new Rectangle(10 + i * 98, 90, 90, 60) };
                string action = buttons[i].ToLower();
                button.Click += (s, e) => Act(action, action == "win" ? "100" : "20");
                Controls.Add(button);
            }
            feedTimer.Interval = 100;
            feedTimer.Tick += (s, e) => feed.Poll(words => { if (words.Length >= 2 && words[0] == "game") Act(words[1], words.Length > 2 ? words[2] : "20"); });
            Load += (s, e) => Connect();
        }

        private void Connect()
        {
            client.Connect("127.0.0.1", 6669);
            stream = client.GetStream();
            new Thread(Receive) { IsBackground = true }.Start();
            Request("ini?appId=" + appId);
            feed.Poll(words => { });
            feedTimer.Start();
        }

        private void Act(string action, string amount)
        {
            switch (action)
            {
                case "play": Request("newp?spend=" + amount); break;
                case "win": Request(string.Format("endp?pId={0}&win={1}", pId, amount)); break;
                case "lose": Request(string.Format("endp?pId={0}&win=0", pId)); break;
                case "collect": Request("collect"); break;
                case "transfer": Request("transfer"); break;
                case "inactive": Request("inactive"); break;
                case "active": Request("active"); break;
            }
        }

        private void Request(string request)
        {
            string message = (nextId++) + "/" + request;
            DeviceFeed.Log("game", "sent {0}", message);
            byte[] data = Encoding.UTF8.GetBytes(STX + message + ETX);
            stream.Write(data, 0, data.Length);
        }

        private void Receive()
        {
            StringBuilder buffer = new StringBuilder();
            byte[] data = new byte[1024];
            int count;
            while ((count = Read(data)) > 0)
            {
                buffer.Append(Encoding.UTF8.GetString(data, 0, count));
                string text = buffer.ToString();
                int end;
                while ((end = text.IndexOf(ETX)) >= 0)
                {
                    string message = text.Substring(0, end).TrimStart(STX);
                    text = text.Substring(end + 1);
                    BeginInvoke(new Action(() => Handle(message)));
                }
                buffer.Clear().Append(text);
            }
        }

        /// <summary>
        /// What the shell sent next; 0 once the connection is gone.
        /// </summary>
        private int Read(byte[] data)
        {
            try
            {
                return stream.Read(data, 0, data.Length);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        private static Dictionary<string, string> Values(string message)
        {
            int query = message.IndexOf('?');
            return query < 0 ? new Dictionary<string, string>() : message.Substring(query + 1).Split('&')
                .Select(p => p.Split(new[] { '=' }, 2)).GroupBy(p => p[0]).ToDictionary(g => g.Key, g => g.First().Length > 1 ? g.First()[1] : string.Empty);
        }

        private void Handle(string message)
        {
            DeviceFeed.Log("game", "received {0}", message);
            string action = message.Substring(message.IndexOf('/') + 1).Split('?')[0];
            Dictionary<string, string> values = Values(message);
            switch (action)
            {
                case "wallet":
                case "newp":
                case "endp":
                    if (values.ContainsKey("pId") && action == "newp")
                        pId = int.Parse(values["pId"]);
                    if (values.ContainsKey("credit"))
                        walletLabel.Text = string.Format("credit {0} bank {1} paying {2}", values["credit"], values["bank"], values["paying"]);
                    break;
                case "fail":
                    statusLabel.Text = "refused: " + values["reason"];
                    break;
                case "ips":
                    uint inputs = uint.Parse(values["closed"]);
                    uint pressed = inputs & ~lastInputs;
                    lastInputs = inputs;
                    if ((pressed & StartButton) != 0)
                        Act("play", "20");
                    if ((pressed & CollectButton) != 0)
                        Act("collect", null);
                    break;
                case "term":
                    Request("end");
                    DeviceFeed.Log("game", "ended");
                    Close();
                    break;
            }
        }

        [STAThread]
        public static void Main(string[] args)
        {
            string appId = args.Select(a => a.Split(new[] { '=' }, 2)).Where(a => a[0] == "-appId" && a.Length > 1).Select(a => a[1]).FirstOrDefault() ?? "game";
            Application.Run(new Game(appId));
        }
    }
}
