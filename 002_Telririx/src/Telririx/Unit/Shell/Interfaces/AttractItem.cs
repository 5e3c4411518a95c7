/*
 * Describes one attract item by its Url, which is serialized as an XML attribute.
 */
using System.Xml.Serialization;

namespace Telririx.Unit.Shell.Interfaces
{
  public class AttractItem
  {
    [XmlAttribute]
    public string Url { get; set; }
  }
}
