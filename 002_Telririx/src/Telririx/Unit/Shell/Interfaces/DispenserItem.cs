namespace Telririx.Unit.Shell.Interfaces
{
    /// <summary>
    /// One denomination a dispenser pays, counted in its item store.
    /// </summary>
    public class DispenserItem
    {
        public DispenserItemType Type { get; set; }

        public int Id { get; set; }

        public int Value { get; set; }

        public IItemStore ItemStore { get; set; }

        public DispenserItem(DispenserItemType type, int id, int value, IItemStore itemStore)
        {
            this.Type = type;
            this.Id = id;
            this.Value = value;
            this.ItemStore = itemStore;
        }
    }
}
