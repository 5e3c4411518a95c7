/*
 * Shows one list row per item store from the core's store manager, with its name, maximum and
 * current item counts, and keeps the counts current while running. Start adds the rows and
 * subscribes to each store's change event, and End unsubscribes those same stores. Rows are keyed
 * by the store Id as text, which is how the change handler and UpdateControls find the row to
 * update. Store events may arrive on other threads, so the handler moves itself onto the UI thread
 * before touching the list.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Shell
{
    public class UCCashStoreViewer : UserControl, IModule
    {
        private Core core;

        private IContainer components;
        private ListView listViewItemStores;
        private ColumnHeader columnHeaderName;
        private ColumnHeader columnHeaderMaxItems;
        private ColumnHeader columnHeaderNumItems;
        private ColumnHeader columnHeaderValItems;

        public UCCashStoreViewer(Core core)
        {
            InitializeComponent();
            Dock = DockStyle.Fill;
            this.core = core;
        }

        public void Start(Object target)
        {
            foreach (IItemStore itemStore in core.ItemStoreManager.ItemStores)
            {
                // The key is the Id as text, and later lookups use that key; if two stores share
                // an Id, the lookup returns the first matching row.
                ListViewItem item = listViewItemStores.Items.Add(itemStore.Id.ToString(), itemStore.Name, (String) null);
                item.SubItems.Add(itemStore.MaxItems.ToString());
                item.SubItems.Add(itemStore.NumItems.ToString());
                itemStore.ItemStoreChanged += itemStore_ItemStoreChanged;
            }
        }

        public void End()
        {
            foreach (IItemStore itemStore in core.ItemStoreManager.ItemStores)
            {
                ((ItemStore) itemStore).ItemStoreChanged -= itemStore_ItemStoreChanged;
            }
        }

        private void itemStore_ItemStoreChanged(Object sender, EventArgs e)
        {
            // Invoke runs this handler again on the control's thread and waits for it, and the
            // return stops the first call from touching the list off-thread.
            if (InvokeRequired)
            {
                Invoke(new EventHandler(itemStore_ItemStoreChanged), new[] {sender, e});
                return;
            }

            IItemStore itemStore = (IItemStore) sender;
            // The key lookup gives null when no row has that key, for example a store that was not
            // listed when Start ran.
            ListViewItem item = listViewItemStores.Items[itemStore.Id.ToString()];
            if (item != null)
            {
                // Subitem 0 is the name, so indexes 1 and 2 follow the MaxItems and NumItems
                // columns.
                item.SubItems[1].Text = itemStore.MaxItems.ToString();
                item.SubItems[2].Text = itemStore.NumItems.ToString();
            }
        }

        /// <summary>
        /// Refreshes every listed row from the stores' current values in one pass, the same way the
        /// change handler refreshes a single row.
        /// </summary>
        private void UpdateControls()
        {
            foreach (ItemStore itemStore in core.ItemStoreManager.ItemStores)
            {
                ListViewItem item = listViewItemStores.Items[itemStore.Id.ToString()];
                if (item != null)
                {
                    item.SubItems[1].Text = itemStore.MaxItems.ToString();
                    item.SubItems[2].Text = itemStore.NumItems.ToString();
                }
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
            listViewItemStores = new ListView();
            columnHeaderName = new ColumnHeader();
            columnHeaderMaxItems = new ColumnHeader();
            columnHeaderNumItems = new ColumnHeader();
            columnHeaderValItems = new ColumnHeader();
            SuspendLayout();
            // 
            // listViewItemStores
            // 
            listViewItemStores.Columns.AddRange(new[] {columnHeaderName, columnHeaderMaxItems, columnHeaderNumItems, columnHeaderValItems});
            listViewItemStores.Dock = DockStyle.Fill;
            listViewItemStores.Location = new Point(0, 0);
            listViewItemStores.Name = "listViewItemStores";
            listViewItemStores.Size = new Size(445, 372);
            listViewItemStores.TabIndex = 55;
            listViewItemStores.UseCompatibleStateImageBehavior = false;
            listViewItemStores.View = View.Details;
            // 
            // columnHeaderName
            // 
            columnHeaderName.Text = "Name";
            columnHeaderName.Width = 97;
            // 
            // columnHeaderMaxItems
            // 
            columnHeaderMaxItems.Text = "MaxItems";
            columnHeaderMaxItems.Width = 100;
            // 
            // columnHeaderNumItems
            // 
            columnHeaderNumItems.Text = "NumItems";
            columnHeaderNumItems.Width = 158;
            // 
            // columnHeaderValItems
            // 
            columnHeaderValItems.Text = "ValItems";
            // 
            // UCCashStoreViewer
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(listViewItemStores);
            Name = "UCCashStoreViewer";
            Size = new Size(445, 372);
            ResumeLayout(false);
        }
    }
}
