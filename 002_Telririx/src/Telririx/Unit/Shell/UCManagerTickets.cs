/*
 * Fills a four-column list with the ticket manager's last ten tickets when the module starts, one
 * row each: issue time in local time, amount as currency, validation number, and Yes or No for
 * redemption.
 */
using System.Windows.Forms;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Shell
{
    /// <summary>
    /// The last tickets, newest first: when issued, the amount, the validation number and whether
    /// it was redeemed.
    /// </summary>
    public class UCManagerTickets : UCManagerModule
    {
        private const int Tickets = 10;

        private readonly ListView list;

        public UCManagerTickets(UCManagerMode ucMain)
            : base(ucMain, "Ticket History")
        {
            list = AddList("When", "Amount", "Validation No", "Redeemed");
        }

        public override void Start(object target)
        {
            foreach (TicketTransaction ticket in core.TicketManager.GetLastTickets(Tickets))
            {
                // Null entries among the returned tickets are skipped, so they add no empty rows.
                if (ticket != null)
                {
                    list.Items.Add(new ListViewItem(new[] { ticket.WhenIssued.ToLocalTime().ToString(), string.Format("{0:C}", ticket.Amount), ticket.ValidationNo, ticket.IsRedeemed ? "Yes" : "No" }));
                }
            }
        }
    }
}
