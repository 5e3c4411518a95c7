namespace Telririx.Unit.Shell.Interfaces
{
    /// <summary>
    /// The items of one denomination in a store; ItemTypeId 0 marks a free slot.
    /// </summary>
    public class ItemTypeStore
    {
        public int ItemTypeId { get; set; }

        public int ItemValue { get; set; }

        public int NumItems { get; set; }

        public int TotalValue { get; set; }
    }
}
