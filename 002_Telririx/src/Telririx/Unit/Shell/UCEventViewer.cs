/*
 * Lists core events as they are raised, adding one row each with a timestamp, category, source and
 * message. Start subscribes to the core's event and End unsubscribes, so rows are added only
 * between those calls. The handler moves itself onto the UI thread before adding to the list.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Shell
{
    public class UCEventViewer : UserControl, IModule
    {
        private Core _core;

        private IContainer components;
        private ListView listViewEvents;
        private ColumnHeader columnHeaderTimestamp;
        private ColumnHeader columnHeaderCategory;
        private ColumnHeader columnHeaderSource;
        private ColumnHeader columnHeaderMessage;

        public UCEventViewer(Core core)
        {
            InitializeComponent();
            Dock = DockStyle.Fill;
            _core = core;
        }

        public void Start(Object target)
        {
            _core.CoreEventRaised += _core_CoreEventRaised;
        }

        public void End()
        {
            _core.CoreEventRaised -= _core_CoreEventRaised;
        }

        private void _core_CoreEventRaised(Object sender, CoreEvent coreEvent)
        {
            if (InvokeRequired)
            {
                // Invoke repeats the handler on the control's thread with the same arguments and
                // waits, so the list is only changed on that thread.
                Invoke(new CoreEventHandler(_core_CoreEventRaised), new[] {sender, coreEvent});
            }
            else
            {
                // The time is read on the UI thread when the row is added, not taken from the
                // event. The local clock is written with a 24-hour, year-first pattern, so the
                // rows sort correctly as text.
                DateTime now = DateTime.Now;
                String timestamp = now.ToString("yyyy-MM-dd HH:mm:ss");
                ListViewItem item = listViewEvents.Items.Add(timestamp);
                item.SubItems.Add(coreEvent.Category.ToString());
                item.SubItems.Add(coreEvent.Source.ToString());
                item.SubItems.Add(coreEvent.Message);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            listViewEvents = new ListView();
            columnHeaderTimestamp = new ColumnHeader();
            columnHeaderCategory = new ColumnHeader();
            columnHeaderSource = new ColumnHeader();
            columnHeaderMessage = new ColumnHeader();
            SuspendLayout();
            // 
            // listViewEvents
            // 
            listViewEvents.Columns.AddRange(new[] {columnHeaderTimestamp, columnHeaderCategory, columnHeaderSource, columnHeaderMessage});
            listViewEvents.Dock = DockStyle.Fill;
            listViewEvents.Location = new Point(0, 0);
            listViewEvents.Name = "listViewEvents";
            listViewEvents.Size = new Size(518, 474);
            listViewEvents.TabIndex = 54;
            listViewEvents.UseCompatibleStateImageBehavior = false;
            listViewEvents.View = View.Details;
            // 
            // columnHeaderTimestamp
            // 
            columnHeaderTimestamp.Text = "Timestamp";
            columnHeaderTimestamp.Width = 131;
            // 
            // columnHeaderCategory
            // 
            columnHeaderCategory.Text = "Category";
            columnHeaderCategory.Width = 97;
            // 
            // columnHeaderSource
            // 
            columnHeaderSource.Text = "Source";
            columnHeaderSource.Width = 100;
            // 
            // columnHeaderMessage
            // 
            columnHeaderMessage.Text = "Message";
            columnHeaderMessage.Width = 158;
            // 
            // UCEventViewer
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(listViewEvents);
            Name = "UCEventViewer";
            Size = new Size(518, 474);
            ResumeLayout(false);
        }
    }
}
