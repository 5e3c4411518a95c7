// Stand-in for the hardware inventory structure of the Quixant vendor .NET wrapper (InvokeLibQxt).
// Qxi200 reads driver_product and driver_version to build its Version string.
namespace InvokeLibQxt
{
    /// <summary>
    /// What qxt_hw_inventory reports about the board's driver.
    /// </summary>
    public struct hw_inventory
    {
        public int driver_product;
        public int driver_version;
    }
}
