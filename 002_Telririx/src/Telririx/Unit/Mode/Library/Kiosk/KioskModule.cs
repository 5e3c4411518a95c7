using System;
using System.Drawing;
using System.Windows.Forms;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Mode.Library.Kiosk
{
    /// <summary>
    /// A screen laid out as the service screens are: a grey bar at the bottom with the title and
    /// the buttons, right to left, and the screen's content above it. Its controller opens the
    /// other screens.
    /// </summary>
    public abstract class KioskModule : UserControl, IModule
    {
        protected readonly IController controller;
        protected readonly IShell shell;
        protected readonly Panel contentPanel;
        protected readonly Label labelTitle;
        private readonly Panel menuPanel;
        private FlowLayoutPanel viewButtons;
        private int nextButtonRight = 20;

        protected KioskModule(IController controller, string title)
        {
            this.controller = controller;
            shell = controller.Shell;
            Size = new Size(800, 600);

            menuPanel = new Panel();
            menuPanel.BackColor = Color.SlateGray;
            menuPanel.Dock = DockStyle.Bottom;
            menuPanel.Size = new Size(800, 110);
            menuPanel.Name = "menuPanel";
            labelTitle = new Label();
            labelTitle.AutoSize = true;
            labelTitle.Font = new Font("Tahoma", 14.25F, FontStyle.Bold);
            labelTitle.ForeColor = Color.White;
            labelTitle.Location = new Point(20, 41);
            labelTitle.Name = "labelTitle";
            labelTitle.Text = title;
            menuPanel.Controls.Add(labelTitle);

            contentPanel = new Panel();
            contentPanel.Dock = DockStyle.Fill;
            contentPanel.Padding = new Padding(20);
            contentPanel.Name = "contentPanel";

            Controls.Add(contentPanel);
            Controls.Add(menuPanel);
            Dock = DockStyle.Fill;
        }

        /// <summary>
        /// Adds a button to the bar, right to left.
        /// </summary>
        protected Button AddButton(string text, EventHandler click)
        {
            Button button = NewButton(text, click);
            button.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            button.Location = new Point(menuPanel.Width - nextButtonRight - button.Width, 15);
            menuPanel.Controls.Add(button);
            nextButtonRight += button.Width + 6;
            return button;
        }

        /// <summary>
        /// Adds a button to the bar that opens a view.
        /// </summary>
        protected Button AddReturnButton(string view)
        {
            return AddButton("Return", (s, e) => controller.ChangeView(view, null));
        }

        /// <summary>
        /// Adds a button to the row of buttons across the top of the content.
        /// </summary>
        protected Button AddContentButton(string text, EventHandler click)
        {
            if (viewButtons == null)
            {
                viewButtons = new FlowLayoutPanel();
                viewButtons.Dock = DockStyle.Top;
                viewButtons.Height = 180;
                viewButtons.Name = "viewButtons";
                contentPanel.Controls.Add(viewButtons);
            }
            Button button = NewButton(text, click);
            viewButtons.Controls.Add(button);
            return button;
        }

        /// <summary>
        /// Adds a content button that opens a view with a target.
        /// </summary>
        protected Button AddViewButton(string text, string view, object target = null)
        {
            return AddContentButton(text, (s, e) => controller.ChangeView(view, target));
        }

        /// <summary>
        /// A list filling the content, with the given columns.
        /// </summary>
        protected ListView AddList(params string[] columns)
        {
            ListView list = new ListView();
            list.Dock = DockStyle.Fill;
            list.View = View.Details;
            list.FullRowSelect = true;
            list.HideSelection = false;
            list.MultiSelect = false;
            list.Font = new Font("Tahoma", 12F);
            list.Name = "list";
            foreach (string column in columns)
            {
                list.Columns.Add(column, 180);
            }
            contentPanel.Controls.Add(list);
            list.BringToFront();
            return list;
        }

        /// <summary>
        /// Adds a row of texts to a list.
        /// </summary>
        protected static ListViewItem AddRow(ListView list, params string[] texts)
        {
            ListViewItem row = new ListViewItem(texts);
            list.Items.Add(row);
            return row;
        }

        /// <summary>
        /// A line of text across the content.
        /// </summary>
        protected Label AddLabel(string name, DockStyle dock)
        {
            Label label = new Label();
            label.Dock = dock;
            label.Height = 40;
            label.Font = new Font("Tahoma", 12F, FontStyle.Bold);
            label.TextAlign = ContentAlignment.MiddleCenter;
            label.Name = name;
            contentPanel.Controls.Add(label);
            return label;
        }

        private static Button NewButton(string text, EventHandler click)
        {
            Button button = new Button();
            button.BackColor = SystemColors.Control;
            button.Font = new Font("Tahoma", 8.25F);
            button.Size = new Size(150, 80);
            button.Name = text.Replace(" ", string.Empty) + "Button";
            button.Text = text;
            button.Click += click;
            return button;
        }

        public abstract void Start(object target);

        public virtual void End()
        {
        }
    }
}
