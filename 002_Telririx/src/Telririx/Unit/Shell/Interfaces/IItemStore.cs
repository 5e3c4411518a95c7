using System;

namespace Telririx.Unit.Shell.Interfaces
{
    /// <summary>
    /// Count and value of the items in one store, e.g. a hopper or a cash box.
    /// </summary>
    public interface IItemStore
    {
        event EventHandler ItemStoreChanged;

        int Id { get; }

        string Name { get; }

        bool Refloated { get; set; }

        int MaxItems { get; set; }

        int NumItems { get; set; }

        int ValItems { get; set; }

        void Clear();

        void SetItems(ItemType itemType, int numItems, int totalValue);

        void AddItems(ItemType itemType, int numItems, int totalValue);

        void AddItems(int numItems, int valItems);

        void SubItems(int numItems, int valItems);

        void Save();

        void Load();

        ItemTypeStore GetItemTypeStoreByValue(int value);
    }
}
