using System;
using System.Collections.Generic;
using System.Xml;

namespace Telririx.Unit.Library
{
    /// <summary>
    /// Reads typed values out of XML received from the server or loaded from files.
    /// </summary>
    public static class Xml
    {
        /// <summary>
        /// The column name is treated as an XPath relative to root. A missing node, a failed
        /// parse or an unsupported type all give null, so callers test the result with "is".
        /// </summary>
        public static object GetObjectFromXmlNode(XmlNode root, string columnId, Type type)
        {
            XmlNode node = root.SelectSingleNode(columnId);
            if (node == null) return null;

            return FromText(node.InnerText, type);
        }

        /// <summary>
        /// The same as GetObjectFromXmlNode for an attribute of node.
        /// </summary>
        public static object GetAttributeFromXmlNode(XmlNode node, string attributeName, Type type)
        {
            XmlAttribute attribute = (node.Attributes == null) ? null : node.Attributes[attributeName];
            if (attribute == null) return null;

            return FromText(attribute.Value, type);
        }

        /// <summary>
        /// Loads an XML file without fetching any external DTD or entity, and gives its root
        /// element.
        /// </summary>
        internal static XmlElement LoadDocumentElement(string fileName)
        {
            XmlDocument document = new XmlDocument();
            document.XmlResolver = null;
            document.Load(fileName);
            return document.DocumentElement;
        }

        /// <summary>
        /// The texts of the nodes that xpath selects under root, in document order.
        /// </summary>
        internal static List<string> GetListFromXmlNode(XmlNode root, string xpath)
        {
            List<string> list = new List<string>();
            foreach (XmlNode node in root.SelectNodes(xpath))
            {
                list.Add(node.InnerText);
            }
            return list;
        }

        /// <summary>
        /// Adds a child element name holding text (null gives an empty element) to parent.
        /// </summary>
        internal static void AppendTextElement(XmlElement parent, string name, string text)
        {
            XmlElement element = parent.OwnerDocument.CreateElement(name);
            element.InnerText = text ?? string.Empty;
            parent.AppendChild(element);
        }

        /// <summary>
        /// Numbers and dates are parsed in the current culture.
        /// </summary>
        private static object FromText(string text, Type type)
        {
            if (type == typeof(Int32))
            {
                int r = 0;
                if (Int32.TryParse(text, out r)) return r;
                return null;
            }
            else if (type == typeof(Int64))
            {
                Int64 r = 0;
                if (Int64.TryParse(text, out r)) return r;
                return null;
            }
            else if (type == typeof(String))
            {
                // Empty text counts as absent, so an empty RemoteAddr sets ExternalIP to null.
                if (text != string.Empty) return text;
                return null;
            }
            else if (type == typeof(DateTime))
            {
                DateTime r = new DateTime();
                if (DateTime.TryParse(text, out r)) return r;
                return null;
            }
            else return null;
        }
    }
}
