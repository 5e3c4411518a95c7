using System;
using System.Drawing;
using System.Windows.Forms;

namespace Telririx.Unit.Shell
{
    /// <summary>
    /// The shell's main window on the primary screen. It shows one mode screen at a time, filling
    /// the window; a plain message stands in where a mode has no screen of its own.
    /// </summary>
    public class FormPrimary : Form
    {
        private readonly Label messageLabel;

        public FormPrimary()
        {
            Text = "Telririx";
            StartPosition = FormStartPosition.Manual;
            Bounds = Screen.PrimaryScreen.Bounds;

            messageLabel = new Label();
            messageLabel.Dock = DockStyle.Fill;
            messageLabel.TextAlign = ContentAlignment.MiddleCenter;
            messageLabel.Font = new Font(FontFamily.GenericSansSerif, 24F, FontStyle.Bold);
            messageLabel.BackColor = Color.Black;
            messageLabel.ForeColor = Color.White;
        }

        /// <summary>
        /// The screen on show, or null.
        /// </summary>
        public Control ModeScreen { get; private set; }

        public void ShowScreen(Control screen)
        {
            SuspendLayout();
            Controls.Clear();
            ModeScreen = screen;
            if (screen != null)
            {
                Controls.Add(screen);
                screen.Focus();
            }
            ResumeLayout();
        }

        /// <summary>
        /// Shows a message in place of a screen.
        /// </summary>
        public void ShowMessage(string message)
        {
            messageLabel.Text = message;
            ShowScreen(messageLabel);
        }
    }
}
