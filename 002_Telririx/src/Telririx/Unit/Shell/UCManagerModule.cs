using System;
using System.Drawing;
using System.Windows.Forms;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Shell
{
    /// <summary>
    /// A screen of manager mode laid out as UCManagerHandpay is: a grey bar at the bottom with the
    /// title and the buttons, the module's content above it. Back returns to the menu.
    /// </summary>
    public abstract class UCManagerModule : UserControl, IModule
    {
        protected readonly UCManagerMode ucMain;
        protected readonly Core core;
        protected readonly Panel panelMain;
        private readonly Panel panelHeader;
        private int nextButtonRight = 20;

        protected UCManagerModule(UCManagerMode ucMain, string title)
        {
            this.ucMain = ucMain;
            core = ucMain.GetCore();

            panelHeader = new Panel();
            panelHeader.BackColor = Color.SlateGray;
            panelHeader.Dock = DockStyle.Bottom;
            panelHeader.Height = 110;
            Label labelTitle = new Label();
            labelTitle.AutoSize = true;
            labelTitle.Font = new Font("Tahoma", 14.25F, FontStyle.Bold);
            labelTitle.ForeColor = Color.White;
            labelTitle.Location = new Point(20, 41);
            labelTitle.Name = "labelTitle";
            labelTitle.Text = title;
            panelHeader.Controls.Add(labelTitle);

            panelMain = new Panel();
            panelMain.Dock = DockStyle.Fill;
            panelMain.Padding = new Padding(20);

            Controls.Add(panelMain);
            Controls.Add(panelHeader);
            Dock = DockStyle.Fill;
            AddButton("Back", (s, e) => ucMain.ChangeModuleMode(UCManagerMode.ModuleMode.Menu, null));
        }

        /// <summary>
        /// Adds a button to the bar, right to left.
        /// </summary>
        protected Button AddButton(string text, EventHandler click)
        {
            Button button = new Button();
            button.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            button.BackColor = SystemColors.Control;
            button.Font = new Font("Tahoma", 8.25F);
            button.Size = new Size(150, 80);
            button.Location = new Point(panelHeader.Width - nextButtonRight - button.Width, 15);
            button.Name = text.Replace(" ", string.Empty) + "Button";
            button.Text = text;
            button.Click += click;
            panelHeader.Controls.Add(button);
            nextButtonRight += button.Width + 6;
            return button;
        }

        /// <summary>
        /// A list filling the content area, with the given columns.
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
            panelMain.Controls.Add(list);
            return list;
        }

        /// <summary>
        /// A line of text across the content area.
        /// </summary>
        protected Label AddLabel(string name, DockStyle dock)
        {
            Label label = new Label();
            label.Dock = dock;
            label.Height = 40;
            label.Font = new Font("Tahoma", 12F, FontStyle.Bold);
            label.TextAlign = ContentAlignment.MiddleCenter;
            label.Name = name;
            panelMain.Controls.Add(label);
            return label;
        }

        public abstract void Start(object target);

        public virtual void End()
        {
        }
    }
}
