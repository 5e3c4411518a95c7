using System;
using System.Globalization;
using System.Xml;
using Telririx.Unit.Library;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Shell.Serializers
{
    /// <summary>
    /// The XML form of a Registration, as reg.xml holds it and as the server sends it:
    /// <code>
    /// &lt;Registration&gt;
    ///   &lt;Version/&gt;&lt;WhenChanged/&gt;
    ///   &lt;HardwareSerialNumber/&gt;&lt;MacAddress/&gt;&lt;VarsSerialNumber/&gt;&lt;BbmSerialNumber/&gt;
    ///   &lt;UnitGuid/&gt;&lt;UnitID/&gt;&lt;CompanyID/&gt;&lt;CompanyName/&gt;&lt;WhenRegistered/&gt;
    ///   &lt;AssetID/&gt;&lt;AssetNo/&gt;&lt;Hash/&gt;
    /// &lt;/Registration&gt;
    /// </code>
    /// The registration managers hash the raw text of these elements, so every element is
    /// written even when its value is null (empty), and each value is written as their hash
    /// code writes it: numbers by ToString(), dates in the round-trip "O" format. Only a null
    /// Version is left out, since a file without one is read as version-less.
    /// </summary>
    public static class RegistrationXmlSerializer
    {
        private const string RootName = "Registration";

        /// <summary>
        /// Gives null for a null node. A missing or empty element, or a number or date that does
        /// not parse (a version-less file may hold a non-numeric UnitID), reads as null.
        /// </summary>
        public static Registration Deserialize(XmlNode registrationNode)
        {
            if (registrationNode == null)
            {
                return null;
            }

            Registration registration = new Registration();
            registration.Version = ReadText(registrationNode, "Version");
            registration.WhenChanged = ReadDate(registrationNode, "WhenChanged");
            registration.HardwareSerialNumber = ReadText(registrationNode, "HardwareSerialNumber");
            registration.MacAddress = ReadText(registrationNode, "MacAddress");
            registration.VarsSerialNumber = ReadText(registrationNode, "VarsSerialNumber");
            registration.BbmSerialNumber = ReadText(registrationNode, "BbmSerialNumber");
            registration.UnitGuid = ReadText(registrationNode, "UnitGuid");
            registration.UnitID = ReadNumber(registrationNode, "UnitID");
            registration.CompanyID = ReadNumber(registrationNode, "CompanyID");
            registration.CompanyName = ReadText(registrationNode, "CompanyName");
            registration.WhenRegistered = ReadDate(registrationNode, "WhenRegistered");
            registration.AssetID = ReadNumber(registrationNode, "AssetID");
            registration.AssetNo = ReadText(registrationNode, "AssetNo");
            registration.Hash = ReadText(registrationNode, "Hash");
            return registration;
        }

        public static XmlDocument AsXmlDocument(Registration registration)
        {
            XmlDocument document = new XmlDocument();
            XmlElement root = document.CreateElement(RootName);
            document.AppendChild(root);

            if (registration.Version != null)
            {
                Xml.AppendTextElement(root, "Version", registration.Version);
            }
            Xml.AppendTextElement(root, "WhenChanged", FormatDate(registration.WhenChanged));
            Xml.AppendTextElement(root, "HardwareSerialNumber", registration.HardwareSerialNumber);
            Xml.AppendTextElement(root, "MacAddress", registration.MacAddress);
            Xml.AppendTextElement(root, "VarsSerialNumber", registration.VarsSerialNumber);
            Xml.AppendTextElement(root, "BbmSerialNumber", registration.BbmSerialNumber);
            Xml.AppendTextElement(root, "UnitGuid", registration.UnitGuid);
            Xml.AppendTextElement(root, "UnitID", registration.UnitID.ToString());
            Xml.AppendTextElement(root, "CompanyID", registration.CompanyID.ToString());
            Xml.AppendTextElement(root, "CompanyName", registration.CompanyName);
            Xml.AppendTextElement(root, "WhenRegistered", FormatDate(registration.WhenRegistered));
            Xml.AppendTextElement(root, "AssetID", registration.AssetID.ToString());
            Xml.AppendTextElement(root, "AssetNo", registration.AssetNo);
            Xml.AppendTextElement(root, "Hash", registration.Hash);

            return document;
        }

        /// <summary>
        /// The heartbeat's Registration element. With sendFullData it is the whole record
        /// (which the server can check by its hash); otherwise only UnitGuid and WhenChanged,
        /// from which the server tells whether it holds a newer record. The FullReport attribute
        /// says which.
        /// </summary>
        public static string SerializeForHeartbeat(Registration registration, bool sendFullData)
        {
            XmlElement root = AsXmlDocument(registration).DocumentElement;
            root.SetAttribute("FullReport", sendFullData.ToString());

            if (!sendFullData)
            {
                // The list is walked backwards, as removing a node shortens it.
                for (int i = root.ChildNodes.Count - 1; i >= 0; i--)
                {
                    XmlNode child = root.ChildNodes[i];
                    if (child.Name != "UnitGuid" && child.Name != "WhenChanged")
                    {
                        root.RemoveChild(child);
                    }
                }
            }

            return root.OuterXml;
        }

        private static string ReadText(XmlNode parent, string name)
        {
            XmlElement element = parent[name];
            return (element == null || element.InnerText.Length == 0) ? null : element.InnerText;
        }

        private static int? ReadNumber(XmlNode parent, string name)
        {
            int number;
            return int.TryParse(ReadText(parent, name), out number) ? number : (int?)null;
        }

        private static DateTimeOffset? ReadDate(XmlNode parent, string name)
        {
            DateTimeOffset date;
            return DateTimeOffset.TryParse(ReadText(parent, name), CultureInfo.InvariantCulture, DateTimeStyles.None, out date) ? date : (DateTimeOffset?)null;
        }

        private static string FormatDate(DateTimeOffset? date)
        {
            return date.HasValue ? date.Value.ToString("O") : null;
        }
    }
}
