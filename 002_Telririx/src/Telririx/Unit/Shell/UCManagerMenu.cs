/*
 * Shows the manager menu as a module hosted by UCManagerMode, whose core supplies the unit id
 * shown in the header. Each button asks the host to swap in another module with a null target.
 * Exit ends the whole manager mode with MATCHINPUTS.
 */
using System;
using System.Windows.Forms;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Shell
{
    public partial class UCManagerMenu : UserControl, IModule
    {
        UCManagerMode ucMain;
        Core core;

        public UCManagerMenu(UCManagerMode ucMain)
        {
            this.ucMain = ucMain;
            core = ucMain.GetCore();



            InitializeComponent();
            Dock = DockStyle.Fill;
        }

        /// <summary>
        /// Only sets the header text. The target is ignored, and End has nothing to release.
        /// </summary>
        public void Start(object target)
        {
            labelTitle.Text = "Manager Mode";
            labelUnitId.Text = core.UnitId;
        }

        public void End()
        {

        }

        private void UCManagerMenu_Resize(object sender, EventArgs e)
        {
            // Centres both header labels in the client width. For example, a 700-wide control and
            // a 159-wide title give Left = 270.
            labelTitle.Left = (ClientSize.Width - labelTitle.Width) / 2;
            labelUnitId.Left = (ClientSize.Width - labelUnitId.Width) / 2;
        }

        private void buttonExit_Click(object sender, EventArgs e)
        {
            // Ends the host itself rather than switching module, passing MATCHINPUTS as the next
            // mode.
            ucMain.End(ModeSetting.MATCHINPUTS);
        }

        private void buttonRefill_Click(object sender, EventArgs e)
        {
            ucMain.ChangeModuleMode(UCManagerMode.ModuleMode.Refill, null);
        }

        private void buttonVolume_Click(object sender, EventArgs e)
        {
            ucMain.ChangeModuleMode(UCManagerMode.ModuleMode.Volume, null);
        }

        private void payoutsButton_Click(object sender, EventArgs e)
        {
            ucMain.ChangeModuleMode(UCManagerMode.ModuleMode.Payouts, null);

        }

        private void playsButton_Click(object sender, EventArgs e)
        {
            ucMain.ChangeModuleMode(UCManagerMode.ModuleMode.Plays, null);
        }

        private void handpayButton_Click(object sender, EventArgs e)
        {
            ucMain.ChangeModuleMode(UCManagerMode.ModuleMode.Handpay, null);
        }

        private void ticketHistoryButton_Click(object sender, EventArgs e)
        {
            ucMain.ChangeModuleMode(UCManagerMode.ModuleMode.Tickets, null);
        }
    }
}
