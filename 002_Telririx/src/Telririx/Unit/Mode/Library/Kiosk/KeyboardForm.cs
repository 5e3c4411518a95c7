/*
 * The constructor builds all the keys once. Each Button's Tag holds the text it types or its
 * command name, and its Text holds the label shown. Start readies the form for one entry, and
 * KeyClicked and ShiftClicked edit the input box and the letter keys. Complete checks the value on
 * OK, then hands control back through DialogResult, Hide and OnComplete. The key state set by
 * Start and Shift stays on the buttons between entries.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Telririx.Unit.Mode.Library.Kiosk
{
    /// <summary>
    /// An on-screen keyboard, hosted inside a screen (TopLevel false). Start shows it for a value
    /// of the given format; OK with a value the format allows, or Cancel, sets DialogResult, hides
    /// it and raises OnComplete, and the host then reads InputTextBox. A "Numeric" value takes
    /// digits only: any other is refused, with a message, and the keyboard stays open. Shift turns
    /// the letters from capitals to lower case and back.
    /// </summary>
    public class KeyboardForm : Form
    {
        private const string NumericFormat = "Numeric";
        private static readonly string[] KeyRows = { "1234567890", "QWERTYUIOP", "ASDFGHJKL", "ZXCVBNM" };

        private readonly Label titleLabel;
        private readonly Label captionLabel;
        private readonly TextBox inputTextBox;
        private readonly Label messageLabel;
        private readonly FlowLayoutPanel keys;
        private string format;
        private bool required;

        public event EventHandler OnComplete;

        public KeyboardForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            BackColor = Color.SlateGray;
            Font = new Font("Tahoma", 12F);

            titleLabel = NewLabel("titleLabel", 40, new Font("Tahoma", 14.25F, FontStyle.Bold));
            captionLabel = NewLabel("captionLabel", 30, Font);
            inputTextBox = new TextBox();
            inputTextBox.Name = "inputTextBox";
            inputTextBox.Dock = DockStyle.Top;
            inputTextBox.Font = new Font("Tahoma", 18F);
            messageLabel = NewLabel("messageLabel", 30, Font);
            messageLabel.ForeColor = Color.Yellow;

            keys = new FlowLayoutPanel();
            keys.Dock = DockStyle.Fill;
            keys.Name = "keys";
            foreach (string row in KeyRows)
            {
                foreach (char key in row)
                {
                    AddKey(key.ToString(), key.ToString(), KeyClicked);
                }
                // Breaks the flow after the key just added, which is the last of its row. Each
                // KeyRows string therefore starts a new line, giving rows of 10, 10, 9 and 7 keys.
                keys.SetFlowBreak(keys.Controls[keys.Controls.Count - 1], true);
            }
            AddKey("Shift", "Shift", ShiftClicked);
            // Space shows "Space" but types " ". Its one-character Tag makes Start treat it as a
            // typing key.
            AddKey("Space", " ", KeyClicked);
            AddKey("DEL", "DEL", KeyClicked);
            AddKey("CLR", "CLR", KeyClicked);
            AddKey("OK", "OK", (s, e) => Complete(DialogResult.OK));
            AddKey("Cancel", "Cancel", (s, e) => Complete(DialogResult.Cancel));

            // The keys panel is added before the Top-docked labels, so it is laid out last and
            // fills the space below them. titleLabel, added last, sits at the very top.
            Controls.Add(keys);
            Controls.Add(messageLabel);
            Controls.Add(inputTextBox);
            Controls.Add(captionLabel);
            Controls.Add(titleLabel);
        }

        public TextBox InputTextBox
        {
            get { return inputTextBox; }
        }

        public string Title
        {
            get { return titleLabel.Text; }
            set { titleLabel.Text = value; }
        }

        public string Caption
        {
            get { return captionLabel.Text; }
            set { captionLabel.Text = value; }
        }

        /// <summary>
        /// Readies the keyboard for a value of format ("Numeric" takes digits only; any other
        /// format takes any text); password hides what is typed, and required refuses an empty
        /// value.
        /// </summary>
        public void Start(string format, bool password, bool required)
        {
            this.format = format;
            this.required = required;
            inputTextBox.UseSystemPasswordChar = password;
            messageLabel.Text = string.Empty;
            // Clears any result left from the last entry. The input text is left as it was, so the
            // host can preset or clear it.
            DialogResult = DialogResult.None;

            foreach (Control key in keys.Controls)
            {
                string value = (string)key.Tag;
                // Only typing keys have a one-character Tag. In Numeric format every letter key
                // and Space are disabled, while Shift, DEL, CLR, OK and Cancel stay enabled.
                if (value.Length == 1)
                {
                    key.Enabled = format != NumericFormat || char.IsDigit(value[0]);
                }
            }
        }

        private void KeyClicked(object sender, EventArgs e)
        {
            string key = (string)((Control)sender).Tag;
            if (key == "DEL")
            {
                if (inputTextBox.Text.Length > 0)
                {
                    inputTextBox.Text = inputTextBox.Text.Substring(0, inputTextBox.Text.Length - 1);
                }
            }
            else if (key == "CLR")
            {
                inputTextBox.Text = string.Empty;
            }
            else
            {
                // The key's Tag is appended at the end of the text, whatever the caret position.
                inputTextBox.Text += key;
            }
            messageLabel.Text = string.Empty;
        }

        private void ShiftClicked(object sender, EventArgs e)
        {
            foreach (Control key in keys.Controls)
            {
                string value = (string)key.Tag;
                if (value.Length == 1 && char.IsLetter(value[0]))
                {
                    // Each letter key flips its own case and stores it in Tag, so the next letter
                    // typed follows suit. All letters start as capitals, so they flip together.
                    // Start does not reset the case.
                    key.Text = char.IsUpper(value[0]) ? value.ToLowerInvariant() : value.ToUpperInvariant();
                    key.Tag = key.Text;
                }
            }
        }

        private void Complete(DialogResult result)
        {
            if (result == DialogResult.OK)
            {
                string value = inputTextBox.Text;
                // Cancel skips both checks. Required is tested first. An empty value that is not
                // required also passes the Numeric check, because IsDigits("") is true.
                if (required && value.Length == 0)
                {
                    messageLabel.Text = "Please enter a value";
                    return;
                }
                if (format == NumericFormat && !IsDigits(value))
                {
                    messageLabel.Text = "Please enter numbers only";
                    return;
                }
            }

            // DialogResult is set before OnComplete is raised, so the handler can tell OK from
            // Cancel.
            DialogResult = result;
            Hide();
            if (OnComplete != null)
            {
                OnComplete(this, EventArgs.Empty);
            }
        }

        private static bool IsDigits(string value)
        {
            foreach (char c in value)
            {
                // Only ASCII 0 to 9 pass, so text such as "-5" or "1.5" typed into the box by
                // other means is refused.
                if (c < '0' || c > '9')
                {
                    return false;
                }
            }
            return true;
        }

        private void AddKey(string text, string value, EventHandler click)
        {
            Button key = new Button();
            key.Text = text;
            key.Tag = value;
            key.Name = "key" + text;
            // Keys labelled with more than one character, such as "Shift" or "OK", are 120 pixels
            // wide; single-character keys are 60.
            key.Size = new Size(text.Length > 1 ? 120 : 60, 60);
            key.BackColor = SystemColors.Control;
            key.Click += click;
            keys.Controls.Add(key);
        }

        private static Label NewLabel(string name, int height, Font font)
        {
            Label label = new Label();
            label.Name = name;
            label.Dock = DockStyle.Top;
            label.Height = height;
            label.Font = font;
            label.ForeColor = Color.White;
            label.TextAlign = ContentAlignment.MiddleCenter;
            return label;
        }
    }
}
