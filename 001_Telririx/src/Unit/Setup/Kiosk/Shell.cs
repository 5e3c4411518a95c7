/*
 * Prepares the setup kiosk's runtime in a fixed order inside Load. It reads the version, pins the
 * working directory, detects a development unit, derives a unit id from the disk, reads the
 * edition and builds per-unit paths. It then loads shipped settings and cabinets and overlays them
 * with values saved in the per-unit settings file. Later steps depend on earlier ones.
 */
using Telririx.Unit.Library;
using Telririx.Unit.Shell.Interfaces;
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using Telririx.Models;

namespace Telririx.Unit.Setup.Kiosk
{
    public class Shell : IShell
    {
        /// <summary>
        /// The field is static, so the development flag set by Load is shared by every Shell
        /// instance.
        /// </summary>
        static bool isDevelopmentUnit = false;

        private Paths paths;
        /// <summary>
        /// The setter is empty, so assignments do nothing; the getter returns the private field set
        /// in Load.
        /// </summary>
        public IPaths Paths { get { return paths; } protected set { } }

        public Computer Computer { get; protected set; }
        public Version ShellVersion { get; protected set; }
        public string SoftwareEdition { get; protected set; }
        public string SoftwareVersion { get; protected set; }
        public Edition Edition { get; protected set; }
        public string UnitId { get; protected set; }

        public ISettings Settings { get { return settings; } protected set { } }

        private Settings settings;

        public string HomeRoot
        {
            get { return null; }
        }

        public void Load()
        {
            // Get assembly information
            AssemblyName assemblyName = Assembly.GetExecutingAssembly().GetName();
            ShellVersion = assemblyName.Version;

            // Make sure the working directory is where we started from
            System.IO.Directory.SetCurrentDirectory(Path.GetDirectoryName(Application.ExecutablePath));

            // Check if its the Development Unit
            try
            {
                XmlDocument doc = new XmlDocument();
                // With no resolver, loading does not fetch external DTDs or entities that the file
                // references.
                doc.XmlResolver = null;
                doc.Load("Telririx.Unit.Shell.exe.config");
                XmlNodeList appSettings = doc.SelectNodes("/configuration/appSettings/add");
                if (appSettings != null)
                {
                    foreach (XmlNode appSetting in appSettings)
                    {
                        XmlAttribute attributeKey = appSetting.Attributes["key"];
                        if (attributeKey != null && attributeKey.InnerText == "Staging")
                        {
                            XmlAttribute attributeValue = appSetting.Attributes["value"];
                            if (attributeValue != null)
                                isDevelopmentUnit = attributeValue.InnerText == "DEV";
                        }
                    }
                }
            }
            catch (System.Exception) { }

            // Get the computer
            Computer = new Computer();

            // Get unit id
            try
            {
                UnitId = Computer.GetDiskId().Trim();

                if (String.IsNullOrEmpty(UnitId))
                    UnitId = "0";
            }
            catch (System.Exception)
            {
                // If the disk id cannot be read, Load stops here and leaves the edition, paths and
                // settings unset.
                return;
            }

            // Setup software edition
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load("config.xml");
                SoftwareEdition = doc.SelectSingleNode("shell/softwareEdition").InnerText;
                // The version is the text before the first dot, so 7.3.1 gives 7. An edition
                // without a dot makes Substring throw, and the catch falls back to Unknown and
                // Shell.
                SoftwareVersion = SoftwareEdition.Substring(0, SoftwareEdition.IndexOf('.'));
            }
            catch
            {
                SoftwareEdition = "Unknown";
                SoftwareVersion = "Shell";
            }

            Edition = new Edition(SoftwareEdition);

            // Get folder paths
            paths = new Paths();
            // Development units pass DEV to the paths in place of the disk id.
            if (isDevelopmentUnit)
                paths.Init(Application.ExecutablePath, "DEV", SoftwareVersion);
            else
                paths.Init(Application.ExecutablePath, UnitId, SoftwareVersion);

            // Create the folders

            Directory.CreateDirectory(Paths.ShellVarsRoot);

            // Settings
            string settingsPaths = Path.Combine(Paths.ShellVarsRoot, "settings.xml");
            settings = new Settings(settingsPaths);

            // Load the XML file
            settings.LoadFrom(@"settings.xml");
            // Both files are read relative to the executable folder set above, giving the shipped
            // defaults before saved values are applied.
            settings.MergeCabinetsFrom(@"cabinets.xml");

            // Merge Original Settings
            Settings orig = new Settings(settingsPaths);
            // A second Settings object on the per-unit path is loaded to supply previously saved
            // values.
            orig.Load();
            foreach (UnitSettingModel setting in settings.Items)
            {
                // ReadOnly settings keep the shipped value. Other settings take a saved non-null
                // value when it differs under Equals, which compares boxed ints and Booleans by
                // value.
                if (setting.Section != "ReadOnly")
                {
                    object value = orig.Get(setting.Name);
                    if (value != null)
                        if (value.Equals(setting.Value) == false)
                            this.Settings.Set(setting.Name, value);
                }
            }

            // The merged settings are saved even when nothing changed.
            this.Settings.Save();
        }

        public bool Inactive(string appId)
        {
            return false;
        }
    }
}
