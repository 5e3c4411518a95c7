using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Telririx.Helpers
{
    /// <summary>
    /// Text helpers for the XML that goes to and comes from the server.
    /// </summary>
    public static class XmlHelper
    {
        /// <summary>
        /// Escapes value for use as XML text: &amp;, &lt; and &gt; always, and both quotes too
        /// when it goes into an attribute. A null value gives the empty string.
        /// </summary>
        public static string XmlString(string value, bool attribute)
        {
            if (value == null)
            {
                return string.Empty;
            }

            StringBuilder escaped = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                switch (c)
                {
                    case '&': escaped.Append("&amp;"); break;
                    case '<': escaped.Append("&lt;"); break;
                    case '>': escaped.Append("&gt;"); break;
                    case '"': escaped.Append(attribute ? "&quot;" : "\""); break;
                    case '\'': escaped.Append(attribute ? "&apos;" : "'"); break;
                    default: escaped.Append(c); break;
                }
            }
            return escaped.ToString();
        }

        /// <summary>
        /// The XmlSerializer form of value, without an XML declaration or namespace
        /// declarations.
        /// </summary>
        public static string SerializeObject(object value)
        {
            XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
            namespaces.Add(string.Empty, string.Empty);

            XmlWriterSettings settings = new XmlWriterSettings();
            settings.OmitXmlDeclaration = true;

            using (StringWriter text = new StringWriter())
            {
                using (XmlWriter writer = XmlWriter.Create(text, settings))
                {
                    new XmlSerializer(value.GetType()).Serialize(writer, value, namespaces);
                }
                return text.ToString();
            }
        }

        /// <summary>
        /// Reads a T back from its XmlSerializer form; DTDs are refused. Throws when xml does
        /// not hold a T.
        /// </summary>
        public static T DeserializeObject<T>(string xml)
        {
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.DtdProcessing = DtdProcessing.Prohibit;
            settings.XmlResolver = null;

            using (XmlReader reader = XmlReader.Create(new StringReader(xml), settings))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }
}
