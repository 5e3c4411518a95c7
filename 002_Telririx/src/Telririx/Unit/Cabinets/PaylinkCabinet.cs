/*
 * Describes one cabinet layout to the shell. It names the cabinet's switches and lamp outputs,
 * creates the item stores and the coin, note, cashless and ticket devices, and answers door and
 * key queries from a raw input word. The host must set Host, then call Initialize, which builds
 * the switch and output lists, and then Load. Load registers a driver service, creates the stores
 * and the interfacer, reads per-cabinet overrides from cabinets.xml and finally builds the soft
 * devices. The coin mappings and ticketPayout flag read during Load steer CreateSoftDevices, which
 * runs again, after removing the earlier soft devices, whenever the shell raises SettingsChanged.
 */
using System.Collections.Generic;
using System.Xml;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Cabinets
{
    public class PaylinkCabinet : ICabinet
    {
        /// <summary>
        /// Supplied through Host before Load, which reads its Shell and IO from it.
        /// </summary>
        private ICabinetHost _host;
        private IShell shell;
        private IIO _io;

        public const string Name = "Paylink";

        /// <summary>
        /// Logical input numbers for the player buttons. Each becomes a CabinetSwitch InputNo in
        /// Initialize and, when cabinets.xml remaps a switch, the target bit of its InputMapping.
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
        /// Logical input numbers for doors, key and service buttons; numbers 8 to 12 are exactly
        /// the bits that SystemSwitchMask selects.
        /// </summary>
        private const int InputSDOR = 9;
        private const int InputCDOR = 8;
        private const int InputMKEY = 10;
        private const int InputTEST = 11;
        private const int InputTCAL = 12;

        /// <summary>
        /// Masks tested by the door and switch queries; each equals 1 shifted by the matching input
        /// number, e.g. 0x200 is 1 &lt;&lt; 9 for InputSDOR.
        /// </summary>
        private int InputSDORBit = 0x200;
        private int InputCDORBit = 0x100;
        private int InputMKEYBit = 0x400;
        private int InputTESTBit = 0x800;
        private int InputTCALBit = 0x1000;


        /// <summary>
        /// Filled in Initialize. LoadInputMappings and LoadOutputMappings look entries up here by
        /// id, so Initialize must run before Load.
        /// </summary>
        private List<CabinetSwitch> _cabinetSwitches;
        private List<CabinetOutput> _cabinetOutputs;
        /// <summary>
        /// Holds only those outputMappings entries from cabinets.xml that matched a known output;
        /// exposed through OutputMappings.
        /// </summary>
        private List<OutputMapping> _outputMappings;


        /// <summary>
        /// Ids handed to CreateItemStore, one for each store created in Load.
        /// </summary>
        private const int CS_HOPPER_100 = 0;
        private const int CS_CASHBOX_100 = 1;
        private const int CS_CASHBOX_OTHER = 2;
        private const int CS_NOTEBOX = 3;
        private const int CS_NOTEDISPENSER = 4;
        private const int CS_TICKETDISPENSER = 5;

        private IItemStore coin100DispenserItemStore;
        private IItemStore coin100CashboxItemStore;
        private IItemStore coinCashboxItemStore;
        private IItemStore noteboxItemStore;
        private IItemStore noteDispenserItemStore;
        private IItemStore ticketItemStore;

        /// <summary>
        /// Created in Load before LoadMappings, which casts it to IPaylink, and before
        /// CreateSoftDevices, which passes it as the parent of each cash device.
        /// </summary>
        private IInterfacer paylinkInterfacer;

        /// <summary>
        /// Null unless cabinets.xml holds at least one valid coin mapping; CreateAcceptorItem then
        /// uses it to override coin paths by coin value.
        /// </summary>
        private List<CoinMapping> coinMappings;
        /// <summary>
        /// True when PayoutType is Ticket or PlaysafeTicket; decides whether a barcode item and a
        /// ticket dispenser are built.
        /// </summary>
        private bool ticketPayout;
        /// <summary>
        /// Default port for the GPT-SLU cashless device; Load may replace it from the GptSluPort
        /// app setting.
        /// </summary>
        private string gptSluComPortString = "COM2";

        #region ICabinet Members

        /// <summary>
        /// Stays null unless cabinets.xml has a touchscreenMappings/configuration node; the
        /// advanced calibration parameters behave the same way.
        /// </summary>
        public TouchscreenParameters TouchscreenConfigurationParameters { get; set; }
        public TouchscreenParameters BasicTouchscreenCalibrationParameters { get; set; }
        public TouchscreenParameters AdvancedTouchscreenCalibrationParameters { get; set; }

        public uint SystemSwitchMask { get; set; }

        public void Initialize()
        {
            // 0x1F00 covers bits 8 through 12: 0x100 CDOR, 0x200 SDOR, 0x400 MKEY, 0x800 TEST and
            // 0x1000 TCAL.
            SystemSwitchMask = 0x1F00;
            // Create CabinetSwitches
            _cabinetSwitches = new List<CabinetSwitch>();
            // The first argument is the id that an inputMappings entry in cabinets.xml must match
            // exactly in its name attribute.
            CabinetSwitch cs;

            cs = new CabinetSwitch("SDOR", InputSDOR, "Service Door");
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

            _cabinetOutputs = new List<CabinetOutput>();
            _outputMappings = new List<OutputMapping>();

            // Output numbers follow the input numbers for the first eight buttons, but HOLD3 and
            // FEATURE use 8 and 9 here against inputs 13 and 14. Ids are what outputMappings
            // entries match.
            CabinetOutput co;
            co = new CabinetOutput("MENU", 0, "Menu Button");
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

            // Fixed launch setup for basic calibration; LoadBasicTouchscreenMappings replaces the
            // whole object when the cabinet XML has a basicCalibration node.
            BasicTouchscreenCalibrationParameters = new TouchscreenParameters();
            BasicTouchscreenCalibrationParameters.WorkingDirectory = "c:\\Program Files\\MicroTouch\\MT 7";
            BasicTouchscreenCalibrationParameters.ExeName = "c:\\Program Files\\MicroTouch\\MT 7\\TwCalib.exe";
            BasicTouchscreenCalibrationParameters.Arguments = "/I";
        }

        public void Load()
        {
            // Host must already be set, or this dereference fails.
            shell = _host.Shell;

            string args = null;

            // The NoteDevice setting only picks which config file name is passed to the driver
            // service as its arguments.
            if (shell.Settings.Get("NoteDevice", (string)null) == "NoteRecycler")
            {
                args = "With-NoteRecycler.cfg";
            }
            else
            {
                args = "No-NoteRecycler.cfg";
            }

            if (args != null)
            {
                // Get the version info from the settings: <version group>,<exe name>,<version string>
                string[] version = shell.Settings.Get("PaylinkVersion", "Sr3-Mode14,GenoaV1-1-12-62.exe,1-1-12-62").Split(",".ToCharArray());
                // Only the first comma-separated field is used. With the default value the service
                // root becomes paylink combined with Sr3-Mode14.
                if (version.Length >= 1)
                {
                    string paylinkRoot = System.IO.Path.Combine("paylink", version[0]);

                    ServiceItem serviceItem = new ServiceItem();
                    serviceItem.Id = "AESWDriver";
                    serviceItem.RootName = paylinkRoot;
                    serviceItem.FileName = "Paylink.exe";
                    serviceItem.Arguments = args;

                    shell.ServiceManager.AddServiceItem(serviceItem);
                }
            }

            _io = _host.GetIO();

            string dataPortName = "COM1";
            
            // Check if the data port com port and the com port to which the GPT TP-SLU is connected
            // have been over-ridden in the app.config file.
            try
            {
                // If reading the setting throws, the empty catch keeps COM1; a non-string value is
                // ignored the same way.
                object value = System.Configuration.ConfigurationSettings.AppSettings["DataPort"];
                if ((value != null) && (value is string))
                {
                    dataPortName = (string)value;
                }
            }
            catch
            { 
            }
            try
            {
                object value = System.Configuration.ConfigurationSettings.AppSettings["GptSluPort"];
                if ((value != null) && (value is string))
                {
                    gptSluComPortString = (string)value;
                }
            }
            catch
            {
            }

            // Hopper and recycler capacities come from settings, with defaults 200 and 2.
            // Settings_SettingsChanged later updates MaxItems on these same store objects. The
            // other stores have fixed limits.
            int itemStoreMaxValue = shell.Settings.Get("Hopper100MaxLevel", 200);
            coin100DispenserItemStore = shell.ItemStoreManager.CreateItemStore(CS_HOPPER_100, "£1.00 Hopper", itemStoreMaxValue);
            coin100CashboxItemStore = shell.ItemStoreManager.CreateItemStore(CS_CASHBOX_100, "£1 Cashbox", 10000);
            coinCashboxItemStore = shell.ItemStoreManager.CreateItemStore(CS_CASHBOX_OTHER, "Cashbox", 10000);
            noteboxItemStore = shell.ItemStoreManager.CreateItemStore(CS_NOTEBOX, "Notebox", 10000);
            itemStoreMaxValue = shell.Settings.Get("NoteRecyclerMaxLevel", 2);
            noteDispenserItemStore = shell.ItemStoreManager.CreateItemStore(CS_NOTEDISPENSER, "NoteRecycler", itemStoreMaxValue);
            ticketItemStore = shell.ItemStoreManager.CreateItemStore(CS_TICKETDISPENSER, "Ticket Stock", 1000);

            // Must exist before LoadMappings and CreateSoftDevices, which both use it.
            paylinkInterfacer = (IInterfacer)_io.CreateDevice(DeviceType.INTERFACER, DeviceModel.PAYLINK, Name, null, null);

            // Opened on dataPortName, which the DataPort app setting may have replaced above.
            IDataport dataport = (IDataport)_io.CreateDevice(DeviceType.DATAPORT, DeviceModel.OLGA, "Dataport", null, dataPortName);

            // Coin mappings loaded here must be in place before CreateSoftDevices runs, because
            // coin items read them when they are created.
            LoadMappings("cabinets.xml", shell.Settings.Get("Cabinet", (string)null));

            string payoutType = shell.Settings.Get("PayoutType", "Cash");
            // Set before CreateSoftDevices, which reads it to decide on barcode and ticket
            // devices.
            ticketPayout = (payoutType == "Ticket") || (payoutType == "PlaysafeTicket");

            CreateSoftDevices();

            // Subscribed last, so the handler, which dereferences the item stores, can only run
            // once they exist.
            shell.Settings.SettingsChanged += new System.EventHandler(Settings_SettingsChanged);
        }

        /// <summary>
        /// Reads the section of cabinets.xml whose name attribute equals the Cabinet setting and
        /// passes it to each loader. A missing file leaves every default from Initialize in place.
        /// </summary>
        private void LoadMappings(string fileName, string cabinetName)
        {
            if (!System.IO.File.Exists(fileName))
            {
                return;
            }

            try
            {
                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                // A null resolver keeps XmlDocument from fetching DTDs or other external resources
                // the file refers to.
                doc.XmlResolver = null;

                doc.Load(fileName);

                System.Xml.XmlNodeList cabinetNodeList = doc.SelectNodes(string.Format("cabinets/cabinet[@name='{0}']", cabinetName));

                // Zero matches and a duplicated cabinet name both leave all defaults untouched.
                if (cabinetNodeList.Count != 1)
                {
                    return;
                }

                System.Xml.XmlNode cabinetNode = cabinetNodeList[0];

                // The loaders share one try block, so an exception in one skips those after it.
                // The catch drops it silently and keeps whatever had already been applied.
                LoadInputMappings(cabinetNode, (IPaylink)paylinkInterfacer);
                LoadOutputMappings(cabinetNode, (IPaylink)paylinkInterfacer);
                LoadCoinMappings(cabinetNode);
                LoadTouchscreenConfigurationMappings(cabinetNode);
                LoadBasicTouchscreenMappings(cabinetNode);
                LoadAdvancedTouchscreenMappings(cabinetNode);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Each child of inputMappings with a name and an integer value redirects a physical input
        /// to a logical switch. Example: name START (InputNo 7) with value 5 records MappedInputNo
        /// 5 and adds InputMapping(0x20, 0x80), that is 1 &lt;&lt; 5 to 1 &lt;&lt; 7.
        /// </summary>
        private void LoadInputMappings(System.Xml.XmlNode cabinetNode, IPaylink paylink)
        {
            System.Xml.XmlNode inputMapping = cabinetNode.SelectSingleNode("inputMappings");

            if (inputMapping != null)
            {
                foreach (System.Xml.XmlNode node in inputMapping)
                {
                    string nameString = null;
                    string valueString = null;

                    foreach (System.Xml.XmlAttribute attrib in node.Attributes)
                    {
                        switch (attrib.LocalName)
                        {
                            case "name":
                                nameString = attrib.InnerText;
                                break;

                            case "value":
                                valueString = attrib.InnerText;
                                break;
                        }
                    }

                    // Entries that lack either attribute, or whose value is not an integer or is
                    // negative, are skipped silently.
                    if (!string.IsNullOrEmpty(nameString) && !string.IsNullOrEmpty(valueString))
                    {
                        int mappedInputNo = -1;

                        if (int.TryParse(valueString, out mappedInputNo))
                        {
                            if (mappedInputNo >= 0)
                            {
                                // Matching is exact and case-sensitive on SwitchId, and an unknown
                                // name is ignored. A name listed twice adds two mappings, and the
                                // later value ends up in MappedInputNo.
                                CabinetSwitch cs = CabinetSwitches.Find(delegate(CabinetSwitch cswitch)
                                {
                                    return cswitch.SwitchId == nameString;
                                });

                                if (cs != null)
                                {
                                    cs.MappedInputNo = (short)mappedInputNo;
                                    // C# takes an int shift count modulo 32, so only values 0 to
                                    // 31 give distinct bits; 31 yields the sign bit before the
                                    // uint cast.
                                    paylink.AddInputMapping(new InputMapping((uint)(1 << mappedInputNo), (uint)(1 << cs.InputNo)));
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Works like the input loader, but each match is also flagged IsMapped and kept in
        /// _outputMappings as well as handed to the interfacer. Example: name HOLD3 with value 12
        /// gives OutputMapping("HOLD3", 12, 8).
        /// </summary>
        private void LoadOutputMappings(System.Xml.XmlNode cabinetNode, IPaylink paylink)
        {
            System.Xml.XmlNode outputMappingNode = cabinetNode.SelectSingleNode("outputMappings");

            if (outputMappingNode != null)
            {
                foreach (System.Xml.XmlNode node in outputMappingNode)
                {
                    string outputID = null;
                    string valueString = null;

                    foreach (System.Xml.XmlAttribute attrib in node.Attributes)
                    {
                        switch (attrib.LocalName)
                        {
                            case "name":
                                outputID = attrib.InnerText;
                                break;

                            case "value":
                                valueString = attrib.InnerText;
                                break;
                        }
                    }

                    if (!string.IsNullOrEmpty(outputID) && !string.IsNullOrEmpty(valueString))
                    {
                        int mappedOutputNo = -1;

                        if (int.TryParse(valueString, out mappedOutputNo))
                        {
                            if (mappedOutputNo >= 0)
                            {
                                // find the cabinet output whose id matches that in our config
                                CabinetOutput co = CabinetOutputs.Find(delegate(CabinetOutput cswitch)
                                {
                                    return cswitch.OutputId == outputID;
                                });

                                if (co != null)
                                {
                                    // mark it as mapped
                                    co.MappedOutputNo = (short)mappedOutputNo;
                                    co.IsMapped = true;

                                    // add the mapping
                                    OutputMapping map = new OutputMapping(outputID, mappedOutputNo, co.OutputNo);
                                    paylink.AddOutputMapping(map);

                                    // Stored so OutputMappings reports exactly the mappings that
                                    // were sent to the interfacer.
                                    _outputMappings.Add(map);
                                }
                            }
                        }
                    }
                }
            }
        }

        private void LoadCoinMappings(System.Xml.XmlNode cabinetNode)
        {
            // Reset first, so a cabinet section without coinMappings leaves CreateAcceptorItem
            // using its built-in paths.
            coinMappings = null;

            System.Xml.XmlNode coinMappingNode = cabinetNode.SelectSingleNode("coinMappings");

            if (coinMappingNode != null)
            {
                foreach (System.Xml.XmlNode node in coinMappingNode)
                {
                    string valueString = null;
                    string cashboxPathString = null;
                    string dispenserPathString = null;

                    foreach (System.Xml.XmlAttribute attrib in node.Attributes)
                    {
                        switch (attrib.LocalName)
                        {
                            case "value":
                                valueString = attrib.InnerText;
                                break;

                            case "cashboxPath":
                                cashboxPathString = attrib.InnerText;
                                break;

                            case "dispenserPath":
                                dispenserPathString = attrib.InnerText;
                                break;
                        }
                    }

                    // value and cashboxPath are required and dispenserPath is optional. Example:
                    // value 100 and cashboxPath 3 with no dispenserPath gives CoinMapping(100, 3,
                    // -1).
                    if (!string.IsNullOrEmpty(valueString) && !string.IsNullOrEmpty(cashboxPathString))
                    {
                        int coinValue = -1;

                        if (int.TryParse(valueString, out coinValue))
                        {
                            int cashboxPath = 1;

                            if (int.TryParse(cashboxPathString, out cashboxPath))
                            {
                                int dispenserPath = -1;

                                // An absent or empty dispenserPath keeps -1, while a present but
                                // non-numeric one drops the whole entry.
                                if (string.IsNullOrEmpty(dispenserPathString) || int.TryParse(dispenserPathString, out dispenserPath))
                                {
                                    if (coinMappings == null)
                                    {
                                        coinMappings = new List<CoinMapping>();
                                    }

                                    coinMappings.Add(new CoinMapping(coinValue, cashboxPath, dispenserPath));
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Replaces TouchscreenConfigurationParameters only when the node exists. Any child node
        /// that is missing leaves that field as a new TouchscreenParameters holds it.
        /// </summary>
        private void LoadTouchscreenConfigurationMappings(XmlNode cabinetNode)
        {
            XmlNode configMapNode = cabinetNode.SelectSingleNode("touchscreenMappings/configuration");
            if (configMapNode != null)
            {
                TouchscreenConfigurationParameters = new TouchscreenParameters();
                XmlNode workingDirNode = configMapNode.SelectSingleNode("workingDirectory");
                XmlNode exeNameNode = configMapNode.SelectSingleNode("exeName");
                XmlNode argsNode = configMapNode.SelectSingleNode("arguments");
                if (workingDirNode != null)
                {
                    TouchscreenConfigurationParameters.WorkingDirectory = workingDirNode.InnerText;
                }
                if (exeNameNode != null)
                {
                    TouchscreenConfigurationParameters.ExeName = exeNameNode.InnerText;
                }
                if (argsNode != null)
                {
                    TouchscreenConfigurationParameters.Arguments = argsNode.InnerText;
                }

            }
        }

        private void LoadBasicTouchscreenMappings(XmlNode cabinetNode)
        {
            XmlNode configMapNode = cabinetNode.SelectSingleNode("touchscreenMappings/basicCalibration");
            if (configMapNode != null)
            {
                // The new object replaces the one set in Initialize, so a child node missing from
                // the XML does not fall back to the Initialize value.
                BasicTouchscreenCalibrationParameters = new TouchscreenParameters();
                XmlNode workingDirNode = configMapNode.SelectSingleNode("workingDirectory");
                XmlNode exeNameNode = configMapNode.SelectSingleNode("exeName");
                XmlNode argsNode = configMapNode.SelectSingleNode("arguments");
                if (workingDirNode != null)
                {
                    BasicTouchscreenCalibrationParameters.WorkingDirectory = workingDirNode.InnerText;
                }
                if (exeNameNode != null)
                {
                    BasicTouchscreenCalibrationParameters.ExeName = exeNameNode.InnerText;
                }
                if (argsNode != null)
                {
                    BasicTouchscreenCalibrationParameters.Arguments = argsNode.InnerText;
                }

            }
        }

        private void LoadAdvancedTouchscreenMappings(XmlNode cabinetNode)
        {
            XmlNode configMapNode = cabinetNode.SelectSingleNode("touchscreenMappings/advancedCalibration");
            if (configMapNode != null)
            {
                // Same pattern as the configuration loader, reading
                // touchscreenMappings/advancedCalibration.
                AdvancedTouchscreenCalibrationParameters = new TouchscreenParameters();
                XmlNode workingDirNode = configMapNode.SelectSingleNode("workingDirectory");
                XmlNode exeNameNode = configMapNode.SelectSingleNode("exeName");
                XmlNode argsNode = configMapNode.SelectSingleNode("arguments");
                if (workingDirNode != null)
                {
                    AdvancedTouchscreenCalibrationParameters.WorkingDirectory = workingDirNode.InnerText;
                }
                if (exeNameNode != null)
                {
                    AdvancedTouchscreenCalibrationParameters.ExeName = exeNameNode.InnerText;
                }
                if (argsNode != null)
                {
                    AdvancedTouchscreenCalibrationParameters.Arguments = argsNode.InnerText;
                }

            }
        }

        /// <summary>
        /// Builds the meter and every cash, cashless and ticket device from the current settings;
        /// both Load and Settings_SettingsChanged call it.
        /// </summary>
        private void CreateSoftDevices()
        {
            // Clearing soft devices first keeps a repeated call from leaving the earlier devices
            // beside the new ones.
            shell.IO.RemoveSoftDevices();

            IMeter meter = (IMeter)_io.CreateDevice(DeviceType.METER, DeviceModel.PAYLINK_METER, "Meter", paylinkInterfacer, null);

            IDispenser coinDispenser = (IDispenser)_io.CreateDevice(DeviceType.DISPENSER, DeviceModel.PAYLINK_COINDISPENSER, "Coin", paylinkInterfacer, "3");
            // The dispenser item has id 7 and value 100, like the value-100 coin acceptor item
            // below, and both refer to the same coin100DispenserItemStore object.
            coinDispenser.CreateDispenserItem(DispenserItemType.Coin, 7, 100, coin100DispenserItemStore);

            IAcceptor coinAcceptor = (IAcceptor)_io.CreateDevice(DeviceType.ACCEPTOR, DeviceModel.PAYLINK_COINACCEPTOR, "Coin", paylinkInterfacer, "2");
            // Every coin goes through CreateAcceptorItem, so cabinets.xml coin mappings can
            // replace its paths. Only the value-100 coin gets a dispenser store and its own
            // cashbox store; the rest share coinCashboxItemStore.
            CreateAcceptorItem(coinAcceptor, AcceptorItemType.Coin, 8, 200, 200, 1, 1, false, coinCashboxItemStore, null);
            CreateAcceptorItem(coinAcceptor, AcceptorItemType.Coin, 7, 100, 100, 4, 2, false, coin100CashboxItemStore, coin100DispenserItemStore);
            CreateAcceptorItem(coinAcceptor, AcceptorItemType.Coin, 6, 50, 50, 1, 1, false, coinCashboxItemStore, null);
            CreateAcceptorItem(coinAcceptor, AcceptorItemType.Coin, 5, 20, 20, 1, 1, false, coinCashboxItemStore, null);
            CreateAcceptorItem(coinAcceptor, AcceptorItemType.Coin, 4, 10, 10, 1, 1, false, coinCashboxItemStore, null);
            CreateAcceptorItem(coinAcceptor, AcceptorItemType.Coin, 3, 5, 5, 1, 1, false, coinCashboxItemStore, null);
            
            IDevice noteAcceptorDevice = _io.CreateDevice(DeviceType.ACCEPTOR, DeviceModel.PAYLINK_NOTERECYCLER, "Note", paylinkInterfacer, "40");
            IAcceptor noteAcceptor = (IAcceptor)noteAcceptorDevice;
            
            string bnvKey = shell.Settings.Get("BNVKey", "123456");
            // The key is read from the BNVKey setting and applied before any note item is created.
            noteAcceptor.SetEncryptionKey(bnvKey);
            
            string notRecyclerValue = shell.Settings.Get("NoteRecycler", "Disabled");

            // The NoteRecycler setting picks the recycled note. That item alone gets dispenser
            // path 1 and noteDispenserItemStore, and a dispenser item with the same id and value
            // is added; for example, "1000" marks id 2. Any value other than the four cases
            // creates no note items at all.
            switch (notRecyclerValue)
            {
                case "500":
                    noteAcceptor.CreateAcceptorItem(AcceptorItemType.Note, 1, 500, 500, 0, 1, false, noteboxItemStore, noteDispenserItemStore);
                    noteAcceptor.CreateAcceptorItem(AcceptorItemType.Note, 2, 1000, 500, 0, 0, false, noteboxItemStore, null);
                    noteAcceptor.CreateAcceptorItem(AcceptorItemType.Note, 3, 2000, 500, 0, 0, false, noteboxItemStore, null);
                    if (ticketPayout)
                    {
                        // Every case of the switch adds this barcode item, but only when ticket
                        // payout is on.
                        noteAcceptor.CreateAcceptorItem(AcceptorItemType.Barcode, 4, 0, 0, 0, 0, false, noteboxItemStore, null);
                    }
                    ((IDispenser)noteAcceptorDevice).CreateDispenserItem(DispenserItemType.Note, 1, 500, noteDispenserItemStore);
                    break;
                case "1000":
                    noteAcceptor.CreateAcceptorItem(AcceptorItemType.Note, 1, 500, 500, 0, 0, false, noteboxItemStore, null);
                    noteAcceptor.CreateAcceptorItem(AcceptorItemType.Note, 2, 1000, 500, 0, 1, false, noteboxItemStore, noteDispenserItemStore);
                    noteAcceptor.CreateAcceptorItem(AcceptorItemType.Note, 3, 2000, 500, 0, 0, false, noteboxItemStore, null);
                    if (ticketPayout)
                    {
                        noteAcceptor.CreateAcceptorItem(AcceptorItemType.Barcode, 4, 0, 0, 0, 0, false, noteboxItemStore, null);
                    }
                    ((IDispenser)noteAcceptorDevice).CreateDispenserItem(DispenserItemType.Note, 2, 1000, noteDispenserItemStore);
                    break;
                case "2000":
                    noteAcceptor.CreateAcceptorItem(AcceptorItemType.Note, 1, 500, 500, 0, 0, false, noteboxItemStore, null);
                    noteAcceptor.CreateAcceptorItem(AcceptorItemType.Note, 2, 1000, 500, 0, 0, false, noteboxItemStore, null);
                    noteAcceptor.CreateAcceptorItem(AcceptorItemType.Note, 3, 2000, 500, 0, 1, false, noteboxItemStore, noteDispenserItemStore);
                    if (ticketPayout)
                    {
                        noteAcceptor.CreateAcceptorItem(AcceptorItemType.Barcode, 4, 0, 0, 0, 0, false, noteboxItemStore, null);
                    }
                    ((IDispenser)noteAcceptorDevice).CreateDispenserItem(DispenserItemType.Note, 3, 2000, noteDispenserItemStore);
                    break;
                case "Disabled":
                    noteAcceptor.CreateAcceptorItem(AcceptorItemType.Note, 1, 500, 500, 0, 0, false, noteboxItemStore, null);
                    noteAcceptor.CreateAcceptorItem(AcceptorItemType.Note, 2, 1000, 500, 0, 0, false, noteboxItemStore, null);
                    noteAcceptor.CreateAcceptorItem(AcceptorItemType.Note, 3, 2000, 500, 0, 0, false, noteboxItemStore, null);
                    if (ticketPayout)
                    {
                        noteAcceptor.CreateAcceptorItem(AcceptorItemType.Barcode, 4, 0, 0, 0, 0, false, noteboxItemStore, null);
                    }
                    break;
                default:
                    break;
            }
            
            // Only "GPT-SSU" and "GPT-SLU" create a cashless device; any other value, including
            // the default, adds none.
            string cashlessDevice = shell.Settings.Get("CashlessDevice", "Disabled");

            if (cashlessDevice == "GPT-SSU")
            {
                GptSsuConfiguration gptSsuConfig = shell.GetGptSsuConfiguration();

                // Directory.CreateDirectory does nothing for a directory that already exists, so
                // these calls can repeat on each settings change.
                System.IO.Directory.CreateDirectory(gptSsuConfig.DynamicDirectory);
                System.IO.Directory.CreateDirectory(gptSsuConfig.TempDirectory);
                System.IO.Directory.CreateDirectory(gptSsuConfig.VarsRoot);

                // The result is used as both IAcceptor and IDispenser, so the created device must
                // implement both.
                IAcceptor gptSsuControllerCashless = (IAcceptor)_io.CreateDevice(DeviceType.ACCEPTOR, DeviceModel.GPT_SSU_CONTROLLER, "GPT SSU", null, gptSsuConfig);

                CreateAcceptorItem(gptSsuControllerCashless, AcceptorItemType.EMoney, 1, 0, 0, 1, 1, false, coinCashboxItemStore, null);
                ((IDispenser)gptSsuControllerCashless).CreateDispenserItem(DispenserItemType.EMoney, 1, 0, noteDispenserItemStore);
            }
            else if (cashlessDevice == "GPT-SLU")
            {
                // Set up like the SSU controller, but opened on the port held in
                // gptSluComPortString.
                IAcceptor gptSluControllerCashless = (IAcceptor)_io.CreateDevice(DeviceType.ACCEPTOR, DeviceModel.GPTCASHLESS_CONTROLLER, "GPT TP-SLU", null, this.gptSluComPortString);

                CreateAcceptorItem(gptSluControllerCashless, AcceptorItemType.EMoney, 1, 0, 0, 1, 1, false, coinCashboxItemStore, null);
                ((IDispenser)gptSluControllerCashless).CreateDispenserItem(DispenserItemType.EMoney, 1, 0, noteDispenserItemStore);
            }
            
            // Reads ticketPayout, so callers must update it before this method runs.
            if (ticketPayout)
            {
                Epic950TicketDispenserConfiguration ticketConfiguration = new Epic950TicketDispenserConfiguration();
                ticketConfiguration.PortName = "USBPRINT\\UNKNOWNPRINTER\\7&36F5E260&0&USB001";
                ticketConfiguration.Setup = string.Empty;
                ticketConfiguration.TicketDispenser = shell.CreateTicketDispenser();
                
                // Created with no parent interfacer and configured with the ticket dispenser
                // object that the shell creates.
                IDispenser ticketDispenser = (IDispenser)_io.CreateDevice(DeviceType.DISPENSER, DeviceModel.EPIC950, "Ticket", null, ticketConfiguration);
                ticketDispenser.CreateDispenserItem(DispenserItemType.Ticket, 0, 0, ticketItemStore);
            }
        }

        /// <summary>
        /// Wraps acceptor.CreateAcceptorItem so that coin items take their paths from cabinets.xml
        /// when a mapping has the same value. Example: mapping (100, 3, -1) turns the value-100
        /// coin's defaults 4 and 2 into 3 and -1. Other item types, or a null coinMappings, use the
        /// arguments unchanged.
        /// </summary>
        private void CreateAcceptorItem(IAcceptor acceptor, AcceptorItemType type, int id, int value, int credit,
                                        int cashboxPath, int dispenserPath, bool disabled, IItemStore cashboxItemStore, IItemStore dispenserItemStore)
        {
            if (coinMappings != null && type == AcceptorItemType.Coin)
            {
                // The first mapping with a matching value wins, and later duplicates are ignored.
                CoinMapping cm = coinMappings.Find(delegate(CoinMapping cm1)
                    {
                        return cm1.Value == value; 
                    });

                if (cm != null)
                {
                    acceptor.CreateAcceptorItem(type, id, value, credit, cm.CashboxPath, cm.DispenserPath, disabled, cashboxItemStore, dispenserItemStore);
                    return;
                }
            }

            acceptor.CreateAcceptorItem(type, id, value, credit, cashboxPath, dispenserPath, disabled, cashboxItemStore, dispenserItemStore);
        }

        public void Dispose()
        {
        }

        public ICabinetHost Host
        {
            get { return _host; }
            set { _host = value; }
        }

        public List<CabinetSwitch> CabinetSwitches { get { return _cabinetSwitches; } }
        public List<CabinetOutput> CabinetOutputs { get { return _cabinetOutputs; } }

        /// <summary>
        /// A door counts as closed when its bit is clear, while the switch queries below report
        /// closed when the bit is set. Example: ips 0x0A00 has 0x200 and 0x800 set, so the service
        /// door is open and the service button is pressed.
        /// </summary>
        public bool ServiceDoorClosed(uint ips)
        {
            return ((ips & InputSDORBit) == 0);
        }

        public bool CashDoorClosed(uint ips)
        {
            return ((ips & InputCDORBit) == 0);
        }

        public bool ServiceSWClosed(uint ips)
        {
            return ((ips & InputTESTBit) != 0);
        }

        public bool ManagersKeyClosed(uint ips)
        {
            return ((ips & InputMKEYBit) != 0);
        }

        public bool CalibrateSWClosed(uint ips)
        {
            return ((ips & InputTCALBit) != 0);
        }

        /// <summary>
        /// Shares the TCAL bit, so it always gives the same answer as CalibrateSWClosed.
        /// </summary>
        public bool FactorySWClosed(uint ips)
        {
            return this.CalibrateSWClosed(ips);
        }

        /// <summary>
        /// Always false; the switch list built in Initialize has no top box input.
        /// </summary>
        public bool TopboxSWClosed(uint ips)
        {
            return false;
        }
        #endregion

        #region ICabinet2 Members

        public List<OutputMapping> OutputMappings
        {
            get { return _outputMappings; }
        }

        /// <summary>
        /// Reapplies the settings that affect devices: payout type and hopper and recycler limits.
        /// It then rebuilds the soft devices and restarts every device. The sender is cast to
        /// ISettings, and the cast throws for any other type.
        /// </summary>
        void Settings_SettingsChanged(object sender, System.EventArgs e)
        {
            ISettings settings = (ISettings)sender;
            
            // Same rule as in Load. It must be refreshed before CreateSoftDevices so the barcode
            // and ticket devices follow the new payout type.
            string payoutType = shell.Settings.Get("PayoutType", "Cash");
            
            if ((payoutType == "Ticket") || (payoutType == "PlaysafeTicket"))
            {
                ticketPayout = true;
            }
            else
            {
                ticketPayout = false;
            }

            int itemStoreMaxValue = shell.Settings.Get("Hopper100MaxLevel", 200);
            // Limits change on the existing store objects; the stores themselves are not recreated
            // by the rebuild.
            coin100DispenserItemStore.MaxItems = itemStoreMaxValue;

            itemStoreMaxValue = shell.Settings.Get("NoteRecyclerMaxLevel", 2);
            noteDispenserItemStore.MaxItems = itemStoreMaxValue;

            settings.Get("NoteRecycler", "Disabled");

            // Disable the cashless acceptor before recreating the devices in case the note value has changed, thereby
            // preventing a cashless chit being accepted before the devices are readded. This will be re-enabled
            // when the note acceptor is enabled during the restart after leaving the "Set Details" form.
            foreach (IDevice device in this.shell.IO.Devices)
            {
                if (device is ICashlessController)
                {
                    ((IAcceptor)device).ConfigureMasterEnable(false);
                }
            }

            this.CreateSoftDevices();

            // Enable and then Start are called on every device the shell lists, including devices
            // this class did not just recreate.
            foreach (IDevice device in shell.IO.Devices)
            {
                device.Enable();
                device.Start();
            }
        }
        #endregion
    }
}
