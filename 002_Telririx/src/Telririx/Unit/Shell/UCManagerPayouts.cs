using System.Windows.Forms;

namespace Telririx.Unit.Shell
{
    /// <summary>
    /// The last payouts from the event log, newest first: the amount asked for and the amount
    /// paid.
    /// </summary>
    public class UCManagerPayouts : UCManagerModule
    {
        private const int Payouts = 10;

        private readonly ListView list;

        public UCManagerPayouts(UCManagerMode ucMain)
            : base(ucMain, "Payout History")
        {
            list = AddList("When", "Requested", "Paid");
        }

        public override void Start(object target)
        {
            foreach (CoreEventLogItem item in core.CoreEventLog.GetEventsForLastPayouts(Payouts))
            {
                // PAYOUT,<requested>|<paid>, as the heartbeat reads it.
                string[] amounts = item.data.Substring(item.data.IndexOf(',') + 1).Split('|');
                int requested, paid;
                if (amounts.Length == 2 && int.TryParse(amounts[0], out requested) && int.TryParse(amounts[1], out paid))
                {
                    list.Items.Add(new ListViewItem(new[] { item.timestamp, string.Format("{0:C}", requested / 100m), string.Format("{0:C}", paid / 100m) }));
                }
            }
        }
    }
}
