/*
 * XML-serializable request with the unit number as an attribute of a UnitRequest root, plus a
 * settings document.
 */
using System;
using System.Xml;
using System.Xml.Serialization;

namespace Telririx.Models
{
    [Serializable]
    [XmlRoot("UnitRequest")]
    public class UnitRequestModel
    {
        [XmlAttribute("UnitNo")]
        public string UnitNo { get; set; }

        public XmlDocument CoreSettings { get; set; }
    }
}
