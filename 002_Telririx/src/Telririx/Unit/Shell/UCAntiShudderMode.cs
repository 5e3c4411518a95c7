/*
 * Shows a full-window picture with a countdown of the core's anti-shudder time, and when it
 * reaches zero, raises ModeEnded asking for MATCHINPUTS. Start shows the picture and starts the
 * timer; End stops the timer and raises ModeEnded.
 */
using Telririx.Unit.Shell.Interfaces;
using System;
using System.Windows.Forms;


namespace Telririx.Unit.Shell
{
    /// <summary>
    /// Anti shudder mode user control
    /// </summary>
    public partial class UCAntiShudderMode : UserControl
    {
        #region Events
        public event ModeEndedHandler ModeEnded;
        #endregion

        #region Fields
        private Core _core;
        private Timer _timer;
        /// <summary>
        /// Milliseconds left. It is set once in the constructor, so a second Start after the
        /// countdown has ended resumes from zero.
        /// </summary>
        private int timeRemaining;
        #endregion

        #region Constructors
        /// <summary>
        /// Constructor, sets up the user control
        /// </summary>
        public UCAntiShudderMode(Core core)
        {
            _core = core;

            InitializeComponent();

            this.Dock = DockStyle.Fill;

            _timer = new Timer();
            _timer.Interval = 300;
            _timer.Tick += new EventHandler(_timer_Tick);

            // For 5 seconds this is 5000. Each 300 ms tick subtracts 300, so the 17th tick takes
            // it to -100, which is clamped to 0, and the mode ends after about 5.1 seconds.
            timeRemaining = _core.AntiShudderTimeInSeconds * 1000;
        }
        #endregion

        #region Methods
        #region Public
        /// <summary>
        /// Starts the mode
        /// </summary>
        public void Start()
        {
            fullWindowPictureBox.Dock = DockStyle.Fill;
            fullWindowPictureBox.ImageLocation = "ConfiguringSoftware.png";
            fullWindowPictureBox.SizeMode = PictureBoxSizeMode.StretchImage;

            labelStatus.Text = null;
            labelStatus.Text = string.Format("{0:N2} seconds", (double)timeRemaining / 1000);

            _timer.Start();
        }
        public void End(ModeSetting newMode)
        {
            // Stopped before ModeEnded is raised, so no later tick ends the mode a second time.
            _timer.Stop();

            if (ModeEnded != null)
                ModeEnded(this, newMode);
        }
        #endregion

        #region Private
        private void _timer_Tick(object sender, EventArgs e)
        {
            // The Windows Forms timer already ticks on the UI thread, so this branch matters only
            // if the handler is called from another thread.
            if (InvokeRequired)
            {
                Invoke(new EventHandler(_timer_Tick), new object[] { sender, e });
            }
            else
            {
                timeRemaining -= _timer.Interval;
                if (timeRemaining < 0)
                    timeRemaining = 0;

                labelStatus.Text = string.Format("{0:N2} seconds", (double)timeRemaining / 1000);
                if (timeRemaining <= 0)
                    End(ModeSetting.MATCHINPUTS);
            }
        }

        private void UCAntiShudderMode_Resize(object sender, EventArgs e)
        {
        }
        #endregion
        #endregion
    }
}
