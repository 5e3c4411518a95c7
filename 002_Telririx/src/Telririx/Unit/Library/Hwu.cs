using System.Xml;

namespace Telririx.Unit.Library
{
    /// <summary>
    /// The description of an update folder (telririx.hwu), an XML file:
    /// <code>
    /// &lt;Hwu&gt;
    ///   &lt;EditionID&gt;12346.1&lt;/EditionID&gt;
    ///   &lt;PatchableEditions&gt;&lt;EditionID&gt;12345&lt;/EditionID&gt;...&lt;/PatchableEditions&gt;
    ///   &lt;UpdaterFileName&gt;pieces.exe&lt;/UpdaterFileName&gt;
    /// &lt;/Hwu&gt;
    /// </code>
    /// </summary>
    public class Hwu : UpdateDescription
    {
        /// <summary>
        /// The updater program, relative to the update folder.
        /// </summary>
        public string UpdaterFileName { get; private set; }

        protected override void Load(XmlElement root)
        {
            this.UpdaterFileName = (string)Xml.GetObjectFromXmlNode(root, "UpdaterFileName", typeof(string));
        }
    }
}
