using System;
using System.Globalization;
using System.IO;
using System.Xml;
using Telririx.Unit.Library;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Shell.Serializers
{
    /// <summary>
    /// The XML form of an Iou, as iou.xml holds it:
    /// <code>
    /// &lt;Iou WhenCreated="..."&gt;
    ///   &lt;Version/&gt;&lt;UnitGuid/&gt;&lt;TransactionGuid/&gt;&lt;MoneyType/&gt;&lt;Amount/&gt;
    ///   &lt;WhenSettled/&gt;&lt;SettlementType/&gt;&lt;SettledAmount/&gt;&lt;Hash/&gt;
    /// &lt;/Iou&gt;
    /// </code>
    /// IouManager hashes the raw text of WhenCreated and the elements, so each value is
    /// written as its hash code writes it: dates in the round-trip "O" format, enums by name,
    /// numbers by ToString(), and an unsettled WhenSettled as an empty element.
    /// </summary>
    public static class IouXmlSerializer
    {
        public static XmlDocument Serialize(Iou iou)
        {
            XmlDocument document = new XmlDocument();
            XmlElement root = document.CreateElement("Iou");
            document.AppendChild(root);

            root.SetAttribute("WhenCreated", iou.WhenCreated.ToString("O"));
            Xml.AppendTextElement(root, "Version", iou.Version);
            Xml.AppendTextElement(root, "UnitGuid", iou.UnitGuid);
            Xml.AppendTextElement(root, "TransactionGuid", iou.TransactionGuid);
            Xml.AppendTextElement(root, "MoneyType", iou.MoneyType.ToString());
            Xml.AppendTextElement(root, "Amount", iou.Amount.ToString());
            Xml.AppendTextElement(root, "WhenSettled", iou.WhenSettled.HasValue ? iou.WhenSettled.Value.ToString("O") : null);
            Xml.AppendTextElement(root, "SettlementType", iou.SettlementType.ToString());
            Xml.AppendTextElement(root, "SettledAmount", iou.SettledAmount.ToString());
            Xml.AppendTextElement(root, "Hash", iou.Hash);

            return document;
        }

        /// <summary>
        /// Gives null for a null node; throws when an element is missing or a value does not
        /// parse.
        /// </summary>
        public static Iou Deserialize(XmlNode iouNode)
        {
            if (iouNode == null)
            {
                return null;
            }

            XmlAttribute whenCreated = iouNode.Attributes["WhenCreated"];
            if (whenCreated == null)
            {
                throw new InvalidDataException("Iou has no WhenCreated");
            }

            Iou iou = new Iou();
            iou.WhenCreated = ParseDate(whenCreated.Value);
            iou.Version = Read(iouNode, "Version");
            iou.UnitGuid = Read(iouNode, "UnitGuid");
            iou.TransactionGuid = Read(iouNode, "TransactionGuid");
            iou.MoneyType = (MoneyType)Enum.Parse(typeof(MoneyType), Read(iouNode, "MoneyType"));
            iou.Amount = int.Parse(Read(iouNode, "Amount"));
            string whenSettled = Read(iouNode, "WhenSettled");
            iou.WhenSettled = (whenSettled.Length == 0) ? (DateTimeOffset?)null : ParseDate(whenSettled);
            iou.SettlementType = (SettlementType)Enum.Parse(typeof(SettlementType), Read(iouNode, "SettlementType"));
            iou.SettledAmount = int.Parse(Read(iouNode, "SettledAmount"));
            iou.Hash = Read(iouNode, "Hash");
            return iou;
        }

        private static string Read(XmlNode parent, string name)
        {
            XmlElement element = parent[name];
            if (element == null)
            {
                throw new InvalidDataException("Iou has no " + name);
            }
            return element.InnerText;
        }

        private static DateTimeOffset ParseDate(string text)
        {
            return DateTimeOffset.ParseExact(text, "O", CultureInfo.InvariantCulture);
        }
    }
}
