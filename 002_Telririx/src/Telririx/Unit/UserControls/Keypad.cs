/*
 * Builds a three-by-four grid of buttons, one for each entry of Keys, and sends every button's
 * click through one handler. That handler stores the button's text, then raises Clicked.
 * Subscribers call LastKey() inside their handler to learn which key it was, and get an empty
 * string if no key has been pressed yet.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Telririx.Unit.UserControls
{
    /// <summary>
    /// An on-screen keypad: the digits, CLR and DEL. Clicked is raised for every key, and LastKey
    /// tells which: a digit, "CLR" or "DEL".
    /// </summary>
    public class Keypad : UserControl
    {
        public const string DeleteKey = "DEL";
        public const string ClearKey = "CLR";

        /// <summary>
        /// The order matters because the table fills its cells left to right, row by row, so the
        /// grid reads 1 2 3, 4 5 6, 7 8 9, CLR 0 DEL.
        /// </summary>
        private static readonly string[] Keys = { "1", "2", "3", "4", "5", "6", "7", "8", "9", ClearKey, "0", DeleteKey };

        private string lastKey = string.Empty;

        public event EventHandler Clicked;

        public Keypad()
        {
            TableLayoutPanel table = new TableLayoutPanel();
            table.Dock = DockStyle.Fill;
            table.ColumnCount = 3;
            table.RowCount = 4;
            for (int i = 0; i < 3; i++)
            {
                table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3F));
            }
            for (int i = 0; i < 4; i++)
            {
                table.RowStyles.Add(new RowStyle(SizeType.Percent, 25F));
            }

            foreach (string key in Keys)
            {
                Button button = new Button();
                button.Text = key;
                button.Name = "button" + key;
                button.Dock = DockStyle.Fill;
                button.Font = new Font(FontFamily.GenericSansSerif, 20F, FontStyle.Bold);
                button.Click += new EventHandler(button_Click);
                table.Controls.Add(button);
            }

            Controls.Add(table);
        }

        public string LastKey()
        {
            return lastKey;
        }

        public static bool IsDeleteKey(string key)
        {
            return key == DeleteKey;
        }

        private void button_Click(object sender, EventArgs e)
        {
            // The text is stored before Clicked is raised, so a handler that calls LastKey() sees
            // this key.
            lastKey = ((Button)sender).Text;
            if (Clicked != null)
            {
                Clicked(this, EventArgs.Empty);
            }
        }
    }
}
