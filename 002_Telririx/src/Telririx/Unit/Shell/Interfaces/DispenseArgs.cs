namespace Telririx.Unit.Shell.Interfaces
{
    /// <summary>
    /// What to pay: Data is the amount in pence (9999 empties the store), a CashoutVoucher for a
    /// ticket printer, or text for a serial printer.
    /// </summary>
    public class DispenseArgs
    {
        public object Dispenser;

        public int itemId;

        public object Data;

        public int Flags;
    }
}
