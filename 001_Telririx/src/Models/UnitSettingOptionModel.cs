/*
 * Parses one Option element of a setting into a name, an optional title and data string, and a
 * value converted to the type supplied by the owning setting. Only string, Boolean and int are
 * accepted; any other type makes loading throw.
 */
using System;
using System.Xml;

namespace Telririx.Models
{
    public class UnitSettingOptionModel
    {
        private Type _type;
        public string Name { get; set; }
        public string Title { get; set; }
        public object Value { get; set; }
        public string Data { get; set; }

        /// <summary>
        /// The type comes from the parent setting, so each option's value matches the setting's own
        /// Value type.
        /// </summary>
        public UnitSettingOptionModel(Type type)
        {
            _type = type;
        }

        public void LoadXmlNode(XmlNode optionNode)
        {
            try
            {
                if (optionNode == null)
                    return;

                XmlAttribute attName = optionNode.Attributes["Name"];
                if (attName == null)
                    throw new System.Exception("Option Name Missing");
                String name = attName.Value;

                String title = null;
                XmlAttribute attTitle = optionNode.Attributes["Title"];
                if (attTitle != null)
                    title = attTitle.Value;

                String data = null;
                XmlAttribute attData = optionNode.Attributes["Data"];
                if (attData != null)
                    data = attData.Value;

                // The option's text is read from its Value child element.
                String value = optionNode.SelectSingleNode("Value").InnerText;


                Object objValue;
                if (_type == System.Type.GetType("System.String"))
                    objValue = String.Empty;
                else
                    objValue = Activator.CreateInstance(_type);

                if (objValue is String)
                    objValue = value;
                else if (objValue is Boolean)
                    objValue = Boolean.Parse(value);
                else if (objValue is int)
                    objValue = Int32.Parse(value);
                else
                    throw new System.Exception("Unsupported type");

                // Properties are assigned only after conversion succeeds, so a failed load leaves
                // earlier values in place.
                Name = name;
                Value = objValue;
                Title = title;
                Data = data;
            }
            catch
            {
                // The catch only rethrows, so errors reach UnitSettingModel, which clears its
                // Options list.
                throw;
            }
        }
    }
}
