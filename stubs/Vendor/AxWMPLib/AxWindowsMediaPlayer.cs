// Stand-in for the Windows Media Player ActiveX control's wrapper (AxWMPLib.AxWindowsMediaPlayer),
// which FormSecondary loops the top screen's video with. An AxHost cannot be shown under Mono, so
// it is a Panel. It plays no picture: it shows the file and its state, and writes
// "topscreen: playing <file> (<ms> ms)" and "topscreen: stopped" to devices.out (see README,
// "Driving the device stand-ins"). A file plays as long as its AVI header says; at the end the
// status becomes "Finished", and a file with no AVI header ends in "Media error".
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace AxWMPLib
{
    public class AxWindowsMediaPlayer : Panel, ISupportInitialize, WMPLib.IWMPControls
    {
        private readonly Timer timer = new Timer();
        private string url;

        public event EventHandler StatusChange;

        public event _WMPOCXEvents_MouseDownEventHandler MouseDownEvent;

        public AxWindowsMediaPlayer()
        {
            BackColor = Color.Black;
            ForeColor = Color.White;
            timer.Tick += new EventHandler(timer_Tick);
            status = string.Empty;
        }

        public AxHost.State OcxState { get; set; }

        public string uiMode { get; set; }

        public bool stretchToFit { get; set; }

        /// <summary>
        /// The file played; setting it starts the file at once, as the player's autoStart does,
        /// and setting null or an empty string stops it.
        /// </summary>
        public string URL
        {
            get { return url; }
            set
            {
                url = value;
                if (string.IsNullOrEmpty(value))
                {
                    stop();
                }
                else
                {
                    play();
                }
            }
        }

        /// <summary>
        /// "Playing", "Finished" at the end of the file, "Stopped", or "Media error".
        /// </summary>
        public string status { get; private set; }

        public WMPLib.IWMPControls Ctlcontrols
        {
            get { return this; }
        }

        /// <summary>
        /// Plays the file of URL from its start; with no URL it does nothing.
        /// </summary>
        public void play()
        {
            if (string.IsNullOrEmpty(url))
            {
                return;
            }

            timer.Stop();
            int milliseconds = Duration(url);
            if (milliseconds <= 0)
            {
                Stubs.DeviceFeed.Log("topscreen", "cannot play {0}", url);
                SetStatus("Media error");
                return;
            }

            Stubs.DeviceFeed.Log("topscreen", "playing {0} ({1} ms)", Path.GetFileName(url), milliseconds);
            timer.Interval = milliseconds;
            timer.Start();
            SetStatus("Playing");
        }

        public void stop()
        {
            bool playing = timer.Enabled;
            timer.Stop();
            if (playing)
            {
                Stubs.DeviceFeed.Log("topscreen", "stopped");
            }
            SetStatus("Stopped");
        }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            timer.Stop();
            SetStatus("Finished");
        }

        private void SetStatus(string value)
        {
            status = value;
            Invalidate();
            if (StatusChange != null)
            {
                StatusChange(this, EventArgs.Empty);
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (MouseDownEvent != null)
            {
                MouseDownEvent(this, new _WMPOCXEvents_MouseDownEvent());
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            string text = string.IsNullOrEmpty(url) ? status : status + ": " + Path.GetFileName(url);
            TextRenderer.DrawText(e.Graphics, text, Font, ClientRectangle, ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                timer.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The length of an AVI file from its main header (microseconds a frame times the
        /// frames); 0 for a file that is not there or is no AVI.
        /// </summary>
        private static int Duration(string fileName)
        {
            try
            {
                byte[] head = new byte[256];
                int read;
                using (FileStream stream = File.OpenRead(fileName))
                {
                    read = stream.Read(head, 0, head.Length);
                }
                string text = Encoding.ASCII.GetString(head, 0, read);
                int avih = text.IndexOf("avih", StringComparison.Ordinal);
                if (!text.StartsWith("RIFF", StringComparison.Ordinal) || text.IndexOf("AVI ", StringComparison.Ordinal) != 8 || avih < 0 || avih + 28 > read)
                {
                    return 0;
                }
                long microSecondsPerFrame = BitConverter.ToUInt32(head, avih + 8);
                long frames = BitConverter.ToUInt32(head, avih + 24);
                return (int)Math.Min(int.MaxValue, microSecondsPerFrame * frames / 1000);
            }
            catch (IOException)
            {
                return 0;
            }
            catch (UnauthorizedAccessException)
            {
                return 0;
            }
        }
    }
}
