/*
 * Wraps a generated web service client for issuing, printing and redeeming tickets. It maps the
 * client's calls onto the unit's ticket and barcode types, logs each request and response through
 * Trace, and turns exceptions into null, false or failure results. Create builds the client once,
 * and Start loads or resets a small XML file holding the unit id and an initial host key. Register
 * obtains and saves that key, and SignOn exchanges it for a session key kept in memory. Every
 * ticket call after that sends the session key, and ticket values travel as integer hundredths
 * that are divided by 100 into decimal amounts.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Telririx.Unit.Shell.PlaysafeTitoService;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Shell {
	public class PlaysafeGBGTitoService {

		/// <summary>
		/// Null until Create succeeds; Create rejects a second call while this is set.
		/// </summary>
		private Telririx.Unit.Shell.PlaysafeTitoService.GBGTitoService titoService = null;

        public string Status;
        public string Reason;
        public string ExternalIP;

        Core core;
        string webServiceUrl;
        string bgbConfigurationFilePath;
        /// <summary>
        /// Loaded or rebuilt by Start and holds the persisted unit id and initial host key; it
        /// stays null before Start, so IsRegistered is false then.
        /// </summary>
        BgbConfiguration bgbConfiguration = null;

        /// <summary>
        /// Set only by a successful SignOn and cleared by Start; the ticket methods send
        /// sessionSystemHostKey as it stands, so before SignOn they pass null.
        /// </summary>
        bool isSignedOn = false;
        string sessionSystemHostKey = null;

        public event HeartbeatReceivedEventHandler HeartbeatReceived;
        public event EventHandler HeartbeatSent;

        public void Create(Core core, string url) {
            this.core = core;
            this.webServiceUrl = url;
            this.bgbConfigurationFilePath = Path.Combine(this.core.Paths.ShellVarsRoot, "bgb.xml");

            if (this.titoService != null)
                throw new Exception("Playsafe Tito Web Service Already Created");

            try {
                // Added to contact Playsafe via TLS 1.2
                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;

                this.titoService = new GBGTitoService();

                this.titoService.Url = url;
            } catch (Exception) {
                // Clearing the field lets a later Create pass the duplicate check above after a
                // failed construction.
                this.titoService = null;
                throw;
            }
        }

        public void Start() {
            // A restart drops the session, so SignOn must run again before any ticket call.
            this.isSignedOn = false;
            this.sessionSystemHostKey = null;

            this.bgbConfiguration = LoadBgbConfiguration(this.bgbConfigurationFilePath);
            // The file is discarded when it is missing, its stored hash does not match, or it
            // belongs to another unit id; the replacement has no initial key, so IsRegistered
            // turns false and Register must run again. Saving at once writes the new unit id with
            // a matching hash.
            if (this.bgbConfiguration == null || this.bgbConfiguration.UnitId != this.core.UnitId) {
                this.bgbConfiguration = new BgbConfiguration() {
                    UnitId = this.core.UnitId
                };
                SaveBgbConfiguration(this.bgbConfiguration, this.bgbConfigurationFilePath);
            }
        }

        public bool IsRegistered {
            get { return this.bgbConfiguration != null && !string.IsNullOrEmpty(this.bgbConfiguration.InitialSystemHostKey); }
        }

        public bool IsSignedOn {
            get { return this.isSignedOn; }
        }

        /// <summary>
        /// Only response code 0 stores the returned key and rewrites the file with a fresh hash;
        /// other codes and exceptions are only traced. The returned node carries no result, so
        /// callers read IsRegistered instead.
        /// </summary>
        public XmlNode Register(string assetNumber, string serialNumber, string macAddress) {
            Trace.WriteLine("PlaysafeGBGTitoService.Register: " + assetNumber + "," + serialNumber + ", " + macAddress);
            try {
                var result = this.titoService.MachineHostInitialRegistration(assetNumber, serialNumber, macAddress);
                Trace.WriteLine(string.Format("responseCode: {0}", result.ResponseCode));
                Trace.WriteLine(string.Format("responseCodeSpecified: {0}", result.ResponseCodeSpecified));
                // Logs only whether a key arrived, never the key itself.
                Trace.WriteLine("initialSystemHostKey received: " + !string.IsNullOrEmpty(result.InitialSystemHostKey));
                if (result != null && result.ResponseCode == 0) {
                    this.bgbConfiguration.InitialSystemHostKey = result.InitialSystemHostKey;

                    SaveBgbConfiguration(this.bgbConfiguration, this.bgbConfigurationFilePath);
                }
            } catch (Exception e) {
                Trace.WriteLine("Exception: " + e.Message);
            }

            return null;
        }

        public XmlNode SignOn(string assetNumber, string serialNumber, string macAddress) {
            try {
                // The null-conditional sends a null key when Start has not loaded a configuration
                // yet.
                var result = this.titoService.MachineHostPowerUpRegistration(assetNumber, serialNumber, macAddress, bgbConfiguration?.InitialSystemHostKey);
                Trace.WriteLine(string.Format("responseCode: {0}", result.ResponseCode));
                Trace.WriteLine(string.Format("responseCodeSpecified: {0}", result.ResponseCodeSpecified));
                if (result != null && result.ResponseCode == 0) {
                    this.isSignedOn = true;
                    this.sessionSystemHostKey = result.SessionSystemHostKey;
                }
            } catch (Exception e) {
                Trace.WriteLine("Exception: " + e.Message);
            }

            return null;
        }

        public TicketTransaction IssueTicket(int ticketValue) {
            Trace.WriteLine(string.Format("playsafe.IssueTicket: {0}", ticketValue));
            try {
                var result = this.titoService.TicketPrint(sessionSystemHostKey, ticketValue, true);
                Trace.WriteLine(string.Format("responseCode: {0}", result.ResponseCode));
                Trace.WriteLine(string.Format("responseCodeSpecified: {0}", result.ResponseCodeSpecified));
                if (result != null && result.ResponseCode == 0) {
                    string validationNo = result.TicketSerialNumber;
                    // Only an 18-character serial is split as 2-4-4-4-4, e.g. "123456789012345678"
                    // becomes "12-3456-7890-1234-5678"; any other length is used unchanged.
                    if (validationNo != null && validationNo.Length == 18)
                        validationNo = validationNo.Substring(0, 2) + "-" + validationNo.Substring(2, 4) + "-" + validationNo.Substring(6, 4) + "-" + validationNo.Substring(10, 4) + "-" + validationNo.Substring(14, 4);

                    // Barcode keeps the raw serial while ValidationNo holds the dashed form; a
                    // TicketValue of 2500 gives an Amount of 25.00. Any non-zero response code
                    // falls through to return null.
                    return new TicketTransaction() {
                        UnitId = core.UnitId,
                        Amount = (decimal)result.TicketValue / 100.0m,
                        WhenIssued = result.TicketDateTime,
                        IsRedeemed = false,
                        WhenRedeemed = DateTime.MinValue,
                        ValidationNo = validationNo,
                        Barcode = result.TicketSerialNumber,
                        ExpiryPeriodInDays = result.ExpiryPeriod
                    };
                }
            } catch (Exception e) {
                Trace.WriteLine("Exception: " + e.Message);
            }

            return null;
        }

        public bool TicketPrintComplete(string serialNumber) {
            Trace.WriteLine("playsafe.TicketPrintComplete: " + serialNumber);
            try {
                int result;
                bool resultSpecified;
                this.titoService.TicketPrintComplete(sessionSystemHostKey, serialNumber, out result, out resultSpecified);
                Trace.WriteLine(string.Format("result: {0}", result));
                Trace.WriteLine(string.Format("resultSpecified: {0}", resultSpecified));
                // Success means result is 0; resultSpecified is only logged and does not affect
                // the outcome.
                return result == 0;
            } catch (Exception e) {
                Trace.WriteLine("Exception: " + e.Message);
            }

            return false;
        }

        public bool TicketPrintFailed(string serialNumber) {
            Trace.WriteLine("playsafe.TicketPrintFailed: " + serialNumber);
            try {
                int result;
                bool resultSpecified;
                this.titoService.TicketPrintFailed(sessionSystemHostKey, serialNumber, out result, out resultSpecified);
                Trace.WriteLine(string.Format("result: {0}", result));
                Trace.WriteLine(string.Format("resultSpecified: {0}", resultSpecified));
                return result == 0;
            } catch (Exception e) {
                Trace.WriteLine("Exception: " + e.Message);
            }

            return false;
        }

        /// <summary>
        /// Unlike the other ticket calls, this one never returns null. A server response becomes a
        /// ValidateBarcodeResponse whose text comes from GetPlaysafeErrorMessage, e.g. code -101
        /// gives "Ticket already redeemed". An exception gives a failed response with text
        /// "Exception", amount 0 and DateTime.MinValue.
        /// </summary>
        public ValidateBarcodeResponse ValidateTicket(string serialNumber) {
            Trace.WriteLine("playsafe.ValidateTicket: " + serialNumber);
            try {
                var result = this.titoService.TicketValidate(sessionSystemHostKey, serialNumber);
                Trace.WriteLine(string.Format("ticketValidateDetails.ResponseCode: {0}", result.ResponseCode));
                Trace.WriteLine(string.Format("ticketValidateDetails.TicketValue: {0}", result.TicketValue));
                Trace.WriteLine(string.Format("ticketValidateDetails.TicketDateTime: {0}", result.TicketDateTime));
                return new ValidateBarcodeResponse() {
                    Success = result.ResponseCode == 0,
                    ResultText = GetPlaysafeErrorMessage(result.ResponseCode),
                    Amount = ((decimal)result.TicketValue) / 100.0m,
                    WhenIssued = result.TicketDateTime
                };
            } catch (Exception e) {
                Trace.WriteLine("Exception: " + e.Message);
            }

            return new ValidateBarcodeResponse() {
                Success = false,
                ResultText = "Exception",
                Amount = 0,
                WhenIssued = DateTime.MinValue
            };
        }

        /// <summary>
        /// Amount is taken from the value the caller passed, not from the server, so 1500 gives
        /// 15.00. An exception returns null here, unlike ValidateTicket.
        /// </summary>
        public RedeemBarcodeResponse ValidateTicketComplete(string serialNumber, int value) {
            Trace.WriteLine(string.Format("playsafe.ValidateTicketComplete: {0}, {1}", serialNumber, value));
            try {
                int result;
                bool resultSpecified;
                this.titoService.TicketValidateComplete(sessionSystemHostKey, serialNumber, value, true, out result, out resultSpecified);
                Trace.WriteLine(string.Format("ticketValidateFailed.ResponseCode: {0}", result));
                return new RedeemBarcodeResponse() {
                    Success = result == 0,
                    ResultText = GetPlaysafeErrorMessage(result),
                    Amount = (decimal)value / 100.0m
                };
            } catch (Exception e) {
                Trace.WriteLine("Exception: " + e.Message);
            }
            return null;
        }

        /// <summary>
        /// Follows the same pattern as TicketPrintFailed: true only for result 0, and false on any
        /// other code or on an exception.
        /// </summary>
        public bool ValidateTicketFailed(string serialNumber, int value) {
            Trace.WriteLine(string.Format("playsafe.ValidaeTicketFailed: {0}, {1}", serialNumber, value));
            try {
                int result;
                bool resultSpecified;
                this.titoService.TicketValidateFailed(sessionSystemHostKey, serialNumber, value, true, out result, out resultSpecified);
                Trace.WriteLine(string.Format("ticketValidateFailed.ResponseCode: {0}", result));
                return result == 0;
            } catch (Exception e) {
                Trace.WriteLine("Exception: " + e.Message);
            }

            return false;
        }

        BgbConfiguration LoadBgbConfiguration(string fileName) {
            var result = ReadBgbConfiguration(fileName);
            // A file is accepted only when its stored HashCode equals one recomputed from its
            // contents. A file edited without updating the hash is treated as absent, and Start
            // then rebuilds it.
            if (result != null && result.HashCode == GetHashCode(result))
                return result;

            return null;
        }

        void SaveBgbConfiguration(BgbConfiguration bgbConfiguration, string fileName) {
            // The hash must be set before writing so that the file on disk carries a value
            // LoadBgbConfiguration will accept on the next Start.
            bgbConfiguration.HashCode = GetHashCode(bgbConfiguration);
            WriteBgbConfiguration(bgbConfiguration, fileName);
        }

        int GetHashCode(BgbConfiguration bgbConfiguration) {
            // The unit id, the literal "|d|" and the initial key are concatenated and hashed. A
            // null key concatenates as an empty string, so a fresh configuration still produces a
            // hash.
            return (bgbConfiguration.UnitId + "|d|" + bgbConfiguration.InitialSystemHostKey).GetHashCode();
        }

        [SuppressMessage("Microsoft.Security", "CA3075:InsecureDTDProcessing", Justification = "Partner File IO, Local Files, Reviewed 6/10/2016.")]
        BgbConfiguration ReadBgbConfiguration(string fileName) {
            // A missing file yields null rather than an exception, which sends Start down the
            // rebuild path.
            if (!File.Exists(fileName))
                return null;

            using (StreamReader reader = new StreamReader(fileName)) {
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(BgbConfiguration));
				return (BgbConfiguration)xmlSerializer.Deserialize(reader);
            }
        }

        void WriteBgbConfiguration(BgbConfiguration bgbConfiguration, string fileName) {
            XmlWriterSettings xmlWriterSettings = new XmlWriterSettings() {
                Indent = true,
                OmitXmlDeclaration = true
            };

            XmlSerializerNamespaces n = new XmlSerializerNamespaces();
            // Registering the empty prefix and namespace stops the serializer from adding xsi and
            // xsd declarations to the root. Together with OmitXmlDeclaration, this writes bare
            // indented XML.
            n.Add(XmlQualifiedName.Empty.Name, XmlQualifiedName.Empty.Namespace);
            using (XmlWriter xmlWriter = XmlWriter.Create(fileName, xmlWriterSettings)) {
				XmlSerializer xmlSerializer = new XmlSerializer(bgbConfiguration.GetType());
				xmlSerializer.Serialize(xmlWriter, bgbConfiguration, n);
            }
        }

        /// <summary>
        /// Maps the service's negative codes to text, e.g. -102 gives "Ticket expired". Any code
        /// not listed, including 0, comes back as its number, e.g. 7 gives "7".
        /// </summary>
        string GetPlaysafeErrorMessage(int errorCode) {
            switch (errorCode) {
                case -1000: return "General error";
                case -1: return "Unknown machine host";
                case -2: return "Duplicate machine host";
                case -3: return "Host awaiting authorisation";
                case -101: return "Ticket already redeemed";
                case -102: return "Ticket expired";
                case -103: return "Ticket not found";
                case -104: return "Ticket cancelled";
                case -105: return "Machine threshold exceeded";
            };
            return errorCode.ToString();
        }
    }
}
