/*
 * Takes a new operator PIN from an on-screen keypad into a masked text box and saves it only after
 * two matching entries. firstEntry holds the first entry between Set presses. Start clears it, the
 * box and the prompt, so each visit begins at the first entry.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Telririx.Unit.Mode.Library.Kiosk;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Mode.Service
{
    /// <summary>
    /// Changes the operator's PIN (the OperatorPin setting): the new PIN is entered on the keypad
    /// and Set, then entered again and Set; when both match it is saved. Return goes back to the
    /// menu.
    /// </summary>
    public class ChangePin : KioskModule
    {
        private const string EnterPrompt = "Enter the new PIN and press Set";

        private readonly Label promptLabel;
        private readonly TextBox pinTextBox;
        private readonly Keypad keypad;
        private string firstEntry;

        public ChangePin(IController controller)
            : base(controller, "Change PIN")
        {
            keypad = new Keypad();
            keypad.Name = "keypad";
            keypad.Size = new Size(259, 345);
            keypad.Location = new Point(270, 130);
            keypad.Clicked += new EventHandler(keypad_Clicked);
            contentPanel.Controls.Add(keypad);

            pinTextBox = new TextBox();
            pinTextBox.Name = "pinTextBox";
            pinTextBox.Dock = DockStyle.Top;
            pinTextBox.Font = new Font("Tahoma", 24F);
            pinTextBox.TextAlign = HorizontalAlignment.Center;
            pinTextBox.UseSystemPasswordChar = true;
            // ReadOnly leaves the keypad as the only way to type, and UseSystemPasswordChar masks
            // the digits.
            pinTextBox.ReadOnly = true;
            contentPanel.Controls.Add(pinTextBox);
            // The prompt label, added after the text box, docks to the top first, so it sits above
            // the PIN box.
            promptLabel = AddLabel("promptLabel", DockStyle.Top);

            AddReturnButton("Menu");
            AddButton("Set", (s, e) => Set());
        }

        public override void Start(object target)
        {
            firstEntry = null;
            pinTextBox.Text = string.Empty;
            promptLabel.Text = EnterPrompt;
        }

        private void keypad_Clicked(object sender, EventArgs e)
        {
            string key = keypad.LastKey();
            if (Keypad.IsDeleteKey(key))
            {
                // Delete on an empty box does nothing.
                if (pinTextBox.Text.Length > 0)
                {
                    pinTextBox.Text = pinTextBox.Text.Substring(0, pinTextBox.Text.Length - 1);
                }
            }
            else if (key.Length == 1)
            {
                pinTextBox.Text += key;
            }
            else
            {
                // Any key that is neither delete nor one character long, including an empty one,
                // clears the whole entry.
                pinTextBox.Text = string.Empty;
            }
        }

        private void Set()
        {
            string pin = pinTextBox.Text;
            // The box is cleared before the checks, so every Set starts the next entry empty; an
            // empty Set changes nothing, not even the stage.
            pinTextBox.Text = string.Empty;
            if (pin.Length == 0)
            {
                return;
            }

            if (firstEntry == null)
            {
                firstEntry = pin;
                promptLabel.Text = "Enter the new PIN again and press Set";
            }
            else if (pin != firstEntry)
            {
                // A mismatch drops the first entry, so both must be typed again: 1234 then 1243
                // returns to the first prompt.
                firstEntry = null;
                promptLabel.Text = "The PINs did not match. " + EnterPrompt;
            }
            else
            {
                firstEntry = null;
                // The PIN is stored as the OperatorPin setting, and SaveChanges is called right
                // after to keep it.
                shell.Settings.Set("OperatorPin", pin);
                shell.Settings.SaveChanges();
                promptLabel.Text = "The PIN has been changed";
            }
        }
    }
}
