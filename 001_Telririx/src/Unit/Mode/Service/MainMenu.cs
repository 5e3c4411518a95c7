/*
 * Shows the service menu. Each button asks the controller passed to the constructor to switch to a
 * named view, and Exit asks the shell to revert the mode. The constructor caches the controller
 * and its Shell, Start fills the header labels from that shell, and the resize handler keeps both
 * header labels centred across the width.
 */
using System;
using System.Windows.Forms;

using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Mode.Service
{
    public partial class MainMenu : UserControl, IModule
    {
        IController controller;
        IShell shell;

        #region Constructors

        public MainMenu(IController controller)
        {
            InitializeComponent();

            // Filling the host means ClientSize.Width is the host's width, which the resize
            // handler uses to centre the labels.
            Dock = DockStyle.Fill;

            this.controller = controller;
            // The shell is read once, here. If the controller's Shell is still null at
            // construction, Start throws on shell.UnitId, so the host must receive its shell
            // before it builds this module.
            this.shell = controller.Shell;
        }

        #endregion

        #region IModeModule Members

        /// <summary>
        /// The target argument is ignored. The menu only refreshes the header text each time it is
        /// started.
        /// </summary>
        public void Start(object target)
        {
            labelTitle.Text = "Service Mode";
            labelUnitNo.Text = shell.UnitId;
        }

        public void End()
        {
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// With a client width of 800, the title (width 159) gets Left = (800 - 159) / 2 = 320 by
        /// integer division, and the unit label (width 155) gets Left = 322.
        /// </summary>
        private void UCMenu_Resize(object sender, EventArgs e)
        {
            labelTitle.Left = (ClientSize.Width - labelTitle.Width) / 2;
            labelUnitNo.Left = (ClientSize.Width - labelUnitNo.Width) / 2;
        }

        private void buttonExit_Click(object sender, EventArgs e)
        {
            // Leaves service mode entirely through the shell instead of switching views inside it.
            shell.RevertMode();
        }

        private void buttonInfo_Click(object sender, EventArgs e)
        {
            controller.ChangeView("Info", null);
        }

        private void buttonDemoMode_Click(object sender, EventArgs e)
        {
            shell.ChangeMode(ModeSetting.DEMO);
        }

        private void buttonPeripherals_Click(object sender, EventArgs e)
        {
            controller.ChangeView("Peripherals", null);
        }

        private void buttonConfig_Click(object sender, EventArgs e)
        {
            controller.ChangeView("Config", null);
        }

        private void buttonAccountancy_Click(object sender, EventArgs e)
        {
            // The Accountancy button maps to the "Meters" view name, not to a name matching its
            // caption.
            controller.ChangeView("Meters", null);
        }

        private void buttonUpdates_Click(object sender, EventArgs e)
        {
            controller.ChangeView("SoftwareUpdate", null);
        }

        private void buttonSystem_Click(object sender, EventArgs e)
        {
            controller.ChangeView("System", null);
        }

        private void setupButton_Click(object sender, EventArgs e)
        {
            controller.ChangeView("SetUp", null);
        }

        private void buttonEventLogs_Click(object sender, EventArgs e)
        {
        }

        private void errorLogButton_Click(object sender, EventArgs e)
        {
            controller.ChangeView("ErrorLog", null);
        }

        private void gameMetersButton_Click(object sender, EventArgs e)
        {
            controller.ChangeView("GameMeters", null);
        }

        private void configureGamesButton_Click(object sender, EventArgs e)
        {
            controller.ChangeView("ConfigureGames", null);
        }

        private void clockButton_Click(object sender, EventArgs e)
        {
            controller.ChangeView("Clock", null);
        }

        private void systemButton_Click(object sender, EventArgs e)
        {
            controller.ChangeView("System", null);
        }

        private void changePinButton_Click(object sender, EventArgs e)
        {
            controller.ChangeView("ChangePin", null);
        }

        #endregion
    }
}
