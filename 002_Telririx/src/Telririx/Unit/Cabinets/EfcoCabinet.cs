/*
 * Sets up one cabinet type. Initialize builds fixed tables of switch inputs and outputs and
 * default calibration settings. Load, which needs Host set and Initialize already run, then does
 * four things in turn: reads ports and payout settings, creates item stores, creates an interfacer
 * and a data port, and applies this cabinet's entry from cabinets.xml. It then builds the coin,
 * note, cashless and ticket devices. The XML remaps feed the interfacer, and the XML coin routing
 * feeds device creation, so mappings must load before devices are built. A settings-changed
 * handler rebuilds the devices in place, and the door and switch tests decode raw input words.
 */
namespace Telririx.Unit.Cabinets
{
	using System;
	using System.Configuration;
	using System.Collections.Generic;
	using System.Xml;

	using Telririx.Unit.Shell.Interfaces;
    using System.Diagnostics;
    
    /// <summary>
    /// Initialize must run before Load. Load's mapping step searches the switch and output lists
    /// and adds to _outputMappings, and only Initialize creates those lists.
    /// </summary>
    public class EfcoCabinet :
        ICabinet
    {
        /// <summary>
        /// Set through Host. Load reads Shell and GetIO from it, so it must be assigned before Load
        /// runs or Load throws on its first use.
        /// </summary>
        private ICabinetHost _host;
        /// <summary>
        /// Also used as the device name of the interfacer that Load creates.
        /// </summary>
        public const string Name = "Efco";

        /// <summary>
        /// Single-bit masks over the raw input word read by the door and switch tests below. Each
        /// matches an Input constant: 0x200 is 1 &lt;&lt; 9 (InputSDOR), 0x100 is 1 &lt;&lt; 8
        /// (InputCDOR), 0x400 is bit 10, 0x800 bit 11 and 0x1000 bit 12.
        /// </summary>
        int InputSDORBit = 0x200;
        int InputCDORBit = 0x100;
        int InputMKEYBit = 0x400;
        int InputTESTBit = 0x800;
        int InputTCALBit = 0x1000;
        
        /// <summary>
        /// Both stay null until Load copies them from the host, so every path that reads settings
        /// or creates devices depends on Load having run.
        /// </summary>
        private IShell shell;
        private IIO _io;

        /// <summary>
        /// Set only when cabinets.xml has a configuration node for this cabinet; otherwise it stays
        /// null.
        /// </summary>
        public TouchscreenParameters TouchscreenConfigurationParameters { get; set; }
        /// <summary>
        /// Initialize gives defaults here. A basicCalibration node in cabinets.xml replaces the
        /// whole object, not single fields.
        /// </summary>
        public TouchscreenParameters BasicTouchscreenCalibrationParameters { get; set; }
        /// <summary>
        /// Stays null unless cabinets.xml provides an advancedCalibration node.
        /// </summary>
        public TouchscreenParameters AdvancedTouchscreenCalibrationParameters { get; set; }
        /// <summary>
        /// Initialize sets this to 0x1F00, which covers bits 8 to 12: the five service inputs CDOR,
        /// SDOR, MKEY, TEST and TCAL, and none of the play buttons.
        /// </summary>
        public uint SystemSwitchMask { get; set; }
        
        /// <summary>
        /// Builds the switch table, the output table, an empty output-mapping list and the basic
        /// calibration defaults, using nothing from the host. Calling it again replaces these
        /// lists, which drops any mapped numbers LoadMappings had written into them.
        /// </summary>
        public void Initialize()
        {
            Trace.WriteLine("Initialising EfcoCabinet");

            SystemSwitchMask = 0x1F00;

            // Each switch pairs an id string with its bit position in the input word.
            // LoadInputMappings finds entries by id, so the ids must match the name attributes
            // used in cabinets.xml.
            _cabinetSwitches = new List<CabinetSwitch>();
            CabinetSwitch cs;
            cs = new CabinetSwitch("SDOR", InputSDOR, "Service Door");                          // Optic 0x0200
            this._cabinetSwitches.Add(cs);
            cs = new CabinetSwitch("CDOR", InputCDOR, "Cash Door");                             // Optic 0x0100
            this._cabinetSwitches.Add(cs);
            cs = new CabinetSwitch("MKEY", InputMKEY, "Manager's Key");                         // Optic 0x0400
            this._cabinetSwitches.Add(cs);
            cs = new CabinetSwitch("TEST", InputTEST, "Service Button");                        // Optic 0x0800
            this._cabinetSwitches.Add(cs);
            cs = new CabinetSwitch("TCAL", InputTCAL, "Calibration Button");                    // Optic 0x1000
            this._cabinetSwitches.Add(cs);	
            cs = new CabinetSwitch("MENU", InputMENU, "Menu Button");                           // Contact 1 (Bit 0)
            this._cabinetSwitches.Add(cs);
            cs = new CabinetSwitch("COLLECT", InputCOLLECT, "Collect Button");                  // Contact 2 (Bit 1)
            this._cabinetSwitches.Add(cs);
            cs = new CabinetSwitch("TRANSFER", InputTRANSFER, "Transfer Button");               // Contact 3 (Bit 2)
            this._cabinetSwitches.Add(cs);
            cs = new CabinetSwitch("CHANGEBET", InputCHANGEBET, "Change Bet Button");           // Contact 6 (Bit 5)
            this._cabinetSwitches.Add(cs);
            cs = new CabinetSwitch("REPEATBET", InputREPEATBET, "Repeat Bet Button");           // Contact 7 (Bit 6)
            this._cabinetSwitches.Add(cs);
            cs = new CabinetSwitch("START", InputSTART, "Start Button");                        // Contact 8 (Bit 7)
            this._cabinetSwitches.Add(cs);
            cs = new CabinetSwitch("HOLD1", InputHOLD1, "Hold 1 Button");                       // Contact 4 (Bit 3)
            this._cabinetSwitches.Add(cs);
            cs = new CabinetSwitch("HOLD2", InputHOLD2, "Hold 2 Button");                       // Contact 5 (Bit 4)
            this._cabinetSwitches.Add(cs);
            // HOLD3 and FEATURE sit at bits 13 and 14 because bits 8 to 12 are taken by the five
            // service inputs above.
            cs = new CabinetSwitch("HOLD3", InputHOLD3, "Hold 3 Button");                       // Contact 9 (Bit 13)
            this._cabinetSwitches.Add(cs);
            cs = new CabinetSwitch("FEATURE", InputFEATURE, "Feature Button");                  // Contact 10 (Bit 14)
            this._cabinetSwitches.Add(cs);
			
            // _outputMappings starts empty and only LoadOutputMappings adds to it.
            _cabinetOutputs = new List<CabinetOutput>();
            _outputMappings = new List<OutputMapping>();
			
            CabinetOutput co;
            // Output numbers come from the CS_ constants. The lamp and lighting outputs use 20, 21
            // and 24 to 26, so numbers 10 to 19, 22 and 23 have no entry in this table.
            co = new CabinetOutput("MENU", CS_MENU, "Menu Button");                             // Contact 1 (Bit 0)
            this._cabinetOutputs.Add(co);
            co = new CabinetOutput("COLLECT", CS_COLLECT, "Collect Button");                    // Contact 2 (Bit 1)
            this._cabinetOutputs.Add(co);
            co = new CabinetOutput("TRANSFER", CS_TRANSFER, "Transfer Button");                 // Contact 3 (Bit 2)
            this._cabinetOutputs.Add(co);
            co = new CabinetOutput("CHANGEBET", CS_CHANGEBET, "Change Bet Button");             // Contact 6 (Bit 5)
            this._cabinetOutputs.Add(co);
            co = new CabinetOutput("REPEATBET", CS_REPEATBET, "Repeat Bet Button");             // Contact 7 (Bit 6)
            this._cabinetOutputs.Add(co);
            co = new CabinetOutput("START", CS_START, "Start Button");                          // Contact 8 (Bit 7)
            this._cabinetOutputs.Add(co);
            co = new CabinetOutput("HOLD1", CS_HOLD1, "Hold 1 Button");                         // Contact 4 (Bit 3)
            this._cabinetOutputs.Add(co);
            co = new CabinetOutput("HOLD2", CS_HOLD2, "Hold 2 Button");                         // Contact 5 (Bit 4)
            this._cabinetOutputs.Add(co);
            co = new CabinetOutput("HOLD3", CS_HOLD3, "Hold 3 Button");                         // Contact 9 (Bit 8)
            this._cabinetOutputs.Add(co);
            co = new CabinetOutput("FEATURE", CS_FEATURE, "Feature Button");                    // Contact 10 (Bit 9)
            this._cabinetOutputs.Add(co);
            co = new CabinetOutput("COINMECHLAMP", COINMECHLAMP, "Coin Mech Lamp");             // Bit 20
            this._cabinetOutputs.Add(co);
            co = new CabinetOutput("CABINETLIGHTINGCONTROL", CABINETLIGHTINGCONTROL, "Cabinet Lighting On/Off Control");  // Bit 21
            this._cabinetOutputs.Add(co);
            co = new CabinetOutput("CABINETLIGHTINGRED", CABINETLIGHTINGRED, "Cabinet Lighting Red");   // Bit 24
            this._cabinetOutputs.Add(co);
            co = new CabinetOutput("CABINETLIGHTINGGREEN", CABINETLIGHTINGGREEN, "Cabinet Lighting Green"); // Bit 25
            this._cabinetOutputs.Add(co);
            co = new CabinetOutput("CABINETLIGHTINGBLUE", CABINETLIGHTINGBLUE, "Cabinet Lighting Blue"); // Bit 26
            this._cabinetOutputs.Add(co);

            // Defaults for 7 Touchscreen
            this.BasicTouchscreenCalibrationParameters = new TouchscreenParameters();
            // These defaults hold only while cabinets.xml has no basicCalibration node. When such
            // a node exists, a new object replaces this one, and any element it omits is left
            // unset rather than falling back to these values.
            BasicTouchscreenCalibrationParameters.WorkingDirectory = @"c:\Program Files\MicroTouch\MT 7";
            BasicTouchscreenCalibrationParameters.ExeName = @"c:\Program Files\MicroTouch\MT 7\TwCalib.exe";
            BasicTouchscreenCalibrationParameters.Arguments = @"/I";
            Trace.WriteLine("EfcoCabinet Intialized");
        }
        
        /// <summary>
        /// The order matters. Item stores must exist before device items refer to them. The
        /// interfacer must exist before LoadMappings casts it to IEfco. LoadMappings must precede
        /// CreateSoftDevices so coin routing overrides are in place. Subscribing last means a
        /// settings change cannot trigger a rebuild before the first build is done.
        /// </summary>
        public void Load()
        {
            Trace.WriteLine("Loading EfcoCabinet");
            // A null host throws here, before any port or store is set up.
            shell = _host.Shell;
            _io = _host.GetIO();

            Trace.WriteLine("Initialising EfcoCabinet.1"); 
            
            //
            // Dataport port
            //
            string dataPortString = "COM1";
            // Each port lookup keeps its default when the key is missing or not a string. The
            // empty catch swallows any configuration error, so a bad config file silently yields
            // the defaults.
            object dataPortObject;

            try
            {
                dataPortObject = ConfigurationSettings.AppSettings["DataPort"];
                
                if( (dataPortObject != null) &&
                    (dataPortObject is string) )
                {
                    dataPortString = (string)dataPortObject;
                }
            }
            catch{}
            
            Trace.WriteLine("Initialising EfcoCabinet.2");
            
            //
            // cctalk comms port
            //
            
            try
            {
                object cctalkComPort = ConfigurationSettings.AppSettings["CctalkComPort"];
                
                if( (cctalkComPort != null) &&
                    (cctalkComPort is string) )
                {
                    // Replaces the field default COM2. The result becomes the interfacer's Address
                    // further down.
                    cctalkComPortString = (string)cctalkComPort;
                }
            }
            catch{}
            Trace.WriteLine("Initialising EfcoCabinet.3");
            
            //
            // GPT SLU comms port
            //
            
            try
            {
                object gptSluComPort = ConfigurationSettings.AppSettings["GptSluPort"];
                
                if( (gptSluComPort != null) &&
                    (gptSluComPort is string) )
                {
                    // Replaces the field default COM1. Only the second cashless branch of
                    // CreateSoftDevices reads this port.
                    gptSluComPortString = (string)gptSluComPort;
                }
            }
            catch{}
            Trace.WriteLine("Initialising EfcoCabinet.4");
            
            // Only the exact, case-sensitive values "Ticket" and "PlaysafeTicket" turn ticket
            // payout on; any other value, including the default "Cash", turns it off. The flag
            // decides whether barcode items and a ticket printer are created later.
            string payoutType = shell.Settings.Get("PayoutType", "Cash");
            
            if( (payoutType == "Ticket") ||
                (payoutType == "PlaysafeTicket") )
            {
                this.ticketPayout = true;
            }
            else
            {
                this.ticketPayout = false;
            }
            Trace.WriteLine("Initialising EfcoCabinet.5");
            //
			// Create item stores
			//
			int hopper100MaxItems = shell.Settings.Get("Hopper100MaxLevel", 200);
			
			// Store ids come from the CS_HOPPER_100 to CS_EMONEY_DISPENSER constants. Only the
			// hopper and note recycler limits come from settings (defaults 200 and 2); the others
			// have fixed limits of 10000 or 1000. The stores are created once here, and the
			// settings handler later changes only their MaxItems.
			coin100DispenserItemStore = shell.ItemStoreManager.CreateItemStore(CS_HOPPER_100, "£1.00 Hopper", hopper100MaxItems);
			coin100CashboxItemStore = shell.ItemStoreManager.CreateItemStore(CS_CASHBOX_100, "£1 Cashbox", 10000);
			coinCashboxItemStore = shell.ItemStoreManager.CreateItemStore(CS_CASHBOX_OTHER, "Cashbox", 10000);
            noteboxItemStore = shell.ItemStoreManager.CreateItemStore(CS_NOTEBOX, "Notebox", 10000);
            
			int noteDispenserMaxItems = shell.Settings.Get("NoteRecyclerMaxLevel", 2);
			noteDispenserItemStore = shell.ItemStoreManager.CreateItemStore(CS_NOTEDISPENSER, "NoteRecycler", noteDispenserMaxItems);
            
            ticketItemStore = shell.ItemStoreManager.CreateItemStore(CS_TICKETDISPENSER, "Ticket Stock", 1000);
            emoneyDispenserItemStore = shell.ItemStoreManager.CreateItemStore(CS_EMONEY_DISPENSER, "E-Money Dispenser", 10000);
			Trace.WriteLine("Initialising EfcoCabinet.6");           
            //
            // Create interfacer
            //			
			this.efcoInterfacerConfiguration = new EfcoInterfacerConfiguration
			{
				Address = cctalkComPortString
			};
			
            // The configuration object is handed over now, but its device properties
            // (CoinDispenser, CoinAcceptor, NoteAcceptor, the e-money ones) are filled in later on
            // this same instance by CreateSoftDevices.
            this.efcoInterfacer = (IInterfacer)this._io.CreateDevice(DeviceType.INTERFACER, DeviceModel.EFCO, Name, null, efcoInterfacerConfiguration);
            // Opened on the DataPort app setting, or COM1 when that is missing.
            IDataport mateDataPort = (IDataport)this._io.CreateDevice(DeviceType.DATAPORT, DeviceModel.OLGA, "Dataport", null, dataPortString);
			// The next call applies the cabinet element whose name equals the "Cabinet" setting.
			// It has to come after the interfacer exists, because input and output remaps are
			// registered on that interfacer.
			Trace.WriteLine("Initialising EfcoCabinet.7");
            
            // Load config
            LoadMappings("cabinets.xml", shell.Settings.Get("Cabinet", (string)null));
			Trace.WriteLine("Initialising EfcoCabinet.8");
            
            // Create soft devices
            CreateSoftDevices();
			// Subscribing only now ensures Settings_SettingsChanged, which rebuilds devices and
			// touches the stores, never runs before they exist.
			Trace.WriteLine("Initialising EfcoCabinet.9");
            // Register to receive notification when the settings are changed
            shell.Settings.SettingsChanged += new EventHandler(Settings_SettingsChanged);
			Trace.WriteLine("Initialising EfcoCabinet.A");
        }
		
		/// <summary>
		/// The file name is relative, so it resolves against the process's current directory. If
		/// the file is missing, or there are no cabinet elements or several with the given name,
		/// every mapping and parameter stays as it was. Any exception is swallowed, so a failure in
		/// a later loader keeps whatever earlier loaders had already applied.
		/// </summary>
		private void LoadMappings(string fileName, string cabinetName)
		{
			Trace.WriteLine("LoadingMappings EfcoCabinet.1"); 
			if(!System.IO.File.Exists(fileName))
			{		   
				// Nothing to do if file doesn't exist
				return;
			}
			
			try
			{		   
				Trace.WriteLine("LoadingMappings EfcoCabinet.2"); 
				XmlDocument cabinetDocument = new XmlDocument();
				// With no resolver, external entities or DTDs the file references are not fetched
				// while it loads.
				cabinetDocument.XmlResolver = null;
		
				cabinetDocument.Load(fileName);
				Trace.WriteLine("LoadingMappings EfcoCabinet.3"); 
				// Selects cabinet elements under the root cabinets element whose name attribute
				// equals the cabinet name.
				XmlNodeList cabinets = cabinetDocument.SelectNodes(string.Format("cabinets/cabinet[@name='{0}']", cabinetName));		
				Trace.WriteLine("LoadingMappings EfcoCabinet.4"); 
				// Both zero matches and duplicate names return here, so two entries with the same
				// name mean no mapping is applied at all.
				if(cabinets.Count != 1)
				{			
					Trace.WriteLine("LoadingMappings EfcoCabinet.5"); 
					return;
				}
				Trace.WriteLine("LoadingMappings EfcoCabinet.6"); 
				XmlNode cabinetNode = cabinets[0]; 
				
				// The cast needs the interfacer to implement IEfco. If it does not, the exception
				// is caught below and none of the later loaders run.
				this.LoadInputMappings(cabinetNode, (IEfco)this.efcoInterfacer); 
				
				this.LoadOutputMappings(cabinetNode, (IEfco)this.efcoInterfacer); 
				
				// Coin mappings are only stored here. They take effect when CreateSoftDevices
				// builds the coin acceptor items.
				this.LoadCoinMappings(cabinetNode); 
				
				this.LoadTouchscreenConfigurationMappings(cabinetNode);
				
				this.LoadBasicTouchscreenMappings(cabinetNode); 
				
				this.LoadAdvancedTouchscreenMappings(cabinetNode);
				
				Trace.WriteLine("LoadingMappings EfcoCabinet.7"); 
			}
			catch
			{
				//could not parse file - not much we can do here
			}
		}
		
		/// <summary>
		/// Each child of inputMappings remaps one switch when its name matches a switch id and its
		/// value is a non-negative integer. The switch records the value as MappedInputNo, and the
		/// interfacer gets a pair of masks: one from the value, one from the switch's InputNo.
		/// Children missing an attribute, with a non-numeric or negative value, or naming no known
		/// switch are skipped. A repeated name adds another mapping and overwrites MappedInputNo.
		/// </summary>
		private void LoadInputMappings(XmlNode cabinetNode, IEfco efco)
		{
			XmlNode inputMappingsNode = cabinetNode.SelectSingleNode("inputMappings");
			
			if(inputMappingsNode != null)
			{
				foreach(XmlNode mappingNode in inputMappingsNode)
				{
					string nameString = null;
					string valueString = null;
					
					foreach(XmlAttribute attribute in mappingNode.Attributes)
					{
						switch(attribute.LocalName)
						{
							case "name":    nameString = attribute.InnerText; break;
							case "value":   valueString = attribute.InnerText; break;
						}
					}

					if( (!string.IsNullOrEmpty(nameString)) &&
						(!string.IsNullOrEmpty(valueString)) )
					{
						int index = -1;
						
						if( int.TryParse(valueString, out index) &&
							(index >= 0) )
						{						
							CabinetSwitch cabinetSwitch = this.CabinetSwitches.Find(
								delegate(CabinetSwitch cs)
								{
									return cs.SwitchId == nameString;
								});
														
							if(cabinetSwitch != null)
							{
								// Cast to short, so the stored number equals the configured value
								// only for values up to 32767.
								cabinetSwitch.MappedInputNo = (short)index;
								
								// A value of 5 gives 1u << 5 = 0x20 as the first mask. C# uses
								// only the low five bits of the shift count for a uint, so a value
								// of 33 produces the same mask as 1.
								efco.AddInputMapping(new InputMapping(1u << index, 1u << cabinetSwitch.InputNo));
							}		
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Uses the same attribute rules as the input mappings, but keyed by output id. A match
		/// marks the output as mapped and records the index. It also creates one OutputMapping from
		/// the name, the configured index and the output's own number. That mapping goes both to
		/// the interfacer and to the list exposed by OutputMappings, and the index is passed as a
		/// plain number, not a bit mask.
		/// </summary>
		private void LoadOutputMappings(XmlNode cabinetNode, IEfco efco)
		{
			XmlNode outputMappingsNode = cabinetNode.SelectSingleNode("outputMappings");
			
			if(outputMappingsNode != null)
			{
				foreach(XmlNode mappingNode in outputMappingsNode)
				{
					string nameString = null;
					string valueString = null;
					
					foreach(XmlAttribute attribute in mappingNode.Attributes)
					{
						switch(attribute.LocalName)
						{
							case "name":    nameString = attribute.InnerText; break;
							case "value":   valueString = attribute.InnerText; break;
						}
					}

					if( (!string.IsNullOrEmpty(nameString)) &&
						(!string.IsNullOrEmpty(valueString)) )
					{
						int index = -1;
						
						if( int.TryParse(valueString, out index) &&
							(index >= 0) )
						{						
							CabinetOutput cabinetOutput = this.CabinetOutputs.Find(
								delegate(CabinetOutput co)
								{
									return co.OutputId == nameString;
								});
														
							if(cabinetOutput != null)
							{
								cabinetOutput.MappedOutputNo = (short)index;
								cabinetOutput.IsMapped = true;

								OutputMapping om = new OutputMapping(nameString, index, cabinetOutput.OutputNo);
                                efco.AddOutputMapping(om);
                                // Keeping the same object here lets readers of OutputMappings see
                                // exactly what the interfacer was given.
                                this._outputMappings.Add(om);
							}		
						}
					}
				}
			}			
		}
		
		/// <summary>
		/// Rebuilds coinMappings from scratch. It stays null when the node is absent or no child is
		/// valid, and CreateAcceptorItem treats null as "use the built-in paths". A child needs
		/// integer value and cashboxPath attributes; dispenserPath is optional. Value is not
		/// range-checked. Duplicate values are all kept, but only the first is ever found.
		/// </summary>
		private void LoadCoinMappings(XmlNode cabinetNode)
		{
            this.coinMappings = null;
			XmlNode coinMappingsNode = cabinetNode.SelectSingleNode("coinMappings");
			
			if(coinMappingsNode != null)
			{
				foreach(XmlNode mappingNode in coinMappingsNode)
				{
					string valueString = null;
					string cashboxPathString = null;
					string dispenserPathString = null;
					
					foreach(XmlAttribute attribute in mappingNode.Attributes)
					{
						switch(attribute.LocalName)
						{
							case "value":    			valueString = attribute.InnerText; break;				
							case "cashboxPath":    		cashboxPathString = attribute.InnerText; break;
							case "dispenserPath":  		dispenserPathString = attribute.InnerText; break;
						}
					}

					if( (!string.IsNullOrEmpty(valueString)) &&
						(!string.IsNullOrEmpty(cashboxPathString)) )
					{
						int value = -1;
						
						if( int.TryParse(valueString, out value) )
						{
							// TryParse always overwrites this initial 1. On failure it becomes 0
							// and the entry is skipped.
							int cashboxPath = 1;
							
							if(int.TryParse(cashboxPathString, out cashboxPath))
							{
								int dispenserPath = -1;
								
								// A missing or empty dispenserPath skips TryParse and leaves -1,
								// but a present, non-integer one drops the whole entry.
								if( (string.IsNullOrEmpty(dispenserPathString)) ||
									int.TryParse(dispenserPathString, out dispenserPath) )
								{
									if(this.coinMappings == null)
									{
										this.coinMappings = new List<CoinMapping>();
									}
									
									this.coinMappings.Add(new CoinMapping(value, cashboxPath, dispenserPath));
								}
							}
						}
					}
				}
			}            
		}
		
		/// <summary>
		/// Replaces TouchscreenConfigurationParameters with a new object when the configuration
		/// node exists. Each of workingDirectory, exeName and arguments is copied only if present,
		/// so missing elements keep the new object's defaults rather than earlier values.
		/// </summary>
		private void LoadTouchscreenConfigurationMappings(XmlNode cabinetNode)
		{
			XmlNode touchscreenConfigurationNode = cabinetNode.SelectSingleNode("touchscreenMappings/configuration");
			
			if(touchscreenConfigurationNode != null)
			{
				this.TouchscreenConfigurationParameters = new TouchscreenParameters();
				XmlNode workingDirectoryNode = touchscreenConfigurationNode.SelectSingleNode("workingDirectory");
				XmlNode exeNameNode = touchscreenConfigurationNode.SelectSingleNode("exeName");
				XmlNode argumentsNode = touchscreenConfigurationNode.SelectSingleNode("arguments");
				
				if(workingDirectoryNode != null)
				{
					this.TouchscreenConfigurationParameters.WorkingDirectory = workingDirectoryNode.InnerText;
				}
				
				if(exeNameNode != null)
				{
					this.TouchscreenConfigurationParameters.ExeName = exeNameNode.InnerText;
				}
				
				if(argumentsNode != null)
				{
					this.TouchscreenConfigurationParameters.Arguments = argumentsNode.InnerText;
				}
			}			
		}
		
		/// <summary>
		/// The same rule applies to basic calibration: a present node discards the defaults set in
		/// Initialize. For example, a node with only exeName leaves WorkingDirectory and Arguments
		/// unset rather than keeping "/I".
		/// </summary>
		private void LoadBasicTouchscreenMappings(XmlNode cabinetNode)
		{
			XmlNode basicCalibrationNode = cabinetNode.SelectSingleNode("touchscreenMappings/basicCalibration");
			
			if(basicCalibrationNode != null)
			{
				this.BasicTouchscreenCalibrationParameters = new TouchscreenParameters();
				XmlNode workingDirectoryNode = basicCalibrationNode.SelectSingleNode("workingDirectory");
				XmlNode exeNameNode = basicCalibrationNode.SelectSingleNode("exeName");
				XmlNode argumentsNode = basicCalibrationNode.SelectSingleNode("arguments");
				
				if(workingDirectoryNode != null)
				{
					this.BasicTouchscreenCalibrationParameters.WorkingDirectory = workingDirectoryNode.InnerText;
				}
				
				if(exeNameNode != null)
				{
					this.BasicTouchscreenCalibrationParameters.ExeName = exeNameNode.InnerText;
				}
				
				if(argumentsNode != null)
				{
					this.BasicTouchscreenCalibrationParameters.Arguments = argumentsNode.InnerText;
				}
			}			
		}

		/// <summary>
		/// Sets the advanced calibration object only when the node exists; each child element is
		/// optional in the same way as above.
		/// </summary>
		private void LoadAdvancedTouchscreenMappings(XmlNode cabinetNode)
		{
			XmlNode advancedCalibrationNode = cabinetNode.SelectSingleNode("touchscreenMappings/advancedCalibration");
			
			if(advancedCalibrationNode != null)
			{
				this.AdvancedTouchscreenCalibrationParameters = new TouchscreenParameters();
				XmlNode workingDirectoryNode = advancedCalibrationNode.SelectSingleNode("workingDirectory");
				XmlNode exeNameNode = advancedCalibrationNode.SelectSingleNode("exeName");
				XmlNode argumentsNode = advancedCalibrationNode.SelectSingleNode("arguments");
				
				if(workingDirectoryNode != null)
				{
					this.AdvancedTouchscreenCalibrationParameters.WorkingDirectory = workingDirectoryNode.InnerText;
				}
				
				if(exeNameNode != null)
				{
					this.AdvancedTouchscreenCalibrationParameters.ExeName = exeNameNode.InnerText;
				}
				
				if(argumentsNode != null)
				{
					this.AdvancedTouchscreenCalibrationParameters.Arguments = argumentsNode.InnerText;
				}
			}
		}
		
		/// <summary>
		/// Builds every soft device from current settings, at the end of Load and again on each
		/// settings change. Each device is created through _io, given item definitions that link it
		/// to the item stores, and, for coin, note and e-money, attached to the shared interfacer
		/// configuration. Coin items go through CreateAcceptorItem, so XML coin mappings can change
		/// their paths. Note and barcode items call the device directly and are never overridden.
		/// </summary>
		private void CreateSoftDevices()
		{
			Trace.WriteLine("CreateSoftDevices.1"); 
            // Clears the existing soft devices first because the settings handler calls this
            // method again after the first build.
            shell.IO.RemoveSoftDevices();           
            // Coin dispenser
 			Trace.WriteLine("CreateSoftDevices.2"); 
			IDispenser coinDispenser = (IDispenser)this._io.CreateDevice(DeviceType.DISPENSER, DeviceModel.EFCO_COINDISPENSER, "Coin", this.efcoInterfacer, "0");
			
			// Note: Pence is not supported in GDS5 hence the Efco dispenser does not support the output of pence pieces.
            // However, the cashbox does support pence piece acceptance (unless Cin100 only cashbox installed)
			coinDispenser.CreateDispenserItem(DispenserItemType.Coin, 7, 100, this.coin100DispenserItemStore);	// £1
			// The dispenser gets a single item, coin id 7 worth 100, drawn from the hopper store,
			// so coin payouts come only from that store.
			this.efcoInterfacerConfiguration.CoinDispenser = coinDispenser;
			
			// Coin acceptor
			Trace.WriteLine("CreateSoftDevices.3"); 
			// Values and credits are in pence, from 200 down to 5, with ids running 8 down to 3.
			// Only the 100 item gets cashbox path 3, dispenser path 2 and both the £1 cashbox and
			// hopper stores; the rest use paths 1 and 1 with the general cashbox. A matching
			// coinMappings entry replaces both path numbers. For example, value 50 with
			// cashboxPath 2 gives the 50p item paths 2 and -1.
			IAcceptor coinAcceptor = (IAcceptor)this._io.CreateDevice(DeviceType.ACCEPTOR, DeviceModel.EFCO_COINACCEPTOR, "Coin", this.efcoInterfacer, "2");
			
			//
			// Mapping:-
            //
            CreateAcceptorItem(coinAcceptor, AcceptorItemType.Coin, 8, 200, 200, 1, 1, false, this.coinCashboxItemStore, null);     // Element 1 - £2 coin to Cashbox
		    CreateAcceptorItem(coinAcceptor, AcceptorItemType.Coin, 7, 100, 100, 3, 2, false, this.coin100CashboxItemStore, this.coin100DispenserItemStore);     // Element 2 - £1 coin to Cashbox / £1 Hopper
            CreateAcceptorItem(coinAcceptor, AcceptorItemType.Coin, 6, 50, 50, 1, 1, false, this.coinCashboxItemStore, null);     // Element 3 - 50p coin to Cashbox
            CreateAcceptorItem(coinAcceptor, AcceptorItemType.Coin, 5, 20, 20, 1, 1, false, this.coinCashboxItemStore, null);     // Element 4 - 20p coin to Cashbox
            CreateAcceptorItem(coinAcceptor, AcceptorItemType.Coin, 4, 10, 10, 1, 1, false, this.coinCashboxItemStore, null);     // Element 5 - 10p coin to Cashbox
            CreateAcceptorItem(coinAcceptor, AcceptorItemType.Coin, 3, 5, 5, 1, 1, false, this.coinCashboxItemStore, null);     // Element 6 - 5p coin to Cashbox
			this.efcoInterfacerConfiguration.CoinAcceptor = coinAcceptor;
			
			//
			// Note recycler.
			//
			Trace.WriteLine("CreateSoftDevices.4"); 
			// Only the exact value "NV22NoteRecycler" selects the EFCO_NV22_NOTERECYCLER model and
			// the first mapping switch below. Any other value, including the default, uses
			// EFCO_NOTERECYCLER and the second switch. Both models sit at address "40" under the
			// interfacer.
			string noteDevice = this.shell.Settings.Get("NoteDevice", "NoteRecycler");
            
            IDevice noteRecyclerDevice;
            
            if(noteDevice == "NV22NoteRecycler")
            {
                noteRecyclerDevice = (IDevice)this._io.CreateDevice(DeviceType.ACCEPTOR, DeviceModel.EFCO_NV22_NOTERECYCLER, "NV22", this.efcoInterfacer, "40");
            }
            else
            {
                noteRecyclerDevice = (IDevice)this._io.CreateDevice(DeviceType.ACCEPTOR, DeviceModel.EFCO_NOTERECYCLER, "Note", this.efcoInterfacer, "40");
            }
			
            // When a recycler option is chosen, the same device object is later cast to
            // IDispenser, so the selected model has to implement both interfaces.
            IAcceptor noteRecyclerAcceptor = (IAcceptor)noteRecyclerDevice;
			
			this.efcoInterfacerConfiguration.NoteAcceptor = noteRecyclerAcceptor;
            
            // The key comes from the BNVKey setting and is set on the acceptor before any note
            // items are created.
            string bnvKey = this.shell.Settings.Get("BNVKey", "123456");
            noteRecyclerAcceptor.SetEncryptionKey(bnvKey);
			
            // Note values are in pence (500, 1000, 2000) with ids 1 to 3 and a credit of 500 each.
            // Recycled notes get dispenser path 1 and both stores; the others get path 0 and the
            // notebox alone. A setting value that matches no case creates no note items and sets
            // no NoteDispenser.
            if(noteDevice == "NV22NoteRecycler")
            {
                // Mapping for NV22 acceptor fitted with recycler options for "£20 & £10 & £5", "£20 & £10", "£10 & £5" and note acceptor only
                string nv22NoteRecycler = this.shell.Settings.Get("NV22NoteRecycler", "Disabled");
                
                switch(nv22NoteRecycler)
                {
                    case "Disabled":
                        // Mapping for note acceptor only NV22
                        // Element 1 - £5 note to Notebox
                        noteRecyclerAcceptor.CreateAcceptorItem(AcceptorItemType.Note, 1, 500, 500, 0, 0, false, this.noteboxItemStore, null);
                        // Element 2 - £10 note to Notebox
                        noteRecyclerAcceptor.CreateAcceptorItem(AcceptorItemType.Note, 2, 1000, 500, 0, 0, false, this.noteboxItemStore, null);
                        // Element 3 - £20 note to Notebox
                        noteRecyclerAcceptor.CreateAcceptorItem(AcceptorItemType.Note, 3, 2000, 500, 0, 0, false, this.noteboxItemStore, null);
                        // Element 4 - ticket to Notebox
                        if(this.ticketPayout)
                        {
                            // Barcode tickets are accepted only with ticket payout on. The item
                            // has value and credit 0 and always goes to the notebox; every case
                            // below repeats this rule.
                            noteRecyclerAcceptor.CreateAcceptorItem(AcceptorItemType.Barcode, 4, 0, 0, 0, 0, false, this.noteboxItemStore, null);
                        }
                        break;
                    case "2000|1000|500":
                        // Mapping for note acceptor fitted with NV22 "£20 & £10 & £5" recycler
                        // Element 1 - £5 note to Note Recycler
                        noteRecyclerAcceptor.CreateAcceptorItem(AcceptorItemType.Note, 1, 500, 500, 0, 1, false, this.noteboxItemStore, this.noteDispenserItemStore);
                        // Element 2 - £10 note to Note Recycler
                        noteRecyclerAcceptor.CreateAcceptorItem(AcceptorItemType.Note, 2, 1000, 500, 0, 1, false, this.noteboxItemStore, this.noteDispenserItemStore);
                        // Element 3 - £20 note to Note Recycler
                        noteRecyclerAcceptor.CreateAcceptorItem(AcceptorItemType.Note, 3, 2000, 500, 0, 1, false, this.noteboxItemStore, this.noteDispenserItemStore);
                        // Element 4 - ticket to Notebox
                        if(this.ticketPayout)
                        {
                            noteRecyclerAcceptor.CreateAcceptorItem(AcceptorItemType.Barcode, 4, 0, 0, 0, 0, false, this.noteboxItemStore, null);
                        }
        
                        // The dispenser items must list exactly the denominations the acceptor
                        // items above send to the recycler; keep the two in step when editing any
                        // case.
                        IDispenser noteDispenser;
                        
                        noteDispenser = (IDispenser)noteRecyclerDevice;
                        noteDispenser.CreateDispenserItem(DispenserItemType.Note,     1, 500, this.noteDispenserItemStore);	// £5 note
                        noteDispenser.CreateDispenserItem(DispenserItemType.Note,     2, 1000, this.noteDispenserItemStore);	// £10 note
                        noteDispenser.CreateDispenserItem(DispenserItemType.Note,     3, 2000, this.noteDispenserItemStore); // £20 note
                        
                        this.efcoInterfacerConfiguration.NoteDispenser = noteDispenser;
                        break;
                    // Here £5 notes go to the notebox while £10 and £20 are recycled, so only ids
                    // 2 and 3 get dispenser items.
                    case "2000|1000":
                        // Mapping for note acceptor fitted with NV22 "£20 & £10" recycler
                        // Element 1 - £5 note to Notebox
                        noteRecyclerAcceptor.CreateAcceptorItem(AcceptorItemType.Note, 1, 500, 500, 0, 0, false, this.noteboxItemStore, null);
                        // Element 2 - £10 note to Note Recycler
                        noteRecyclerAcceptor.CreateAcceptorItem(AcceptorItemType.Note, 2, 1000, 500, 0, 1, false, this.noteboxItemStore, this.noteDispenserItemStore);
                        // Element 3 - £20 note to Note Recycler
                        noteRecyclerAcceptor.CreateAcceptorItem(AcceptorItemType.Note, 3, 2000, 500, 0, 1, false, this.noteboxItemStore, this.noteDispenserItemStore);
                        // Element 4 - ticket to Notebox
                        if(this.ticketPayout)
                        {
                            noteRecyclerAcceptor.CreateAcceptorItem(AcceptorItemType.Barcode, 4, 0, 0, 0, 0, false, this.noteboxItemStore, null);
                        }

                        IDispenser noteDispenser2;
                        
                        noteDispenser2 = (IDispenser)noteRecyclerDevice;
                        noteDispenser2.CreateDispenserItem(DispenserItemType.Note,     2, 1000, this.noteDispenserItemStore);	// £10 note
                        noteDispenser2.CreateDispenserItem(DispenserItemType.Note,     3, 2000, this.noteDispenserItemStore); // £20 note
                        
                        this.efcoInterfacerConfiguration.NoteDispenser = noteDispenser2;
                        break;
                    // Here £20 notes go to the notebox while £5 and £10 are recycled, so only ids
                    // 1 and 2 get dispenser items.
                    case "1000|500":
                        // Mapping for note acceptor fitted with NV22 "£10 & £5" recycler
                        // Element 1 - £5 note to Note Recycler
                        noteRecyclerAcceptor.CreateAcceptorItem(AcceptorItemType.Note, 1, 500, 500, 0, 1, false, this.noteboxItemStore, this.noteDispenserItemStore);
                        // Element 2 - £10 note to Note Recycler
                        noteRecyclerAcceptor.CreateAcceptorItem(AcceptorItemType.Note, 2, 1000, 500, 0, 1, false, this.noteboxItemStore, this.noteDispenserItemStore);
                        // Element 3 - £20 note to Notebox
                        noteRecyclerAcceptor.CreateAcceptorItem(AcceptorItemType.Note, 3, 2000, 500, 0, 0, false, this.noteboxItemStore, null);
                        // Element 4 - ticket to Notebox
                        if(this.ticketPayout)
                        {
                            noteRecyclerAcceptor.CreateAcceptorItem(AcceptorItemType.Barcode, 4, 0, 0, 0, 0, false, this.noteboxItemStore, null);
                        }

                        IDispenser noteDispenser3;
                        
                        noteDispenser3 = (IDispenser)noteRecyclerDevice;
                        noteDispenser3.CreateDispenserItem(DispenserItemType.Note,     1, 500, this.noteDispenserItemStore);    // £5 note
                        noteDispenser3.CreateDispenserItem(DispenserItemType.Note,     2, 1000, this.noteDispenserItemStore);   // £10 note
                        
                        this.efcoInterfacerConfiguration.NoteDispenser = noteDispenser3;
                        break;
                }
            }
            else
            {
                // Mapping for other NoteRecyclers
                string noteRecycler = this.shell.Settings.Get("NoteRecycler", "Disabled");
                
                // The layout matches the switch above, but each option recycles one denomination,
                // and the option string is that note's value in pence. For example, "1000"
                // recycles only £10 notes (id 2) and sends £5 and £20 to the notebox.
                switch(noteRecycler)
                {
                    case "Disabled":
                        // Mapping for note acceptor only
                        // Element 1 - £5 note to Notebox
                        noteRecyclerAcceptor.CreateAcceptorItem(AcceptorItemType.Note, 1, 500, 500, 0, 0, false, this.noteboxItemStore, null);
                        // Element 2 - £10 note to Notebox
                        noteRecyclerAcceptor.CreateAcceptorItem(AcceptorItemType.Note, 2, 1000, 500, 0, 0, false, this.noteboxItemStore, null);
                        // Element 3 - £20 note to Notebox
                        noteRecyclerAcceptor.CreateAcceptorItem(AcceptorItemType.Note, 3, 2000, 500, 0, 0, false, this.noteboxItemStore, null);
                        // Element 4 - ticket to Notebox
                        if(this.ticketPayout)
                        {
                            noteRecyclerAcceptor.CreateAcceptorItem(AcceptorItemType.Barcode, 4, 0, 0, 0, 0, false, this.noteboxItemStore, null);
                        }
                        break;
                    case "500":
                        // Mapping for note acceptor fitted with £5 recycler
                        // Element 1 - £5 note to Note Recycler
                        noteRecyclerAcceptor.CreateAcceptorItem(AcceptorItemType.Note, 1, 500, 500, 0, 1, false, this.noteboxItemStore, this.noteDispenserItemStore);
                        // Element 2 - £10 note to Note Box
                        noteRecyclerAcceptor.CreateAcceptorItem(AcceptorItemType.Note, 2, 1000, 500, 0, 0, false, this.noteboxItemStore, null);
                        // Element 3 - £20 note to Note Box
                        noteRecyclerAcceptor.CreateAcceptorItem(AcceptorItemType.Note, 3, 2000, 500, 0, 0, false, this.noteboxItemStore, null);
                        // Element 4 - ticket to Notebox
                        if(this.ticketPayout)
                        {
                            noteRecyclerAcceptor.CreateAcceptorItem(AcceptorItemType.Barcode, 4, 0, 0, 0, 0, false, this.noteboxItemStore, null);
                        }

                        IDispenser noteDispenser4;
                        
                        noteDispenser4 = (IDispenser)noteRecyclerDevice;
                        noteDispenser4.CreateDispenserItem(DispenserItemType.Note,     1, 500, this.noteDispenserItemStore);	// £5 note
                        
                        this.efcoInterfacerConfiguration.NoteDispenser = noteDispenser4; 
                        break;
                    case "1000":
                        // Mapping for note acceptor fitted with £10 recycler
                        // Element 1 - £5 note to Notebox
                        noteRecyclerAcceptor.CreateAcceptorItem(AcceptorItemType.Note, 1, 500, 500, 0, 0, false, this.noteboxItemStore, null);
                        // Element 2 - £10 note to Note Recycler
                        noteRecyclerAcceptor.CreateAcceptorItem(AcceptorItemType.Note, 2, 1000, 500, 0, 1, false, this.noteboxItemStore, this.noteDispenserItemStore);
                        // Element 3 - £20 note to Notebox
                        noteRecyclerAcceptor.CreateAcceptorItem(AcceptorItemType.Note, 3, 2000, 500, 0, 0, false, this.noteboxItemStore, null);
                        // Element 4 - ticket to Notebox
                        if(this.ticketPayout)
                        {
                            noteRecyclerAcceptor.CreateAcceptorItem(AcceptorItemType.Barcode, 4, 0, 0, 0, 0, false, this.noteboxItemStore, null);
                        }
        
                        IDispenser noteDispenser5;
                        
                        noteDispenser5 = (IDispenser)noteRecyclerDevice;
                        noteDispenser5.CreateDispenserItem(DispenserItemType.Note,     2, 1000, this.noteDispenserItemStore);	// £10 note
                        
                        this.efcoInterfacerConfiguration.NoteDispenser = noteDispenser5;
                        break;
                    case "2000":
                        // Mapping for note acceptor fitted with £20 recycler
                        // Element 1 - £5 note to Notebox
                        noteRecyclerAcceptor.CreateAcceptorItem(AcceptorItemType.Note, 1, 500, 500, 0, 0, false, this.noteboxItemStore, null);
                        // Element 2 - £10 note to Notebox
                        noteRecyclerAcceptor.CreateAcceptorItem(AcceptorItemType.Note, 2, 1000, 500, 0, 0, false, this.noteboxItemStore, null);
                        // Element 3 - £20 note to Note Recycler
                        noteRecyclerAcceptor.CreateAcceptorItem(AcceptorItemType.Note, 3, 2000, 500, 0, 1, false, this.noteboxItemStore, this.noteDispenserItemStore);
                        // Element 4 - ticket to Notebox
                        if(this.ticketPayout)
                        {
                            noteRecyclerAcceptor.CreateAcceptorItem(AcceptorItemType.Barcode, 4, 0, 0, 0, 0, false, this.noteboxItemStore, null);
                        }

                        IDispenser noteDispenser6;
                        
                        noteDispenser6 = (IDispenser)noteRecyclerDevice;
                        noteDispenser6.CreateDispenserItem(DispenserItemType.Note,     3, 2000, this.noteDispenserItemStore); // £20 note
                        
                        this.efcoInterfacerConfiguration.NoteDispenser = noteDispenser6;
                        break;
                }
            }
			
            // GPT E-PIC E-Money
			Trace.WriteLine("CreateSoftDevices.5"); 
            // Only two exact CashlessDevice values create a device; any other value, including the
            // default, creates none. In both branches, the e-money item goes through
            // CreateAcceptorItem. Because it is not a coin, it never takes coin mappings and keeps
            // paths 1 and 1 into the general coin cashbox store.
            string cashlessDevice = this.shell.Settings.Get("CashlessDevice", "Disabled");
        
            if(cashlessDevice == "GPT-SSU")
            {
                GptSsuConfiguration ssuConfiguration = this.shell.GetGptSsuConfiguration();
                
                // The three directories are created before the device so its configured paths
                // exist. CreateDirectory does nothing for a folder that already exists.
                System.IO.Directory.CreateDirectory(ssuConfiguration.DynamicDirectory);
                System.IO.Directory.CreateDirectory(ssuConfiguration.TempDirectory);
                System.IO.Directory.CreateDirectory(ssuConfiguration.VarsRoot);
                
                IAcceptor epicSmartDevice = (IAcceptor)this._io.CreateDevice(DeviceType.ACCEPTOR, DeviceModel.GPT_SSU_CONTROLLER, "GPT SSU", null, ssuConfiguration);
                
                CreateAcceptorItem(epicSmartDevice, AcceptorItemType.EMoney, 1, 0, 0, 1, 1, false, this.coinCashboxItemStore, null);
                
                // In this branch the acceptor and, below, the dispenser view of the same device
                // are both placed on the interfacer configuration.
                this.efcoInterfacerConfiguration.EMoneyAcceptor = epicSmartDevice;
                
                // Also configure its dispenser         
                IDispenser dispenser;
                
                dispenser = (IDispenser)epicSmartDevice;
                dispenser.CreateDispenserItem(DispenserItemType.EMoney, 1, 0, this.emoneyDispenserItemStore);
                
                this.efcoInterfacerConfiguration.EMoneyDispenser = dispenser; 
            }
            else if(cashlessDevice == "GPT-SLU")
            {
                // Opened on the port read from the GptSluPort setting in Load, or COM1, with no
                // interfacer as parent.
                IAcceptor epicSmartDevice = (IAcceptor)this._io.CreateDevice(DeviceType.ACCEPTOR, DeviceModel.GPTCASHLESS_CONTROLLER, "GPT TP-SLU", null, gptSluComPortString);
                
                CreateAcceptorItem(epicSmartDevice, AcceptorItemType.EMoney, 1, 0, 0, 1, 1, false, this.coinCashboxItemStore, null);

                // Also configure its dispenser         
                IDispenser dispenser;
                
                dispenser = (IDispenser)epicSmartDevice;
                dispenser.CreateDispenserItem(DispenserItemType.EMoney, 1, 0, this.emoneyDispenserItemStore);
            }
            
            // Ticket printer	
			Trace.WriteLine("CreateSoftDevices.6"); 
            // A printer is created only when ticket payout is on. Its single item uses id 0, value
            // 0 and the ticket stock store. The configuration takes a fresh object from
            // CreateTicketDispenser on every rebuild.
            if(this.ticketPayout)
            {
                Trace.WriteLine("CreateSoftDevices.6.1"); 
                // The port name is a fixed device path written here, not taken from settings.
                Epic950TicketDispenserConfiguration epic950Configuration = new Epic950TicketDispenserConfiguration
                {
                    PortName = @"USBPRINT\UNKNOWNPRINTER\7&36F5E260&0&USB001",
                    Setup = string.Empty,
                    TicketDispenser = shell.CreateTicketDispenser()
                };
	            
                IDispenser ticketDispenser;
                
                ticketDispenser = (IDispenser)this._io.CreateDevice(DeviceType.DISPENSER, DeviceModel.EPIC950, "Ticket", null, epic950Configuration);
                
                ticketDispenser.CreateDispenserItem(DispenserItemType.Ticket, 0, 0, this.ticketItemStore);
            }
			Trace.WriteLine("CreateSoftDevices.7"); 
        }
		
		/// <summary>
		/// Wraps the acceptor's CreateAcceptorItem so coin items can take their cashbox and
		/// dispenser paths from cabinets.xml. For a coin, the first coinMappings entry with the
		/// same value supplies both paths. Otherwise, or when coinMappings is null, the caller's
		/// paths pass through. Example: the £1 call passes paths 3 and 2, and an entry with value
		/// 100, cashboxPath 1 and no dispenserPath changes them to 1 and -1. Id, credit, disabled
		/// flag and stores are never overridden.
		/// </summary>
		private void CreateAcceptorItem(IAcceptor acceptor, AcceptorItemType type, int id, int value, int credit, int cashboxPath, int dispenserPath, bool disabled, IItemStore cashboxItemStore, IItemStore dispenserItemStore)
		{	
			if(this.coinMappings != null)
			{
				if(type == AcceptorItemType.Coin)
				{
					CoinMapping coinMapping = this.coinMappings.Find(
						delegate(CoinMapping a)
						{
							return (a.Value == value);
						});
					
					if(coinMapping != null)
					{
						acceptor.CreateAcceptorItem(type, id, value, credit, coinMapping.CashboxPath, coinMapping.DispenserPath, disabled, cashboxItemStore, dispenserItemStore);
						return;
					}
				}
			}
			acceptor.CreateAcceptorItem(type, id, value, credit, cashboxPath, dispenserPath, disabled, cashboxItemStore, dispenserItemStore);
		}
        
        public void Dispose()
        {
        }

        /// <summary>
        /// Must be set before Load, which reads the shell and the IO service from it.
        /// </summary>
        public ICabinetHost Host
        {
            get
            {
                return this._host;
            }
        
            set
            {
                this._host = value;
            }
        }
		
		/// <summary>
		/// Created by Initialize and null before then.
		/// </summary>
		private List<CabinetSwitch> _cabinetSwitches;
		
		/// <summary>
		/// Returns the live list, so callers see the MappedInputNo values that LoadInputMappings
		/// writes.
		/// </summary>
		public List<CabinetSwitch> CabinetSwitches
		{ 
            get
            {
                return this._cabinetSwitches;
            }
		}
		
		private List<CabinetOutput> _cabinetOutputs;
		
		/// <summary>
		/// Output numbers for the output table. The HOLD3 and FEATURE outputs use 8 and 9, unlike
		/// their input bits 13 and 14.
		/// </summary>
		const int CS_MENU = 0;
		const int CS_COLLECT = 1;
		const int CS_TRANSFER = 2;
		const int CS_HOLD1 = 3;
		const int CS_HOLD2 = 4;
		const int CS_CHANGEBET = 5;
		const int CS_REPEATBET = 6;
		const int CS_START = 7;	
		const int CS_HOLD3 = 8;
		const int CS_FEATURE = 9;			
		const int COINMECHLAMP = 20;
		const int CABINETLIGHTINGCONTROL = 21;
		const int CABINETLIGHTINGRED = 24;
		const int CABINETLIGHTINGGREEN = 25;
		const int CABINETLIGHTINGBLUE = 26;

		/// <summary>
		/// Bit positions in the raw input word. Positions 8 to 12 hold the service inputs and match
		/// the single-bit masks declared at the top of the class.
		/// </summary>
		const int InputMENU = 0;
		const int InputCOLLECT = 1;
		const int InputTRANSFER = 2;
		const int InputHOLD1 = 3;
		const int InputHOLD2 = 4;
		const int InputCHANGEBET = 5;
		const int InputREPEATBET = 6;
		const int InputSTART = 7;		
		const int InputHOLD3 = 13;
		const int InputFEATURE = 14;
		const int InputSDOR = 9;
		const int InputCDOR = 8;
		const int InputMKEY = 10;
		const int InputTEST = 11;
		const int InputTCAL = 12;

		/// <summary>
		/// Ids passed to CreateItemStore. They reuse small numbers also found in the output
		/// constants, but the two are separate number spaces.
		/// </summary>
		const int CS_HOPPER_100 = 0;
		const int CS_CASHBOX_100 = 1;
		const int CS_CASHBOX_OTHER = 2;
		const int CS_NOTEBOX = 3;
		const int CS_NOTEDISPENSER = 4;
		const int CS_TICKETDISPENSER = 5;
		const int CS_EMONEY_CASHBOX = 6;
		const int CS_EMONEY_DISPENSER = 7;

		/// <summary>
		/// Created once in Load. Later rebuilds attach new devices to these same objects, and the
		/// settings handler only adjusts the hopper and note recycler limits.
		/// </summary>
		private IItemStore coin100DispenserItemStore;
		private IItemStore coin100CashboxItemStore;
		private IItemStore coinCashboxItemStore;
		private IItemStore noteboxItemStore;
		private IItemStore noteDispenserItemStore;
		private IItemStore ticketItemStore;
        private IItemStore emoneyCashboxItemStore;
        private IItemStore emoneyDispenserItemStore;

		/// <summary>
		/// Created in Load; parent of the coin and note devices and target of the input and output
		/// remaps.
		/// </summary>
		private IInterfacer efcoInterfacer;
		private EfcoInterfacerConfiguration efcoInterfacerConfiguration;
        
        /// <summary>
        /// Null means no coin overrides; see LoadCoinMappings and CreateAcceptorItem.
        /// </summary>
        private List<CoinMapping> coinMappings;
        
        /// <summary>
        /// Set from PayoutType by Load and by the settings handler before each CreateSoftDevices
        /// call, which reads it.
        /// </summary>
        private bool ticketPayout;
        
        public List<CabinetOutput> CabinetOutputs
		{ 
            get
            {
                return this._cabinetOutputs;
            }
        }
        
        private List<OutputMapping> _outputMappings;

        /// <summary>
        /// Used when the app settings lack GptSluPort or CctalkComPort.
        /// </summary>
        string gptSluComPortString = "COM1";
        string cctalkComPortString = "COM2";

        /// <summary>
        /// Door tests treat a clear bit as closed. For example, ips 0x0000 reports both doors
        /// closed and 0x0200 reports the service door open.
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
        /// Switch tests use the opposite polarity to the doors: a set bit means closed. For
        /// example, ips 0x0800 reports the service button closed.
        /// </summary>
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
        /// Uses the calibration input, since no separate factory input is read.
        /// </summary>
        public bool FactorySWClosed(uint ips)
        {
            return this.CalibrateSWClosed(ips);
        }

        /// <summary>
        /// No top box input is read, so every ips value gives false.
        /// </summary>
        public bool TopboxSWClosed(uint ips)
        {
            return false;
        }
        
        /// <summary>
        /// Holds one entry per output mapping applied from cabinets.xml; it is empty when none were
        /// applied.
        /// </summary>
        public List<OutputMapping> OutputMappings 
        { 
            get
            {
                return this._outputMappings;
            }
        }

        /// <summary>
        /// Runs on any settings change. It refreshes ticketPayout and the two store limits in
        /// place, turns off master enable on cashless controllers, rebuilds all soft devices, then
        /// enables and starts every listed device. Ports, the interfacer and cabinets.xml are not
        /// reloaded, so the coin overrides read in Load still shape the rebuilt coin items.
        /// </summary>
        void Settings_SettingsChanged(object sender, EventArgs e)
        {
            // The sender must be an ISettings, or this cast throws before anything is refreshed.
            ISettings settings = (ISettings)sender;
           
            string payoutType = this.shell.Settings.Get("PayoutType", "Cash");
        
            if( (payoutType == "Ticket") ||
                (payoutType == "PlaysafeTicket") )
            {
                this.ticketPayout = true;
            }
            else
            {
                this.ticketPayout = false;
            }
			
			int hopper100MaxItems = this.shell.Settings.Get("Hopper100MaxLevel", 200);
			// The store objects are kept and only their limits change, so devices rebuilt below
			// attach to the same stores.
			this.coin100DispenserItemStore.MaxItems = hopper100MaxItems;
			Trace.WriteLine(string.Format("coin100DispenserItemStore.MaxItems: {0}", this.coin100DispenserItemStore.MaxItems));
			int noteDispenserMaxItems = this.shell.Settings.Get("NoteRecyclerMaxLevel", 2);
			this.noteDispenserItemStore.MaxItems = noteDispenserMaxItems;
			
			settings.Get("NoteRecycler", "Disabled");
			
			foreach(IDevice device in this.shell.IO.Devices)
			{
			    // Cashless controllers are switched off before the rebuild; the loop at the end
			    // enables and starts devices again.
			    if(device is ICashlessController)
			    {
				    ((IAcceptor)device).ConfigureMasterEnable(false);
			    }   
			}
			
			this.CreateSoftDevices();
			
			// Walks the device list as it stands after the rebuild, so each newly created device
			// is enabled and then started.
			foreach(IDevice device in this.shell.IO.Devices)
			{
			    device.Enable();
				device.Start();
			}
        }
    }
}
