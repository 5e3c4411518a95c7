namespace Telririx.Unit.Shell.Interfaces
{
    /// <summary>
    /// An item taken in by an acceptor: what an escrowed item carries, and whether it went to the
    /// dispenser's float.
    /// </summary>
    public class ItemAcceptedArgs : ItemEscrowedArgs
    {
        public bool WentToDispenserFloat { get; set; }

        public ItemAcceptedArgs(IDevice device, int itemId)
            : base(device, itemId)
        {
        }
    }
}
