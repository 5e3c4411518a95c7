using System;
using System.Collections.Generic;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Devices
{
    /// <summary>
    /// Driver for the Efco board, which carries the cabinet's switches and outputs and the ccTalk
    /// bus of the coin acceptor, the hopper and the note recycler. Pump opens the library,
    /// initialises the bus with the items of the devices in the configuration, and while Idle
    /// reads the switches, keeps the running coin and note totals the child devices compare, picks
    /// up tickets and drives the outputs.
    /// </summary>
    public class Efco : MappedInterfacer, IEfco
    {
        private const int Switches = 32;

        private uint rawInputs;
        private uint outputsWritten;

        public IEfcoLib EfcoLib { get; private set; }

        /// <summary>
        /// Running totals, in pence, of the coins and notes taken since start; each child device
        /// reports the difference from the total it saw last.
        /// </summary>
        public int TotalCoinIn { get; private set; }

        public int TotalNoteIn { get; private set; }

        /// <summary>
        /// The last ticket read. The flags are set here and cleared by the note recycler once it
        /// has reported them.
        /// </summary>
        public string LastBarcode { get; private set; }

        public bool IsBarcodeEscrowed { get; set; }

        public bool IsBarcodeAccepted { get; set; }

        public override void Initialize(int id, DeviceType type, DeviceModel model, string name, IDevice parentDevice, object configuration)
        {
            base.Initialize(id, type, model, name, parentDevice, configuration);

            EfcoLib = new EfcoLib();

            if (configuration is EfcoInterfacerConfiguration)
            {
                UpdateStatus(DeviceStatus.Stopped, string.Empty);
            }
            else
            {
                UpdateStatus(DeviceStatus.Fatal, "No configuration");
            }
        }

        public override void Stop()
        {
            if (Status != DeviceStatus.Stopped && Status != DeviceStatus.Fatal)
            {
                UpdateStatus(DeviceStatus.Stopped, string.Empty);
            }
        }

        public override void Pump()
        {
            if (unchecked(Environment.TickCount - nextTick) < 0)
            {
                return;
            }

            try
            {
                switch (Status)
                {
                    case DeviceStatus.Starting:
                        EfcoCctalkLibTypes.CCTVERSION version = new EfcoCctalkLibTypes.CCTVERSION();
                        EfcoLib.LibVersion(ref version);
                        Version = version.VersionString;
                        // The switch counts then start with one close for each switch that is
                        // closed now.
                        EfcoLib.DeviceInit();
                        UpdateStatus(DeviceStatus.Opened, Version);
                        break;

                    case DeviceStatus.Opened:
                        UpdateStatus(DeviceStatus.Initializing, string.Empty);
                        break;

                    case DeviceStatus.Initializing:
                        if (InitialiseBus())
                        {
                            // Every output is written on the first pass, whatever the board was
                            // left showing.
                            outputsWritten = ~OutputWord();
                            UpdateStatus(DeviceStatus.Initialized, string.Empty);
                        }
                        else
                        {
                            nextTick = Environment.TickCount + 5000;
                        }
                        break;

                    case DeviceStatus.Initialized:
                        if (enabled)
                        {
                            UpdateStatus(DeviceStatus.Idle, string.Empty);
                        }
                        break;

                    case DeviceStatus.Idle:
                        UpdateData();
                        UpdateInputs();
                        UpdateOutputs();
                        break;

                    case DeviceStatus.Fatal:
                        nextTick = Environment.TickCount + 10000;
                        break;
                }
            }
            catch (Exception ex)
            {
                UpdateStatus(DeviceStatus.Fatal, ex.Message);
            }
        }

        /// <summary>
        /// Tells the library the coin and note values of the configured devices' items, which
        /// coins may go to the hopper, and the hopper's capacity.
        /// </summary>
        private bool InitialiseBus()
        {
            EfcoInterfacerConfiguration configuration = (EfcoInterfacerConfiguration)Configuration;
            EfcoCctalkLibTypes.CCTALKLIB_INIT init = new EfcoCctalkLibTypes.CCTALKLIB_INIT();

            int port;
            if (configuration.Address != null && configuration.Address.StartsWith("COM") && int.TryParse(configuration.Address.Substring(3), out port))
            {
                init.PortMin = port;
                init.PortMax = port;
            }

            DispenserItem hopperItem = null;
            if (configuration.CoinDispenser != null && configuration.CoinDispenser.DispenserItems.Count > 0)
            {
                hopperItem = configuration.CoinDispenser.DispenserItems[0];
            }

            List<int> coinValues = new List<int>();
            List<EfcoCctalkLibTypes.COIN_PATH> coinPaths = new List<EfcoCctalkLibTypes.COIN_PATH>();
            if (configuration.CoinAcceptor != null)
            {
                foreach (AcceptorItem item in configuration.CoinAcceptor.AcceptorItems)
                {
                    coinValues.Add(item.Value);
                    EfcoCctalkLibTypes.COIN_PATH path = new EfcoCctalkLibTypes.COIN_PATH();
                    path.Coin = (short)item.Value;
                    path.Path = new byte[4];
                    path.Path[0] = (byte)(hopperItem != null && hopperItem.Value == item.Value ? 1 : 0);
                    coinPaths.Add(path);
                }
            }
            coinValues.Add(0);
            coinPaths.Add(new EfcoCctalkLibTypes.COIN_PATH { Path = new byte[4] });

            List<int> noteValues = new List<int>();
            if (configuration.NoteAcceptor != null)
            {
                foreach (AcceptorItem item in configuration.NoteAcceptor.AcceptorItems)
                {
                    if (item.Type == AcceptorItemType.Note)
                    {
                        noteValues.Add(item.Value);
                    }
                }
            }
            noteValues.Add(0);

            int[] coins = coinValues.ToArray();
            int[] notes = noteValues.ToArray();
            EfcoCctalkLibTypes.COIN_PATH[] paths = coinPaths.ToArray();
            EfcoLib.InitialiseCoinValues(ref init, ref coins);
            EfcoLib.InitialiseNoteValues(ref init, ref notes);
            EfcoLib.InitialiseCoinPaths(ref init, ref paths);

            if (EfcoLib.Initialise(ref init) < 0)
            {
                return false;
            }

            if (hopperItem != null && hopperItem.ItemStore != null)
            {
                EfcoLib.HopperFloatMaxSet(0, hopperItem.ItemStore.MaxItems);
            }
            return true;
        }

        private void UpdateData()
        {
            EfcoCctalkLibTypes.CCTALKDATA data = new EfcoCctalkLibTypes.CCTALKDATA();
            EfcoLib.GetData(ref data);

            TotalCoinIn += data.CoinsIn;
            TotalNoteIn += data.NotesIn;

            if ((data.Events & EfcoCctalkLibTypes.EVENT_BARCODE_ESCROW) != 0)
            {
                LastBarcode = EfcoLib.BarcodeGet();
                IsBarcodeEscrowed = true;
            }
            if ((data.Events & EfcoCctalkLibTypes.EVENT_BARCODE) != 0)
            {
                IsBarcodeAccepted = true;
            }
        }

        /// <summary>
        /// A switch reads closed, its bit set, after more closes than opens since the last read.
        /// </summary>
        private void UpdateInputs()
        {
            uint inputs = rawInputs;
            for (int i = 0; i < Switches; i++)
            {
                inputs = CountSwitch(inputs, i, EfcoLib.SwitchOpens(i), EfcoLib.SwitchCloses(i));
            }

            uint changedBits = inputs ^ rawInputs;
            rawInputs = inputs;
            if (changedBits != 0)
            {
                SetInputs(inputs, changedBits);
            }
        }

        /// <summary>
        /// Sends only the outputs whose level changes.
        /// </summary>
        private void UpdateOutputs()
        {
            uint word = OutputWord();
            for (int outputNo = 0; outputNo < Switches; outputNo++)
            {
                uint bit = 1u << outputNo;
                if ((word & bit) != (outputsWritten & bit))
                {
                    if ((word & bit) != 0)
                    {
                        EfcoLib.OutputOn(outputNo);
                    }
                    else
                    {
                        EfcoLib.OutputOff(outputNo);
                    }
                }
            }
            outputsWritten = word;
        }
    }
}
