/*
 * Builds one typed setting from a Setting XML element. The name, optional title, format and
 * section come from attributes, and the Value child's text is converted to the declared .NET type.
 * Any Option children become UnitSettingOptionModel entries parsed with that same type.
 * UnitSettingsModel collects these settings and writes them back out.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Telririx.Models
{
    public class UnitSettingModel
    {
        public string Name { get; set; }
        public Type Type { get; set; }
        public object Value { get; set; }
        public string Title { get; set; }
        public string Format { get; set; }
        public string Section { get; set; }

        public List<UnitSettingOptionModel> Options { get; set; }

        public UnitSettingModel()
        {
            Options = new List<UnitSettingOptionModel>();
        }

        public void LoadXmlNode(XmlNode settingNode)
        {
            try
            {
                // A null node is a no-op that leaves every property as it was.
                if (settingNode == null)
                    return;

                XmlAttribute attName = settingNode.Attributes["Name"];
                if (attName == null)
                    throw new System.Exception("Setting Name Missing");
                String name = attName.Value;

                String title = null;
                XmlAttribute attTitle = settingNode.Attributes["Title"];
                if (attTitle != null)
                    title = attTitle.Value;

                XmlAttribute attType = settingNode.Attributes["Type"];

                XmlAttribute attFormat = settingNode.Attributes["Format"];
                // Format and Section are assigned before the value is parsed, so they change even
                // when a later step throws.
                if (attFormat != null)
                    Format = attFormat.Value;
                else
                    Format = "String";

                XmlNode nodeValue = settingNode.SelectSingleNode("Value");

                XmlAttribute attSection = settingNode.Attributes["Section"];
                if (attSection != null)
                    Section = attSection.Value;
                else
                    Section = null;


                // The type defaults to string. Otherwise the attribute must be a name Type.GetType
                // resolves, such as System.Int32, or Activator.CreateInstance receives null and
                // throws.
                Type type = System.Type.GetType("System.String");
                if (attType != null)
                    type = System.Type.GetType(attType.Value);
                String value = nodeValue.InnerText;

                Object objValue;
                // A default instance is made only so the is-checks below can choose a parser. For
                // Type System.Int32 and Value 5 it starts as a boxed 0, matches int, and becomes
                // 5.
                if (type == System.Type.GetType("System.String"))
                    objValue = String.Empty;
                else
                    objValue = Activator.CreateInstance(type);


                if (objValue is String)
                    objValue = value;
                else if (objValue is Boolean)
                    objValue = Boolean.Parse(value);
                else if (objValue is int)
                    objValue = Int32.Parse(value);
                else
                    throw new System.Exception("Unsupported type");

                // Name, Type, Value and Title are set only after the value has been converted.
                Name = name;
                Type = type;
                Value = objValue;
                Title = title;



                XmlNode optionsNode = settingNode.SelectSingleNode("Options");

                if (optionsNode != null)
                {
                    XmlNodeList optionNodes = optionsNode.SelectNodes("Option");
                    foreach (XmlNode optionNode in optionNodes)
                    {
                        UnitSettingOptionModel option = new UnitSettingOptionModel(Type);
                        option.LoadXmlNode(optionNode);
                        if (Options.Contains(option))
                            throw new System.Exception("Option " + option.Name + " already defined for setting " + Name);
                        Options.Add(option);
                    }
                }

            }
            catch
            {
                // On any failure, the options added so far are dropped before the exception
                // propagates.
                Options.Clear();
                throw;
            }
        }
    }
}
