using System.Collections.Generic;

namespace Telririx.Unit.Shell.Interfaces
{
    /// <summary>
    /// Cash-out tickets: issued on a collect, validated and redeemed when one is fed back in, kept
    /// locally or with the Playsafe TITO service as the payout type says.
    /// </summary>
    public interface ITicketManager
    {
        void Initialise(string payoutType);
        TicketTransaction IssueTicket(string unitId, decimal amount);
        bool TicketPrintComplete(TicketTransaction ticketTransaction);
        bool TicketPrintFailed(TicketTransaction ticketTransaction);
        ValidateBarcodeResponse ValidateBarcode(string barcode);
        RedeemBarcodeResponse RedeemBarcode(string barcode);
        List<TicketTransaction> GetLastTickets(int qty);
    }
}
