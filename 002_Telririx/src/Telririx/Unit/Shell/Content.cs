/*
 * Builds the shell's list of content items from an XML content file chosen by the Category
 * setting, then layers persisted settings from the shell variables folder on top and writes those
 * settings straight back. Each item keeps its own persisted state in a shared NvrManager rooted at
 * the "apps" folder. Launch, kill, close and hang checks look items up by id and hand the work to
 * the item. Any item's status change is raised again as ContentChanged. SerialiseForHeartbeat
 * reports the category and, on request, every item and its configs. Init must run before the other
 * members, because ContentItems stays null until then.
 */
using System.Collections;
using System.Diagnostics;
using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;
using System.Text;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Shell
{
	public class Content : IContent
	{
        public event ContentChangedHandler ContentChanged;
		public ContentSettings ContentSettings { get; private set; }
        public string Category { get; set; }
        public DateTime? WhenChanged { get; set; }
        public string Message { get; set; }
        public bool SendData { get; set; }

		private ArrayList contentItems = null;
		public ArrayList ContentItems
		{
			get { return contentItems; }
			set { contentItems = value; }
		}
		readonly private Core core;

   		readonly private string contentRoot = null;
		readonly private NvrManager nvrManager;

		public Content(string contentRoot)
		{
			Trace.WriteLine(string.Format("Content({0})", contentRoot), "Content");
			this.contentRoot = contentRoot;
            core = Core.Instance;
			// One NvrManager is shared by every ContentItem created in LoadFromContentXml, so all
			// item state files live under the same "apps" folder.
			nvrManager = new NvrManager(Path.Combine(core.Paths.ShellVarsRoot, "apps"));
            ContentSettings = new ContentSettings(core);
		}

		public void Init()
		{
			try
			{
				// The list is created before anything that can throw, so if loading fails later it
				// is left empty rather than null. A second call discards the items loaded earlier.
				ContentItems = new ArrayList();

                // "C" is the fallback passed to Settings.Get, so by default the content file is
                // named "content_C.xml".
                Category = core.Settings.Get("Category", "C");

                string contentFilename = String.Format("content_{0}.xml", Category);
                string configContentFileName = Path.Combine(contentRoot, contentFilename);

                Trace.WriteLine(String.Format("contentFilename {0}", contentFilename), "Content");
                Trace.WriteLine(String.Format("s {0}", configContentFileName), "Content");

                // Load content items
                if (File.Exists(contentFilename))
                {
                    // The bare file name is resolved against the process's current directory, so a
                    // file there wins over the copy under contentRoot. If neither file exists, no
                    // items are loaded and the list stays empty.
                    LoadFromContentXml(contentFilename);
                }
                else if (File.Exists(configContentFileName))
                {
                    LoadFromContentXml(configContentFileName);
                }

                // Load actual changed properties
                string contentSettingsFileName = Path.Combine(core.Paths.ShellVarsRoot, contentFilename);
                // The settings file has the same name as the content file but sits under
                // ShellVarsRoot, which keeps the two apart per category.
                if (File.Exists(contentSettingsFileName))
                {
                    string s = File.ReadAllText(contentSettingsFileName);
                    ContentSettings.ApplyToContent(this, s);
                }

                // WhenChanged is stamped with the current UTC time only when the applied settings
                // did not supply one.
                if (WhenChanged == null) WhenChanged = DateTime.UtcNow;
                // The settings file is rewritten on every Init, which creates it on the first run.
                ContentSettings.AsXmlDocument(this).Save(contentSettingsFileName);
			}
			catch (Exception ex)
			{
				// Failures are reported through the core and swallowed. Init never rethrows, so
				// callers cannot tell a partial load from a full one.
				core.CreateContentException("ContentInit", ex);
			}
		}

        /// <summary>
        /// Unlike WriteContentSettings, this method also stamps WhenChanged before writing.
        /// </summary>
        public void SaveContentSettings()
        {
            WhenChanged = DateTime.UtcNow;
            WriteContentSettings();
        }

        public void WriteContentSettings()
        {
            // Uses the same naming as Init, so it relies on Category having been set there first.
            string contentFilename = "content_" + Category + ".xml";
            string contentSettingsFileName = Path.Combine(core.Paths.ShellVarsRoot, contentFilename);
            ContentSettings.AsXmlDocument(this).Save(contentSettingsFileName);
        }

		/// <summary>
		/// Each child of shell/content/items that has an id attribute becomes one ContentItem,
		/// added in document order. A missing items node loads nothing.
		/// </summary>
		private void LoadFromContentXml(String fname)
		{
			Trace.WriteLine(String.Format("LoadFromContentXml({0})", fname), "Content");

			XmlDocument d = new XmlDocument();
			d.Load(fname);

			XmlNode root = d.SelectSingleNode("shell/content/items");

			// SC5: added for correct timing display
			int gamePosition = 1;

			if (root != null)
			{
				foreach (XmlNode gamesRoot in root)
				{
					// Item full parameters
					string type = null;
					string appId = null;
					string title = null;
					string defaultConfigIdString = null;
					string enabledString = null;
					// The empty default lets an absent rootName resolve to contentRoot itself
					// further down.
					string rootName = "";
					string fileName = null;
					string commandArguments = null;
					// An absent resolution falls through to the default case, which gives 0x0.
					string resolution = "";
					string valLevel = null;
					string bactaGameId = null;
                    string bactaVersion = null;

					if (gamesRoot.SelectSingleNode("@type") != null)
						type = gamesRoot.SelectSingleNode("@type").Value;
					if (gamesRoot.SelectSingleNode("@defaultConfigId") != null)
						defaultConfigIdString = gamesRoot.SelectSingleNode("@defaultConfigId").Value;
					if (gamesRoot.SelectSingleNode("@bactaGameId") != null)
						bactaGameId = gamesRoot.SelectSingleNode("@bactaGameId").Value;
                    if (gamesRoot.SelectSingleNode("@bactaVersion") != null)
                        bactaVersion = gamesRoot.SelectSingleNode("@bactaVersion").Value;

					// Ignore any entries without an id
					if (gamesRoot.SelectSingleNode("@id") != null)
					{
						appId = gamesRoot.SelectSingleNode("@id").Value;
						if (gamesRoot.SelectSingleNode("@title") != null)
						{
							title = gamesRoot.SelectSingleNode("@title").Value;
						}
						else
						{
							// A missing title falls back to the id.
							title = appId;
						}

						foreach (XmlNode ch in gamesRoot.ChildNodes)
						{
							// Child elements are matched by local name. Unknown elements are
							// ignored, and a repeated element overwrites the earlier value.
							switch (ch.LocalName)
							{
								case "enabled":
									enabledString = ch.InnerText;
                                    break;
								case "rootName":
									rootName = ch.InnerText;
                                    break;
								case "fileName":
									fileName = ch.InnerText;
                                    break;
								case "commandArguments":
									commandArguments = ch.InnerText;
                                    break;
								case "resolution":
									resolution = ch.InnerText;
                                    break;
								case "val":
                                    valLevel = ch.InnerText;
                                    break;
							}
						}

						// Convertion of DefaultConfigID
						int defaultConfigId = 1;
						// Missing, blank or unparsable values all leave the id at 1. For example,
						// "3" gives 3 and "abc" gives 1.
						if (defaultConfigIdString != null && defaultConfigIdString.Trim() != "")
						{
							int convertedId;
							if (int.TryParse(defaultConfigIdString, out convertedId))
							{
								defaultConfigId = convertedId;
							}
						}
						else
						{
							defaultConfigId = 1;
						}

						// The constructor already loads the item's persisted NVR state, so the
						// assignments below override it. GamePosition counts only items that have
						// an id, starting at 1.
						ContentItem contentItem = new ContentItem(core, appId, defaultConfigId, this.nvrManager);
						{
							contentItem.Type = type;
							contentItem.Title = title;
							contentItem.BactaGameId = bactaGameId;
                            contentItem.BactaVersion = bactaVersion;

							// SC5: added for correct timing display
							contentItem.GamePosition = gamePosition++;

							// Try to decypher values that are not properties of the content item
							// E.g. Parse numbers
							bool temp;
							// Only an explicit "false" is applied. "true" leaves the persisted
							// Enabled value untouched, so the XML can disable an item but cannot
							// enable one.
							if (enabledString != null && enabledString.Trim() != "" && bool.TryParse(enabledString, out temp) == true)
							{
								if (temp == false)
									contentItem.Enabled = temp;
							}
							// A relative root is joined to contentRoot and normalised. For
							// example, contentRoot "C:\content" with rootName "game1" gives
							// "C:\content\game1".
							if (Path.IsPathRooted(rootName) == false)
							{
								contentItem.RootName = Path.GetFullPath(Path.Combine(contentRoot, rootName));
							}
							else
							{
								contentItem.RootName = rootName;
							}
							int tempValLevel;
							// A value that is not an integer leaves ValLevel at 0.
							// ContentItem.Launch still applies 0, because it only skips negative
							// levels.
							if (valLevel != null && valLevel.Trim() != "" && int.TryParse(valLevel, out tempValLevel) == true)
							{
								contentItem.ValLevel = tempValLevel;
							}

							contentItem.FileName = fileName;
							contentItem.CommandArguments = commandArguments;
							// After this, the item receives the default compensation settings (80
							// target, breaks 4000 and 2500). Its config list is then read from
							// this same element, with the active config picked by the persisted
							// configId.
							contentItem.AdvertURL = Path.Combine(contentItem.RootName, "Attract", "attract.avi");

                            // Default comp values
                            contentItem.InitComp("80", "4000,2500");

							// Decode the complete list of config items
							contentItem.LoadConfigs(gamesRoot);

							// Decode resolution string
							switch (resolution)
							{
								// Only these three sizes are recognised. Anything else gives 0x0,
								// which IsResolutionChangeRequired treats as "no resolution change
								// on launch".
								case "800x600":
									contentItem.Width = 800;
									contentItem.Height = 600;
									break;
								case "1024x768":
									contentItem.Width = 1024;
									contentItem.Height = 768;
									break;
								case "1280x960":
									contentItem.Width = 1280;
									contentItem.Height = 960;
									break;
								default:
									contentItem.Width = 0;
									contentItem.Height = 0;
									break;
							}

							// Add new content item to config list
							ContentItems.Add(contentItem);
							Trace.WriteLine(String.Format("Added {0}",contentItem.Id), "Content");
							Trace.Indent();
							Trace.WriteLine(String.Format("RootName {0}",contentItem.RootName), "Content");
							Trace.WriteLine(String.Format("FileName {0}",contentItem.FileName), "Content");
							Trace.Unindent();

							// Subscribing here is what lets a status change on any item reach
							// ContentChanged.
							contentItem.ContentItemStatusChanged += contentItem_ContentItemStatusChanged;

						}
					}
				}
			}
		}

        private void contentItem_ContentItemStatusChanged(object sender)
        {
            // The sender is dropped. Listeners learn only that something changed, and nothing
            // happens when there are no listeners.
            if (ContentChanged != null) ContentChanged();
        }

		public string GetAppIdAt(int index)
		{
			// An out-of-range index returns null instead of throwing.
			if (index >= 0 && index < ContentItems.Count)
			{
				ContentItem ci = (ContentItem)ContentItems[index];
				return ci.Id;
			}
			else return null;
		}

		/// <summary>
		/// SC5: General way of finding items
		/// </summary>
		public IContentItem Find(string id)
		{
			// Linear search using string equality. If ids repeat, the first item wins.
			foreach (ContentItem ci in ContentItems)
			{
				if (ci.Id == id)
				{
					return ci;
				}
			}

			return null;
		}

		/// <summary>
		/// SC5: Convert from id to array index
		/// </summary>
		private int AppIndex(string appID)
		{
			// Counts items until a match. With no match the counter ends equal to Count and
			// becomes -1, so three items without a match give -1.
			int i = 0;
			foreach (object o in ContentItems)
			{
				ContentItem ci = (ContentItem)o;
				if (ci.Id == appID)
				{
					break;
				}
				i++;
			}

			if (i >= ContentItems.Count)
				i = -1;

			return i;
		}

		public bool Launch(string appId)
		{
			bool b = false;

			IContentItem contentItem = Find(appId);
			Trace.WriteLine(string.Format("Content.Launch({0}), item {1}", appId, contentItem));

			// Unknown ids and disabled items return false without any telemetry.
			if (contentItem != null && contentItem.Enabled == true)
			{
				// Provide line telemetry so it can track which title and theme is being played.
				// Pass back the GamePosition (index) & BactaGameId.
				if (core.Dataport != null) 
				{
					// The game selection is reported before the launch is attempted, so it is sent
					// even when the launch then fails.
					core.Dataport.SendGameSelected(contentItem.GamePosition, contentItem.BactaGameId);
                }
				b = contentItem.Launch();
			}

			Trace.WriteLine(string.Format("Content.Launch: res {0}", b));

			return b;
		}

		public void Kill(string appId)
		{
			// An unknown id is ignored.
			IContentItem ci = Find(appId);
			if (ci != null)
			{
				ci.Kill();
			}
		}

		public void KillAll()
		{
			foreach (object o in ContentItems)
			{
				ContentItem ci = (ContentItem)o;
				ci.Kill();
			}
		}

        public void CloseAll()
        {
            // Only asks each process to close its main window. It does not wait for the process to
            // exit.
            foreach (ContentItem contentItem in ContentItems)
            {
                contentItem.Close();
            }
        }

		/// <summary>
		/// Reads config.xml from the current directory. For each application with both Id and
		/// HiScoreData children, every HiScoreData child marked Action="Delete" names a path under
		/// that item's RootName to remove.
		/// </summary>
		public void ResetHiScores()
		{
			try
			{
				XmlDocument d = new XmlDocument();
				d.Load(@"config.xml");

				XmlNode root = d.SelectSingleNode("shell/applications");
				if (root != null)
				{
					foreach (XmlNode a in root)
					{
						string appId = null;
						XmlNode hiscoreNode = null;

						foreach (XmlNode b in a.ChildNodes)
						{
							switch (b.LocalName)
							{
								case "Id":
									appId = b.InnerText;
									break;
								case "HiScoreData":
									hiscoreNode = b;
									break;
							}
						}
						if (appId != null && hiscoreNode != null)
						{
							IContentItem ci = Find(appId);
							if (ci != null)
							{
								foreach (XmlNode o in hiscoreNode)
								{
									XmlAttribute attr = o.Attributes["Action"];
									if (attr != null && attr.InnerText == "Delete")
									{
										// The listed entry is resolved against the item's root
										// folder. A directory is removed with its contents;
										// otherwise a file of that name is deleted.
										string item = Path.Combine(ci.RootName, o.InnerText);
										if (Directory.Exists(item))
										{
											Directory.Delete(item, true);
										}
										else if (File.Exists(item))
										{
											File.Delete(item);
										}
									}
								}								
							}
						}

					}
				}
			}
			catch (Exception e)
			{
				// The first error is reported and stops any remaining deletions.
				core.CreateContentException("Content.ResetHiScores", e);
			}
		}

		public string RunningApps()
		{
			StringBuilder sb = new StringBuilder();
			foreach (ContentItem ci in ContentItems)
			{
				// Items are matched against the exact "Running" status that ContentItem.Launch
				// sets.
				if (ci.Status == "Running")
				{
					sb.AppendFormat("{0},",ci.Id);
				}
			}

			// Removes the trailing comma. For example, items "a" and "b" running give "a,b", and
			// no running items give an empty string.
			return sb.ToString().Trim(",".ToCharArray());
		}

		public void CheckHung()
		{
			foreach (object o in ContentItems)
			{
				ContentItem ci = (ContentItem)o;
				// Each item counts its own consecutive unresponsive polls, so this method is meant
				// to be called repeatedly.
				ci.CheckHung();
			}
		}

        public List<IContentItem> GetContentItems()
        {
            // Returns a new list of the same item objects. Changing this list does not change
            // ContentItems.
            var list = new List<IContentItem>();
            foreach (ContentItem i in ContentItems)
            {
                list.Add(i);
            }
            return list;
        }

        /// <summary>
        /// Returns a document containing an XML schema for the content configuration
        /// settings used by the shell
        /// </summary>
        /// <param name="includeBody">If true, the document included all the settings.
        /// Otherwise, only the category name is included</param>
        /// <returns>An XML document of the required configuration</returns>
        public XmlDocument SerialiseForHeartbeat(bool includeBody)
        {
            var doc = new XmlDocument();
            var settingsElement = doc.CreateElement("ContentSettings");
            doc.AppendChild(settingsElement);

            var attribute = doc.CreateAttribute("Category");
            attribute.InnerText = Category;
            settingsElement.Attributes.Append(attribute);

            attribute = doc.CreateAttribute("FullReport");
            attribute.InnerText = includeBody.ToString();
            settingsElement.Attributes.Append(attribute);

            if (WhenChanged!=null)
            {
                attribute = doc.CreateAttribute("WhenChanged");
                // The timestamp uses a 24-hour HH field followed by the culture's AM/PM
                // designator, with milliseconds included.
                attribute.InnerText = WhenChanged.GetValueOrDefault().ToString("yyyy-MM-dd HH:mm:ss.fff tt");
                settingsElement.Attributes.Append(attribute);                
            }

            // Without includeBody, only Category, FullReport and WhenChanged are emitted.
            if (includeBody)
            {
                if (Message != null)
                {
                    attribute = doc.CreateAttribute("Message");
                    attribute.InnerText = Message;
                    settingsElement.Attributes.Append(attribute);
                }

                var contentItemsElement = doc.CreateElement("Items");
                settingsElement.AppendChild(contentItemsElement);

                foreach (ContentItem i in ContentItems)
                {
                    var itemElement = doc.CreateElement("Item");
                    contentItemsElement.AppendChild(itemElement);

                    attribute = doc.CreateAttribute("Id");
                    attribute.InnerText = i.Id;
                    itemElement.Attributes.Append(attribute);

                    attribute = doc.CreateAttribute("Title");
                    attribute.InnerText = i.Title;
                    itemElement.Attributes.Append(attribute);

                    attribute = doc.CreateAttribute("ActiveConfigItemId");
                    // An item with no active config gets no id text in this attribute.
                    attribute.InnerText = i.ActiveConfigItem == null ? null : i.ActiveConfigItem.Id.ToString();
                    itemElement.Attributes.Append(attribute);

                    // Sub tag for all the configurations
                    var configsElement = doc.CreateElement("Configs");
                    itemElement.AppendChild(configsElement);

                    // Sub tag for this particular configuration
                    foreach (ContentConfigItem ci in i.ConfigItems)
                    {
                        XmlElement configElement = doc.CreateElement("Config");
                        configsElement.AppendChild(configElement);

                        attribute = doc.CreateAttribute("Id");
                        // The numeric config id is turned into text by concatenating it with an
                        // empty string.
                        attribute.InnerText = "" + ci.Id;
                        configElement.Attributes.Append(attribute);

                        attribute = doc.CreateAttribute("Title");
                        // The Title attribute is filled from the config's Comments.
                        attribute.InnerText = ci.Comments;
                        configElement.Attributes.Append(attribute);
                    }
                }
            }

            return doc;
        }
	}
}
