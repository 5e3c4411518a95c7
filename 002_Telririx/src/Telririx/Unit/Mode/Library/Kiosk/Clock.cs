/*
 * Shows the running local time, refreshed each second while the screen is active. Set puts the
 * system clock to the picker's value through Windows.SetLocalTime.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Telririx.Unit.Library;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Mode.Library.Kiosk
{
    /// <summary>
    /// The machine's date and time, shown as it runs; Set puts the clock to the date and time
    /// chosen, where the system lets the shell set it. Return goes back to the screen before.
    /// </summary>
    public class Clock : KioskModule
    {
        private readonly Label timeLabel;
        private readonly Label messageLabel;
        private readonly DateTimePicker picker;
        private readonly Timer timer;

        public Clock(IController controller)
            : base(controller, "Clock")
        {
            messageLabel = AddLabel("messageLabel", DockStyle.Top);
            picker = new DateTimePicker();
            picker.Name = "picker";
            picker.Dock = DockStyle.Top;
            picker.Font = new Font("Tahoma", 18F);
            picker.Format = DateTimePickerFormat.Custom;
            picker.CustomFormat = "yyyy-MM-dd HH:mm";
            contentPanel.Controls.Add(picker);
            timeLabel = AddLabel("timeLabel", DockStyle.Top);
            timeLabel.Font = new Font("Tahoma", 24F, FontStyle.Bold);
            timeLabel.Height = 80;

            // This is a Windows Forms timer, so Tick runs on the UI thread and may set the label
            // directly.
            timer = new Timer();
            timer.Interval = 1000;
            timer.Tick += (s, e) => ShowTime();

            AddButton("Return", (s, e) => controller.ChangeView("Back", null));
            AddButton("Set", (s, e) => SetClock());
        }

        public override void Start(object target)
        {
            // The picker starts from now each time the screen opens. ShowTime runs at once because
            // the first tick comes only a second after timer.Start.
            picker.Value = DateTime.Now;
            messageLabel.Text = string.Empty;
            ShowTime();
            timer.Start();
        }

        public override void End()
        {
            timer.Stop();
        }

        private void ShowTime()
        {
            timeLabel.Text = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }

        private void SetClock()
        {
            Windows.SYSTEMTIME time = new Windows.SYSTEMTIME();
            // Every field of picker.Value is taken, including seconds and milliseconds that the
            // picker does not show, and the result is applied as local time.
            time.FromDateTime(picker.Value);
            if (Windows.SetLocalTime(ref time))
            {
                messageLabel.Text = "The clock has been set";
                ShowTime();
            }
            else
            {
                // False comes both on a system other than Windows and when Windows refuses the
                // change, so this one message covers both cases.
                messageLabel.Text = "The clock cannot be set on this system";
            }
        }
    }
}
