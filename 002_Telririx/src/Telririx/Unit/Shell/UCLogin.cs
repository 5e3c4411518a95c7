/*
 * Collects a PIN from an on-screen keypad and ends the login by raising ModeEnded with the next
 * mode. Start picks the expected PIN and subscribes to keypad and core input events, and End
 * removes those subscriptions before raising the event, so every exit path goes through End.
 */
using System;
using System.Windows.Forms;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Shell
{
    public partial class UCLogin : UserControl
    {
        Core _core;
        ModeSetting _modeSetting;
        string requiredPassword = string.Empty;
        /// <summary>
        /// Counts consecutive wrong PINs. Only a correct PIN resets it, so the count carries across
        /// Start calls.
        /// </summary>
        int loginAttempts;

        public UCLogin(Core core)
        {
            _core = core;

            InitializeComponent();
            Dock = DockStyle.Fill;
        }

        private void UCLogin_Resize(object sender, EventArgs e)
        {
            // Centres horizontally. For example, a 419-wide title in a 799-wide control gets Left
            // = (799 - 419) / 2 = 190.
            titleLabel.Left = (Width - titleLabel.Width) /2;
            keypadGroupBox.Left = (Width - keypadGroupBox.Width) / 2;
            keypadGroupBox.Top = (Height - keypadGroupBox.Height) / 2;
            
        }

        public void Start(ModeSetting modeSetting)
        {
            _modeSetting = modeSetting;

            // SERVICE and COLLECTOR both read the OperatorPin setting, with "------" as the
            // default argument. Any other mode expects "------" itself.
            switch (_modeSetting)
            {
                case ModeSetting.SERVICE:
                    requiredPassword = _core.Settings.Get("OperatorPin", "------");
                    titleLabel.Text = "Login / Operator";
                    break;
                case ModeSetting.COLLECTOR:
                    requiredPassword = _core.Settings.Get("OperatorPin", "------");
                    titleLabel.Text = "Login / Operator";
                    break;
                default:
                    requiredPassword = "------";
                    titleLabel.Text = "Login";
                    break;
            }

            inputTextBox.Text = string.Empty;
            messageLabel.Text = string.Empty;

            _core.IO.InputsChanged += new InputsChangedHandler(IO_InputsChanged);
            mainKeypad.Clicked += mainKeypad_Clicked;

            // A count of three left over from earlier Starts ends the login at once with ERROR.
            // End then undoes the subscriptions just made above.
            if(loginAttempts >=3)
            {
               End(ModeSetting.ERROR);
            }
          
        }



  public event ModeEndedHandler ModeEnded;

        public void End(ModeSetting newMode)
        {
            _core.IO.InputsChanged -= new InputsChangedHandler(IO_InputsChanged);
            mainKeypad.Clicked -= mainKeypad_Clicked;
            
            if (ModeEnded != null) ModeEnded(this, newMode);
        }

       

        void mainKeypad_Clicked(object sender, EventArgs e)
        {
            var keyPressed = mainKeypad.LastKey() ;
       

            messageLabel.Text = string.Empty;
            // Delete drops the last character (for example, "12" becomes "1") and ignores empty
            // text. Clear empties the text. Any other key is appended.
            if (Telririx.Unit.UserControls.Keypad.IsDeleteKey(keyPressed))
            {
                if (inputTextBox.Text.Length > 0) inputTextBox.Text = inputTextBox.Text.Substring(0, inputTextBox.Text.Length - 1);
            }
            else if (keyPressed == Telririx.Unit.UserControls.Keypad.ClearKey)
            {
                inputTextBox.Text = string.Empty;
            }
            else
            {
                inputTextBox.Text += keyPressed;
            }
        }

        

        void IO_InputsChanged(object sender, InputsChangedEventArgs args)
        {
            // Any input change ends the login with MATCHINPUTS unless the core still requires
            // SERVICEDOOROPEN.
            if (_core.ModeRequired() != ModeSetting.SERVICEDOOROPEN)
            {
                End(ModeSetting.MATCHINPUTS);
            }
        }

        private void loginButton_Click(object sender, EventArgs e)
        {
            if (inputTextBox.Text == requiredPassword)
            {
                loginAttempts = 0;
                End(_modeSetting);
            }
            else
            {
                loginAttempts++;
                // The third wrong try ends with ERROR and skips the message. Earlier tries clear
                // the input and show the message.
                if (loginAttempts >= 3)
                {
                    End(ModeSetting.ERROR);
                    return;
                }
                messageLabel.Text = "Incorrect password - Please try again";
                inputTextBox.Text = string.Empty;
            }



        }

        private void cancelButton_Click(object sender, EventArgs e)
        {
            // Cancel passes on whatever mode the core currently requires.
            End(_core.ModeRequired());
        }
    }
}
