using System;
using System.Windows.Forms;
using Telririx.Unit.Mode.Library.Kiosk;
using Telririx.Unit.Shell;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Mode.Service
{
    /// <summary>
    /// The errors and exceptions of the event log since it was last cleared, newest first; Clear
    /// logs the clearing, which ends the list. Return goes back to the menu.
    /// </summary>
    public class ErrorLog : KioskModule
    {
        private const int MaxEvents = 100;

        private readonly ListView list;

        public ErrorLog(IController controller)
            : base(controller, "Error Log")
        {
            list = AddList("Time", "Category", "Source", "Message");
            list.Columns[3].Width = 500;
            AddReturnButton("Menu");
            AddButton("Clear", (s, e) => Clear());
        }

        public override void Start(object target)
        {
            list.Items.Clear();
            foreach (CoreEventLogItem item in Core.Instance.CoreEventLog.GetEventsForErrorLog(MaxEvents))
            {
                ListViewItem row = new ListViewItem(item.timestamp);
                row.SubItems.Add(item.category);
                row.SubItems.Add(item.source);
                row.SubItems.Add(item.data);
                list.Items.Add(row);
            }
        }

        private void Clear()
        {
            Core.Instance.CreateCoreEvent(new CoreEvent { Category = CoreCategory.INFO, Source = CoreSource.ERRLOG, Message = "CLEARED" });
            Start(null);
        }
    }
}
