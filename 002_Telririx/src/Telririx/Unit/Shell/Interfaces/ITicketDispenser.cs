namespace Telririx.Unit.Shell.Interfaces
{
    /// <summary>
    /// A ticket printer driver; the int results are 1 on success.
    /// </summary>
    public interface ITicketDispenser
    {
        int Open(string port, string setup);

        long PortState();

        int ReadStatus(TicketDispenserStatus status);

        int Print(CashoutVoucher voucher);
    }
}
