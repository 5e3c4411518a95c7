/*
 * Start reads the unsettled IOU from the IOU manager and shows it, enabling Recredit only when
 * there is one; Recredit settles the IOU and reruns Start, so the screen then shows the next
 * unsettled IOU or none.
 */
using System.Windows.Forms;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Shell
{
    /// <summary>
    /// The payout that failed, kept as an IOU until it is settled: Recredit puts its amount back
    /// on the player's credit, to be collected again.
    /// </summary>
    public class UCManagerPayoutFailure : UCManagerModule
    {
        private readonly Label amountLabel;
        private readonly Label promptLabel;
        private readonly Button recreditButton;

        public UCManagerPayoutFailure(UCManagerMode ucMain)
            : base(ucMain, "Payout Failure")
        {
            promptLabel = AddLabel("promptLabel", DockStyle.Top);
            amountLabel = AddLabel("amountLabel", DockStyle.Top);
            recreditButton = AddButton("Recredit", (s, e) => Recredit());
        }

        public override void Start(object target)
        {
            // A null IOU means there is nothing to settle, and the disabled button keeps Recredit
            // from running.
            Iou iou = core.IouManager.GetUnsettledIou();
            if (iou == null)
            {
                amountLabel.Text = string.Empty;
                promptLabel.Text = "No payout failure to settle";
                recreditButton.Enabled = false;
            }
            else
            {
                // IOU amounts are kept in pence, so 1250 shows as 12.50 in the current culture's
                // currency format.
                amountLabel.Text = string.Format("Unpaid {0:C} ({1}) at {2:g}", iou.Amount / 100m, iou.MoneyType, iou.WhenCreated.LocalDateTime);
                promptLabel.Text = "Press 'Recredit' to give the amount back to the player";
                recreditButton.Enabled = true;
            }
        }

        private void Recredit()
        {
            core.IouManager.SettleCurrentIou(SettlementType.Recredit);
            // Start rewrites promptLabel, so the settled message has to be set after it.
            Start(null);
            promptLabel.Text = "Settled. The amount is on the credit";
        }
    }
}
