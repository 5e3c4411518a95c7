using System.Xml;

namespace Telririx.Unit.Library
{
    /// <summary>
    /// The description inside an update archive (&lt;archive name&gt;\patch.edd), an XML file:
    /// <code>
    /// &lt;Edd&gt;
    ///   &lt;EditionID&gt;12346.1&lt;/EditionID&gt;
    ///   &lt;PatchableEditions&gt;&lt;EditionID&gt;12345&lt;/EditionID&gt;...&lt;/PatchableEditions&gt;
    ///   &lt;RemoteBits&gt;setup.exe&lt;/RemoteBits&gt;
    ///   &lt;RemotePieces&gt;pieces.exe&lt;/RemotePieces&gt;
    /// &lt;/Edd&gt;
    /// </code>
    /// </summary>
    public class Edd : UpdateDescription
    {
        /// <summary>
        /// The program that unpacks the update's bits, run in the unpacked archive folder.
        /// </summary>
        public string RemoteBits { get; private set; }

        /// <summary>
        /// The installer, relative to the unpacked archive folder.
        /// </summary>
        public string RemotePieces { get; private set; }

        protected override void Load(XmlElement root)
        {
            this.RemoteBits = (string)Xml.GetObjectFromXmlNode(root, "RemoteBits", typeof(string));
            this.RemotePieces = (string)Xml.GetObjectFromXmlNode(root, "RemotePieces", typeof(string));
        }
    }
}
