/*
 * Holds one unit license read from XML and decides whether it is valid, with an optional smartcard
 * license that takes precedence when a reader is present and the card passes its own check.
 * LoadFromFile hands the root node to LoadFromXmlNode. That method clears all state, copies the
 * fields, recomputes a salted hash over the node's text without its Hash element, and calls
 * Validate to set _Valid, _Reason and activeMethod. AsXmlDocument and SaveToFile write the same
 * elements and append a hash computed the same way, so a saved license reloads with a matching
 * hash for the same user id. Valid rechecks expiry or the smartcard later; once it returns false
 * it keeps doing so until a load validates again.
 */
using System;
using System.Linq;
using System.Xml;
using System.IO;
using Telririx.Unit.Library;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Shell
{
    public class License
    {
        /// <summary>
        /// Joined with the user id in Salt to key every license hash.
        /// </summary>
        private static string _Salt = "SALT_PLACEHOLDER";
        private Core core;  // Convenience global

        private int _LicenseID;
        private string _UnitID;
        private int _CompanyID;
        private string _CompanyName;
        private DateTime _WhenStarts;
        private DateTime _WhenEnds;
        private string _Hash;
        private int _ProductID;
        private string _ProductName;
        private string _CustomersUnitID;
        private int? _CabinetID;
        private string _licenseTypeID;
        private string _UserId;

        /// <summary>
        /// Hash recomputed from the loaded XML; Validate compares it with _Hash as read from the
        /// file.
        /// </summary>
        private string _ExpectedHash;

        private bool _Valid;
        private string _Reason;
        /// <summary>
        /// Sentinel for a date that was not set; a real date equal to it is treated as unset, and
        /// unset dates are left out when saving.
        /// </summary>
        private readonly DateTime _UnsetDateTime;

        public enum Method { Network, Smartcard }
        private Method activeMethod;

        private SmartcardManager smartcardManager;
        /// <summary>
        /// Set to 1 by LoadFromSmartcard, which makes Licensed true even when no network license id
        /// was loaded.
        /// </summary>
        private int smartcardLicenseID;


        #region Public Methods

        public License(string userID)
        {
            core = Core.Instance;

            // Must be assigned before Clear, which copies it into both dates.
            _UnsetDateTime = new DateTime(2000, 1, 1);
            _UserId = userID;
            Clear();
        }

        /// <summary>
        /// Resets to an unlicensed, network-mode state. _UserId, _UnitID, _CompanyID and the
        /// smartcard fields keep their values.
        /// </summary>
        private void Clear()
        {
            _Valid = false;
            _Reason = "";
            _LicenseID = 0;
            _CompanyName = "";
            _WhenStarts = _UnsetDateTime;
            _WhenEnds = _UnsetDateTime;
            _Hash = "";
            _ExpectedHash = "";
            _ProductID = 0;
            _ProductName = null;
            _CustomersUnitID = null;
            _CabinetID = null;
            _licenseTypeID = null;
            activeMethod = Method.Network;
        }

        // The method of licensing currently in effect. Network or smartcard.
        public Method ActiveMethod { get { return activeMethod; } }


        // Getters

        public string UserID { get { return _UserId; } }
        public string UnitID { get { return _UnitID; } }
        public int CompanyID { get { return _CompanyID; } }
        public string CompanyName { get { return _CompanyName; } }
        public int LicenseID { get { return _LicenseID; } }

        /// <summary>
        /// Returns the LicenseTypeID if using a smartcard license.
        /// This will be stored in the unit cache to detect when the smartcard changes (if using smartcard mode).
        /// Otherwise will be NULL.
        /// </summary>
        public string LicenseTypeID { get { return _licenseTypeID; } }

        public DateTime WhenStarts { get { return _WhenStarts; } }
        /// <summary>
        /// While the smartcard is active the expiry comes from the card; WhenNetworkLicenseEnds
        /// always gives the date from the file.
        /// </summary>
        public DateTime WhenEnds { get { return (activeMethod == Method.Smartcard) ? smartcardManager.WhenExpires() : _WhenEnds; } }
        public DateTime WhenNetworkLicenseEnds { get { return _WhenEnds; } }

        public int ProductID { get { return _ProductID; } }
        public string ProductName { get { return _ProductName; } }
        public string CustomersUnitID { get { return _CustomersUnitID; } }
        public string Hash { get { return _Hash; } }

        /// <summary>
        /// Only says that some license id is present, not that it passed validation; Valid tells
        /// that.
        /// </summary>
        public bool Licensed { get { return _LicenseID > 0 || smartcardLicenseID > 0; } }


        // License Operations

        public void LoadFromFile(string fileName)
        {
            // Clears first, so a null user id, a missing file or unreadable XML leaves the license
            // invalid, with the exception message as Reason, and skips Validate.
            Clear();

            try
            {
                if (_UserId == null)
                    throw new Exception("Invalid UnitID");

                if (!File.Exists(fileName))
                    throw new Exception("License File Not Found");

                XmlDocument doc = new XmlDocument();
                doc.Load(fileName);

                // A file without a License root yields null here, which LoadFromXmlNode returns on
                // without validating.
                XmlNode licenseNode = doc.SelectSingleNode("/License");

                LoadFromXmlNode(licenseNode);
            }
            catch (Exception ex)
            {
                _Valid = false;
                _Reason = ex.Message;
            }
        }


        /// <summary>
        /// Determine if the license is OK - check Hash, UnitID, WhenEnds.
        /// Additionally, check the smartcard if a reader is present.
        /// </summary>
        private void Validate()
        {
            bool gateway1 = false;  // Make sure we have init as expected
            bool scOk = false;
            bool networkOk = false;

            _Reason = "";

            // Need to set Reason
            gateway1 = true;

            bool enableSmartcard = false;

            // Check for both PC and SC availability
            // Both can degrade to one or other method

            // Smartcard if exists
            if (smartcardManager != null && smartcardManager.ReaderPresent)
                enableSmartcard = true;

            if (gateway1)
            {
                // The smartcard is checked first and, when it passes, wins even if the network
                // license is also good.
                if (enableSmartcard)
                    scOk = smartcardManager.Validate();

                // Network checks run in this order and stop at the first failure: hash, user id
                // against the license's UnitID, a positive LicenseID, both dates set, then expiry
                // against UTC now. Example: a license with a good hash and matching ids whose
                // WhenEnds is an hour ago fails as Expired.
                if (_Hash != _ExpectedHash)
                    _Reason = "Hash Failure";
                else if (_UserId == null || this._UserId != this._UnitID)
                    _Reason = "UnitID does not match";
                else if (_LicenseID <= 0)
                    _Reason = "LicenseID not specified";
                else if (_WhenStarts == _UnsetDateTime)
                    _Reason = "License not activated (WhenStarts Not Set)";
                else if (_WhenEnds == _UnsetDateTime)
                    _Reason = "License not activated (WhenEnds Not Set)";
                else if (_WhenEnds <= DateTime.UtcNow)
                    _Reason = "Expired";
                else
                    networkOk = true;
            }

            if (gateway1)
            {
                // _Valid is set only on success. A smartcard pass records the card's status text,
                // and a network pass leaves the reason empty. Otherwise the reason becomes the
                // general message and _Valid keeps its value, which is false after a Clear.
                if (scOk)
                {
                    _Valid = true;
                    _Reason = smartcardManager.StatusText;
                    activeMethod = Method.Smartcard;
                }
                else if (networkOk)
                {
                    _Valid = true;
                    activeMethod = Method.Network;
                }
                else
                    _Reason = "No valid licenses found (Network or Smartcard)";
            }
            else
            {
                _Valid = false;
                activeMethod = Method.Network;
            }
        }


        /// <summary>
        /// Determine if the license is OK - check WhenEnds, or the smartcard when that is the active method.
        /// Call from external when license validation required. e.g. background request validation.
        /// </summary>
        /// <returns>License/smartcard validity (true/false).</returns>
        public bool Valid()
        {
            // If previously set to valid, check if still so.
            // If finally found invalid already, bail...
            if (!_Valid) return false;

            // In smartcard mode each call asks the card again; in network mode only expiry is
            // rechecked, since the hash and ids were fixed at load.
            if (activeMethod == Method.Smartcard)
            {
                _Valid = smartcardManager.Validate();
                _Reason = smartcardManager.StatusText;
            }
            else if (WhenEnds <= DateTime.UtcNow)
            {
                _Valid = false;
                _Reason = "Expired";
            }

            return _Valid;
        }


        public string Reason()
        {
            // Prefixes reasons in smartcard mode: a card status text S is returned as "Smartcard:
            // S".
            return (activeMethod == Method.Smartcard ? "Smartcard: " : "") + _Reason;
        }

        #endregion


        /// <summary>
        /// Binding the hash to the user id makes a license file made for another unit fail the hash
        /// check before its UnitID is even compared.
        /// </summary>
        private string Salt()
        {
            return License._Salt + "." + _UserId;
        }

        /// <summary>
        /// Writes elements in a fixed order and omits unset optional ones. The hash covers their
        /// text concatenated in that order with no separators, so reordering or adding elements
        /// changes the hash.
        /// </summary>
        public XmlDocument AsXmlDocument()
        {
            XmlDocument doc = new XmlDocument();

            XmlElement licNode = doc.CreateElement("License");
            doc.AppendChild(licNode);


            XmlElement xnum = doc.CreateElement("LicenseID");
            XmlText xtxt = doc.CreateTextNode(_LicenseID.ToString());
            xnum.AppendChild(xtxt);
            licNode.AppendChild(xnum);


            xnum = doc.CreateElement("UnitID");
            xtxt = doc.CreateTextNode(_UnitID.ToString());
            xnum.AppendChild(xtxt);
            licNode.AppendChild(xnum);


            xnum = doc.CreateElement("CompanyID");
            xtxt = doc.CreateTextNode(_CompanyID.ToString());
            xnum.AppendChild(xtxt);
            licNode.AppendChild(xnum);


            xnum = doc.CreateElement("CompanyName");
            xtxt = doc.CreateTextNode(_CompanyName);
            xnum.AppendChild(xtxt);
            licNode.AppendChild(xnum);


            if (_WhenStarts != _UnsetDateTime)
            {
                xnum = doc.CreateElement("WhenStarts");
                xtxt = doc.CreateTextNode(_WhenStarts.ToString());
                xnum.AppendChild(xtxt);
                licNode.AppendChild(xnum);
            }


            if (_WhenEnds != _UnsetDateTime)
            {
                xnum = doc.CreateElement("WhenEnds");
                xtxt = doc.CreateTextNode(_WhenEnds.ToString());
                xnum.AppendChild(xtxt);
                licNode.AppendChild(xnum);
            }


            if (_ProductID > 0)
            {
                xnum = doc.CreateElement("ProductID");
                xtxt = doc.CreateTextNode(ProductID.ToString());
                xnum.AppendChild(xtxt);
                licNode.AppendChild(xnum);
            }


            if (_ProductName != null)
            {
                xnum = doc.CreateElement("ProductName");
                xtxt = doc.CreateTextNode(_ProductName);
                xnum.AppendChild(xtxt);
                licNode.AppendChild(xnum);
            }


            if (_CustomersUnitID != null)
            {
                xnum = doc.CreateElement("CustomersUnitID");
                xtxt = doc.CreateTextNode(_CustomersUnitID);
                xnum.AppendChild(xtxt);
                licNode.AppendChild(xnum);
            }


            if(_CabinetID != null)
            {
                xnum = doc.CreateElement("CabinetID");
                xtxt = doc.CreateTextNode(_CabinetID.ToString());
                xnum.AppendChild(xtxt);
                licNode.AppendChild(xnum);
            }


            {

                // Computed before the Hash element is appended, so it covers only the fields;
                // LoadFromXmlNode removes Hash from a copy to hash the same text.
                string hash = Crypt.Hash(licNode.InnerText, Salt());

                xnum = doc.CreateElement("Hash");
                xtxt = doc.CreateTextNode(hash);
                xnum.AppendChild(xtxt);
                licNode.AppendChild(xnum);

                return doc;
            }
        }

        public void SaveToFile(string fileName)
        {
            XmlDocument doc = AsXmlDocument();
            doc.Save(fileName);
        }

        /// <summary>
        /// Fills fields only when LicenseID, UnitID, CompanyID and Hash all come back with the
        /// right types. If any is missing, the method returns at once, leaving the license cleared
        /// and invalid and skipping Validate. Missing optional values fall back to the unset date,
        /// zero or null.
        /// </summary>
        public void LoadFromXmlNode(XmlNode licenseNode)
        {
            Clear();

            try
            {
                if (licenseNode == null)
                    return;

                // These locals share the field names; the fields themselves are assigned through
                // this. below, only after every required check has passed.
                object _LicenseID = Xml.GetObjectFromXmlNode(licenseNode, "LicenseID", typeof(int));
                object _UnitID = Xml.GetObjectFromXmlNode(licenseNode, "UnitID", typeof(string));
                object _CompanyID = Xml.GetObjectFromXmlNode(licenseNode, "CompanyID", typeof(int));
                object _CompanyName = Xml.GetObjectFromXmlNode(licenseNode, "CompanyName", typeof(string));
                object _WhenStarts = Xml.GetObjectFromXmlNode(licenseNode, "WhenStarts", typeof(DateTime));
                object _WhenEnds = Xml.GetObjectFromXmlNode(licenseNode, "WhenEnds", typeof(DateTime));
                object _ProductID = Xml.GetObjectFromXmlNode(licenseNode, "ProductID", typeof(int));
                object _ProductName = Xml.GetObjectFromXmlNode(licenseNode, "ProductName", typeof(string));
                object _CustomersUnitID = Xml.GetObjectFromXmlNode(licenseNode, "CustomersUnitID", typeof(string));
                object _CabinetID = Xml.GetObjectFromXmlNode(licenseNode, "CabinetID", typeof(int));
                object _Hash = Xml.GetObjectFromXmlNode(licenseNode, "Hash", typeof(string));

                if (!(_LicenseID is int))
                    return;

                if (!(_UnitID is string))
                    return;

                if (!(_CompanyID is int))
                    return;

                if (!(_Hash is string))
                    return;

                if (!(_WhenStarts is DateTime))
                    _WhenStarts = _UnsetDateTime;

                if (!(_WhenEnds is DateTime))
                    _WhenEnds = _UnsetDateTime;

                if (!(_ProductID is int))
                    _ProductID = 0;

                if (!(_ProductName is string))
                    _ProductName = null;

                if (!(_CustomersUnitID is string))
                    _CustomersUnitID = null;


                this._LicenseID = (int)_LicenseID;
                this._CompanyID = (int)_CompanyID;
                // CompanyName is not type-checked above; a value that is not a string makes this
                // cast throw, and the catch clears everything.
                this._CompanyName = (string)_CompanyName;
                this._UnitID = (string)_UnitID;
                this._WhenStarts = (DateTime)_WhenStarts;
                this._WhenEnds = (DateTime)_WhenEnds;
                this._Hash = (string)_Hash;
                this._ProductID = (int)_ProductID;
                this._ProductName = (string)_ProductName;
                this._CustomersUnitID = (string)_CustomersUnitID;
                this._CabinetID = (_CabinetID is int) ? (int?)_CabinetID : null;

                // Works on a clone, so removing the Hash element leaves the caller's node
                // unchanged.
                XmlNode hashClone = licenseNode.Clone();
                XmlNode hashNode = hashClone.SelectSingleNode("Hash");
                hashClone.RemoveChild(hashNode);

                _ExpectedHash = Crypt.Hash(hashClone.InnerText, Salt());
                hashClone = null;
            }
            catch (Exception)
            {
                // An exception while reading clears the partly copied fields; Validate still runs
                // and leaves the license invalid unless the smartcard passes.
                Clear();
            }

            Validate();
        }


        /// <summary>
        /// Loads the license from the given smartcard manager (if any) and validates again.
        /// </summary>
        public void LoadFromSmartcard(SmartcardManager smartcardManager, string scCode = null)
        {
            // The manager is stored even when null, which turns off the smartcard check in
            // Validate.
            this.smartcardManager = smartcardManager;

            if (this.smartcardManager != null)
            {
                // Do not just use [core.SoftwareEdition] as we need the portion of this, before the [.]
                string softwareEdition = core.SoftwareEdition.Split(".".ToCharArray())[0];
                // Only the part of the edition before the first dot is passed, so "A.B" gives "A".
                // A missing company id is sent as -1, and the card fills _licenseTypeID through
                // the ref argument.
                this.smartcardManager.LoadLicense(Core.ApplicationID, ref _licenseTypeID, softwareEdition, Core.CompanyID??-1, 0, scCode);

                // Marks a smartcard license as present whatever the load did; Validate below
                // decides whether the card actually passes.
                smartcardLicenseID = 1;
                Validate();
            }
        }

    }
}
