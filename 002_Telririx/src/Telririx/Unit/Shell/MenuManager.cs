using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Shell
{
    /// <summary>
    /// The game menu: the shipped menu.xml, or the copy under ShellVarsRoot once the menu has been
    /// changed on the unit. Its resources are in the "menu" folder beside the shell.
    /// </summary>
    public class MenuManager : IMenuManager
    {
        private const string MenuFileName = "menu.xml";

        private static readonly XmlSerializer serializer = new XmlSerializer(typeof(Menu));

        private readonly string configuredMenuFileName;

        public Menu CurrentMenu { get; private set; }

        public string MenuRoot { get; private set; }

        /// <summary>
        /// Set when the server lacks the current menu, so the next heartbeat sends all of it.
        /// </summary>
        public bool SendData { get; set; }

        public MenuManager(string shellVarsRoot)
        {
            configuredMenuFileName = Path.Combine(shellVarsRoot, MenuFileName);
            MenuRoot = Path.GetFullPath("menu");
        }

        public void Init()
        {
            string fileName = File.Exists(configuredMenuFileName) ? configuredMenuFileName : MenuFileName;
            using (XmlReader reader = XmlReader.Create(fileName, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit }))
            {
                CurrentMenu = (Menu)serializer.Deserialize(reader);
            }
        }

        public string CurrentResourceRoot
        {
            get { return Path.Combine(MenuRoot, CurrentMenu.ResourceRoot ?? string.Empty); }
        }

        public XmlDocument AsXmlDocument(Menu menu)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(AsString(menu));
            return doc;
        }

        public string AsString(Menu menu)
        {
            StringBuilder sb = new StringBuilder();
            XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
            namespaces.Add(string.Empty, string.Empty);
            using (XmlWriter writer = XmlWriter.Create(sb, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                serializer.Serialize(writer, menu, namespaces);
            }
            return sb.ToString();
        }

        public Menu CloneCurrentMenu()
        {
            using (StringReader reader = new StringReader(AsString(CurrentMenu)))
            {
                return (Menu)serializer.Deserialize(reader);
            }
        }

        /// <summary>
        /// Makes the edited menu current, stamped now, and keeps it under ShellVarsRoot.
        /// </summary>
        public void UpdateConfiguredMenu(Menu menu)
        {
            menu.WhenChanged = DateTime.UtcNow;
            File.WriteAllText(configuredMenuFileName, AsString(menu));
            CurrentMenu = menu;
        }

        /// <summary>
        /// The menu for the heartbeat: all of it when fullReport is set, else only its identity
        /// and change stamp.
        /// </summary>
        public string SerialiseForHeartbeat(bool fullReport)
        {
            Menu menu = CloneCurrentMenu();
            menu.FullReport = fullReport;
            if (!fullReport)
            {
                menu.MenuPages = null;
                menu.AttractConfiguration = null;
            }
            return AsString(menu);
        }
    }
}
