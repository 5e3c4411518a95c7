/*
 * Creates item stores, keeps them in a list, and wraps each change to a store so the manager
 * raises its own ItemStoreChanged afterwards, with the store as sender. That event fires after
 * every wrapped call, even when the store saw no change, and is separate from each store's own
 * event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Shell
{
    public class ItemStoreManager : IItemStoreManager
    {
        private Core core;
        public List<IItemStore> ItemStores { get; protected set; }

        public event EventHandler ItemStoreChanged;

        public ItemStoreManager()
        {
            core = Core.Instance;
            ItemStores = new List<IItemStore>();
        }

        private void RaiseItemStoreChanged(IItemStore itemStore)
        {
            if (ItemStoreChanged != null)
            {
                ItemStoreChanged(itemStore, EventArgs.Empty);
            }
        }

        public IItemStore CreateItemStore(int id, string name, int maxItems)
        {
            // The store's file is named from its id under the shell variables root, and the
            // ItemStore constructor reads it at once. The list does not check ids, so two stores
            // with the same id would share one file.
            IItemStore itemStore = new ItemStore(Path.Combine(core.Paths.ShellVarsRoot, String.Format("is_{0}.nvr", id)), id, name, maxItems);
            
            ItemStores.Add(itemStore);

            return itemStore;
        }

        public void SetItemStoreLimit(IItemStore itemStore, int maxItems)
        {
            itemStore.MaxItems = maxItems;
            RaiseItemStoreChanged(itemStore);
        }

        /// <summary>
        /// The event is raised even when the count did not change.
        /// </summary>
        public void SetItemStore(IItemStore itemStore, int numItems, int valItems)
        {
            // The value is set first and silently, so it is already current if the count setter
            // raises the store's own event.
            itemStore.ValItems = valItems;
            itemStore.NumItems = numItems;
            RaiseItemStoreChanged(itemStore);
        }

        public void AddItemStore(IItemStore itemStore, int numItems, int valItems)
        {
            itemStore.AddItems(numItems, valItems);
            RaiseItemStoreChanged(itemStore);
        }

        public void SubItemStore(IItemStore itemStore, int numItems, int valItems)
        {
            itemStore.SubItems(numItems, valItems);
            RaiseItemStoreChanged(itemStore);
        }

        public void ClearItemStore(IItemStore itemStore)
        {
            itemStore.Clear();
            RaiseItemStoreChanged(itemStore);
        }
    }
}
