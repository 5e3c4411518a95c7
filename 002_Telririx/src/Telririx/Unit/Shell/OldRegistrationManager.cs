/*
 * Keeps the unit's registration (company, asset number, dates) in a Registration object. It is
 * filled by registering with the server through uif, by loading a saved XML file, or by a
 * registration node received with a heartbeat, and is saved back to regPathFileName. Loaded and
 * applied nodes are accepted only when a salted hash over selected element texts matches their
 * Hash, and the salt joins HashKey with the unit guid. Errors are caught and kept in Reason, put
 * in the result, or traced, rather than thrown.
 */
using System;
using System.Linq;
using System.Text;
using Telririx.Unit.Shell.Interfaces;
using System.Xml;
using System.IO;
using Telririx.Unit.Library;
using Telririx.Unit.Shell.Serializers;
using System.Diagnostics;

namespace Telririx.Unit.Shell
{
    public class OldRegistrationManager : IRegistrationManager
    {
        /// <summary>
        /// Joined with the unit guid in Salt to key every registration hash.
        /// </summary>
        static string HashKey = "SALT_PLACEHOLDER";

        private UIF uif;
        public Registration CurrentRegistration { get; private set; }

        // Allow a temp change of the SendData option if user chooses to.
        public bool SendData { get; set; }

        /// <summary>
        /// Read by Load and rewritten after each successful Register or ApplyRegistration.
        /// </summary>
        private string regPathFileName;

        public OldRegistrationManager(string unitGuid, UIF uif, string regPathFileName)
        {
            this.uif = uif;
            this.regPathFileName = regPathFileName;

            CurrentRegistration = new Registration { UnitGuid = unitGuid};
        }

        /// <summary>
        /// CompanyID is nullable and Clear sets it to null; null &gt; 0 is false, so a cleared
        /// registration counts as not registered.
        /// </summary>
        public bool IsRegistered { get { return CurrentRegistration.CompanyID > 0; } }
        public string Reason { get; protected set; }

        /// <summary>
        /// The result starts unsuccessful, and the response must carry methodResult and
        /// methodPayload at its root. A result starting with OK is parsed; any other result copies
        /// the payload text into Information. A null response or missing root nodes return with
        /// Information unset.
        /// </summary>
        public RegistrationResult Register(string username, string password, string platformID, string terminalReference)
        {
            var result = new RegistrationResult() { IsSuccessful = false };

            try
            {
                if (uif == null)
                    throw new Exception("UIF not instanced");

                XmlNode response = uif.Register(CurrentRegistration.UnitGuid, username, password, platformID, terminalReference);
                if (response != null)
                {
                    XmlNode methodResult = response.SelectSingleNode(@"/methodResult");
                    XmlNode methodPayload = response.SelectSingleNode(@"/methodPayload");

                    if (methodResult != null && methodPayload != null)
                    {
                        if (methodResult.InnerText.StartsWith(@"OK"))
                        {
                            XmlNode regNode = methodPayload.SelectSingleNode("Register");

                            if (regNode == null)
                                throw new Exception("Missing register node.");

                            // A missing child element or a bad number or date throws before the
                            // cache is touched, and the exception message replaces this text in
                            // Information.
                            result.Information  = "Registered Ok";
                            result.RegisteredTo = regNode.SelectSingleNode("CompanyName").InnerText;
                            result.CompanyId = int.Parse(regNode.SelectSingleNode("CompanyID").InnerText);
                            result.AssetNo = regNode.SelectSingleNode("AssetNo").InnerText;
                            result.WhenRegistered = DateTimeOffset.Parse(regNode.SelectSingleNode("WhenRegistered").InnerText);
                            // WhenChanged is read from an attribute on the Register node, not from
                            // a child element.
                            result.WhenChanged = DateTimeOffset.Parse(regNode.Attributes["WhenChanged"].InnerText);
                            result.IsSuccessful = true;


                            // Update Registration cache and save.
                            CurrentRegistration.CompanyID = result.CompanyId;
                            CurrentRegistration.CompanyName = result.RegisteredTo;
                            CurrentRegistration.AssetNo = result.AssetNo;
                            CurrentRegistration.WhenRegistered = result.WhenRegistered;
                            CurrentRegistration.WhenChanged = result.WhenChanged;

                            SaveToFile(regPathFileName);
                        }
                        else
                        {
                            result.IsSuccessful = false;
                            result.Information = methodPayload.InnerText;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                result.Information = ex.Message;
            }

            return result;
        }


        #region Load/Save

        public void Load()
        {
            LoadFromFile(regPathFileName);
        }

        /// <summary>
        /// Clears first, so a missing or invalid file leaves the unit unregistered with Reason set;
        /// UnitGuid is kept.
        /// </summary>
        public void LoadFromFile(string fileName)
        {
            Clear();

            try
            {
                if (!File.Exists(fileName))
                    throw new Exception("Registration File Not Found");

                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(fileName);

                XmlNode regNode = xmlDoc.SelectSingleNode(@"/Registration");

                LoadFromXmlNode(regNode);
            }
            catch (Exception ex)
            {
                Reason = ex.Message;
            }
        }

        public void LoadFromXmlNode(XmlNode regNode)
        {
            try
            {
                // A null result from the serializer changes nothing, and a hash failure is stored
                // in Reason with the fields left as they were. UnitGuid is not copied from the
                // node, so the guid given to the constructor stays.
                Registration reg = RegistrationXmlSerializer.Deserialize(regNode);

                if (reg != null)
                {
                    if (!ValidateHash(regNode, reg))
                        throw new Exception(@"Registration contains invalid hash");

                    CurrentRegistration.WhenChanged = reg.WhenChanged;
                    CurrentRegistration.CompanyID = reg.CompanyID;
                    CurrentRegistration.CompanyName = reg.CompanyName;
                    CurrentRegistration.WhenRegistered = reg.WhenRegistered;
                    CurrentRegistration.AssetNo = reg.AssetNo;
                    CurrentRegistration.Hash = reg.Hash;
                }
            }
            catch (Exception ex)
            {
                Reason = ex.Message;
            }
        }

        public void SaveToFile(string fileName)
        {
            RegistrationXmlSerializer.AsXmlDocument(CurrentRegistration).Save(fileName);
        }

        #endregion



        public string SerialiseForHeartbeat()
        {
            // Full registration data is sent when WhenChanged is null, as after Clear, or when
            // SendData is set.
            bool sendRegData = CurrentRegistration.WhenChanged==null || SendData;
            return RegistrationXmlSerializer.SerializeForHeartbeat(CurrentRegistration, sendRegData);
        }

        public void ApplyRegistration(XmlNode registrationNode)
        {
            try
            {
                Trace.WriteLine(@"ApplyRegistration: " + registrationNode.OuterXml);
                Registration regFromHb = RegistrationXmlSerializer.Deserialize(registrationNode);

                Trace.WriteLine(regFromHb.UnitGuid??"");

                // Both checks come before any field is written, so a node that fails either leaves
                // the registration and its file unchanged; the failure is only traced.
                if (!ValidateHash(registrationNode, regFromHb))
                    throw new Exception(@"Registration hash failure");

                if (regFromHb.UnitGuid != CurrentRegistration.UnitGuid)
                    throw new Exception(@"UnitGuid does not match");

                CurrentRegistration.CompanyID = regFromHb.CompanyID;
                CurrentRegistration.CompanyName = regFromHb.CompanyName;
                CurrentRegistration.WhenRegistered = regFromHb.WhenRegistered;
                CurrentRegistration.AssetNo = regFromHb.AssetNo;
                CurrentRegistration.WhenChanged = regFromHb.WhenChanged;
                CurrentRegistration.Hash = regFromHb.Hash;
                SaveToFile(regPathFileName);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(@"Exception in ApplyRegistration: " + ex.Message);
            }
        }


        #region Registration Object Operations


        // Remember to assign new NodeName for client version compatibility, or bad hash secodary errors 
        // (which could mask the primary cause problem).
        private bool ValidateHash(XmlNode registrationNode, Registration registration)
        {
            var sb = new System.Text.StringBuilder();
            
            var guidNode = registrationNode["UnitGuid"];
            if (guidNode!=null)
            {
                sb.Append(guidNode.InnerText);
                sb.Append(registrationNode["CompanyID"].InnerText);
                sb.Append(registrationNode["WhenRegistered"].InnerText);
                sb.Append(registrationNode["AssetNo"].InnerText);
            }
            else
            {
                sb.Append(registrationNode["UnitID"].InnerText);                
                sb.Append(registrationNode["CompanyID"].InnerText);
                sb.Append(registrationNode["CompanyName"].InnerText);
                sb.Append(registrationNode["WhenRegistered"].InnerText);
            }


            string hash = Crypt.Hash(sb.ToString(), Salt());
            return registration.Hash == hash;
        }

        /// <summary>
        /// UnitGuid is not reset, so Salt keeps working after a clear.
        /// </summary>
        private void Clear()
        {
            CurrentRegistration.WhenRegistered = null;
            CurrentRegistration.CompanyID = null;
            CurrentRegistration.CompanyName = null;
            CurrentRegistration.AssetNo = null;
            CurrentRegistration.WhenChanged = null;

            Reason = null;
        }

        #endregion


        #region Private Operations

        private string Salt()
        {
            // Including the guid makes a registration saved for another unit fail ValidateHash.
            return HashKey + "." + CurrentRegistration.UnitGuid;
        }

        #endregion
    }
}
