using System;
using System.Drawing;
using System.Windows.Forms;

using Telririx.Unit.Devices;
using Telririx.Unit.Shell.Properties;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Shell
{
    /// <summary>
    /// Test form for testing cashless controller interface
    /// </summary>
    public partial class CashlessTesterForm : Form
    {
        private Core core = null;
        private ICashlessController cashlessController = null;
        private IEfcoCctalkLib efcoCctalkLib = null;
        IEfcoCctalkLibTester efcoCctalkLibTester = null;

        public CashlessTesterForm()
        {
            InitializeComponent();

            Icon = Resources.TelririxIcon;
        }

        /// <summary>
        /// Initialise the test form with core handle
        /// </summary>
        /// <param name="core"></param>
        public void Init(Core core)
        {
            this.core = core;
        }

        /// <summary>
        /// Initialise cashless controller
        /// </summary>
        private void initialiseButton_Click(object sender, EventArgs e)
        {
            // Takes the first device whose model is GPTCASHLESS_CONTROLLER, with its library's tester
            // hooks, which enable the EMoney buttons. If there is none, cashlessController keeps its
            // previous value.
            foreach (IDevice device in core.IO.Devices)
            {
                if (device.Model == DeviceModel.GPTCASHLESS_CONTROLLER)
                {
                    cashlessController = (ICashlessController)device;
                    efcoCctalkLib = ((GptSluCashlessController)device).GetEfcoCctalkLib();
                    efcoCctalkLibTester = efcoCctalkLib as IEfcoCctalkLibTester;
                    acceptEMoneyButton.Enabled = dispenseEMoneyButtonSuccess.Enabled = dispenseEMoneyFailed.Enabled = efcoCctalkLibTester != null;
                    break;
                }
            }
        }

        /// <summary>
        /// Accept EMoney
        /// </summary>
        private void acceptEMoneyButton_Click(object sender, EventArgs e)
        {
            // Each EMoney handler does nothing until efcoCctalkLibTester is set.
            if (efcoCctalkLibTester == null)
                return;

            efcoCctalkLibTester.AcceptEMoney(100);
        }
        
        /// <summary>
        /// Dispense EMoney
        /// </summary>
        private void dispenseEMoneyButton_Click(object sender, EventArgs e)
        {
            if (efcoCctalkLibTester == null)
                return;

            // true asks for a successful dispense and false, in dispenseEMoneyFailed_Click, for a
            // failed one, matching the button captions.
            efcoCctalkLibTester.DispenseEMoney(true);
        }
        private void dispenseEMoneyFailed_Click(object sender, EventArgs e)
        {
            if (efcoCctalkLibTester == null)
                return;

            efcoCctalkLibTester.DispenseEMoney(false);
        }
    }
}
