/*
 * Manages item stores: creating them with a capacity, adding, subtracting or setting their
 * contents, changing limits, and raising a change event.
 */
using System;
using System.Collections.Generic;

namespace Telririx.Unit.Shell.Interfaces
{
  public interface IItemStoreManager
  {
    event EventHandler ItemStoreChanged;

    List<IItemStore> ItemStores { get; }

    IItemStore CreateItemStore(int id, string name, int maxItems);

    /// <summary>
    /// Add, subtract and set each take an item count and a value together.
    /// </summary>
    void AddItemStore(IItemStore itemStore, int numItems, int valItems);

    void SubItemStore(IItemStore itemStore, int numItems, int valItems);

    void SetItemStore(IItemStore itemStore, int numItems, int valItems);

    void SetItemStoreLimit(IItemStore itemStore, int maxItems);
  }
}
