using System;
using System.Windows.Forms;
using Telririx.Unit.Mode.Library.Kiosk;
using Telririx.Unit.Shell;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Mode.Service
{
    /// <summary>
    /// Each game's meters: its plays, the money played on it and the money it paid (held in
    /// pence). Return goes back to the menu.
    /// </summary>
    public class GameMeters : KioskModule
    {
        private readonly ListView list;

        public GameMeters(IController controller)
            : base(controller, "Game Meters")
        {
            list = AddList("Game", "Plays", "Played", "Won");
            AddReturnButton("Menu");
        }

        public override void Start(object target)
        {
            list.Items.Clear();
            foreach (ContentItem item in Core.Instance.Content.ContentItems)
            {
                ListViewItem row = new ListViewItem(item.Title);
                row.SubItems.Add(item.Plays.ToString());
                row.SubItems.Add(string.Format("{0:C}", item.Vtp / 100m));
                row.SubItems.Add(string.Format("{0:C}", item.Vtw / 100m));
                list.Items.Add(row);
            }
        }
    }
}
