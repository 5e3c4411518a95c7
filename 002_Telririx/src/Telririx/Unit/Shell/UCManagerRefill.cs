/*
 * Start lists every item store with its count and max, and tags each row with its store; keypad
 * keys edit the count typed into countLabel. Set Count applies that count to the selected store
 * and relists the stores. The value of a store's items comes from the first dispenser item that
 * uses the store; with no such item it is 0, so nothing is metered and the store's value becomes
 * 0.
 */
using System.Linq;
using System.Windows.Forms;
using Telririx.Unit.Shell.Interfaces;
using Telririx.Unit.UserControls;

namespace Telririx.Unit.Shell
{
    /// <summary>
    /// Refills a cash store by count: pick the store, key in how many items it now holds, Set
    /// Count. Items added to a store that a dispenser pays from count on the refill meter.
    /// </summary>
    public class UCManagerRefill : UCManagerModule
    {
        private readonly ListView list;
        private readonly Label countLabel;
        private readonly Keypad keypad;

        public UCManagerRefill(UCManagerMode ucMain)
            : base(ucMain, "Refill")
        {
            keypad = new Keypad();
            keypad.Dock = DockStyle.Right;
            keypad.Width = 270;
            keypad.Clicked += (s, e) => Key(keypad.LastKey());
            list = AddList("Store", "Count", "Max");
            panelMain.Controls.Add(keypad);
            countLabel = AddLabel("countLabel", DockStyle.Bottom);
            // The list is brought to the front of the z-order, so docking lays it out after the
            // keypad and the count label.
            list.BringToFront();
            AddButton("Set Count", (s, e) => SetCount());
        }

        public override void Start(object target)
        {
            list.Items.Clear();
            foreach (IItemStore store in core.ItemStoreManager.ItemStores)
            {
                list.Items.Add(new ListViewItem(new[] { store.Name, store.NumItems.ToString(), store.MaxItems.ToString() }) { Tag = store });
            }
            countLabel.Text = string.Empty;
        }

        private void Key(string key)
        {
            if (Keypad.IsDeleteKey(key))
                countLabel.Text = countLabel.Text.Length > 0 ? countLabel.Text.Substring(0, countLabel.Text.Length - 1) : string.Empty;
            else if (key == Keypad.ClearKey)
                countLabel.Text = string.Empty;
            else
                countLabel.Text += key;
        }

        private void SetCount()
        {
            int count;
            // Nothing happens when no row is selected or the count is empty or not a number.
            if (list.SelectedItems.Count == 0 || !int.TryParse(countLabel.Text, out count))
                return;

            IItemStore store = (IItemStore)list.SelectedItems[0].Tag;
            DispenserItem item = core.IO.Devices.OfType<IDispenser>().SelectMany(d => d.DispenserItems).FirstOrDefault(i => i.ItemStore == store);
            int value = item == null ? 0 : item.Value;
            // Only an increase is metered. With 10 items of 100p in a store and a new count of 25,
            // RefillAdd gets 15 × 100 = 1500. A lower count meters nothing.
            if (count > store.NumItems && value > 0)
            {
                core.Blackbox.RefillAdd((count - store.NumItems) * value);
                core.Blackbox.Save();
            }
            store.ValItems = count * value;
            core.ItemStoreManager.SetItemStore(store, count, count * value);
            Start(null);
        }
    }
}
