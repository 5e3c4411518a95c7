/*
 * Shows the media player's volume and moves it up or down by 10, clamped to 0 to 100, with its own
 * grey bar of three buttons instead of the kiosk base's bar. Start reads the volume from the
 * player. Each press reads it again, writes the new value and plays the test tune, and End stops
 * any tune still playing.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Mode.Library.Kiosk
{
    /// <summary>
    /// The sound volume, 0 to 100, raised or lowered a step at a time through the shell's media
    /// player; each change plays the test tune at the new volume. The volume is kept by the
    /// player. Return goes back to the screen before.
    /// </summary>
    public class Volume : UserControl, IModule
    {
        /// <summary>
        /// The amount each press adds or takes away; at 10, ten presses cover the whole 0 to 100
        /// range.
        /// </summary>
        private const int Step = 10;

        private readonly IController controller;
        private readonly IMediaPlayer mediaPlayer;
        private readonly Label volumeLabel;

        public Volume(IController controller)
        {
            this.controller = controller;
            mediaPlayer = controller.Shell.MediaPlayer;
            Dock = DockStyle.Fill;

            volumeLabel = new Label();
            volumeLabel.Name = "volumeLabel";
            volumeLabel.Dock = DockStyle.Fill;
            volumeLabel.Font = new Font("Tahoma", 24F, FontStyle.Bold);
            volumeLabel.TextAlign = ContentAlignment.MiddleCenter;

            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.Dock = DockStyle.Bottom;
            buttons.Height = 110;
            buttons.BackColor = Color.SlateGray;
            buttons.Padding = new Padding(15);
            buttons.Controls.Add(NewButton("Volume Down", (s, e) => Change(-Step)));
            buttons.Controls.Add(NewButton("Volume Up", (s, e) => Change(Step)));
            buttons.Controls.Add(NewButton("Return", (s, e) => controller.ChangeView("Back")));

            // The label is added before the bar, so the bottom-docked bar claims its 110-pixel
            // strip first and the label fills what is left.
            Controls.Add(volumeLabel);
            Controls.Add(buttons);
        }

        public void Start(object target)
        {
            Show(mediaPlayer.GetVolume());
        }

        public void End()
        {
            mediaPlayer.StopAudio();
        }

        private void Change(int step)
        {
            // The base is the player's current volume, not a cached one: at 95 Volume Up gives
            // 105, clamped to 100; at 3 Volume Down gives -7, clamped to 0.
            int volume = Math.Max(0, Math.Min(100, mediaPlayer.GetVolume() + step));
            mediaPlayer.SetVolume(volume);
            mediaPlayer.PlayTestAudio(false);
            // The label shows the volume read back from the player after the set, not the value
            // just computed.
            Show(mediaPlayer.GetVolume());
        }

        private void Show(int volume)
        {
            volumeLabel.Text = string.Format("Volume {0}", volume);
        }

        private static Button NewButton(string text, EventHandler click)
        {
            Button button = new Button();
            button.Size = new Size(150, 80);
            button.Name = text.Replace(" ", string.Empty) + "Button";
            button.Text = text;
            button.BackColor = SystemColors.Control;
            button.Click += click;
            return button;
        }
    }
}
