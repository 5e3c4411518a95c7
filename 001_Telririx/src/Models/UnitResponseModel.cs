/*
 * XML-serializable reply rooted at UnitResponse: the response code and unit number become
 * attributes, while the response text and settings document are child elements.
 */
using System;
using System.Xml;
using System.Xml.Serialization;

namespace Telririx.Models
{
    [Serializable]
    [XmlRoot("UnitResponse")]
    public class UnitResponseModel
    {
        [XmlAttribute("ResponseCode")]
        public int ResponseCode { get; set; }
        public string ResponseText { get; set; }

        [XmlAttribute("UnitNo")]
        public string UnitNo { get; set; }
        public XmlDocument CoreSettings { get; set; }
    }
}
