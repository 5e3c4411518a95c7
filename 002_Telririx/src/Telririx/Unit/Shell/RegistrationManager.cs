/*
 * Keeps a unit's registration with a backend. Register asks the UIF object to register this unit.
 * On an OK reply it records the company id, the company name and the UTC time, then writes them to
 * the registration file. Load and LoadFromFile read that file back, and LoadFromXmlNode accepts
 * its values only when every field is present, the stored hash matches and the stored UnitID
 * equals this unit's. AsXmlDocument and the loader must agree: the hash covers the concatenated
 * text of the child elements in document order, salted with a fixed key plus the unit id. Failures
 * never throw to the caller; they end in a cleared or unchanged state, with the message in Reason
 * or in the result's Information.
 */
using System;
using System.Xml;
using System.IO;
using System.Globalization;

using Telririx.Unit.Shell.Interfaces;
using Telririx.Unit.Library;

namespace Telririx.Unit.Shell
{
    //---------------------------------------------------------------------------------
    /// <summary>
    /// Registration manager.
    /// </summary>
    public class RegistrationManager : IRegistrationManager
    {
        /// <summary>
        /// Fixed first part of the salt; Salt() appends a dot and the unit id, so a file hashed for
        /// one unit fails the hash check on another.
        /// </summary>
        private static string HashKey = "Telririx.de3t5";

        /// <summary>
        /// Unit id given at construction; written into saved files, used in the salt and compared
        /// with the UnitID of any loaded file.
        /// </summary>
        private string unitId;
        private UIF uif;
        /// <summary>
        /// File that Register saves to and Load reads from.
        /// </summary>
        private string regPathFileName;

        //-----------------------------------------------------------------------------
        /// <summary>
        /// Construct the Registration Manager
        /// </summary>
        /// <param name="unitId">Unit ID from the hispec.</param>
        /// <param name="uif">An instance of the UIF</param>
        /// <param name="regPathFileName">Path and file name to rw registration file.</param>
        public RegistrationManager(string unitId, UIF uif, string regPathFileName)
        {
            this.unitId = unitId;
            this.uif = uif;
            this.regPathFileName = regPathFileName;

            // Starts unregistered: IsRegistered tests CompanyId > 0, which is false for null.
            CompanyId = null;
        }

        //-----------------------------------------------------------------------------
        /// <summary>
        /// CompanyId
        /// </summary>
        public int? CompanyId { get; protected set; }

        //-----------------------------------------------------------------------------
        /// <summary>
        /// CompanyName - as a string
        /// </summary>
        public string CompanyName { get; protected set; }

        //-----------------------------------------------------------------------------
        /// <summary>
        /// WhenRegistered
        /// </summary>
        public DateTime? WhenRegistered { get; protected set; }

        //-----------------------------------------------------------------------------
        /// <summary>
        /// True if we have a valid registration
        /// </summary>
        public bool IsRegistered { get { return CompanyId > 0; } }

        //-----------------------------------------------------------------------------
        /// <summary>
        /// For debug
        /// </summary>
        public string Reason { get; protected set; }

        //-----------------------------------------------------------------------------
        /// <summary>
        /// Try to register with the backend system.
        /// </summary>
        /// <returns>The outcome of the registration</returns>
        public RegistrationResult Register(string username, string password, string platformID, string terminalReference)
        {
            // Starts unsuccessful, so a null reply or a reply lacking either node returns
            // IsSuccessful false with Information left null.
            var result = new RegistrationResult { IsSuccessful = false };

            try
            {
                if (uif == null)
                {
                    // Thrown only to reach the catch below, which puts this message in
                    // Information.
                    throw new Exception("UIF not instanced");
                }

                // 1. issue request
                XmlNode xn = uif.Register(unitId, username, password, platformID, terminalReference);

                // 2. analyse result
                if (xn != null)
                {
                    // Both paths are absolute, so they are evaluated from the root of the document
                    // that owns xn.
                    XmlNode xnResult = xn.SelectSingleNode("/methodResult");
                    XmlNode xnPayload = xn.SelectSingleNode("/methodPayload");

                    if (xnResult != null && xnPayload != null)
                    {
                        // Any result text beginning with OK counts as success; anything else
                        // returns the payload text as the explanation.
                        if (xnResult.InnerText.StartsWith("OK"))
                        {
                            result.Information = "Registered Ok";
                            // A missing CompanyName or CompanyID element, or a non-numeric id,
                            // throws here and ends in the catch with IsSuccessful still false.
                            result.RegisteredTo = xnPayload.SelectSingleNode("Register/CompanyName").InnerText;
                            result.CompanyId = Int32.Parse(xnPayload.SelectSingleNode("Register/CompanyID").InnerText);
                            result.IsSuccessful = true;

                            // State is copied only after both values were read, so a failed reply
                            // leaves any earlier registration in place.
                            CompanyId = result.CompanyId;
                            CompanyName = result.RegisteredTo;
                            WhenRegistered = DateTime.UtcNow;

                            // If saving throws, the catch overwrites Information with the message,
                            // but IsSuccessful stays true and the in-memory state is kept.
                            SaveToFile(regPathFileName);
                        }
                        else
                        {
                            result.IsSuccessful = false;
                            result.Information = xnPayload.InnerText;
                        }
                    }
                }
            }
            catch (Exception pc)
            {
                result.Information = pc.Message;
            }

            return result;
        }

        //-----------------------------------------------------------------------------
        /// <summary>
        /// Load File
        /// </summary>
        public void Load()
        {
            LoadFromFile(regPathFileName);
        }

        //-----------------------------------------------------------------------------
        /// <summary>
        /// LoadFromFile
        /// </summary>
        public void LoadFromFile(string fileName)
        {
            // Clears first, so a missing or unreadable file leaves the manager unregistered with
            // the cause in Reason.
            Clear();
            try
            {
                if (!System.IO.File.Exists(fileName))
                {
                    throw new Exception("Registration File Not Found");
                }

                XmlDocument xd = new XmlDocument();
                // With no resolver, the document does not fetch external resources such as a
                // referenced DTD while loading.
                xd.XmlResolver = null;
                xd.Load(fileName);

                // If the root element is not Registration, this is null and LoadFromXmlNode
                // returns with everything cleared and Reason null.
                XmlNode xn = xd.SelectSingleNode(@"/Registration");

                LoadFromXmlNode(xn);
            }
            catch (Exception p)
            {
                Reason = p.Message;
            }
        }

        //-----------------------------------------------------------------------------
        /// <summary>
        /// LoadFromXmlNode
        /// </summary>
        public void LoadFromXmlNode(XmlNode regNode)
        {
            // Clearing here also resets Reason, so each early return below leaves the manager
            // unregistered with no Reason set.
            Clear();
            try
            {
                if (regNode == null)
                {
                    return;
                }

                // Each field must come back with the requested type; otherwise the method returns
                // silently rather than throwing.
                object o = Xml.GetObjectFromXmlNode(regNode, "CompanyID", typeof(Int32));
                int? companyId;
                if (o is Int32)
                {
                    companyId = (int)o;
                }
                else
                {
                    return;
                }

                var unitId = Xml.GetObjectFromXmlNode(regNode, "UnitID", typeof(String)) as string;
                if (unitId == null)
                {
                    return;
                }

                var companyName = Xml.GetObjectFromXmlNode(regNode, "CompanyName", typeof(String)) as string;
                if (companyName == null)
                {
                    return;
                }

                o = Xml.GetObjectFromXmlNode(regNode, "WhenRegistered", typeof(DateTime));
                DateTime? whenRegistered;
                if (o is DateTime)
                {
                    whenRegistered = (DateTime)o;
                }
                else
                {
                    return;
                }

                string hash = Xml.GetObjectFromXmlNode(regNode, "Hash", typeof(String)) as string;
                if (hash == null)
                {
                    return;
                }

                // check the hash
                XmlNode xn = regNode.Clone();
                // Working on the clone lets the Hash element be removed without altering the
                // caller's node.
                XmlNode hashNode = xn.SelectSingleNode("Hash");
                xn.RemoveChild(hashNode);

                // InnerText joins the remaining children's text in document order with no
                // separators, e.g. UnitID U1, CompanyID 42 and CompanyName Acme give U142Acme
                // followed by the date text; this must equal the text AsXmlDocument hashed.
                string h = Crypt.Hash(xn.InnerText, Salt());
                if (hash != h)
                {
                    // Any edited field, reordered element or different salt changes the hash and
                    // lands in the catch, which clears state.
                    throw new Exception("Registration hash failure");
                }

                // check our unit id
                if (this.unitId != unitId)
                {
                    // Reached only after the hash matched, so this rejects a file whose stored
                    // UnitID is not this unit's id.
                    throw new Exception("UnitID does not match");
                }

                // Properties are set only after every check passed, so a partly valid node never
                // leaves partial state.
                CompanyId = companyId;
                CompanyName = companyName;
                WhenRegistered = whenRegistered;
            }
            catch (Exception px)
            {
                // Clear resets Reason too, so the message is stored after it.
                Clear();
                Reason = px.Message;
            }
        }

        //-----------------------------------------------------------------------------
        /// <summary>
        /// SaveToFile
        /// </summary>
        public void SaveToFile(string fileName)
        {
            XmlDocument xd = AsXmlDocument();
            // Save overwrites the file; exceptions from it propagate to the caller, and within
            // Register they are caught there.
            xd.Save(fileName);
        }

        //-----------------------------------------------------------------------------
        /// <summary>
        /// AsXmlDocument
        /// </summary>
        public XmlDocument AsXmlDocument()
        {
            XmlDocument xd = new XmlDocument();

            // Build the text to be hashed. 
            // Use XML to xml text concatenation - oh boy.
            // Start with the <Registration></Registration>
            XmlNode regNode;
            regNode = xd.CreateElement("Registration");
            xd.AppendChild(regNode);

            XmlNode n;

            // Child element
            // <Registration>
            //		<UnitID>Text</UnitID>
            n = xd.CreateElement("UnitID");
            n.AppendChild(xd.CreateTextNode(unitId));
            regNode.AppendChild(n);

            // <Registration>
            //		<UnitID>Text</UnitID>
            //		<CompanyID>Text</CompanyID>
            n = xd.CreateElement("CompanyID");
            // A null CompanyId gives an empty text here.
            n.AppendChild(xd.CreateTextNode(CompanyId.ToString()));
            regNode.AppendChild(n);

            // <Registration>
            //		<UnitID>Text</UnitID>
            //		<CompanyID>Text</CompanyID>
            //		<CompanyName>Text</CompanyName>
            n = xd.CreateElement("CompanyName");
            n.AppendChild(xd.CreateTextNode(CompanyName));
            regNode.AppendChild(n);

            // <Registration>
            //		<UnitID>Text</UnitID>
            //		<CompanyID>Text</CompanyID>
            //		<CompanyName>Text</CompanyName>
            //		<WhenRegistered>Text</WhenRegistered>
            if (WhenRegistered is DateTime)
            {
                // Only written when a time is set; a file without it is rejected by
                // LoadFromXmlNode, which requires WhenRegistered.
                n = xd.CreateElement("WhenRegistered");
                // The format keeps milliseconds and, through K, the zone, so a UTC time such as
                // the one Register sets ends in Z instead of an offset.
                n.AppendChild(xd.CreateTextNode(((DateTime?)WhenRegistered).Value.ToString("yyyy-MM-dd'T'HH:mm:ss.fffK", CultureInfo.InvariantCulture)));
                regNode.AppendChild(n);
            }

            // Create a dotnet hash
            // <Registration>
            //		<UnitID>Text</UnitID>
            //		<CompanyID>Text</CompanyID>
            //		<CompanyName>Text</CompanyName>
            //		<WhenRegistered>Text</WhenRegistered>
            //		<Hash>Text</Hash>
            string hash = Crypt.Hash(regNode.InnerText, Salt());
            // The hash was computed before this element exists, matching the loader, which removes
            // Hash before hashing.
            n = xd.CreateElement("Hash");
            n.AppendChild(xd.CreateTextNode(hash));
            regNode.AppendChild(n);

            return xd;
        }

        /// <summary>
        /// Resets every property, including Reason.
        /// </summary>
        private void Clear()
        {
            WhenRegistered = null;
            CompanyId = null;
            CompanyName = null;
            Reason = null;
        }

        /// <summary>
        /// Ties the hash to this unit's id, e.g. unit id U1 appends .U1 to the fixed key.
        /// </summary>
        private string Salt()
        {
            return HashKey + "." + unitId;
        }
    }
}
