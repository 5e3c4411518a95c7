using System.Windows.Forms;

namespace Telririx.Unit.Shell
{
    /// <summary>
    /// The last plays from the event log, newest first: the game, its stake and its win.
    /// </summary>
    public class UCManagerPlays : UCManagerModule
    {
        private const int Plays = 10;

        private readonly ListView list;

        public UCManagerPlays(UCManagerMode ucMain)
            : base(ucMain, "Play History")
        {
            list = AddList("When", "Game", "Stake", "Win");
        }

        public override void Start(object target)
        {
            foreach (CoreEventLogItem item in core.CoreEventLog.GetEventsForLastPlays(Plays))
            {
                // ENDPLAY,<play id>|<game>|<stake>|<win>, as the heartbeat reads it.
                string[] fields = item.data.Substring(item.data.IndexOf(',') + 1).Split('|');
                int stake, win;
                if (fields.Length >= 4 && int.TryParse(fields[2], out stake) && int.TryParse(fields[3], out win))
                {
                    list.Items.Add(new ListViewItem(new[] { item.timestamp, fields[1], string.Format("{0:C}", stake / 100m), string.Format("{0:C}", win / 100m) }));
                }
            }
        }
    }
}
