namespace Telririx.Unit.Shell.Interfaces
{
    /// <summary>
    /// An item held in escrow, waiting for AcceptItem or ReturnItem; Value is in pence and Path the
    /// route it takes.
    /// </summary>
    public class ItemEscrowedArgs
    {
        public IDevice Device { get; set; }

        public int ItemId { get; set; }

        public AcceptorItemType Type { get; set; }

        public decimal Value { get; set; }

        public int Path { get; set; }

        public string Barcode { get; set; }

        public ItemEscrowedArgs(IDevice device, int itemId)
        {
            this.Device = device;
            this.ItemId = itemId;
        }
    }
}
