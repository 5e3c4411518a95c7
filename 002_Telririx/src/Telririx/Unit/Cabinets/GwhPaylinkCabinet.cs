/*
 * Drives a cabinet whose switches, lamps, coin and note handling go through a Paylink interface
 * device. Initialize must run first: it builds the fixed switch and output tables, the system
 * switch mask and the default basic calibration settings. Host must be set before Load, which
 * reads port names from the application config, creates the item stores and the Paylink and
 * dataport devices, applies the optional per-cabinet entry from cabinets.xml, and then builds the
 * coin, note and cashless soft devices. The item stores and the coin mappings are shared by Load,
 * CreateSoftDevices and Settings_SettingsChanged, and the settings handler rebuilds every soft
 * device whenever settings change. The door and switch queries test single bits of the raw input
 * word.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using Telririx.Unit.Shell.Interfaces;
using System.Xml;

namespace Telririx.Unit.Cabinets {
    /// <summary>
    /// The coin mappings must be loaded before CreateSoftDevices runs, because they decide the coin
    /// routing paths.
    /// </summary>
    public class GwhPaylinkCabinet : ICabinet {

        /// <summary>
        /// Assigned through Host; Load reads the shell and IO service from it, so it must be set
        /// before Load runs.
        /// </summary>
        private ICabinetHost _host;

        private IShell shell;
        /// <summary>
        /// Configuration and advanced parameters stay null unless cabinets.xml supplies them; basic
        /// parameters get defaults in Initialize.
        /// </summary>
        public TouchscreenParameters TouchscreenConfigurationParameters { get; set; }
        public TouchscreenParameters BasicTouchscreenCalibrationParameters { get; set; }
        public TouchscreenParameters AdvancedTouchscreenCalibrationParameters { get; set; }

        public const string Name = "GwhPaylink";

        /// <summary>
        /// Each mask is one bit equal to 1 shifted by the matching input number below, e.g. SDOR
        /// 0x0200 = 1 &lt;&lt; 9 and InputSDOR = 0x09, TCAL 0x1000 = 1 &lt;&lt; 12 and InputTCAL =
        /// 0x0C.
        /// </summary>
        int InputSDORBit = 0x0200;
        int InputCDORBit = 0x0100;
        int InputMKEYBit = 0x0400;
        int InputTESTBit = 0x0800;
        int InputTCALBit = 0x1000;

        /// <summary>
        /// Input numbers are bit positions in the logical input word; LoadInputMappings turns them
        /// into masks with 1u &lt;&lt; InputNo.
        /// </summary>
        const int InputMENU = 0x00;
        const int InputCOLLECT = 0x01;
        const int InputTRANSFER = 0x02;
        const int InputHOLD1 = 0x03;
        const int InputHOLD2 = 0x04;
        const int InputCHANGEBET = 0x05;
        const int InputREPEATBET = 0x06;
        const int InputSTART = 0x07;
        const int InputHOLD3 = 0x0D;
        const int InputFEATURE = 0x0E;
        const int InputSDOR = 0x09;
        const int InputCDOR = 0x08;
        const int InputMKEY = 0x0A;
        const int InputTEST = 0x0B;
        const int InputTCAL = 0x0C;

        /// <summary>
        /// All three lists are null until Initialize; _outputMappings only gains entries from
        /// LoadOutputMappings.
        /// </summary>
        private List<CabinetSwitch> _cabinetSwitches;
        private List<CabinetOutput> _cabinetOutputs;
        private List<OutputMapping> _outputMappings;

        /// <summary>
        /// Ids handed to CreateItemStore, one per store created in Load.
        /// </summary>
        const int CS_HOPPER_100 = 0;
        const int CS_CASHBOX_100 = 1;
        const int CS_CASHBOX_OTHER = 2;
        const int CS_NOTEBOX = 3;
        const int CS_NOTEDISPENSER = 4;

        /// <summary>
        /// The hopper and note recycler stores have their MaxItems refreshed from settings on every
        /// settings change; the other stores keep a fixed 10000.
        /// </summary>
        IItemStore coin100DispenserItemStore;
        IItemStore coin100CashboxItemStore;
        IItemStore coinCashboxItemStore;
        IItemStore noteboxItemStore;
        IItemStore noteDispenserItemStore;

        IInterfacer paylinkInterfacer;

        /// <summary>
        /// Stays null unless the cabinet entry holds at least one valid coin mapping; while null,
        /// CreateAcceptorItem uses the built-in paths.
        /// </summary>
        List<CoinMapping> coinMappings;

        public void Initialize() {

            // 0x0200 | 0x0100 | 0x0400 | 0x0800 | 0x1000 gives 0x1F00, the bits of the two doors,
            // the manager's key and the two service buttons.
            SystemSwitchMask = (uint)(InputSDORBit | InputCDORBit | InputMKEYBit | InputTESTBit | InputTCALBit);

            // Fifteen switches; the second argument is the logical input number that
            // LoadInputMappings looks up by switch id.
            _cabinetSwitches = new List<CabinetSwitch>();
            CabinetSwitch cabinetSwitch;

            cabinetSwitch = new CabinetSwitch("SDOR", InputSDOR, "Service Door");
            _cabinetSwitches.Add(cabinetSwitch);

            cabinetSwitch = new CabinetSwitch("CDOR", InputCDOR, "Cash Door");
            _cabinetSwitches.Add(cabinetSwitch);

            cabinetSwitch = new CabinetSwitch("MKEY", InputMKEY, "Manager's Key");
            _cabinetSwitches.Add(cabinetSwitch);

            cabinetSwitch = new CabinetSwitch("TEST", InputTEST, "Service Button");
            _cabinetSwitches.Add(cabinetSwitch);

            cabinetSwitch = new CabinetSwitch("TCAL", InputTCAL, "Calibration Button");
            _cabinetSwitches.Add(cabinetSwitch);

            cabinetSwitch = new CabinetSwitch("MENU", InputMENU, "Menu Button");
            _cabinetSwitches.Add(cabinetSwitch);

            cabinetSwitch = new CabinetSwitch("COLLECT", InputCOLLECT, "Collect Button");
            _cabinetSwitches.Add(cabinetSwitch);

            cabinetSwitch = new CabinetSwitch("TRANSFER", InputTRANSFER, "Transfer Button");
            _cabinetSwitches.Add(cabinetSwitch);

            cabinetSwitch = new CabinetSwitch("CHANGEBET", InputCHANGEBET, "Change Bet Button");
            _cabinetSwitches.Add(cabinetSwitch);

            cabinetSwitch = new CabinetSwitch("REPEATBET", InputREPEATBET, "Repeat Bet Button");
            _cabinetSwitches.Add(cabinetSwitch);

            cabinetSwitch = new CabinetSwitch("START", InputSTART, "Start Button");
            _cabinetSwitches.Add(cabinetSwitch);

            cabinetSwitch = new CabinetSwitch("HOLD1", InputHOLD1, "Hold 1 Button");
            _cabinetSwitches.Add(cabinetSwitch);

            cabinetSwitch = new CabinetSwitch("HOLD2", InputHOLD2, "Hold 2 Button");
            _cabinetSwitches.Add(cabinetSwitch);

            cabinetSwitch = new CabinetSwitch("HOLD3", InputHOLD3, "Hold 3 Button");
            _cabinetSwitches.Add(cabinetSwitch);

            cabinetSwitch = new CabinetSwitch("FEATURE", InputFEATURE, "Feature Button");
            _cabinetSwitches.Add(cabinetSwitch);

            // Eleven outputs. Output numbers do not all match input numbers: HOLD3 is output 0x08
            // but input 0x0D, and FEATURE is output 0x09 but input 0x0E.
            _cabinetOutputs = new List<CabinetOutput>();
            _outputMappings = new List<OutputMapping>();
            CabinetOutput cabinetOutput;

            cabinetOutput = new CabinetOutput("MENU", 0x00, "Menu Button");
            _cabinetOutputs.Add(cabinetOutput);

            cabinetOutput = new CabinetOutput("COLLECT", 0x01, "Collect Button");
            _cabinetOutputs.Add(cabinetOutput);

            cabinetOutput = new CabinetOutput("TRANSFER", 0x02, "Transfer Button");
            _cabinetOutputs.Add(cabinetOutput);

            cabinetOutput = new CabinetOutput("CHANGEBET", 0x05, "Change Bet Button");
            _cabinetOutputs.Add(cabinetOutput);

            cabinetOutput = new CabinetOutput("REPEATBET", 0x06, "Repeat Bet Button");
            _cabinetOutputs.Add(cabinetOutput);

            cabinetOutput = new CabinetOutput("START", 0x07, "Start Button");
            _cabinetOutputs.Add(cabinetOutput);

            cabinetOutput = new CabinetOutput("HOLD1", 0x03, "Hold 1 Button");
            _cabinetOutputs.Add(cabinetOutput);

            cabinetOutput = new CabinetOutput("HOLD2", 0x04, "Hold 2 Button");
            _cabinetOutputs.Add(cabinetOutput);

            cabinetOutput = new CabinetOutput("HOLD3", 0x08, "Hold 3 Button");
            _cabinetOutputs.Add(cabinetOutput);

            cabinetOutput = new CabinetOutput("FEATURE", 0x09, "Feature Button");
            _cabinetOutputs.Add(cabinetOutput);

            cabinetOutput = new CabinetOutput("COINMECHLAMP", 20, "Coin Mech Lamp");
            _cabinetOutputs.Add(cabinetOutput);


            // These defaults apply only while cabinets.xml has no basicCalibration node; if it has
            // one, LoadBasicTouchscreenMappings replaces the whole object.
            BasicTouchscreenCalibrationParameters = new TouchscreenParameters();
            BasicTouchscreenCalibrationParameters.WorkingDirectory = @"c:\Program Files\MicroTouch\MT 7";
            BasicTouchscreenCalibrationParameters.ExeName = @"c:\Program Files\MicroTouch\MT 7\TwCalib.exe";
            BasicTouchscreenCalibrationParameters.Arguments = @"/I";
        }

        IIO _io;
        /// <summary>
        /// Default port for the GPT-SLU cashless device; Load may override it from the GptSluPort
        /// app setting before CreateSoftDevices uses it.
        /// </summary>
        string gptSluComPortString = "COM2";

        public void Load() {

            // Shell and IO come from the host, so Host must be assigned before Load.
            shell = _host.Shell;
            _io = _host.GetIO();

            // Default dataport name, used when the DataPort app setting is absent, not a string,
            // or throws while being read.
            string dataPortName = "COM1";
            object o;

            try {
                o = ConfigurationSettings.AppSettings["DataPort"];

                if (o != null && (o is string)) {
                    dataPortName = (string)o;
                }
            } catch { }
            
            try {
                o = ConfigurationSettings.AppSettings["GptSluPort"];
                if (o != null && (o is string)) {
                    gptSluComPortString = (string)o;
                }
            } catch { }

            // Hopper capacity comes from shell settings (default 200); the other three stores
            // below get a fixed capacity of 10000.
            int value = shell.Settings.Get("Hopper100MaxLevel", 200);
            coin100DispenserItemStore = shell.ItemStoreManager.CreateItemStore(CS_HOPPER_100, "£1.00 Hopper", value);

            coin100CashboxItemStore = shell.ItemStoreManager.CreateItemStore(CS_CASHBOX_100, "£1 Cashbox", 10000);
            coinCashboxItemStore = shell.ItemStoreManager.CreateItemStore(CS_CASHBOX_OTHER, "Cashbox", 10000);
            noteboxItemStore = shell.ItemStoreManager.CreateItemStore(CS_NOTEBOX, "Notebox", 10000);

            // Note recycler capacity defaults to 2 when the setting is absent.
            value = shell.Settings.Get("NoteRecyclerMaxLevel", 2);           
            noteDispenserItemStore = shell.ItemStoreManager.CreateItemStore(CS_NOTEDISPENSER, "NoteRecycler", value);

            // The interfacer must exist before LoadMappings, which casts it to IPaylink, and
            // before CreateSoftDevices, which passes it as the parent of the coin and note
            // devices.
            paylinkInterfacer = (IInterfacer)_io.CreateDevice(DeviceType.INTERFACER, DeviceModel.GWHPAYLINK, "Gwhcb", null, null);
            IDataport dataport = (IDataport)_io.CreateDevice(DeviceType.DATAPORT, DeviceModel.OLGA, "Dataport", null, dataPortName);

            // Runs before CreateSoftDevices so that any coin mappings read here can change the
            // coin routing paths.
            LoadMappings("cabinets.xml", shell.Settings.Get("Cabinet", (string)null));
            
            CreateSoftDevices();

            // Subscribed only after the first device build, so later settings changes rebuild the
            // devices through Settings_SettingsChanged.
            shell.Settings.SettingsChanged += new EventHandler(Settings_SettingsChanged);
        }

        private void LoadMappings(string fileName, string cabinetName) {

            // Without the file no mappings are applied: switches and outputs keep their unmapped
            // state, and coinMappings keeps its current value.
            if (!System.IO.File.Exists(fileName)) return;

            try {
                XmlDocument configuration = new XmlDocument();
                // A null resolver stops XmlDocument from fetching external DTDs or entities while
                // loading.
                configuration.XmlResolver = null;
                configuration.Load(fileName);

                // Exactly one cabinet element must match the Cabinet setting; with zero or several
                // matches nothing is loaded.
                XmlNodeList nodeList = configuration.SelectNodes(String.Format("cabinets/cabinet[@name='{0}']", cabinetName));

                if (nodeList.Count != 1) {
                    return;
                }

                // Steps run in order, and an exception in any of them is swallowed by the catch
                // below, so later steps are skipped and earlier results stay in place.
                XmlNode cabinetNode = nodeList[0];
                LoadInputMappings(cabinetNode, (IPaylink)paylinkInterfacer);
                LoadOutputMappings(cabinetNode, (IPaylink)paylinkInterfacer);
                LoadCoinMappings(cabinetNode);

                LoadTouchscreenConfigurationMappings(cabinetNode);
                LoadBasicTouchscreenMappings(cabinetNode);
                LoadAdvancedTouchscreenMappings(cabinetNode);

            } catch {
            }
        }

        /// <summary>
        /// For each child of inputMappings, the name attribute picks a switch by SwitchId and the
        /// value attribute gives its physical bit. For example name="START" value="3" sets
        /// MappedInputNo to 3 and registers InputMapping(1u &lt;&lt; 3 = 0x08, 1u &lt;&lt; 7 =
        /// 0x80), since START is input 0x07.
        /// </summary>
        private void LoadInputMappings(XmlNode cabinetNode, IPaylink paylink) {

            XmlNode inputMappingsNode = cabinetNode.SelectSingleNode("inputMappings");

            if (inputMappingsNode != null) {

                foreach (XmlNode inputMappingNode in inputMappingsNode) {
                    string name = null;
                    string value = null;

                    foreach (XmlAttribute attribute in inputMappingNode.Attributes) {
                        switch (attribute.LocalName) {
                            case "name":
                                name = attribute.InnerText;
                                break;
                            case "value":
                                value = attribute.InnerText;
                                break;
                        }
                    }

                    // Entries missing either attribute, holding a non-numeric or negative value,
                    // or naming an unknown switch are skipped without error.
                    if (!String.IsNullOrEmpty(name) && !String.IsNullOrEmpty(value)) {
                        int mappingId = -1;

                        if (int.TryParse(value, out mappingId) && mappingId >= 0) {
                            CabinetSwitch mapping = this.CabinetSwitches.Find(delegate(CabinetSwitch cs) { return cs.SwitchId == name; });

                            if (mapping != null) {

                                mapping.MappedInputNo = (short)mappingId;
                                // Both arguments are one-bit masks: the first comes from the
                                // configured bit number, the second from the switch's own logical
                                // input number.
                                paylink.AddInputMapping(new InputMapping(1u << mappingId, 1u << mapping.InputNo));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Works like LoadInputMappings for outputs, but also marks the output as mapped and keeps
        /// each mapping for the OutputMappings property. For example name="HOLD3" value="12" gives
        /// OutputMapping("HOLD3", 12, 8), because HOLD3 is output 0x08.
        /// </summary>
        private void LoadOutputMappings(XmlNode cabinetNode, IPaylink paylink) {
                
            XmlNode outputMappingsNode = cabinetNode.SelectSingleNode("outputMappings");

            if (outputMappingsNode != null) {

                foreach (XmlNode outputMappingNode in outputMappingsNode) {
                    string name = null;
                    string outputValue = null;

                    foreach (XmlAttribute attribute in outputMappingNode.Attributes) {
                        switch (attribute.LocalName) {
                            case "name":
                                name = attribute.InnerText;
                                break;
                            case "value":
                                outputValue = attribute.InnerText;
                                break;
                        }
                    }

                    if (!String.IsNullOrEmpty(name) && !String.IsNullOrEmpty(outputValue)) {
                        int mappingId = -1;

                        if (int.TryParse(outputValue, out mappingId) && mappingId >= 0) {
                            CabinetOutput mapping = this.CabinetOutputs.Find(delegate(CabinetOutput cs) { return cs.OutputId == name; });

                            if (mapping != null) {

                                mapping.MappedOutputNo = (short)mappingId;
                                mapping.IsMapped = true;                                

                                OutputMapping outputMapping = new OutputMapping(name, mappingId, mapping.OutputNo);
                                // The same mapping object goes both to the Paylink device and to
                                // _outputMappings.
                                paylink.AddOutputMapping(outputMapping);
                                _outputMappings.Add(outputMapping);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each child needs numeric value and cashboxPath attributes; dispenserPath is optional.
        /// For example value="100" cashboxPath="1" with no dispenserPath adds CoinMapping(100, 1,
        /// -1).
        /// </summary>
        private void LoadCoinMappings(XmlNode cabinetNode) {

            // Reset first so the list holds only this cabinet's entries, or stays null if none are
            // valid.
            coinMappings = null;
                
            XmlNode coinMappingsNode = cabinetNode.SelectSingleNode("coinMappings");

            if (coinMappingsNode != null) {

                foreach (XmlNode outputMappingNode in coinMappingsNode) {
                    string value = null;
                    string cashboxPath = null;
                    string dispenserPath = null;

                    foreach (XmlAttribute attribute in outputMappingNode.Attributes) {
                        switch (attribute.LocalName) {
                            case "value":
                                value = attribute.InnerText;
                                break;
                            case "cashboxPath":
                                cashboxPath = attribute.InnerText;
                                break;
                            case "dispenserPath":
                                dispenserPath = attribute.InnerText;
                                break;
                        }
                    }

                    if (!String.IsNullOrEmpty(value) && !String.IsNullOrEmpty(cashboxPath)) {

                        int coinValue = -1;

                        if (int.TryParse(value, out coinValue)) {

                            // The initial value does not matter: TryParse always assigns it, and
                            // the entry is dropped if parsing fails.
                            int cashboxPathValue = 1;

                            if (int.TryParse(cashboxPath, out cashboxPathValue)) {

                                int dispenserPathValue = -1;

                                // A missing or empty dispenserPath keeps -1, but a present,
                                // non-numeric one drops the whole entry.
                                if (String.IsNullOrEmpty(dispenserPath) || int.TryParse(dispenserPath, out dispenserPathValue)) {

                                    // The list is created lazily, so coinMappings stays null, not
                                    // empty, when no entry qualifies.
                                    if (coinMappings == null) {
                                        coinMappings = new List<CoinMapping>();
                                    }

                                    coinMappings.Add(
                                        new CoinMapping(coinValue, cashboxPathValue, dispenserPathValue)
                                    );
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Creates the configuration parameters only when the node exists; any of the three child
        /// elements may be left out, and those fields stay unset.
        /// </summary>
        private void LoadTouchscreenConfigurationMappings(XmlNode cabinetNode) {

            XmlNode touchscreenMappingsNode = cabinetNode.SelectSingleNode("touchscreenMappings/configuration");

            if (touchscreenMappingsNode != null) {

                this.TouchscreenConfigurationParameters = new TouchscreenParameters();

                XmlNode workingDirectoryNode = touchscreenMappingsNode.SelectSingleNode("workingDirectory");
                XmlNode exeNameNode = touchscreenMappingsNode.SelectSingleNode("exeName");
                XmlNode argumentsNode = touchscreenMappingsNode.SelectSingleNode("arguments");

                if (workingDirectoryNode != null) {
                    TouchscreenConfigurationParameters.WorkingDirectory = workingDirectoryNode.InnerText;
                }

                if (exeNameNode != null) {
                    TouchscreenConfigurationParameters.ExeName = exeNameNode.InnerText;
                }

                if (argumentsNode != null) {
                    TouchscreenConfigurationParameters.Arguments = argumentsNode.InnerText;
                }
            }
        }

        /// <summary>
        /// Replaces the defaults from Initialize with a fresh object, so a child element missing
        /// here leaves that field at the new object's default, not at the Initialize value.
        /// </summary>
        private void LoadBasicTouchscreenMappings(XmlNode cabinetNode) {

            XmlNode touchscreenMappingsNode = cabinetNode.SelectSingleNode("touchscreenMappings/basicCalibration");

            if (touchscreenMappingsNode != null) {

                this.BasicTouchscreenCalibrationParameters = new TouchscreenParameters();

                XmlNode workingDirectoryNode = touchscreenMappingsNode.SelectSingleNode("workingDirectory");
                XmlNode exeNameNode = touchscreenMappingsNode.SelectSingleNode("exeName");
                XmlNode argumentsNode = touchscreenMappingsNode.SelectSingleNode("arguments");

                if (workingDirectoryNode != null) {
                    BasicTouchscreenCalibrationParameters.WorkingDirectory = workingDirectoryNode.InnerText;
                }

                if (exeNameNode != null) {
                    BasicTouchscreenCalibrationParameters.ExeName = exeNameNode.InnerText;
                }

                if (argumentsNode != null) {
                    BasicTouchscreenCalibrationParameters.Arguments = argumentsNode.InnerText;
                }
            }
        }

        /// <summary>
        /// AdvancedTouchscreenCalibrationParameters stays null unless the advancedCalibration node
        /// exists.
        /// </summary>
        private void LoadAdvancedTouchscreenMappings(XmlNode cabinetNode) {

            XmlNode touchscreenMappingsNode = cabinetNode.SelectSingleNode("touchscreenMappings/advancedCalibration");

            if (touchscreenMappingsNode != null) {

                this.AdvancedTouchscreenCalibrationParameters = new TouchscreenParameters();

                XmlNode workingDirectoryNode = touchscreenMappingsNode.SelectSingleNode("workingDirectory");
                XmlNode exeNameNode = touchscreenMappingsNode.SelectSingleNode("exeName");
                XmlNode argumentsNode = touchscreenMappingsNode.SelectSingleNode("arguments");

                if (workingDirectoryNode != null) {
                    this.AdvancedTouchscreenCalibrationParameters.WorkingDirectory = workingDirectoryNode.InnerText;
                }

                if (exeNameNode != null) {
                    this.AdvancedTouchscreenCalibrationParameters.ExeName = exeNameNode.InnerText;
                }

                if (argumentsNode != null) {
                    this.AdvancedTouchscreenCalibrationParameters.Arguments = argumentsNode.InnerText;
                }
            }
        }

        /// <summary>
        /// Runs from Load and again on every settings change, so it removes the existing soft
        /// devices before building new ones.
        /// </summary>
        private void CreateSoftDevices() {

            shell.IO.RemoveSoftDevices();

            // One dispenser item, id 7 worth 100, paid out of the hopper store; id 7 matches the
            // 100 coin on the acceptor below.
            IDispenser coinDispenser = (IDispenser)_io.CreateDevice(DeviceType.DISPENSER, DeviceModel.GWHPAYLINK_COINDISPENSER, "Coin", paylinkInterfacer, "3");

            coinDispenser.CreateDispenserItem(DispenserItemType.Coin, 7, 100, 
                coin100DispenserItemStore);

            // Six coin items with ids 3 to 8 and values 5 to 200. Only the 100 coin has dispenser
            // path 2 and the hopper store, so only it can refill the hopper. Each goes through
            // CreateAcceptorItem, so XML coin mappings may override its paths.
            IAcceptor coinAcceptor = (IAcceptor)_io.CreateDevice(DeviceType.ACCEPTOR, DeviceModel.GWHPAYLINK_COINACCEPTOR, "Coin", paylinkInterfacer, "2");

            CreateAcceptorItem(coinAcceptor, AcceptorItemType.Coin, 8, 200, 200, 1, 1, false,
                coinCashboxItemStore, null);

            CreateAcceptorItem(coinAcceptor, AcceptorItemType.Coin, 7, 100, 100, 1, 2, false, 
                coin100CashboxItemStore, coin100DispenserItemStore);

            CreateAcceptorItem(coinAcceptor, AcceptorItemType.Coin, 6, 50, 50, 1, 1, false, 
                coinCashboxItemStore, null);

            CreateAcceptorItem(coinAcceptor, AcceptorItemType.Coin, 5, 20, 20, 1, 1, false, 
                coinCashboxItemStore, null);

            CreateAcceptorItem(coinAcceptor, AcceptorItemType.Coin, 4, 10, 10, 1, 1, false, 
                coinCashboxItemStore, null);

            CreateAcceptorItem(coinAcceptor, AcceptorItemType.Coin, 3, 5, 5, 1, 1, false, 
                coinCashboxItemStore, null);

            // The same device object is used as an acceptor here and cast to IDispenser in the
            // recycling cases below.
            IDevice noteAcceptor = _io.CreateDevice(DeviceType.ACCEPTOR, DeviceModel.GWHPAYLINK_NOTERECYCLER, "Note", paylinkInterfacer, "40");
            IAcceptor acceptor = (IAcceptor)noteAcceptor;

            string key = shell.Settings.Get("BNVKey", "123456");

            acceptor.SetEncryptionKey(key);

            // The setting picks which note is recycled: "Disabled", "500", "1000" or "2000". Any
            // other value creates no note items at all.
            string noteRecycler = shell.Settings.Get("NoteRecycler", "Disabled");

            // Notes 1, 2 and 3 are worth 500, 1000 and 2000. The recycled one gets dispenser path
            // 1 with the recycler store plus a dispenser item with the same id and value; for
            // "1000", note 2 is routed to the recycler and dispensed as item 2 worth 1000.
            switch(noteRecycler) {
                case "Disabled":
                    acceptor.CreateAcceptorItem(AcceptorItemType.Note, 1, (int)500, 500,
                        0, 0, false, noteboxItemStore, null);
                    acceptor.CreateAcceptorItem(AcceptorItemType.Note, 2, 1000, 500,
                        0, 0, false, noteboxItemStore, null);
                    acceptor.CreateAcceptorItem(AcceptorItemType.Note, 3, 2000, 500,
                        0, 0, false, noteboxItemStore, null);
                    break;
                case "500":                

                    acceptor.CreateAcceptorItem(AcceptorItemType.Note, 1, 500, 500,
                        0, 1, false, noteboxItemStore, noteDispenserItemStore);
                    acceptor.CreateAcceptorItem(AcceptorItemType.Note, 2, 1000, 500,
                        0, 0, false, noteboxItemStore, null);
                    acceptor.CreateAcceptorItem(AcceptorItemType.Note, 3, 2000, 500,
                        0, 0, false, noteboxItemStore, null);

                    ((IDispenser)noteAcceptor).CreateDispenserItem(DispenserItemType.Note, 1, 500, 
                        noteDispenserItemStore);
                    break;
                case "1000":

                    acceptor.CreateAcceptorItem(AcceptorItemType.Note, 1, 500, 500,
                        0, 0, false, noteboxItemStore, null);
                    acceptor.CreateAcceptorItem(AcceptorItemType.Note, 2, 1000, 500,
                        0, 1, false, noteboxItemStore, noteDispenserItemStore);
                    acceptor.CreateAcceptorItem(AcceptorItemType.Note, 3, 2000, 500,
                        0, 0, false, noteboxItemStore, null);

                    ((IDispenser)noteAcceptor).CreateDispenserItem(DispenserItemType.Note, 2, (int)1000, 
                        noteDispenserItemStore);
                    break;
                case "2000":

                    acceptor.CreateAcceptorItem(AcceptorItemType.Note, 1, 500, 500,
                        0, 0, false, noteboxItemStore, null);
                    acceptor.CreateAcceptorItem(AcceptorItemType.Note, 2, 1000, 500,
                        0, 0, false, noteboxItemStore, null);
                    acceptor.CreateAcceptorItem(AcceptorItemType.Note, 3, 2000, 500,
                        0, 1, false, noteboxItemStore, noteDispenserItemStore);

                    ((IDispenser)noteAcceptor).CreateDispenserItem(DispenserItemType.Note, 3, 2000, 
                        noteDispenserItemStore);
                    break;
            }

            // Only "GPT-SLU" creates a cashless device. It opens its own port instead of hanging
            // off the Paylink interfacer, and its acceptor and dispenser items both have value 0.
            string cashlessDevice = shell.Settings.Get("CashlessDevice", "Disabled");

            if (cashlessDevice != "Disabled" && cashlessDevice == "GPT-SLU") {
                IAcceptor gptAcceptor = (IAcceptor)_io.CreateDevice(DeviceType.ACCEPTOR, DeviceModel.GPTCASHLESS_CONTROLLER, "GPT TP-SLU", null, gptSluComPortString);
                CreateAcceptorItem(gptAcceptor, AcceptorItemType.EMoney, 1, 0,
                    0, 1, 1, false,
                    coinCashboxItemStore, null);

                ((IDispenser)gptAcceptor).CreateDispenserItem(DispenserItemType.EMoney, 1, 0,
                    noteDispenserItemStore);
            }
        }

        /// <summary>
        /// The coin mapping overrides only the two paths, and only for coins whose value matches an
        /// entry; the stores, id and credit always come from the caller. For example, a mapping
        /// value="50" cashboxPath="2" turns the 50 coin's paths from 1 and 1 into 2 and -1.
        /// </summary>
        private void CreateAcceptorItem(IAcceptor acceptor, AcceptorItemType type, int id, int value, int credit, int cashboxPath, int dispenserPath, bool disabled, IItemStore cashboxItemStore, IItemStore dispenserItemStore) {

            if(coinMappings != null && type == AcceptorItemType.Coin) {

                // When several entries share a value, Find returns the first one.
                CoinMapping mapping = this.coinMappings.Find(delegate(CoinMapping coinMapping) { return coinMapping.Value == value; });

                if(mapping != null) {
                    acceptor.CreateAcceptorItem(type, id, value, credit, mapping.CashboxPath, mapping.DispenserPath, disabled, cashboxItemStore, dispenserItemStore);
                    return;
                }
            }

            acceptor.CreateAcceptorItem(type, id, value, credit, cashboxPath, dispenserPath, disabled, cashboxItemStore, dispenserItemStore);
        }

        public void Dispose() {

        }

        /// <summary>
        /// Must be assigned before Load, which takes the shell and IO service from it.
        /// </summary>
        public ICabinetHost Host {
            get { return _host; }
            set { _host = value; }
        }

        /// <summary>
        /// Null until Initialize runs; LoadInputMappings looks up switches through this property.
        /// </summary>
        public List<CabinetSwitch> CabinetSwitches {
            get { return _cabinetSwitches; }
        }
        public List<CabinetOutput> CabinetOutputs {
            get { return _cabinetOutputs; }
        }

        /// <summary>
        /// The doors read as closed when their bit is clear. TEST, TCAL and the manager's key
        /// read as closed when their bit is set.
        /// </summary>
        public bool ServiceDoorClosed(uint ips) {
            // For ips 0x0A00 the service door bit 0x0200 is set, so this returns false, while
            // ServiceSWClosed sees 0x0800 and returns true.
            return (ips & InputSDORBit) == 0;
        }

        public bool CashDoorClosed(uint ips) {
            return (ips & InputCDORBit) == 0;
        }

        public bool ServiceSWClosed(uint ips) {         
            return (ips & InputTESTBit) != 0;
        }

        public bool ManagersKeyClosed(uint ips) {
            return (ips & InputMKEYBit) != 0;
        }

        public bool CalibrateSWClosed(uint ips) {
            return (ips & InputTCALBit) != 0;
        }

        /// <summary>
        /// Shares the calibration button's bit, so pressing that button also reads as the factory
        /// switch.
        /// </summary>
        public bool FactorySWClosed(uint ips) {
            return CalibrateSWClosed(ips);
        }

        /// <summary>
        /// This cabinet has no topbox switch, so the result ignores ips.
        /// </summary>
        public bool TopboxSWClosed(uint ips) {
            return false;
        }
        /// <summary>
        /// Set to 0x1F00 in Initialize; the public setter lets callers replace it.
        /// </summary>
        public uint SystemSwitchMask { get; set; }

        /// <summary>
        /// Holds only the mappings read from cabinets.xml, so it is empty when the file or the
        /// cabinet entry is missing.
        /// </summary>
        public List<OutputMapping> OutputMappings {
            get { return _outputMappings; }
        }
        /// <summary>
        /// Refreshes the two store capacities from shell settings, master-disables every cashless
        /// controller, rebuilds the soft devices, and then enables and starts every device.
        /// </summary>
        private void Settings_SettingsChanged(object sender, EventArgs e) {
            ISettings s = (ISettings)sender;

            int value = shell.Settings.Get("Hopper100MaxLevel", 200);
            coin100DispenserItemStore.MaxItems = value;

            value = shell.Settings.Get("NoteRecyclerMaxLevel", 2);
            noteDispenserItemStore.MaxItems = value;

            string noteRecycler = s.Get("NoteRecycler", "Disabled");

            foreach (IDevice device in shell.IO.Devices) {

                // Cashless controllers are cast to IAcceptor and master-disabled before
                // CreateSoftDevices removes and recreates the soft devices.
                if (device is ICashlessController) {
                    ((IAcceptor)device).ConfigureMasterEnable(false);
                }
            }
                        
            CreateSoftDevices();

            // This loop covers every device the IO service lists after the rebuild, not just the
            // newly created ones.
            foreach (IDevice device in shell.IO.Devices) {
                device.Enable();
                device.Start();
            }
        }
    }
}
