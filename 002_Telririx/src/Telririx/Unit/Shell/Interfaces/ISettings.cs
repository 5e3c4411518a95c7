/*
 * Declares the contract for settings that record when they last changed and convert to and from
 * XML.
 */
using System;
using System.Xml;
using Telririx.Models;
using Telririx.Unit.Shell.Interfaces;
namespace Telririx.Unit.Shell.Interfaces
{
    public interface ISettings
    {
        DateTime? WhenChanged { get; }
        void LoadXmlNode(XmlNode xmlNode);
        XmlDocument AsXmlDocument(bool includeBody);
    }
}
