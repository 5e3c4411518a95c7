namespace Telririx.Unit.Shell.Interfaces
{
    /// <summary>
    /// One item paid out by a dispenser.
    /// </summary>
    public class ItemDispensedArgs
    {
        public IDevice Device { get; set; }

        public int ItemId { get; set; }

        public decimal Value { get; set; }

        public int Path { get; set; }

        public ItemDispensedArgs(IDevice device, int itemId)
        {
            this.Device = device;
            this.ItemId = itemId;
        }
    }
}
