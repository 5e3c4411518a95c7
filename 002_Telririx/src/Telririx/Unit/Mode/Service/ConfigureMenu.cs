/*
 * Edits a copy of the current game menu, one row per menu item across all pages, moving the
 * selected item to its next option. Start takes a fresh clone on each visit. OK hands the edited
 * copy to UpdateConfiguredMenu, while Cancel just leaves it, and the next Start replaces it.
 */
using System;
using System.Windows.Forms;
using Telririx.Unit.Mode.Library.Kiosk;
using Telririx.Unit.Shell.Interfaces;
using Menu = Telririx.Unit.Shell.Interfaces.Menu;
using MenuItem = Telririx.Unit.Shell.Interfaces.MenuItem;

namespace Telririx.Unit.Mode.Service
{
    /// <summary>
    /// The game menu's items, each with the option (game) it offers; Change Option moves the
    /// selected item to its next option. OK keeps the edited menu, Cancel drops it; both go back
    /// to Config.
    /// </summary>
    public class ConfigureMenu : KioskModule
    {
        private readonly ListView list;
        private Menu menu;

        public ConfigureMenu(IController controller)
            : base(controller, "Configure Menu")
        {
            list = AddList("Page", "Item", "Option");
            // There is no Return button; Cancel is the way back and is rightmost, with OK and
            // Change Option to its left.
            AddButton("Cancel", (s, e) => controller.ChangeView("Config", null));
            AddButton("OK", (s, e) => Save());
            AddButton("Change Option", (s, e) => NextOption());
        }

        public override void Start(object target)
        {
            menu = shell.MenuManager.CloneCurrentMenu();
            list.Items.Clear();
            foreach (MenuPage page in menu.MenuPages)
            {
                foreach (MenuItem item in page.MenuItems)
                {
                    ListViewItem row = new ListViewItem(page.Id);
                    row.Tag = item;
                    row.SubItems.Add(item.Title);
                    row.SubItems.Add(string.Empty);
                    list.Items.Add(row);
                    Show(row);
                }
            }
        }

        private void NextOption()
        {
            if (list.SelectedItems.Count == 0)
            {
                return;
            }

            MenuItem item = (MenuItem)list.SelectedItems[0].Tag;
            // FindIndex gives -1 when the item's selected id matches no option, so the press then
            // picks the first option.
            int selected = item.MenuItemOptions.FindIndex(o => o.Id == item.SelectedMenuItemOptionId);
            // The count check keeps the modulo from dividing by zero for an item with no options;
            // with 4 options and index 3 selected, (3 + 1) % 4 = 0 wraps to the first.
            if (item.MenuItemOptions.Count > 0)
            {
                item.SelectedMenuItemOptionId = item.MenuItemOptions[(selected + 1) % item.MenuItemOptions.Count].Id;
            }
            Show(list.SelectedItems[0]);
        }

        private void Save()
        {
            shell.MenuManager.UpdateConfiguredMenu(menu);
            controller.ChangeView("Config", null);
        }

        private static void Show(ListViewItem row)
        {
            MenuItem item = (MenuItem)row.Tag;
            MenuItemOption option = item.MenuItemOptions.Find(o => o.Id == item.SelectedMenuItemOptionId);
            row.SubItems[2].Text = option == null ? string.Empty : option.Title;
        }
    }
}
