/*
 * Borderless window that loops a video across a given screen rectangle. Start(Rectangle) must run
 * before the form loads, because the Load handler applies the stored bounds, fills the window with
 * the player and assigns the stored file name. Start(string) and Stop can be called later to
 * switch or clear the video, and the status handler restarts playback whenever it stops or
 * finishes.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Drawing;

namespace Telririx.Unit.Shell
{
    public partial class FormSecondary : Form
    {
        private string videoFileName;
        private System.Drawing.Rectangle bounds;

        public FormSecondary()
        {
            InitializeComponent();

            this.FormBorderStyle = FormBorderStyle.None;
        }

        public void Start(Rectangle bounds)
        {
            this.bounds = bounds;
        }


        private void FormSecondary_Load(object sender, EventArgs e)
        {
            // Uses the rectangle from Start(Rectangle); if that was never called, this is an empty
            // rectangle at 0,0.
            this.Bounds = bounds;

            try
            {
                mainPictureBox.Dock = DockStyle.Fill;
            }
            catch
            {
                //nothing we can do
            }

            axWindowsMediaPlayer1.uiMode = "none";
            axWindowsMediaPlayer1.stretchToFit = true;
            axWindowsMediaPlayer1.Location = new System.Drawing.Point(0, 0);
            // Sizing to ClientSize here, after Bounds is applied, makes the player cover the whole
            // window.
            axWindowsMediaPlayer1.Size = this.ClientSize;

            messageLabel.Visible = false;

            axWindowsMediaPlayer1.URL = videoFileName;
        }

        private void axWindowsMediaPlayer1_StatusChange(object sender, EventArgs e)
        {
            // Restarting on both states makes the video loop without end.
            if ((axWindowsMediaPlayer1.status == "Stopped") || (axWindowsMediaPlayer1.status == "Finished"))
            {
                axWindowsMediaPlayer1.Ctlcontrols.play();
            }
        }

        private void axWindowsMediaPlayer1_MouseDownEvent(object sender, AxWMPLib._WMPOCXEvents_MouseDownEvent e)
        {
        }

        public void Start(string fileName)
        {
            this.videoFileName = fileName;

            try
            {
                // The name is stored even if the file is missing, so a later Load still assigns it
                // to the player.
                if (File.Exists(fileName) && axWindowsMediaPlayer1 != null && !axWindowsMediaPlayer1.Disposing)
                {
                    axWindowsMediaPlayer1.URL = this.videoFileName;
                }
            }
            catch (Exception)
            {
                //not much we can do about it, lets just ignore...
            }
        }

        public void Stop()
        {
            this.videoFileName = null;

            try
            {
                if (axWindowsMediaPlayer1 != null && !axWindowsMediaPlayer1.Disposing)
                {
                    axWindowsMediaPlayer1.URL = null;
                }
            }
            catch (Exception)
            {
                System.Diagnostics.Trace.WriteLine("Ex");
                //not much we can do about it, lets just ignore...
            }
        }

    }

}
