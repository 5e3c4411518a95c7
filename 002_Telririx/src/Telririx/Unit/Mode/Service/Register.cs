/*
 * Collects four registration fields on a touch keyboard and sends them to the shell's registration
 * manager. Entering or clicking a box opens the keyboard, a child form that covers the module and
 * is loaded with the box's text. activeBox remembers which box is being edited, and OnComplete
 * writes the text back only on OK. Start shows the current registration, and the Register button
 * shows the outcome of a new one in the same label.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Telririx.Unit.Mode.Library.Kiosk;
using Telririx.Unit.Shell;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Mode.Service
{
    /// <summary>
    /// Registers the machine with the back office through the shell's registration manager: the
    /// operator's user name and password, the platform and the terminal reference are entered on
    /// the keyboard, and Register shows whom the machine is registered to, or why it is not.
    /// Return goes back to System.
    /// </summary>
    public class Register : KioskModule
    {
        /// <summary>
        /// The order matters: index 1 is the masked password, and RegisterMachine passes boxes 0 to
        /// 3 in this order.
        /// </summary>
        private static readonly string[] Fields = { "User Name", "Password", "Platform", "Terminal Reference" };

        private readonly TextBox[] boxes = new TextBox[Fields.Length];
        private readonly Label messageLabel;
        private readonly KeyboardForm keyboardForm;
        /// <summary>
        /// The box the keyboard is editing; it is null again once the keyboard completes.
        /// </summary>
        private TextBox activeBox;

        public Register(IController controller)
            : base(controller, "Register Machine")
        {
            keyboardForm = new KeyboardForm();
            keyboardForm.Visible = false;
            // The form is not top-level, so it can sit among this module's controls. It stays
            // hidden until a box is entered, and the resize handler keeps it the module's size.
            keyboardForm.TopLevel = false;
            keyboardForm.Location = new Point(0, 0);
            keyboardForm.OnComplete += new EventHandler(keyboardForm_OnComplete);
            Controls.Add(keyboardForm);
            Resize += (s, e) => keyboardForm.ClientSize = ClientSize;

            TableLayoutPanel table = new TableLayoutPanel();
            table.Dock = DockStyle.Top;
            table.Height = 200;
            table.ColumnCount = 2;
            for (int i = 0; i < Fields.Length; i++)
            {
                Label label = new Label();
                label.Text = Fields[i];
                label.Width = 200;
                label.Font = new Font("Tahoma", 12F);
                boxes[i] = new TextBox();
                // For example, User Name gives UserNameTextBox.
                boxes[i].Name = Fields[i].Replace(" ", string.Empty) + "TextBox";
                boxes[i].Width = 300;
                boxes[i].Font = new Font("Tahoma", 12F);
                boxes[i].UseSystemPasswordChar = i == 1;
                boxes[i].Enter += new EventHandler(box_Enter);
                // Enter fires only when focus moves into a box, so a click on the box that already
                // has focus needs this to reopen the keyboard.
                boxes[i].MouseClick += (s, e) => box_Enter(s, e);
                table.Controls.Add(label);
                table.Controls.Add(boxes[i]);
            }
            messageLabel = AddLabel("registrationLabel", DockStyle.Top);
            contentPanel.Controls.Add(table);

            AddReturnButton("System");
            AddButton("Register", (s, e) => RegisterMachine());
        }

        public override void Start(object target)
        {
            // A manager that has not been built yet counts as not registered.
            UnitRegistrationManager registration = Core.Instance.RegistrationManager;
            messageLabel.Text = registration != null && registration.IsRegistered
                ? "Registered to " + registration.CurrentRegistration.CompanyName
                : "Not registered";
        }

        private void box_Enter(object sender, EventArgs e)
        {
            activeBox = (TextBox)sender;
            string field = Fields[Array.IndexOf(boxes, activeBox)];
            keyboardForm.Title = "Enter " + field;
            keyboardForm.Caption = field;
            keyboardForm.InputTextBox.Text = activeBox.Text;
            // Whether the box masks its text is passed on to the keyboard.
            keyboardForm.Start("String", activeBox.UseSystemPasswordChar, true);
            keyboardForm.BringToFront();
            keyboardForm.Visible = true;
        }

        private void keyboardForm_OnComplete(object sender, EventArgs e)
        {
            // Any result other than OK leaves the box's text as it was.
            if (activeBox != null && keyboardForm.DialogResult == DialogResult.OK)
            {
                activeBox.Text = keyboardForm.InputTextBox.Text;
            }
            activeBox = null;
        }

        private void RegisterMachine()
        {
            RegistrationResult result = Core.Instance.RegistrationManager.Register(boxes[0].Text, boxes[1].Text, boxes[2].Text, boxes[3].Text);
            // A failed registration shows the manager's own explanation instead.
            messageLabel.Text = result.IsSuccessful
                ? string.Format("Registered to {0}, unit {1}, asset {2}", result.RegisteredTo, result.UnitId, result.AssetNo)
                : result.Information;
        }
    }
}
