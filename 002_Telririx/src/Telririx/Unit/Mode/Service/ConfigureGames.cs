/*
 * Lists every content item with whether it is enabled and the caption of its active configuration,
 * and edits the selected item in place. Both buttons go through Change, which applies the edit,
 * saves the content settings at once and redraws only that row. With no row selected, nothing
 * happens.
 */
using System;
using System.Windows.Forms;
using Telririx.Unit.Mode.Library.Kiosk;
using Telririx.Unit.Shell;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Mode.Service
{
    /// <summary>
    /// The games: Enable/Disable turns the selected game on or off, Change Config moves it to its
    /// next configuration; each change is kept at once. Return goes back to Config.
    /// </summary>
    public class ConfigureGames : KioskModule
    {
        private readonly ListView list;

        public ConfigureGames(IController controller)
            : base(controller, "Configure Games")
        {
            list = AddList("Game", "Enabled", "Config");
            list.Columns[2].Width = 300;
            AddReturnButton("Config");
            AddButton("Change Config", (s, e) => Change(NextConfig));
            AddButton("Enable/Disable", (s, e) => Change(item => item.Enabled = !item.Enabled));
        }

        public override void Start(object target)
        {
            list.Items.Clear();
            foreach (ContentItem item in Core.Instance.Content.ContentItems)
            {
                ListViewItem row = new ListViewItem(item.Title);
                // The item itself is kept on the row, so an edit changes the live content item.
                row.Tag = item;
                row.SubItems.Add(string.Empty);
                row.SubItems.Add(string.Empty);
                list.Items.Add(row);
                Show(row);
            }
        }

        private static void NextConfig(ContentItem item)
        {
            if (item.ConfigItems.Count > 0)
            {
                // IndexOf gives -1 when the active config is not in the list or is not a
                // ContentConfigItem, so the first config is picked; with 3 configs and index 2
                // active, (2 + 1) % 3 = 0 wraps to the first.
                int next = (item.ConfigItems.IndexOf(item.ActiveConfigItem as ContentConfigItem) + 1) % item.ConfigItems.Count;
                item.SetActiveConfig(item.ConfigItems[next].Id);
            }
        }

        private void Change(Action<ContentItem> change)
        {
            if (list.SelectedItems.Count == 0)
            {
                return;
            }

            change((ContentItem)list.SelectedItems[0].Tag);
            Core.Instance.Content.SaveContentSettings();
            Show(list.SelectedItems[0]);
        }

        private static void Show(ListViewItem row)
        {
            ContentItem item = (ContentItem)row.Tag;
            ContentConfigItem config = item.ActiveConfigItem as ContentConfigItem;
            row.SubItems[1].Text = item.Enabled ? "Yes" : "No";
            // The config column is empty when the active config is not a ContentConfigItem.
            row.SubItems[2].Text = config == null ? string.Empty : config.Caption;
        }
    }
}
