/*
 * Represents one launchable title: its launch settings set by Content, its play and compensation
 * counters, its enabled state and chosen config, and its operating-system process. Counters,
 * enabled state and configId are stored in a versioned binary NVR file through NvrManager. The
 * constructor loads that file, and the Enabled and ConfigId setters and UpdateComp write it back.
 * Launch either attaches to a running process named ProcessName or starts FileName in RootName. On
 * exit the display is restored and Status becomes "Exited", and every Status assignment raises
 * ContentItemStatusChanged. LoadConfigs must run after construction so the active config is
 * resolved from the stored configId.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Xml;
using System.Collections.Generic;
using System.Text;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Shell
{
    public class ContentItem : IContentItem
    {
        public string FileName;
        public string ProcessName;
        public string WorkingDirectory;
        public ProcessWindowStyle WindowStyle;
        public string AdvertURL;
        public string PriceOfPlayOptions;

        // Window size when launching
        public int Width, Height;

        /// <summary>
        /// Starts empty, so a new item counts as neither "Running" nor "Exited".
        /// </summary>
        private string status = "";
        /// <summary>
        /// Counts consecutive polls that found the process not responding, and goes back to 0 on
        /// any responsive poll.
        /// </summary>
        private short hungCount = 0;

        // SC5
        private int configId;
        
        /// <summary>
        /// Stays non-null while a process is tracked. Launch does nothing until process_Exited
        /// clears it.
        /// </summary>
        public Process process = null;

		/// <summary>
		/// The NVR readers write this field directly, so loading state does not trigger the
		/// setter's save.
		/// </summary>
		private bool _Enabled;
        public bool IsCompensated;
        /// <summary>
        /// Running balance: each win adds its amount, and each VTP subtracts TargetPayout percent
        /// of the VTP.
        /// </summary>
        public double CurrentComp;
        /// <summary>
        /// Index into CompBreak of the current level. -1 after a reset means no level has been
        /// worked out yet.
        /// </summary>
        public short CurrentLevel;
        public double TargetPayout;
        public double[] CompBreak;
        public const int MaxCompLevels = 5;

		public long TotalPlays;
		public long TotalVtp;
		public long TotalWin;
		/// <summary>
		/// Highest and lowest values CurrentComp has reached.
		/// </summary>
		public double MaxComp;
		public double MinComp;
        public DateTime WhenInstalled;
        public DateTime WhenRemoved;

        public DateTime WhenEnabled;
        public DateTime WhenDisabled;

        public event ContentItemStatusChangedEventHandler ContentItemStatusChanged;

        public string Type { get; set; }

        public string Id { get; set; }

        public string Title { get; set; }

        public int DefaultConfigId { get; set; }

        public string RootName { get; set; }

        public string CommandArguments { get; set; }

        public int ValLevel { get; set; }

        public string BactaGameId { get; set; }

        public string BactaVersion { get; set; }

        public int GamePosition { get; set; }


		#region config item related
		/// <summary>
        /// Current active config for this content item.
        /// This is a reference to one of the ConfigItem's in ConfigItems.
        /// </summary>
        private ContentConfigItem activeConfigItem;

        /// <summary>
        /// All the Configs for this ContentItem.
        /// </summary>
        private List<ContentConfigItem> configItems;
        #endregion

        private Core core;
		private NvrManager nvrManager;

		public string ConfigString { get; set; }

        public ContentItem(Core core, string id, int defaultConfigId, NvrManager nvrManager)
        {
            this.core = core;
			this.Id = id;
            this.configId = defaultConfigId;
			this.nvrManager = nvrManager;

			WindowStyle = ProcessWindowStyle.Normal;

            // When NvrManager.Load returns 0, state is read straight from <Id>.nvr under NvrRoot
            // and then saved at once. Reading resets the fields if that file is missing or
            // invalid.
            if (this.nvrManager.Load(Id, ValidateNvr, LoadNvr) == 0)
			{
				string nvrFileName = Path.Combine(this.nvrManager.NvrRoot, Id + ".nvr");
				LoadNvr(nvrFileName);
				this.nvrManager.Save(Id, SaveNvr);
			}
		}

        #region config item related
        /// <summary>
        /// Active config item.
        /// </summary>
        public IContentConfigItem ActiveConfigItem
        {
            get { return activeConfigItem; }
        }

        public List<ContentConfigItem> ConfigItems
        {
            get { return configItems; }
        }
        #endregion

		#region Properties
		public bool Enabled
		{
			get { return _Enabled; }
			set
			{
				// Setting the same value does nothing. A real change stamps the enable or disable
				// time and saves the NVR file.
				if (value != _Enabled)
				{
					_Enabled = value;

                    if (value)
                        WhenEnabled = DateTime.UtcNow;
				    else
				        WhenDisabled = DateTime.UtcNow;

                    nvrManager.Save(Id, SaveNvr);
				}
			}
		}

		/// <summary>
		/// The previously active config. SC5
		/// </summary>
		public int ConfigId
		{
			get { return configId; }
			set
			{
				// Saves only when the value changes. This setter does not update the active config
				// item; SetActiveConfig does both.
				if (value != configId)
				{
					configId = value;
                    nvrManager.Save(Id, SaveNvr);
				}
			}
		}

		public long Plays
		{
			get { return TotalPlays; }
			// This setter does not save to NVR, unlike Enabled and ConfigId.
			set { TotalPlays = value; }
		}

		public long Vtp
		{
			get { return TotalVtp; }
		}

		public long Vtw
		{
			get { return TotalWin; }
		}

		#endregion

		#region CompUpdate

        /// <summary>
        /// For example, "80" and "4000,2500" give TargetPayout 80 and CompBreak [4000, 2500]. Any
        /// parse failure, which follows the current culture, turns compensation off, with
        /// TargetPayout 0 and CompBreak null. UpdateComp then does nothing.
        /// </summary>
        public void InitComp(string targetPayoutString, string breakTableString)
        {
            IsCompensated = false;
            try
            {
                TargetPayout = double.Parse(targetPayoutString);
                if (!string.IsNullOrEmpty(breakTableString))
                {
                    string[] tokens = breakTableString.Split(",".ToCharArray());
                    CompBreak = new double[tokens.Length];
                    int i = 0;
                    foreach (string s in tokens)
                    {
                        CompBreak[i++] = double.Parse(s);
                    }
                }
                else
                {
                    CompBreak = new double[0];
                }

                IsCompensated = true;
            }
            catch
            {
                IsCompensated = false;
            }

            if (!IsCompensated)
            {
                TargetPayout = 0.0d;
                CompBreak = null;
            }
            else
            {
                // A zero update leaves the totals alone but recomputes the level from the stored
                // balance. After a reset the balance is 0 and the level is -1: 0 meets neither
                // 4000 nor 2500, so the level becomes 2 and a COMP record is logged.
                UpdateComp(0, 0);
            }
        }

		/// <summary>
		/// Worked example with TargetPayout 80: vtp 100 and win 50 take CurrentComp down by 80 and
		/// up by 50, a net change of -30. The NVR file is saved after every call while compensation
		/// is on.
		/// </summary>
		public void UpdateComp(int vtp, int win)
		{
			if (IsCompensated)
			{

				TotalVtp += vtp;
				TotalWin += win;

				// VTP * (TargetPayout/100.0f) - Win
				CurrentComp -= (TargetPayout/100.0d) * vtp;
				CurrentComp += win;

				if (CurrentComp > MaxComp)
					MaxComp = CurrentComp;

				if (CurrentComp < MinComp)
					MinComp = CurrentComp;

				// Decode Break
				short i;
				// The level is the first break the balance reaches, or CompBreak.Length if it
				// reaches none. With breaks 4000,2500: 5000 gives 0, 3000 gives 1 and 0 gives 2.
				for (i = 0; i < CompBreak.Length; i++)
				{
					if (CurrentComp >= CompBreak[i])
						break;
				}

				// Changed
				if (i != CurrentLevel)
				{
					// A COMP info record is logged only when the level changes, not on every
					// update.
					CurrentLevel = i;

					// Log

					string break1 = "";
					int n;
					// Joins the breaks with commas, for example "4000,2500".
					for (n = 0; n < CompBreak.Length; n++)
					{
						break1 += CompBreak[n];
						if (n < CompBreak.Length - 1)
						{
							break1 += ",";
						}
					}

                    var infoSB = new StringBuilder();
					infoSB.AppendFormat("COMP|{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}", Id, CurrentLevel, CurrentComp, TargetPayout, TotalVtp, TotalWin, break1, WhenInstalled);
					core.CreateApmInfo(infoSB.ToString());
				}

				// Save changes
				nvrManager.Save(Id, SaveNvr);

			}
		}
		#endregion

		#region NVR
		/// <summary>
		/// Version 2
		/// </summary>
		/// <param name="nvrFileName">The name of the NVR file to save to</param>
		public void SaveNvr(string nvrFileName)
        {
			// Version 2 layout, in this order: int32 version, bool enabled, three int64 totals,
			// double comp, int16 level, two int64 dates, two doubles, int32 configId, two int64
			// dates. It must stay field for field in step with the version-2 branch of
			// ValidateNvr. Write errors are silently ignored.
			try
            {
                using (BinaryWriter bw = new BinaryWriter(File.Open(nvrFileName,FileMode.Create)))
                {
                    // Version
                    int version = 2;
                    bw.Write(version);

					bw.Write(_Enabled);

					bw.Write(TotalPlays);
					bw.Write(TotalVtp);
					bw.Write(TotalWin);

					bw.Write(CurrentComp);

					bw.Write(CurrentLevel);

					bw.Write(WhenInstalled.ToBinary());
					bw.Write(WhenRemoved.ToBinary());

					bw.Write(MaxComp);

					bw.Write(MinComp);

                    bw.Write(configId);

                    bw.Write(WhenEnabled.ToBinary());
                    bw.Write(WhenDisabled.ToBinary());

                    bw.Close();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Accepts only versions 1 and 2. Any other version, a read error, or bytes left over after
        /// the last field makes the file invalid and triggers ResetNvr.
        /// </summary>
        public bool ValidateNvr(string nvrFileName)
        {
            bool validFile = false;

            try
            {
                if (File.Exists(nvrFileName))
                {
                    using (BinaryReader br = new BinaryReader(new FileStream(nvrFileName, FileMode.Open, FileAccess.Read)))
					{
						int version = br.ReadInt32();
                        // Version 1 has no enable or disable times, so both are set to now.
                        if (version == 1)
                        {
							_Enabled = br.ReadBoolean();
							TotalPlays = br.ReadInt64();
							TotalVtp = br.ReadInt64();
							TotalWin = br.ReadInt64();

							CurrentComp = br.ReadDouble();
							CurrentLevel = br.ReadInt16();

							long tc = br.ReadInt64();
							WhenInstalled = DateTime.FromBinary(tc);
							tc = br.ReadInt64();
							WhenRemoved = DateTime.FromBinary(tc);

							MaxComp = br.ReadDouble();
							MinComp = br.ReadDouble();
						
							// SC5
                            configId = br.ReadInt32();

                            // SC5 actually these were missing in previous versions, but these are the initial times
                            WhenEnabled = DateTime.UtcNow;
                            WhenDisabled = DateTime.UtcNow;

							// Leftover bytes mean the layout does not match. Because ResetNvr
							// leaves configId alone, the configId just read stays in effect.
							if (br.BaseStream.Position != br.BaseStream.Length)
							{
								throw new FileLoadException();
							}
							validFile = true;
						}
						else if (version == 2)
						{
							_Enabled = br.ReadBoolean();
							TotalPlays = br.ReadInt64();
							TotalVtp = br.ReadInt64();
							TotalWin = br.ReadInt64();

							CurrentComp = br.ReadDouble();
							CurrentLevel = br.ReadInt16();

							long tc = br.ReadInt64();
							WhenInstalled = DateTime.FromBinary(tc);
							tc = br.ReadInt64();
							WhenRemoved = DateTime.FromBinary(tc);

							MaxComp = br.ReadDouble();
							MinComp = br.ReadDouble();
						
                            // SC5
							configId = br.ReadInt32();

                            tc = br.ReadInt64();
                            WhenEnabled = DateTime.FromBinary(tc);
                            tc = br.ReadInt64();
                            WhenDisabled = DateTime.FromBinary(tc);

							if (br.BaseStream.Position != br.BaseStream.Length)
							{
								throw new FileLoadException();
							}
							validFile = true;
						}
						br.Close();
					}
                }
            }
            catch
            {
                validFile = false;
            }

			// Reset Values
			if (!validFile)
			{
				ResetNvr();
			}

			return validFile;
		}

		/// <summary>
		/// Same as ValidateNvr, including the reset when the file is invalid.
		/// </summary>
		public bool LoadNvr(string nvrFileName)
		{
			return ValidateNvr(nvrFileName);
		}

		private void ResetNvr()
		{
			// SC5 configId is not reset here

			_Enabled = configId > 0;

			TotalPlays = 0L;
			TotalVtp = 0L;
			TotalWin = 0L;

			CurrentComp = 0.0d;
			CurrentLevel = -1;

			WhenInstalled = DateTime.UtcNow;
			// MaxValue stands for "not removed".
			WhenRemoved = DateTime.MaxValue;

			MaxComp = 0.0d;
			MinComp = 0.0d;

            WhenEnabled = DateTime.UtcNow;
            WhenDisabled = DateTime.UtcNow;
		}
		#endregion

		#region process methods

		public string Status
		{
			get { return status; }
			protected set
			{
				// The event fires on every assignment, even when the status text does not change.
				status = value;

                // Notify that the status has changed
                if (ContentItemStatusChanged != null) ContentItemStatusChanged(this);
			}
        }

		/// <summary>
		/// The secondary display is stopped before anything else, even when the call returns false
		/// because a process is already tracked.
		/// </summary>
		public bool Launch()
		{
			bool res = false;

            // Stop secondary display before any
            // game launch. Also prevents new windows appearing
            // on shell screen if already running, because shell
            // may lose focus.
            core.StopSecondary();

			if (process == null)
			{
				hungCount = 0;

				if (AttachProcess(ProcessName) == false)
				{
					// Without both a root folder and a file name, nothing is started and false is
					// returned.
					if (RootName != null && FileName != null)
					{
						if (IsResolutionChangeRequired())
						{
							core.SetDisplayResolution(Width, Height);
						}
						StringBuilder sb = new StringBuilder();

						// Append the command arguments
						sb.Append(CommandArguments);

						// The default ValLevel of 0 still goes through here. Only a negative level
						// skips this call.
						if (ValLevel >= 0)
						{
							core.SetVideoAccelerationLevel(ValLevel);
						}

						// RootName becomes the working directory and CommandArguments the
						// arguments.
						if (LaunchProcess(FileName, RootName, sb.ToString()) >= 0)
						{
							Status = "Running";
							res = true;
						}
					}
				}
				else
				{
					// An existing process with that name is adopted instead of starting a new one.
					Status = "Running";
					res = true;
				}
			}

			return res;
		}

		public bool HasExited
		{
			get
			{
				// True only after process_Exited has run. It stays true until the next Launch sets
				// "Running".
				return Status == "Exited";
			}
		}

		private bool IsResolutionChangeRequired()
		{
			// A 0x0 size never asks for a change. For example, 800x600 on a 1024x768 primary
			// screen does.
			if (Width > 0 || Height > 0)
			{
				if (Width != core.PrimaryScreen.Bounds.Width || Height != core.PrimaryScreen.Bounds.Height)
				{
					return true;
				}
			}
			return false;
		}

		// Game process has exited
		private void process_Exited(object sender, System.EventArgs e)
		{
			// Clearing process is what allows the next Launch to start or attach again.
			process.Close();
			process = null;

			if (IsResolutionChangeRequired())
			{
				core.ResetDisplayResolution();
			}

			// Restart secondary display when
			// game exits
			core.StartSecondary();

			Status = "Exited";
		}

		private bool AttachProcess(string processName)
		{
			bool res = false;

			try
			{
				// If several processes share the name, the first one returned is tracked.
				Process[] pArray = Process.GetProcessesByName(processName);

				if (pArray.Length != 0)
				{
					process = pArray[0];

					process.EnableRaisingEvents = true;
					process.Exited += process_Exited;

					res = true;
				}
			}
			catch (System.Exception)
			{
			}

			return res;
		}

		private int LaunchProcess(string fileName, string workingDirectory, string args)
		{
			// Returns 0 once Start succeeds and -1 on any exception, in which case process is
			// cleared again.
			int exit = -1;

			try
			{
				process = new Process();

				process.StartInfo.FileName = fileName;
				process.StartInfo.WorkingDirectory = workingDirectory;
				process.StartInfo.Arguments = args;
				process.StartInfo.WindowStyle = WindowStyle;

				process.EnableRaisingEvents = true;
				process.Exited += process_Exited;
				process.OutputDataReceived += process_OutputDataReceived;

				process.Start();
				exit = 0;
			}
			catch (System.Exception)
			{
				process.Close();
				process = null;
			}

			return exit;
		}

		public void Kill()
		{
			if (process != null)
			{
				try
				{
					// Only kills the process; clearing process and setting the status are left to
					// process_Exited.
					process.Kill();
				}
				catch (InvalidOperationException)
				{
					// It has just exited.
				}
			}
		}

		private void process_OutputDataReceived(object sender, DataReceivedEventArgs e)
		{
		}

		# region scummvm stuff

		public void Close()
		{
			if (process != null)
			{
				// Only requests the main window to close. It does not wait and does not force the
				// process to end.
				process.CloseMainWindow();
			}
		}
        #endregion

        public void CheckHung()
		{
			if (process != null)
			{
				if (process.Responding == false)
				{
					hungCount++;
					// Reported once, on exactly the fourth unresponsive poll in a row. Later polls
					// do not repeat the report until a responsive poll resets the count.
					if (hungCount == 4)
					{
						string s = string.Format("HUNG|{0}", Id);
                        core.CreateContentError(s);
					}
				}
				else
				{
					hungCount = 0;
				}
			}
			else
			{
				hungCount = 0;
			}
		}
        #endregion

        # region conig item related
        public void LoadConfigs(XmlNode contentItemNode)
        {
            // Replaces any earlier list. Each child of the configs node becomes a
            // ContentConfigItem that carries this item's id.
            configItems = new List<ContentConfigItem>();

            // Config Items
            XmlNode configsNode = contentItemNode.SelectSingleNode("configs");

            if (configsNode != null)
            {
                foreach (XmlNode configNode in configsNode.ChildNodes)
                {
                    ContentConfigItem ciItem = new ContentConfigItem(Id);
                    ciItem.LoadFromXmlNode(configNode);
                    configItems.Add(ciItem);
                }
            }

            // Find the default config item
            UpdateActiveConfigItem();
        }

		/// <summary>
		/// Sets the configId and the active config item simultaneously.
		/// </summary>
		public void SetActiveConfig(int configId)
        {
            // Goes through the ConfigId setter, so a real change is saved to NVR before the active
            // item is resolved again.
            ConfigId = configId;
            UpdateActiveConfigItem();
        }

        private void UpdateActiveConfigItem()
        {
            // Clear the active config item
            activeConfigItem = null;

            // The loop does not stop at the first match, so with duplicate ids the last one wins.
            // No match, or no list loaded yet, leaves it null.
            if (configItems != null)
            {
                foreach (ContentConfigItem item in configItems)
                {
                    if (item.Id == configId)
                    {
                        activeConfigItem = item;
                    }
                }
            }
        }
        #endregion

        public List<IContentConfigItem> GetConfigItems()
        {
            var list = new List<IContentConfigItem>();

            // Returns an empty list before LoadConfigs has run.
            if (ConfigItems != null)
            {
                foreach (ContentConfigItem i in ConfigItems)
                {
                    list.Add(i);
                }
            }

            return list;
        }
    }
}
