/*
 * Keeps a count and a total value of stored items, split into up to 32 per-type slots, and saves
 * the two totals to a small binary file. The constructor builds the empty slots and then loads the
 * totals from disk, so per-type slots always start empty while the totals survive restarts.
 * SetItems and the typed AddItems update a slot and the totals, while the count-only AddItems and
 * SubItems touch just the totals. Count-changing methods raise ItemStoreChanged; Clear, Load and
 * the ValItems, MaxItems and Refloated setters do not.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.IO;

using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Shell
{
    public class ItemStore : IItemStore
    {
        /// <summary>
        /// Fixed slot count. A slot whose ItemTypeId is 0 is treated as free, and once all are
        /// claimed no new item type can be recorded.
        /// </summary>
        private const int MaxItemTypeStores = 32;
        private readonly ItemTypeStore[] ItemTypeStores;

        private string fileName;
        private int id;
        private string name;
        private int maxItems;
        private int numItems;
        private int valItems;
        private bool refloated;

        public event EventHandler ItemStoreChanged;

        [DllImport("kernel32.dll")]
        public static extern bool FlushFileBuffers(IntPtr hFile);

        public ItemStore(string fileName, int id, string name, int maxItems)
        {
            this.fileName = fileName;
            this.id = id;
            this.name = name;
            this.maxItems = maxItems;

            ItemTypeStores = new ItemTypeStore[MaxItemTypeStores];

            for (int i = 0; i < MaxItemTypeStores; i++)
            {
                ItemTypeStores[i] = new ItemTypeStore();
            }

            Load();
        }

        public int Id
        {
            get { return this.id; }
        }

        public string Name
        {
            get { return this.name; }
        }

        public bool Refloated
        {
            get { return this.refloated; }
            set { this.refloated = value; }
        }

        public int MaxItems
        {
            get { return this.maxItems; }
            set { this.maxItems = value; }
        }

        public int ValItems
        {
            get { return this.valItems; }
            set { this.valItems = value; }
        }

        public int NumItems
        {
            get { return this.numItems; }
            set
            {
                // Raises the event only when the count actually changes; setting the same value is
                // silent.
                if (value != this.numItems)
                {
                    this.numItems = value;

                    RaiseChanged();
                }
            }
        }

        /// <summary>
        /// Resets the totals and every slot's count and value but keeps each slot's item type, and
        /// raises no event.
        /// </summary>
        public void Clear()
        {
            numItems = 0;
            valItems = 0;

            Array.ForEach(ItemTypeStores, itemTypeStore =>
            {
                itemTypeStore.NumItems = 0;
                itemTypeStore.TotalValue = 0;
            });
        }

        public void SetItems(ItemType itemType, int numItems, int totalValue)
        {
            if (itemType == null)
            {
                return;
            }

            // The slot is overwritten rather than added to, so the totals are rebuilt from every
            // slot below. Totals added through the count-only AddItems are dropped by this
            // rebuild. For example, slots holding 3 and 2 items give numItems 5.
            SetItemTypeStore(itemType, numItems, totalValue);

            this.numItems = 0;
            this.valItems = 0;

            Array.ForEach(ItemTypeStores,  itemTypeStore =>
            {
                this.numItems += itemTypeStore.NumItems;
                this.valItems += itemTypeStore.TotalValue;
            });

            RaiseChanged();
        }

        public void AddItems(ItemType itemType, int numItems, int totalValue)
        {
            if (itemType == null)
            {
                return;
            }

            // Zero or negative counts are ignored entirely, value included, so nothing is recorded
            // and no event fires.
            if (numItems > 0)
            {
                this.numItems += numItems;
                this.valItems += totalValue;

                AddToItemTypeStore(itemType, numItems, totalValue);

                RaiseChanged();
            }
        }

        /// <summary>
        /// Updates only the totals, never a per-type slot, and applies each argument only when it
        /// is positive.
        /// </summary>
        public void AddItems(int numItems, int valItems)
        {
            bool changed = false;

            if (numItems > 0)
            {
                this.numItems += numItems;
                changed = true;
            }

            if (valItems > 0)
            {
                this.valItems += valItems;
                changed = true;
            }

            if (changed)
            {
                RaiseChanged();
            }
        }

        public void SubItems(int numItems, int valItems)
        {
            bool changed = false;

            // Subtraction clamps at zero: with 5 items held, removing 8 leaves 0 rather than -3.
            // Non-positive arguments are skipped.
            if (numItems > 0)
            {
                if (this.numItems >= numItems)
                {
                    this.numItems -= numItems;
                }
                else
                {
                    this.numItems = 0;
                }
                changed = true;
            }

            if (valItems > 0)
            {
                if (this.valItems >= valItems)
                {
                    this.valItems -= valItems;
                }
                else
                {
                    this.valItems = 0;
                }

                changed = true;
            }

            if (changed)
            {
                RaiseChanged();
            }
        }

        private void RaiseChanged()
        {
            if (ItemStoreChanged != null)
            {
                ItemStoreChanged(this, EventArgs.Empty);
            }
        }

        #region Save and load from file

        /// <summary>
        /// Writes two Int32 values, count then value, 8 bytes in all. It overwrites the file and
        /// forces it to disk before closing.
        /// </summary>
        public void Save()
        {
            Trace.WriteLine(String.Format("{0} save to {1}", id, fileName), "ItemStore");

            // File.Create truncates any existing file, so only the two totals remain on disk;
            // per-type slots are not saved.
            FileStream fs = File.Create(this.fileName);
            BinaryWriter bw = new BinaryWriter(fs);

            bw.Write((Int32)numItems);
            bw.Write((Int32)valItems);

            fs.Flush(true);

            bw.Close();
            fs.Close();
        }

        public void Load()
        {
            Trace.WriteLine(String.Format("{0} load from {1}", id, fileName), "ItemStore");

            // Totals are reset first, so a missing file leaves the store at zero.
            numItems = 0;
            valItems = 0;

            if (File.Exists(this.fileName))
            {
                FileStream fs = File.OpenRead(this.fileName);
                BinaryReader br = new BinaryReader(fs);

                try
                {
                    numItems = br.ReadInt32();

                    // A four-byte file holds only the count and leaves the value at 0. With 5 to 7
                    // bytes, the second read runs past the end and throws, and the catch resets
                    // both totals to 0. A file shorter than four bytes ends the same way.
                    if (fs.Position < fs.Length)
                    {
                        valItems = br.ReadInt32();
                    }
                }
                catch
                {
                    numItems = 0;
                    valItems = 0;
                }

                br.Close();
                fs.Close();
            }
        }
        #endregion

        public ItemTypeStore GetItemTypeStoreByValue(int value)
        {
            // Resolves the value to an item type using the fixed currency code and returns the
            // slot holding that type, or null when no slot has claimed it.
            ItemType itemType = ItemService.FindByValue(value, "GBP");

            return Array.Find(ItemTypeStores, a => a.ItemTypeId == itemType.Id);
        }


        private void SetItemTypeStore(ItemType itemType, int quantity, int totalValue)
        {
            Trace.WriteLine(String.Format("SetItemTypeStore: Name={0}, quantity={1}, totalValue={2}", itemType.Name, quantity, totalValue));

            // Looks for the type's own slot first, then claims the first free one, storing the
            // type id and its unit value.
            ItemTypeStore itemTypeStore = Array.Find(ItemTypeStores, a => a.ItemTypeId == itemType.Id);

            if (itemTypeStore == null)
            {
                Trace.WriteLine(String.Format("ItemType not found in store: {0}", itemType));
                // allocate next slot
                itemTypeStore = Array.Find(ItemTypeStores, a => a.ItemTypeId == 0);

                if (itemTypeStore == null)
                {
                    Trace.WriteLine("Could not allocate ItemType within ItemTypeStore");
                    // With all 32 slots taken, the call is logged and dropped, but SetItems still
                    // goes on to rebuild the totals and raise its event.
                    return;
                }

                itemTypeStore.ItemTypeId = itemType.Id;
                itemTypeStore.ItemValue = itemType.Value;
            }

            itemTypeStore.NumItems = quantity;
            itemTypeStore.TotalValue = totalValue;

            Trace.WriteLine(String.Format("ItemTypeStore {0}: NumItems: {1}, TotalValue: {2}", itemTypeStore.ItemTypeId, itemTypeStore.NumItems, itemTypeStore.TotalValue));
        }

        private void AddToItemTypeStore(ItemType itemType, int quantity, int totalValue)
        {
            Trace.WriteLine(String.Format("AddToItemTypeStore: Name={0}, quantity={1}, totalValue={2}", itemType.Name, quantity, totalValue));

            ItemTypeStore itemTypeStore = Array.Find(ItemTypeStores, a => a.ItemTypeId == itemType.Id);

            if (itemTypeStore == null)
            {
                Trace.WriteLine(String.Format("ItemType not found in store: {0}", itemType));
                // allocate next slot
                itemTypeStore = Array.Find(ItemTypeStores, a => a.ItemTypeId == 0);

                if (itemTypeStore == null)
                {
                    Trace.WriteLine("Could not allocate ItemType within ItemTypeStore");
                    return;
                }

                itemTypeStore.ItemTypeId = itemType.Id;
                itemTypeStore.ItemValue = itemType.Value;

            }

            // Adds to whatever the slot already holds, unlike SetItemTypeStore, which replaces it.
            itemTypeStore.NumItems += quantity;
            itemTypeStore.TotalValue += totalValue;

            Trace.WriteLine(String.Format("ItemTypeStore {0}: NumItems: {1}, TotalValue: {2}", itemTypeStore.ItemTypeId, itemTypeStore.NumItems, itemTypeStore.TotalValue));
        }
    }
}
