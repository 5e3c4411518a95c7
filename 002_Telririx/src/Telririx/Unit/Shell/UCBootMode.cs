/*
 * Shows the start-up screen. Start uses the Splash app setting to pick either a splash image or an
 * event list, then subscribes to the core's events; each non-trace event is added to the list with
 * a local timestamp on the UI thread. WaitForOk shows OK and Exit: OK hands control back through
 * core.OkPressed and Exit quits. While the blackbox's warm-boot count is below three, an
 * unanswered prompt quits the application after ten seconds. End unsubscribes and raises ModeEnded
 * with the next mode.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Threading;
using System.Timers;
using System.Configuration;

using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Shell
{
    public partial class UCBootMode : UserControl
    {
        private Core core;
        // Events
        public event ModeEndedHandler ModeEnded;

        // Private Fields
        private System.Timers.Timer okTimer;

        // Constructor
        public UCBootMode(Core core)
        {
            this.core = core;
            InitializeComponent();
            messageLabel.Text = string.Empty;
            this.Dock = DockStyle.Fill;
        }

        public void Start()
        {
            bool splashScreen = false;

            labelTitle.Text = string.Format("Loading ... Please Wait");

            try
            {
                // Any failure reading the setting, or any value other than exactly "true", leaves
                // the splash off.
                Object o = System.Configuration.ConfigurationSettings.AppSettings["Splash"];
                if (o != null && o is String)
                {
                    splashScreen = ((string)o == "true");
                }
            }
            catch {; }

            if (splashScreen)
            {
                listViewEvents.Visible = false;
                // A relative name, resolved against the current working directory; when the file
                // is missing the panel just stays black.
                string fileName = "boot.png";
                if (File.Exists(fileName))
                {
                    Image image = Image.FromFile(fileName);
                    splashPanel.BackgroundImageLayout = ImageLayout.Center;
                    splashPanel.BackgroundImage = image;
                }
            }
            else
            {
                //No splash
                splashPanel.Visible = false;
            }

            core.CoreEventRaised += new CoreEventHandler(core_CoreEventRaised);
        }

        public void End(ModeSetting newMode)
        {
            // A new delegate on the same method and instance removes the one added in Start,
            // because delegates compare by target and method.
            core.CoreEventRaised -= new CoreEventHandler(core_CoreEventRaised);


            if (ModeEnded != null) ModeEnded(this, newMode);
        }

        private void core_CoreEventRaised(object sender, CoreEvent coreEvent)
        {
            if (coreEvent.Category != CoreCategory.TRACE)
            {
                // Core events can arrive on other threads; Invoke re-enters this handler on the UI
                // thread and blocks the caller until the row is added.
                if (this.InvokeRequired)
                    this.Invoke(new CoreEventHandler(core_CoreEventRaised), sender, coreEvent);
                else
                {
                    DateTime timeStamp = DateTime.Now;
                    string time = timeStamp.ToString("yyyy.MM.dd HH:mm:ss");

                    ListViewItem item = listViewEvents.Items.Add(time, null);
                    item.SubItems.Add(coreEvent.Category.ToString());
                    item.SubItems.Add(coreEvent.Message);
                    item.EnsureVisible();
                }
            }
        }

        private void UCBootMode_Resize(object sender, EventArgs e)
        {
            labelTitle.Left = (this.ClientSize.Width - labelTitle.Width) / 2;
        }

        public void WaitForOk()
        {
            // Re-enters on the UI thread so that the controls below are only touched there.
            if (this.InvokeRequired)
            {
                this.Invoke(new WaitForOkDelegate(this.WaitForOk));
            }
            else
            {
                // Each prompt seen with a saved count below three increments and saves the count
                // and arms a one-shot ten-second exit; once the count reaches three, the prompt
                // waits for a button. Example: counts 0, 1 and 2 arm the timer, but 3 does not.
                int boots = core.Blackbox.WarmBoots;
                if (boots < 3)
                {
                    core.Blackbox.SetWarmBoots(boots + 1);
                    core.Blackbox.Save();
                    okTimer = new System.Timers.Timer(10000);
                    okTimer.AutoReset = false;
                    okTimer.Elapsed += new ElapsedEventHandler(okTimer_Elapsed);
                    okTimer.Start();
                }
                labelTitle.Text = string.Empty;
                messageLabel.Text = "Errors Found";
                buttonNext.Visible = true;
                buttonExit.Visible = true;
            }
        }

        private void okTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // System.Timers.Timer raises Elapsed on a pool thread when no synchronizing object is
            // set, hence the Invoke before touching the controls.
            if (this.InvokeRequired) this.Invoke(new ElapsedEventHandler(okTimer_Elapsed), sender, e);
            else
            {
                buttonNext.Visible = false;
                buttonExit.Visible = false;
                okTimer.Elapsed -= new ElapsedEventHandler(okTimer_Elapsed);
                okTimer = null;
                Application.Exit();
            }
        }

        private void buttonNext_Click(object sender, EventArgs e)
        {
            // Detaching and dropping the timer keeps a pending elapse from quitting the
            // application after OK.
            if (okTimer != null)
            {
                okTimer.Stop(); // must use AutoReset = false so that the event is only raised once (even if disabled).
                okTimer.Elapsed -= new ElapsedEventHandler(okTimer_Elapsed);
                okTimer = null;
            }
            buttonNext.Visible = false;
            buttonExit.Visible = false;
            core.OkPressed();
        }

        private void buttonExit_Click(object sender, EventArgs e)
        {
            if (okTimer != null)
            {
                okTimer.Stop(); // must use AutoReset = false so that the event is only raised once (even if disabled).
                okTimer.Elapsed -= new ElapsedEventHandler(okTimer_Elapsed);
                okTimer = null;
            }
            Application.Exit();
        }


        private delegate void WaitForOkDelegate();
    }
}
