/*
 * Describes a Quixant cabinet: the switches and outputs it exposes, the cash and ticket devices it
 * builds, and how it reads door and switch state from a raw input word. Initialize must run before
 * Load, because it creates the switch, output and mapping lists that the XML loaders search and
 * fill. Load needs Host already set; it reads port names from the application config and creates
 * the item stores and the ccTalk, QXI and dataport devices. It then applies overrides for the
 * named cabinet from cabinets.xml and builds the acceptors and dispensers in CreateSoftDevices. A
 * settings change updates store limits and rebuilds those devices, and the door and switch queries
 * test bits of an input word against the mask fields.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Xml;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Cabinets
{
    /// <summary>
    /// Quixant Cabinet. Configured from cabinets.xml. No 3G modem. No Keypad.
    /// </summary>
    public class QuixantCabinet : ICabinet
    {
        /// <summary>
        /// Set through the Host property; Load reads Shell and the IO board from it, so it must be
        /// assigned first.
        /// </summary>
        private ICabinetHost _host;
        private IShell shell;
        private IIO _io;
            
        public const string Name = "Quixant";

        #region QXI Input Bitmasks
        /// <summary>
        /// Bit positions of player buttons in the QXI input word; CabinetSwitch objects carry them,
        /// and LoadInputMappings shifts 1 by them to build masks.
        /// </summary>
        private const int InputMENU = 0;
        private const int InputCOLLECT = 1;
        private const int InputTRANSFER = 2;
        private const int InputHOLD1 = 3;
        private const int InputHOLD2 = 4;
        private const int InputCHANGEBET = 5;
        private const int InputREPEATBET = 6;
        private const int InputSTART = 7;
        private const int InputHOLD3 = 13;
        private const int InputFEATURE = 14;

        /// <summary>
        /// Door, key, test and calibration inputs take positions 8 to 12, after the button
        /// positions 0 to 7.
        /// </summary>
        private const int InputSDOR = 9;
        private const int InputCDOR = 8;
        private const int InputMKEY = 10;
        private const int InputTEST = 11;
        private const int InputTCAL = 12;

        /// <summary>
        /// Each mask equals 1 shifted by its position constant: SDOR 9 gives 0x200, CDOR 8 gives
        /// 0x100, MKEY 10 gives 0x400, TEST 11 gives 0x800, TCAL 12 gives 0x1000. They are separate
        /// values, so changing a position constant does not move its mask; both must be changed
        /// together.
        /// </summary>
        private int InputSDORBit = 0x200;
        private int InputCDORBit = 0x100;
        private int InputMKEYBit = 0x400;
        private int InputTESTBit = 0x800;
        private int InputTCALBit = 0x1000;

        #endregion

        #region Cabinet Switches & Outputs

        /// <summary>
        /// Created in Initialize; LoadInputMappings and LoadOutputMappings search the first two
        /// lists by id, and only LoadOutputMappings adds to _outputMappings.
        /// </summary>
        private List<CabinetSwitch> _cabinetSwitches;
        private List<CabinetOutput> _cabinetOutputs;
        private List<OutputMapping> _outputMappings;

        #endregion

        /// <summary>
        /// Stays null unless the cabinet entry in cabinets.xml has a
        /// touchscreenMappings/configuration node; the advanced calibration property works the same
        /// way.
        /// </summary>
        public TouchscreenParameters TouchscreenConfigurationParameters { get; set; }
        /// <summary>
        /// Given a default launcher in Initialize, which LoadBasicTouchscreenMappings replaces when
        /// the cabinet entry has a basicCalibration node.
        /// </summary>
        public TouchscreenParameters BasicTouchscreenCalibrationParameters { get; set; }
        public TouchscreenParameters AdvancedTouchscreenCalibrationParameters { get; set; }
        public uint SystemSwitchMask { get; set; }

        public void Initialize()
        {
            // ORs the five system masks: 0x200 | 0x100 | 0x400 | 0x800 | 0x1000 = 0x1F00, so only
            // door, key, test and calibration bits count as system switches.
            SystemSwitchMask = (uint)(InputSDORBit | InputCDORBit | InputMKEYBit | InputTESTBit | InputTCALBit);
            _cabinetSwitches = new List<CabinetSwitch>();

            // Each switch pairs the id that an inputMappings name attribute must match, its bit
            // position, and a display label.
            CabinetSwitch cs = new CabinetSwitch("SDOR", InputSDOR, "Service Door");
            _cabinetSwitches.Add(cs);

            cs = new CabinetSwitch("CDOR", InputCDOR, "Cash Door");
            _cabinetSwitches.Add(cs);

            cs = new CabinetSwitch("MKEY", InputMKEY, "Manager's Key");
            _cabinetSwitches.Add(cs);

            cs = new CabinetSwitch("TEST", InputTEST, "Service Button");
            _cabinetSwitches.Add(cs);

            cs = new CabinetSwitch("TCAL", InputTCAL, "Calibration Button");
            _cabinetSwitches.Add(cs);

            cs = new CabinetSwitch("MENU", InputMENU, "Menu Button");
            _cabinetSwitches.Add(cs);

            cs = new CabinetSwitch("COLLECT", InputCOLLECT, "Collect Button");
            _cabinetSwitches.Add(cs);

            cs = new CabinetSwitch("TRANSFER", InputTRANSFER, "Transfer Button");
            _cabinetSwitches.Add(cs);

            cs = new CabinetSwitch("CHANGEBET", InputCHANGEBET, "Change Bet Button");
            _cabinetSwitches.Add(cs);

            cs = new CabinetSwitch("REPEATBET", InputREPEATBET, "Repeat Bet Button");
            _cabinetSwitches.Add(cs);

            cs = new CabinetSwitch("START", InputSTART, "Start Button");
            _cabinetSwitches.Add(cs);

            cs = new CabinetSwitch("HOLD1", InputHOLD1, "Hold 1 Button");
            _cabinetSwitches.Add(cs);

            cs = new CabinetSwitch("HOLD2", InputHOLD2, "Hold 2 Button");
            _cabinetSwitches.Add(cs);

            cs = new CabinetSwitch("HOLD3", InputHOLD3, "Hold 3 Button");
            _cabinetSwitches.Add(cs);

            cs = new CabinetSwitch("FEATURE", InputFEATURE, "Feature Button");
            _cabinetSwitches.Add(cs);

            // Output numbers follow the input positions for buttons 0 to 7, but HOLD3 and FEATURE
            // use outputs 8 and 9 where their inputs are 13 and 14; lamps and lighting use 20 to
            // 26.
            _cabinetOutputs = new List<CabinetOutput>();
            _outputMappings = new List<OutputMapping>();

            CabinetOutput co = new CabinetOutput("MENU", 0, "Menu Button");
            _cabinetOutputs.Add(co);

            co = new CabinetOutput("COLLECT", 1, "Collect Button");
            _cabinetOutputs.Add(co);

            co = new CabinetOutput("TRANSFER", 2, "Transfer Button");
            _cabinetOutputs.Add(co);

            co = new CabinetOutput("CHANGEBET", 5, "Change Bet Button");
            _cabinetOutputs.Add(co);

            co = new CabinetOutput("REPEATBET", 6, "Repeat Bet Button");
            _cabinetOutputs.Add(co);

            co = new CabinetOutput("START", 7, "Start Button");
            _cabinetOutputs.Add(co);

            co = new CabinetOutput("HOLD1", 3, "Hold 1 Button");
            _cabinetOutputs.Add(co);

            co = new CabinetOutput("HOLD2", 4, "Hold 2 Button");
            _cabinetOutputs.Add(co);

            co = new CabinetOutput("HOLD3", 8, "Hold 3 Button");
            _cabinetOutputs.Add(co);

            co = new CabinetOutput("FEATURE", 9, "Feature Button");
            _cabinetOutputs.Add(co);

            co = new CabinetOutput("COINMECHLAMP", 20, "Coin Mech Lamp");
            _cabinetOutputs.Add(co);

            co = new CabinetOutput("CABINETLIGHTINGCONTROL", 21, "Cabinet Lighting On/Off Control");
            _cabinetOutputs.Add(co);

            co = new CabinetOutput("CABINETLIGHTINGRED", 24, "Cabinet Lighting Red");
            _cabinetOutputs.Add(co);

            co = new CabinetOutput("CABINETLIGHTINGGREEN", 25, "Cabinet Lighting Green");
            _cabinetOutputs.Add(co);

            co = new CabinetOutput("CABINETLIGHTINGBLUE", 26, "Cabinet Lighting Blue");
            _cabinetOutputs.Add(co);

            // Default calibration launcher; a basicCalibration node in cabinets.xml swaps in a
            // whole new object, so any element it leaves out is not taken from these defaults.
            BasicTouchscreenCalibrationParameters = new TouchscreenParameters();
            BasicTouchscreenCalibrationParameters.WorkingDirectory = @"c:\Program Files\MicroTouch\MT 7";
            BasicTouchscreenCalibrationParameters.ExeName = @"c:\Program Files\MicroTouch\MT 7\TwCalib.exe";
            BasicTouchscreenCalibrationParameters.Arguments = @"/I";
        }

        #region Soft Devices

        /// <summary>
        /// Store ids handed to CreateItemStore, one per physical store that the soft devices feed
        /// or draw from.
        /// </summary>
        const int CS_HOPPER_100 = 0;
        const int CS_CASHBOX_100 = 1;
        const int CS_CASHBOX_OTHER = 2;
        const int CS_NOTEBOX = 3;
        const int CS_NOTEDISPENSER = 4;
        const int CS_TICKETDISPENSER = 5;

        IItemStore coin100DispenserItemStore;
        IItemStore coin100CashboxItemStore;
        IItemStore coinCashboxItemStore;
        IItemStore noteboxItemStore;
        IItemStore noteDispenserItemStore;
        IItemStore ticketItemStore;
        IInterfacer cctalk2Interfacer;
        IInterfacer qxiInterfacer;
        List<CoinMapping> coinMappings;
        /// <summary>
        /// Decides whether CreateSoftDevices adds barcode note items and the ticket printer; set in
        /// Load and recomputed on every settings change.
        /// </summary>
        bool ticketPayout = false;
        /// <summary>
        /// Defaults used when the application config has no CctalkComPort or GptSluPort entry; the
        /// GPT-SLU port is read only when that cashless device is chosen.
        /// </summary>
        private String cctalkComPortString = "COM2";
        private String gptSluComPortString = "COM3";

        public void Load()
        {
            shell = _host.Shell;

            //Assumes single IO board.
            _io = _host.GetIO();

            // Default for the dataport when the config has no DataPort entry.
            String dataPortName = "COM3";
            object settingsObject;

            // Each config key is read in its own try block, so one failing read leaves the other
            // defaults in place; a value is taken only when it is a string.
            try
            {
                settingsObject = ConfigurationSettings.AppSettings["DataPort"];
                if (settingsObject != null && settingsObject is String)
                {
                    dataPortName = (String)settingsObject;
                }
            }
            catch
            {
            }

            try
            {
                settingsObject = ConfigurationSettings.AppSettings["CctalkComPort"];
                if (settingsObject != null && settingsObject is String)
                {
                    cctalkComPortString = (String)settingsObject;
                }
            }
            catch
            {
            }

            try
            {
                settingsObject = ConfigurationSettings.AppSettings["GptSluPort"];
                if (settingsObject != null && settingsObject is String)
                {
                    gptSluComPortString = (String)settingsObject;
                }
            }
            catch
            {
            }


            //Create item stores for soft devices

            int temp = shell.Settings.Get("Hopper100MaxLevel", 200);
            // Hopper capacity comes from the Hopper100MaxLevel setting (default 200); the settings
            // handler later updates it on the same store.
            coin100DispenserItemStore = shell.ItemStoreManager.CreateItemStore(CS_HOPPER_100, "£1.00 Hopper", temp);

            // Cashbox and notebox stores get a fixed limit of 10000 that no setting changes.
            coin100CashboxItemStore = shell.ItemStoreManager.CreateItemStore(CS_CASHBOX_100, "£1 Cashbox", 10000);
            coinCashboxItemStore = shell.ItemStoreManager.CreateItemStore(CS_CASHBOX_OTHER, "Cashbox", 10000);

            noteboxItemStore = shell.ItemStoreManager.CreateItemStore(CS_NOTEBOX, "Notebox", 10000);

            // Recycler capacity defaults to 2 and is also refreshed by the settings handler.
            temp = shell.Settings.Get("NoteRecyclerMaxLevel", 2);
            noteDispenserItemStore = shell.ItemStoreManager.CreateItemStore(CS_NOTEDISPENSER, "NoteRecycler", temp);

            ticketItemStore = shell.ItemStoreManager.CreateItemStore(CS_TICKETDISPENSER, "Ticket Stock", 1000);


            // The hopper, coin acceptor and note acceptor built in CreateSoftDevices all hang off
            // this ccTalk interfacer on the configured port.
            cctalk2Interfacer = (IInterfacer)_io.CreateDevice(DeviceType.INTERFACER, DeviceModel.CCTALK, "CCTALK2",
                null, cctalkComPortString);              


            // Must exist before LoadMappings, which casts it to IQuixant to register input and
            // output mappings.
            qxiInterfacer = (IInterfacer)_io.CreateDevice(DeviceType.INTERFACER, DeviceModel.QXI200, "QXI",
                null, null);


            // Built on the port name from the DataPort config entry.
            IDataport dataport = (IDataport)_io.CreateDevice(DeviceType.DATAPORT, DeviceModel.OLGA, "Dataport",
                null, dataPortName);

                                
            // The Cabinet setting selects which cabinet element to apply; when it is unset or
            // matches nothing, the built-in tables stay as they are.
            LoadMappings("cabinets.xml", shell.Settings.Get("Cabinet", (string)null));

            // Worked out before CreateSoftDevices, which reads it; "Ticket" and "PlaysafeTicket"
            // both count as ticket payout.
            string payoutType = shell.Settings.Get("PayoutType", "Cash");
            ticketPayout = (payoutType == "Ticket") || (payoutType == "PlaysafeTicket");

            // Runs after LoadMappings so that CreateAcceptorItem can see the coin path overrides.
            CreateSoftDevices();

            // Subscribed last, so the handler only runs once the stores and interfacers it uses
            // exist.
            shell.Settings.SettingsChanged += new EventHandler(Settings_SettingsChanged);
        }

        /// <summary>
        /// Does nothing when the file is missing or when the cabinet name matches zero or several
        /// elements. Any exception from parsing or from a loader is swallowed, and loaders that
        /// already ran keep what they applied.
        /// </summary>
        private void LoadMappings(string fileName, string cabinetName)
        {
            if (!File.Exists(fileName))
            {
                return;
            }

            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(fileName);

                // The cabinet name is placed straight into the XPath attribute test.
                XmlNodeList cabinetNodes = doc.SelectNodes(String.Format("cabinets/cabinet[@name='{0}']", cabinetName));
                if (cabinetNodes.Count != 1)
                {
                    return;
                }

                XmlNode cabinetNode = cabinetNodes[0];

                // Input and output mappings are registered with the QXI board, while coin mappings
                // are only stored and used later by CreateAcceptorItem.
                LoadInputMappings(cabinetNode, (IQuixant)qxiInterfacer);
                LoadOutputMappings(cabinetNode, (IQuixant)qxiInterfacer);
                LoadCoinMappings(cabinetNode);

                LoadTouchscreenConfigurationMappings(cabinetNode);
                LoadBasicTouchscreenMappings(cabinetNode);
                LoadAdvancedTouchscreenMappings(cabinetNode);
            }
            catch
            {
                //Look like cabinet mappings are not set up. Just carry on.
            }
        }

        /// <summary>
        /// Each child of inputMappings names a switch and gives the QXI input number to read it
        /// from. Example: name="START" value="12" sets MappedInputNo to 12 and registers
        /// InputMapping(1 &lt;&lt; 12 = 0x1000, 1 &lt;&lt; 7 = 0x80), since START's InputNo is 7.
        /// </summary>
        private void LoadInputMappings(XmlNode cabinetNode, IQuixant quixant)
        {
            XmlNode mappingsNode = cabinetNode.SelectSingleNode("inputMappings");
            if (mappingsNode != null)
            {
                foreach (XmlNode mappingNode in mappingsNode)
                {
                    string name = null;
                    string value = null;

                    // Only the name and value attributes are read; any others are ignored.
                    foreach (XmlAttribute attribute in mappingNode.Attributes)
                    {
                        switch (attribute.LocalName)
                        {
                            case "name":
                                name = attribute.InnerText;
                                break;

                            case "value":
                                value = attribute.InnerText;
                                break;

                            default:
                                break;
                        }
                    }

                    // An entry missing either attribute is skipped without error.
                    if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(value))
                    {
                        continue;
                    }

                    int intValue = -1;
                    // Values that are not numbers or are negative are skipped. Shift counts on a
                    // uint use only their low five bits, so 32 shifts like 0.
                    if (int.TryParse(value, out intValue) && intValue >= 0)
                    {
                        // Uses the CabinetSwitches property, so this needs Initialize to have run;
                        // a name not in the list is ignored.
                        CabinetSwitch cs = CabinetSwitches.Find(delegate(CabinetSwitch c) { return c.SwitchId == name; });
                        if (cs != null)
                        {
                            cs.MappedInputNo = (short)intValue;
                            quixant.AddInputMapping(new InputMapping((uint)1 << intValue, (uint)1 << (int)cs.InputNo));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Like LoadInputMappings but for outputs. Example: name="COINMECHLAMP" value="3" sets
        /// MappedOutputNo 3 and IsMapped, and builds OutputMapping("COINMECHLAMP", 3, 20). That
        /// same object goes to the QXI board and into the list exposed by OutputMappings.
        /// </summary>
        private void LoadOutputMappings(XmlNode cabinetNode, IQuixant quixant)
        {
            XmlNode mappingsNode = cabinetNode.SelectSingleNode("outputMappings");
            if (mappingsNode != null)
            {
                foreach (XmlNode mappingNode in mappingsNode)
                {
                    string name = null;
                    string value = null;

                    foreach (XmlAttribute attribute in mappingNode.Attributes)
                    {
                        switch (attribute.LocalName)
                        {
                            case "name":
                                name = attribute.InnerText;
                                break;

                            case "value":
                                value = attribute.InnerText;
                                break;

                            default:
                                break;
                        }
                    }

                    if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(value))
                    {
                        continue;
                    }

                    int intValue = -1;
                    if (int.TryParse(value, out intValue) && intValue >= 0)
                    {
                        // Matched on OutputId; unknown names are ignored, and a name given twice
                        // registers two mappings.
                        CabinetOutput cs = CabinetOutputs.Find(delegate(CabinetOutput c) { return c.OutputId == name; });
                        if (cs != null)
                        {
                            cs.MappedOutputNo = (short)intValue;
                            cs.IsMapped = true;
                            OutputMapping mapping = new OutputMapping(name, intValue, (int)cs.OutputNo);
                            quixant.AddOutputMapping(mapping);
                            _outputMappings.Add(mapping);
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Resets coinMappings to null first, so a cabinet with no valid coin entries falls back to
        /// the paths coded into CreateSoftDevices. The list is created on the first valid entry, so
        /// null means none were found.
        /// </summary>
        private void LoadCoinMappings(XmlNode cabinetNode)
        {
            coinMappings = null;

            XmlNode mappingsNode = cabinetNode.SelectSingleNode("coinMappings");
            if (mappingsNode != null)
            {
                foreach (XmlNode mappingNode in mappingsNode)
                {
                    string value = null;
                    string cashboxPath = null;
                    string dispenserPath = null;

                    foreach (XmlAttribute attribute in mappingNode.Attributes)
                    {
                        switch (attribute.LocalName)
                        {
                            case "value":
                                value = attribute.InnerText;
                                break;

                            case "cashboxPath":
                                cashboxPath = attribute.InnerText;
                                break;

                            case "dispenserPath":
                                dispenserPath = attribute.InnerText;
                                break;

                            default:
                                break;
                        }
                    }

                    // value and cashboxPath are required; an entry without either is dropped.
                    if (string.IsNullOrEmpty(value) || string.IsNullOrEmpty(cashboxPath))
                    {
                        continue;
                    }

                    int intValue = -1;
                    if (!int.TryParse(value, out intValue))
                    {
                        continue;
                    }

                    // TryParse always overwrites this initial value, so a bad cashboxPath never
                    // reaches the mapping.
                    int intCashboxPath = 1;
                    if (!int.TryParse(cashboxPath, out intCashboxPath))
                    {
                        continue;
                    }

                    // dispenserPath is optional and becomes -1 when absent. Example: value="100"
                    // cashboxPath="2" gives CoinMapping(100, 2, -1). A dispenserPath that is
                    // present but not numeric drops the whole entry.
                    int intDispenserPath = -1;
                    if (!string.IsNullOrEmpty(dispenserPath) && !int.TryParse(dispenserPath, out intDispenserPath))
                    {
                        continue;
                    }

                    if (coinMappings == null)
                    {
                        coinMappings = new List<CoinMapping>();
                    }

                    coinMappings.Add(new CoinMapping(intValue, intCashboxPath, intDispenserPath));
                }
            }
        }

        /// <summary>
        /// A new parameters object is created as soon as the node exists; any of the three child
        /// elements it lacks keeps the default of TouchscreenParameters.
        /// </summary>
        private void LoadTouchscreenConfigurationMappings(XmlNode cabinetNode)
        {
            XmlNode mappingNode = cabinetNode.SelectSingleNode("touchscreenMappings/configuration");
            if (mappingNode != null)
            {
                TouchscreenConfigurationParameters = new TouchscreenParameters();
                XmlNode workingDirectoryNode = mappingNode.SelectSingleNode("workingDirectory");
                XmlNode exeName = mappingNode.SelectSingleNode("exeName");
                XmlNode arguments = mappingNode.SelectSingleNode("arguments");

                if (workingDirectoryNode != null)
                {
                    TouchscreenConfigurationParameters.WorkingDirectory = workingDirectoryNode.InnerText;
                }

                if (exeName != null)
                {
                    TouchscreenConfigurationParameters.ExeName = exeName.InnerText;
                }

                if (arguments != null)
                {
                    TouchscreenConfigurationParameters.Arguments = arguments.InnerText;
                }
            }
        }

        /// <summary>
        /// Replaces the default launcher from Initialize with a fresh object, so a partial
        /// basicCalibration node loses the default executable, directory or arguments it does not
        /// repeat.
        /// </summary>
        private void LoadBasicTouchscreenMappings(XmlNode cabinetNode)
        {
            XmlNode mappingNode = cabinetNode.SelectSingleNode("touchscreenMappings/basicCalibration");
            if (mappingNode != null)
            {
                BasicTouchscreenCalibrationParameters = new TouchscreenParameters();
                XmlNode workingDirectoryNode = mappingNode.SelectSingleNode("workingDirectory");
                XmlNode exeName = mappingNode.SelectSingleNode("exeName");
                XmlNode arguments = mappingNode.SelectSingleNode("arguments");

                if (workingDirectoryNode != null)
                {
                    BasicTouchscreenCalibrationParameters.WorkingDirectory = workingDirectoryNode.InnerText;
                }

                if (exeName != null)
                {
                    BasicTouchscreenCalibrationParameters.ExeName = exeName.InnerText;
                }

                if (arguments != null)
                {
                    BasicTouchscreenCalibrationParameters.Arguments = arguments.InnerText;
                }
            }
        }

        /// <summary>
        /// Same pattern for the advanced calibration launcher, which has no default and stays null
        /// without this node.
        /// </summary>
        private void LoadAdvancedTouchscreenMappings(XmlNode cabinetNode)
        {
            XmlNode mappingNode = cabinetNode.SelectSingleNode("touchscreenMappings/advancedCalibration");
            if (mappingNode != null)
            {
                AdvancedTouchscreenCalibrationParameters = new TouchscreenParameters();
                XmlNode workingDirectoryNode = mappingNode.SelectSingleNode("workingDirectory");
                XmlNode exeName = mappingNode.SelectSingleNode("exeName");
                XmlNode arguments = mappingNode.SelectSingleNode("arguments");

                if (workingDirectoryNode != null)
                {
                    AdvancedTouchscreenCalibrationParameters.WorkingDirectory = workingDirectoryNode.InnerText;
                }

                if (exeName != null)
                {
                    AdvancedTouchscreenCalibrationParameters.ExeName = exeName.InnerText;
                }

                if (arguments != null)
                {
                    AdvancedTouchscreenCalibrationParameters.Arguments = arguments.InnerText;
                }
            }
        }

        /// <summary>
        /// Called from Load and from every settings change. RemoveSoftDevices runs first so that
        /// rebuilding does not stack a second set of devices on the same hardware.
        /// </summary>
        private void CreateSoftDevices()
        {
            shell.IO.RemoveSoftDevices();

            // Hopper on the ccTalk interfacer; its one dispenser item, channel 7 worth 100, draws
            // from the hopper store.
            IDispenser dispenser = (IDispenser)_io.CreateDevice(DeviceType.DISPENSER, DeviceModel.MCL_SCH3, "£1",
                cctalk2Interfacer, "3");
            dispenser.CreateDispenserItem(DispenserItemType.Coin, 7, 100, coin100DispenserItemStore);

            // Coin acceptor on the same interfacer with a different trailing string argument from
            // the hopper.
            IAcceptor coinAcceptor = (IAcceptor)_io.CreateDevice(DeviceType.ACCEPTOR, DeviceModel.MCL_SR5I, "Coin",
                                                        cctalk2Interfacer, "2");
            // Coin table, channels 8 down to 3 for values 200, 100, 50, 20, 10 and 5, with credit
            // equal to value. Only the 100 coin goes to cashbox path 2, dispenser path 1 and the
            // hopper store; the rest use paths 3 and the shared cashbox store. Calls go through
            // the wrapper so that cabinets.xml can change the paths.
            CreateAcceptorItem(coinAcceptor, AcceptorItemType.Coin, 8, 200, 200, 3, 3, false, coinCashboxItemStore, null);
            CreateAcceptorItem(coinAcceptor, AcceptorItemType.Coin, 7, 100, 100, 2, 1, false, coin100CashboxItemStore, coin100DispenserItemStore);
            CreateAcceptorItem(coinAcceptor, AcceptorItemType.Coin, 6, 50, 50, 3, 3, false, coinCashboxItemStore, null);
            CreateAcceptorItem(coinAcceptor, AcceptorItemType.Coin, 5, 20, 20, 3, 3, false, coinCashboxItemStore, null);
            CreateAcceptorItem(coinAcceptor, AcceptorItemType.Coin, 4, 10, 10, 3, 3, false, coinCashboxItemStore, null);
            CreateAcceptorItem(coinAcceptor, AcceptorItemType.Coin, 3, 5, 5, 3, 3, false, coinCashboxItemStore, null);

            // Kept as IDevice so that recycler cases can also cast the same object to IDispenser.
            IDevice noteAcceptor = _io.CreateDevice(DeviceType.ACCEPTOR, DeviceModel.ITL_NV11, "Note",
                cctalk2Interfacer, "40");

            IAcceptor acceptor = (IAcceptor)noteAcceptor;

            // The BNVKey setting is passed to the note acceptor before any items are created.
            string encryptionKey = shell.Settings.Get("BNVKey", "123456");
            acceptor.SetEncryptionKey(encryptionKey);

            // Credit per note for channels 1 to 3 comes from settings, each defaulting to 500.
            int temp = shell.Settings.Get("Note500", 500);
            int temp1000 = shell.Settings.Get("Note1000", 500);
            int temp2000 = shell.Settings.Get("Note2000", 500);
            string noteRecyclerOption;
            noteRecyclerOption = shell.Settings.Get("NoteRecycler", "Disabled");
            // The NoteRecycler setting chooses which note is recycled. That note gets dispenser
            // path 1 and the recycler store, and the same device gets a matching dispenser item.
            // Any value other than the four cases creates no note items.
            switch (noteRecyclerOption)
            {
                case "Disabled":
                    acceptor.CreateAcceptorItem(AcceptorItemType.Note, 1, 500, temp, 0, 0, false, noteboxItemStore, null);
                    acceptor.CreateAcceptorItem(AcceptorItemType.Note, 2, 1000, temp1000, 0, 0, false, noteboxItemStore, null);
                    acceptor.CreateAcceptorItem(AcceptorItemType.Note, 3, 2000, temp2000, 0, 0, false, noteboxItemStore, null);
                    // Barcode acceptance is added only when tickets are the payout type.
                    if (ticketPayout == true)
                    {
                        // Barcode channel 4 carries no value or credit and is added only for
                        // ticket payout.
                        acceptor.CreateAcceptorItem(AcceptorItemType.Barcode, 4, 0, 0, 0, 0, false, noteboxItemStore, null);
                    }
                    break;
                case "500":
                    // Example for "500": the 500 note on channel 1 routes to dispenser path 1 and
                    // the recycler store, while 1000 and 2000 go only to the notebox.
                    acceptor.CreateAcceptorItem(AcceptorItemType.Note, 1, 500, temp, 0, 1, false, noteboxItemStore, noteDispenserItemStore);
                    acceptor.CreateAcceptorItem(AcceptorItemType.Note, 2, 1000, temp1000, 0, 0, false, noteboxItemStore, null);
                    acceptor.CreateAcceptorItem(AcceptorItemType.Note, 3, 2000, temp2000, 0, 0, false, noteboxItemStore, null);
                    if (ticketPayout == true)
                    {
                        acceptor.CreateAcceptorItem(AcceptorItemType.Barcode, 4, 0, 0, 0, 0, false, noteboxItemStore, null);
                    }
                    ((IDispenser)noteAcceptor).CreateDispenserItem(DispenserItemType.Note, 1, 500, noteDispenserItemStore);
                    break;
                case "1000":
                    acceptor.CreateAcceptorItem(AcceptorItemType.Note, 1, 500, temp, 0, 0, false, noteboxItemStore, null);
                    acceptor.CreateAcceptorItem(AcceptorItemType.Note, 2, 1000, temp1000, 0, 1, false, noteboxItemStore, noteDispenserItemStore);
                    acceptor.CreateAcceptorItem(AcceptorItemType.Note, 3, 2000, temp2000, 0, 0, false, noteboxItemStore, null);
                    if (ticketPayout == true)
                    {
                        acceptor.CreateAcceptorItem(AcceptorItemType.Barcode, 4, 0, 0, 0, 0, false, noteboxItemStore, null);
                    }
                    ((IDispenser)noteAcceptor).CreateDispenserItem(DispenserItemType.Note, 2, 1000, noteDispenserItemStore);
                    break;
                case "2000":
                    acceptor.CreateAcceptorItem(AcceptorItemType.Note, 1, 500, temp, 0, 0, false, noteboxItemStore, null);
                    acceptor.CreateAcceptorItem(AcceptorItemType.Note, 2, 1000, temp1000, 0, 0, false, noteboxItemStore, null);
                    acceptor.CreateAcceptorItem(AcceptorItemType.Note, 3, 2000, temp2000, 0, 1, false, noteboxItemStore, noteDispenserItemStore);
                    if (ticketPayout == true)
                    {
                        acceptor.CreateAcceptorItem(AcceptorItemType.Barcode, 4, 0, 0, 0, 0, false, noteboxItemStore, null);
                    }
                    ((IDispenser)noteAcceptor).CreateDispenserItem(DispenserItemType.Note, 3, 2000, noteDispenserItemStore);
                    break;
                default:
                    break;
            }

            string cashlessDevice;
            cashlessDevice = shell.Settings.Get("CashlessDevice", "Disabled");

            // The CashlessDevice setting adds at most one cashless controller; "Disabled" or any
            // other value adds none.
            if (cashlessDevice == "GPT-SSU")
            {
                GptSsuConfiguration gptSsuConfiguration = shell.GetGptSsuConfiguration();

                // Creates the SSU directories before the controller is built; CreateDirectory does
                // nothing when a directory already exists.
                Directory.CreateDirectory(gptSsuConfiguration.DynamicDirectory);
                Directory.CreateDirectory(gptSsuConfiguration.TempDirectory);
                Directory.CreateDirectory(gptSsuConfiguration.VarsRoot);

                IAcceptor gptAcceptor = (IAcceptor)_io.CreateDevice(DeviceType.ACCEPTOR, DeviceModel.GPT_SSU_CONTROLLER, "GPT SSU",
                    null, // Shell does configuration for us
                    gptSsuConfiguration);

                // The wrapper only applies coin mappings to Coin items, so this EMoney item keeps
                // paths 1 and 1. The controller is also given an EMoney dispenser item backed by
                // the recycler store.
                CreateAcceptorItem(gptAcceptor, AcceptorItemType.EMoney, 1, 0, 0, 1, 1, false, coinCashboxItemStore, null);

                ((IDispenser)gptAcceptor).CreateDispenserItem(DispenserItemType.EMoney, 1, 0, noteDispenserItemStore);
            }
            else if (cashlessDevice == "GPT-SLU")
            {
                // The SLU variant takes the port from the GptSluPort config entry instead of a
                // configuration object.
                IAcceptor gptAcceptor = (IAcceptor)_io.CreateDevice(DeviceType.ACCEPTOR, DeviceModel.GPTCASHLESS_CONTROLLER, "GPT TP-SLU",
                    null,
                    gptSluComPortString);


                CreateAcceptorItem(gptAcceptor, AcceptorItemType.EMoney, 1, 0, 0, 1, 1, false, coinCashboxItemStore, null);

                ((IDispenser)gptAcceptor).CreateDispenserItem(DispenserItemType.EMoney, 1, 0, noteDispenserItemStore);
            }

            // The ticket printer exists only while ticketPayout is true, so switching payout type
            // on a settings change adds or drops it in the rebuild.
            if (ticketPayout == true)
            {
                Epic950TicketDispenserConfiguration ticketConfig = new Epic950TicketDispenserConfiguration
                {
                    PortName = @"USBPRINT\UNKNOWNPRINTER\7&36F5E260&0&USB001",
                    Setup = string.Empty,
                    TicketDispenser = shell.CreateTicketDispenser()
                };

                // Built with the configuration object above and no interfacer; its single Ticket
                // item on channel 0 draws from the ticket stock store.
                IDispenser ticketAcceptor = (IDispenser)_io.CreateDevice(DeviceType.DISPENSER, DeviceModel.EPIC950, "Ticket",
                    null, // No Interfacer
                    ticketConfig);

                ticketAcceptor.CreateDispenserItem(DispenserItemType.Ticket, 0, 0, ticketItemStore);
            }
        }

        /// <summary>
        /// For coin items with loaded coinMappings, the first mapping whose Value equals the coin
        /// value replaces both paths, while the stores from the caller stay. Example: value="100"
        /// cashboxPath="3" without dispenserPath gives the 100 coin paths 3 and -1 but still the
        /// hopper store. Other types, and coins with no matching mapping, keep the caller's paths.
        /// </summary>
        private void CreateAcceptorItem(IAcceptor acceptor, AcceptorItemType type, int id, int value, int credit, int cashboxPath, int dispenserPath, bool disabled,
            IItemStore cashboxItemStore, IItemStore dispenserItemStore)
        {
            if (coinMappings != null && type == AcceptorItemType.Coin)
            {
                CoinMapping m = coinMappings.Find(delegate(CoinMapping cm) { return cm.Value == value; });
                if (m != null)
                {
                    acceptor.CreateAcceptorItem(type, id, value, credit, m.CashboxPath, m.DispenserPath, disabled,
                        cashboxItemStore, dispenserItemStore);
                    return;
                }
            }

            acceptor.CreateAcceptorItem(type, id, value, credit, cashboxPath, dispenserPath, disabled,
                cashboxItemStore, dispenserItemStore);
        }

        #endregion

        #region ICabinet Members

        public void Dispose()
        {
        }

        public ICabinetHost Host
        {
            get { return _host; }
            set { _host = value; }
        }

        public List<CabinetSwitch> CabinetSwitches
        {
            get { return _cabinetSwitches; }
        }

        public List<CabinetOutput> CabinetOutputs
        {
            get { return _cabinetOutputs; }
        }

        /// <summary>
        /// Doors read closed while their bit is clear. Example: ips = 0x300 reports both service
        /// and cash doors open.
        /// </summary>
        public bool ServiceDoorClosed(uint ips)
        {
            return ((ips & InputSDORBit) == 0);
        }

        public bool CashDoorClosed(uint ips)
        {
            return ((ips & InputCDORBit) == 0);
        }

        /// <summary>
        /// The service, key and calibrate switches are the reverse of the doors: closed while their
        /// bit is set. Example: ips = 0x800 gives service switch closed.
        /// </summary>
        public bool ServiceSWClosed(uint ips)
        {
            return ((ips & InputTESTBit) > 0);
        }

        public bool ManagersKeyClosed(uint ips)
        {
            return ((ips & InputMKEYBit) > 0);
        }

        public bool CalibrateSWClosed(uint ips)
        {
            return ((ips & InputTCALBit) > 0);
        }

        /// <summary>
        /// Shares the calibration bit, so pressing calibrate also reports the factory switch
        /// closed.
        /// </summary>
        public bool FactorySWClosed(uint ips)
        {
            return CalibrateSWClosed(ips);
        }

        /// <summary>
        /// Always returns false, whatever the input word holds.
        /// </summary>
        public bool TopboxSWClosed(uint ips)
        {
            return false;
        }

        public List<OutputMapping> OutputMappings
        {
            get { return _outputMappings; }
        }
        #endregion
        
        /// <summary>
        /// On each settings change this recomputes ticketPayout and pushes the new hopper and
        /// recycler limits into the stores made in Load. It turns off master enable on cashless
        /// controllers, rebuilds the soft devices, then enables and starts every device the IO
        /// layer holds, including ones that were not rebuilt.
        /// </summary>
        private void Settings_SettingsChanged(object sender, EventArgs e)
        {
            // Cast without a check, so the handler expects the settings object itself as sender.
            ISettings settings = (ISettings)sender;

            //Get config values
            string payoutType = shell.Settings.Get("PayoutType", "Cash");

            if (payoutType== "Ticket" || payoutType == "PlaysafeTicket")
            {
                ticketPayout = true;
            }
            else
            {
                ticketPayout = false;
            }

            int temp = shell.Settings.Get("Hopper100MaxLevel", 200);
            // Updates the existing stores in place instead of creating new ones.
            coin100DispenserItemStore.MaxItems = temp;

            temp = shell.Settings.Get("NoteRecyclerMaxLevel", 2);
            noteDispenserItemStore.MaxItems = temp;

            string cashlessDevice;
            cashlessDevice = settings.Get("NoteRecycler", "Disabled");

            foreach(IDevice device in shell.IO.Devices)
            {
                // Each cashless controller found is cast to IAcceptor to turn off master enable
                // before the rebuild removes soft devices.
                if(device is ICashlessController)
                {
                    ((IAcceptor)device).ConfigureMasterEnable(false);
                }
            }

            // Uses the ticketPayout value just computed, so a payout type change adds or drops
            // barcode items and the ticket printer.
            CreateSoftDevices();

            foreach (IDevice device in shell.IO.Devices)
            {
                // Enable comes before Start for each device.
                device.Enable();
                device.Start();
            }
        }
    }
}
