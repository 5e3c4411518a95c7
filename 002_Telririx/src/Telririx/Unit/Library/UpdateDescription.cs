using System.Collections.Generic;
using System.Xml;

namespace Telririx.Unit.Library
{
    /// <summary>
    /// What an update's description file says in common (Hwu, Edd): the edition it installs and
    /// the editions it may be installed over, as the elements EditionID and
    /// PatchableEditions/EditionID of the file's root.
    /// </summary>
    public abstract class UpdateDescription
    {
        /// <summary>
        /// The edition the update installs; null when the file names none.
        /// </summary>
        public string EditionID { get; private set; }

        /// <summary>
        /// The edition ids the update may be installed over; empty when the file names none.
        /// </summary>
        public List<string> PatchableEditions { get; private set; }

        /// <summary>
        /// Throws when the file is missing or is not XML.
        /// </summary>
        public void LoadFromFile(string fileName)
        {
            XmlElement root = Xml.LoadDocumentElement(fileName);

            this.EditionID = (string)Xml.GetObjectFromXmlNode(root, "EditionID", typeof(string));
            this.PatchableEditions = Xml.GetListFromXmlNode(root, "PatchableEditions/EditionID");
            this.Load(root);
        }

        /// <summary>
        /// Reads the elements of the root that only this kind of file has.
        /// </summary>
        protected abstract void Load(XmlElement root);
    }
}
