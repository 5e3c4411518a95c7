/*
 * Holds the full list of unit settings and moves it between XML and objects. LoadXmlNode rebuilds
 * Items from Setting children, handing each one to UnitSettingModel. MergeCabinets replaces one
 * setting's options with choices taken from cabinet elements. AsXmlDocument writes a Settings
 * document back out. A load failure empties Items, so callers get either a completed list or none.
 * WhenChanged travels as a root attribute in both directions.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Telririx.Models
{
    public class UnitSettingsModel
    {
        public List<UnitSettingModel> Items { get; set; }

        public UnitSettingsModel()
        {
            Items = new List<UnitSettingModel>();
        }

        public DateTime? WhenChanged { get; set; }

        public void LoadXmlNode(XmlNode xmlNode)
        {
            // Items is cleared first, so a null node gives an empty list while WhenChanged keeps
            // any earlier value.
            Items.Clear();

            try
            {
                if (xmlNode == null)
                    return;

                XmlAttribute attWhenChanged = xmlNode.Attributes["WhenChanged"];
                // WhenChanged is only set when the attribute exists. DateTime.Parse throws on a
                // malformed date, which triggers the clear below.
                if (attWhenChanged != null)
                    WhenChanged = DateTime.Parse(attWhenChanged.Value);

                foreach (XmlNode settingNode in xmlNode.SelectNodes("Setting"))
                {
                    UnitSettingModel setting = new UnitSettingModel();
                    setting.LoadXmlNode(settingNode);
                    if (Items.Contains(setting))
                        throw new System.Exception("Setting " + setting.Name + " Already Defined");
                    Items.Add(setting);
                }
            }
            catch
            {
                Items.Clear();
                throw;
            }
        }

        /// <summary>
        /// Rebuilds the given setting's Options from every cabinet child of xmlNode, discarding any
        /// options it had. A null setting or node leaves everything unchanged. Attributes here are
        /// the lowercase name and title, unlike the Setting format.
        /// </summary>
        public void MergeCabinets(UnitSettingModel cabinetSetting, XmlNode xmlNode)
        {
            try
            {
                if (cabinetSetting == null)
                    return;

                if (xmlNode == null)
                    return;


                cabinetSetting.Options = new List<UnitSettingOptionModel>();

                foreach (XmlNode settingNode in xmlNode.SelectNodes("cabinet"))
                {
                    String name = null;
                    String title = null;

                    if (settingNode.SelectSingleNode("@name") != null)
                        name = settingNode.SelectSingleNode("@name").Value;

                    if (settingNode.SelectSingleNode("@title") != null)
                        title = settingNode.SelectSingleNode("@title").Value;

                    // Each cabinet becomes a string option whose Value is its name, so a cabinet
                    // without a name attribute gets a null Name and Value.
                    UnitSettingOptionModel option = new UnitSettingOptionModel(typeof(string));

                    option.Name = name;
                    option.Title = title;
                    option.Value = name;

                    cabinetSetting.Options.Add(option);
                }
            }
            catch
            {
                Items.Clear();
                throw;
            }
        }

        /// <summary>
        /// With includeBody false, the result is only a Settings root carrying WhenChanged if it is
        /// set. With true, each setting is written as a Setting element with Name, Type, optional
        /// Title, Value and an Options list.
        /// </summary>
        public XmlDocument AsXmlDocument(Boolean includeBody)
        {
            XmlDocument doc = new XmlDocument();

            XmlElement settingsElement = doc.CreateElement("Settings");
            doc.AppendChild(settingsElement);

            if (WhenChanged != null)
            {
                XmlAttribute attWhenChanged = doc.CreateAttribute("WhenChanged");
                // The fixed 24-hour pattern keeps the text independent of the current culture's
                // date format.
                attWhenChanged.InnerText = WhenChanged?.ToString("yyyy-MM-dd HH:mm:ss");
                settingsElement.Attributes.Append(attWhenChanged);
            }

            if (includeBody)
            {
                foreach (UnitSettingModel setting in Items)
                {
                    XmlElement settingElement = doc.CreateElement("Setting");

                    XmlAttribute attName = doc.CreateAttribute("Name");
                    attName.InnerText = setting.Name;
                    settingElement.Attributes.Append(attName);

                    XmlAttribute attType = doc.CreateAttribute("Type");
                    // Type.ToString gives the full name, such as System.Int32, which is the form
                    // UnitSettingModel passes to Type.GetType on reload.
                    attType.InnerText = setting.Type.ToString();
                    settingElement.Attributes.Append(attType);

                    if (!String.IsNullOrEmpty(setting.Title))
                    {
                        XmlAttribute attTitle = doc.CreateAttribute("Title");
                        attTitle.InnerText = setting.Title;
                        settingElement.Attributes.Append(attTitle);
                    }

                    XmlElement valueElement = doc.CreateElement("Value");
                    // ToString writes Booleans as True or False, which Boolean.Parse accepts, so
                    // string, bool and int values survive a reload.
                    valueElement.InnerText = setting.Value.ToString();
                    settingElement.AppendChild(valueElement);
                    settingsElement.AppendChild(settingElement);

                    // An Options element is written even when empty. Format, Section and option
                    // Data are not written at all.
                    XmlElement settingOptionsElement = doc.CreateElement("Options");
                    settingElement.AppendChild(settingOptionsElement);

                    foreach (UnitSettingOptionModel option in setting.Options)
                    {
                        XmlElement settingOptionElement = doc.CreateElement("Option");

                        XmlAttribute attName2 = doc.CreateAttribute("Name");
                        attName2.InnerText = option.Name;
                        settingOptionElement.Attributes.Append(attName2);

                        if (!String.IsNullOrEmpty(option.Title))
                        {
                            XmlAttribute attTitle2 = doc.CreateAttribute("Title");
                            attTitle2.InnerText = option.Title;
                            settingOptionElement.Attributes.Append(attTitle2);
                        }

                        XmlElement valueElement2 = doc.CreateElement("Value");
                        valueElement2.InnerText = option.Value.ToString();
                        settingOptionElement.AppendChild(valueElement2);
                        settingOptionsElement.AppendChild(settingOptionElement);
                    }
                }
            }

            return doc;
        }
    }
}
