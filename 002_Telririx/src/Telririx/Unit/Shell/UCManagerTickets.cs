using System.Windows.Forms;

namespace Telririx.Unit.Shell
{
    /// <summary>
    /// The last tickets printed.
    /// </summary>
    public class UCManagerTickets : UCManagerModule
    {
        private readonly Label promptLabel;

        public UCManagerTickets(UCManagerMode ucMain)
            : base(ucMain, "Ticket History")
        {
            promptLabel = AddLabel("promptLabel", DockStyle.Top);
        }

        public override void Start(object target)
        {
            promptLabel.Text = "No ticket printer on this unit";
        }
    }
}
