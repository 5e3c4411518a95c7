/*
 * Issues, validates and redeems payout tickets, either locally or through
 * core.PlaysafeGBGTitoService as chosen in Initialise, and keeps one XML file per ticket in a
 * tickets folder under the shell vars root. The public IssueTicket, ValidateBarcode and
 * RedeemBarcode methods pick a remote or local variant on usePlaysafe. Every variant reads or
 * writes the same zero-padded numbered files through LoadTicketTransaction and
 * WriteTicketTransaction. A hash over the ticket fields is stored with each file and recomputed on
 * validation, so a file changed without it fails. Initialise must run first, because every path is
 * built from ticketsRoot and the ticket number counter is seeded there.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Security.Cryptography;

using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Shell
{
    public class TicketManager : ITicketManager 
    {
        private Core core;
        /// <summary>
        /// Folder holding the ticket files; it stays null until Initialise, and every path and scan
        /// is built from it.
        /// </summary>
        private string ticketsRoot;
        /// <summary>
        /// Retention and expiry rules: unredeemed files are purged 60 days after issue and redeemed
        /// ones 30 days after redemption, while ValidateLocalBarcode rejects any ticket more than
        /// 30 days past WhenIssued.
        /// </summary>
        private const int DeleteUnredeemedTicketsAfterDays = 60;
        private const int DeleteRedeemedTicketsAfterDays = 30;
        private const int TicketExpiryPeriodInDays = 30;
        /// <summary>
        /// In-memory ticket number counter, seeded from the newest file with a nonzero TicketNo and
        /// raised by one per issued ticket; it is separate from the file id, which comes from the
        /// highest file name.
        /// </summary>
        private int lastTicketNumber;
        /// <summary>
        /// True until Initialise runs; only the exact payout type PlaysafeTicket keeps it true, and
        /// any other value, including null, switches every operation to the local variant.
        /// </summary>
        private bool usePlaysafe = true;

        /// <summary>
        /// Takes the shared Core singleton; nothing touches the disk until Initialise.
        /// </summary>
        public TicketManager()
        {
            core = Core.Instance;
        }

        /// <summary>
        /// Order matters: the folder must exist before any scan, and the last ticket number is read
        /// before old files are purged, so numbering continues from the highest ticket on disk even
        /// if that file is deleted in the same call.
        /// </summary>
        public void Initialise(string payoutType)
        {
            ticketsRoot = Path.Combine(core.Paths.ShellVarsRoot, "tickets");

            // create the tickets directory if it doesn't exist
            Directory.CreateDirectory(ticketsRoot);

            usePlaysafe = (payoutType == "PlaysafeTicket");

            // record the last ticket number
            lastTicketNumber = GetLastTicketNumber();

            // delete any old tickets
            DeleteOldTicketTransactions();
        }

        /// <summary>
        /// This method, ValidateBarcode and RedeemBarcode each choose the remote or local variant
        /// from usePlaysafe as set in Initialise.
        /// </summary>
        public TicketTransaction IssueTicket(string unitId, decimal amount)
        {
            if (usePlaysafe)
            {
                return IssuePlaysafeTicket(unitId, amount);
            }
            else
            {
                return IssueLocalTicket(unitId, amount);
            }
        }

        /// <summary>
        /// A local ticket needs no confirmation once printed, so only the Playsafe path reports
        /// completion, keyed by barcode.
        /// </summary>
        public bool TicketPrintComplete(TicketTransaction ticketTransaction)
        {
            if (usePlaysafe)
            {
                return core.PlaysafeGBGTitoService.TicketPrintComplete(ticketTransaction.Barcode);
            }
            return true;
        }

        /// <summary>
        /// On the Playsafe path the failure is reported to the service by barcode and the service's
        /// answer is returned.
        /// </summary>
        public bool TicketPrintFailed(TicketTransaction ticketTransaction)
        {
            if (usePlaysafe)
            {
                return core.PlaysafeGBGTitoService.TicketPrintFailed(ticketTransaction.Barcode);
            }
            // A local ticket that did not print is voided: its file goes, so it never redeems.
            File.Delete(ValidateLocalBarcode(ticketTransaction.Barcode).FileName);
            return true;
        }

        /// <summary>
        /// Builds a ticket from the next ticket number and sixteen random digits, hashes it, and
        /// writes it as the next numbered file. The ticket number and the file id advance
        /// independently.
        /// </summary>
        public TicketTransaction IssueLocalTicket(string unitId, decimal amount)
        {
            int ticketNo = GetNextTicketNumber();

            // generate the issued time
            DateTime whenIssued = System.DateTime.UtcNow;

            // generate the validation no
            int i1, i2, i3, i4;
            // Four random values below 9999, so each four-digit group ranges from 0000 to 9998.
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                i1 = NextSecureNumber(rng, 9999);
                i2 = NextSecureNumber(rng, 9999);
                i3 = NextSecureNumber(rng, 9999);
                i4 = NextSecureNumber(rng, 9999);
            }
            string n = string.Format("{0:D4}{1:D4}{2:D4}{3:D4}", i1, i2, i3, i4);
            // The check character is taken from the digit string, counted back from its end by the
            // last digit of the ticket number. Ticket 23 gives index 3, so groups 1234, 0056, 7890
            // and 4321 form 1234005678904321, n[12] is '4', and the validation number is
            // 64-1234-0056-7890-4321.
            int index = (ticketNo % 10);
            char c = n[n.Length-index-1];
            // The leading 6 sets local barcodes apart from the 01 prefix ValidatePlaysafeBarcode
            // requires; removing the dashes leaves an 18-character barcode.
            string validationNo = string.Format("6{0}-{1:D4}-{2:D4}-{3:D4}-{4:D4}", c, i1, i2, i3, i4);

            // build up the ticket transaction object
            TicketTransaction ticketTransaction = new TicketTransaction();
            ticketTransaction.TicketNo = ticketNo;
            ticketTransaction.UnitId = unitId;
            ticketTransaction.Amount = amount;
            ticketTransaction.WhenIssued = whenIssued;
            ticketTransaction.IsRedeemed = false;
            ticketTransaction.WhenRedeemed = DateTime.MinValue;
            ticketTransaction.ValidationNo = validationNo;
            ticketTransaction.Barcode = validationNo.Replace("-", String.Empty);
            ticketTransaction.ExpiryPeriodInDays = TicketExpiryPeriodInDays;

            // generate the hash code
            ticketTransaction.HashCode = GetHashCode(ticketTransaction);

            // get the new ticket filename
            int lastTicketTransactionId = GetLastTicketTransactionId();
            // The file id is one past the highest existing file name, found by rescanning the
            // folder, so it advances independently of the ticket number.
            int ticketTransactionId = lastTicketTransactionId + 1;
            string fname = GetTicketTransactionFilePathName(ticketTransactionId);

            // write the ticket transaction to disk
            WriteTicketTransaction(ticketTransaction, fname);

            // return the ticket
            return ticketTransaction;
        }

        /// <summary>
        /// Reads four random bytes as an unsigned integer and reduces it modulo maxExclusive,
        /// giving a value from 0 to maxExclusive - 1.
        /// </summary>
        private static int NextSecureNumber(RandomNumberGenerator rng, int maxExclusive)
        {
            byte[] bytes = new byte[4];
            rng.GetBytes(bytes);
            return (int)(BitConverter.ToUInt32(bytes, 0) % (uint)maxExclusive);
        }

        public TicketTransaction IssuePlaysafeTicket(string unitId, decimal amount)
        {
            // The amount goes to the service in hundredths, truncated by the int cast, so 12.345
            // becomes 1234. A null reply returns null before a ticket number is used or a file is
            // written.
            TicketTransaction ticketTransaction = core.PlaysafeGBGTitoService.IssueTicket((int)(amount*100.0m));
            if (ticketTransaction == null)
            {
                return null;
            }

            // assign the ticket number 
            int ticketNo = GetNextTicketNumber();
            // Only the local ticket number and the hash are added to the service's ticket before
            // it is stored; the barcode and the other fields come from the service.
            ticketTransaction.TicketNo = ticketNo;

            // generate the hash code
            ticketTransaction.HashCode = GetHashCode(ticketTransaction);

            // get the new ticket filename
            int lastTicketTransactionId = GetLastTicketTransactionId();
            int ticketTransactionId = lastTicketTransactionId + 1;
            string fname = GetTicketTransactionFilePathName(ticketTransactionId);

            // write the ticket transaction to disk
            WriteTicketTransaction(ticketTransaction, fname);

            // return the ticket
            return ticketTransaction;
        }

        /// <summary>
        /// Returns up to qty tickets, newest first, by walking the sorted names from the end; a qty
        /// of zero or less, or an empty folder, gives an empty list. There is no catch here, so a
        /// file that fails to deserialize throws to the caller, and a file removed between listing
        /// and loading adds a null entry.
        /// </summary>
        public List<TicketTransaction> GetLastTickets(int qty)
        {
            // build up the list of filenames
            List<TicketTransaction> list = new List<TicketTransaction>();
            string[] ticketTransactionFileNames = Directory.GetFiles(ticketsRoot, "0?????????.xml");
            if (ticketTransactionFileNames.Length > 0)
            {
                Array.Sort(ticketTransactionFileNames);
                for (int i=0,j=ticketTransactionFileNames.Length-1;j>=0 && i<qty;i++,j--)
                {
                    list.Add(LoadTicketTransaction(ticketTransactionFileNames[j]));
                }
            }

            // return the list
            return list;
        }

        /// <summary>
        /// Runs from Initialise. A file that cannot be parsed, or that has vanished and so loads as
        /// null, throws inside the try and is deleted by the catch. For example, a ticket issued on
        /// day 0 and never redeemed is removed at the first start-up after day 60.
        /// </summary>
        private void DeleteOldTicketTransactions()
        {
            string[] ticketTransactionFileNames = Directory.GetFiles(ticketsRoot, "0?????????.xml");

            foreach (string fileName in ticketTransactionFileNames)
            {
                try
                {
                    TicketTransaction ticketTransaction = LoadTicketTransaction(fileName);
                    if (ticketTransaction.IsRedeemed)
                    {
                        // if the transaction was redeemed more than DeleteRedeemedTicketsAfterDays days ago.... delete it
                        if (System.DateTime.UtcNow > ticketTransaction.WhenRedeemed.AddDays(DeleteRedeemedTicketsAfterDays))
                        {
                            File.Delete(fileName);
                        }
                    }
                    else
                    {
                        // if the transaction was issued more than DeleteUnredeemedTicketsAfterDays days ago.... delete it
                        if (System.DateTime.UtcNow > ticketTransaction.WhenIssued.AddDays(DeleteUnredeemedTicketsAfterDays))
                        {
                            File.Delete(fileName);
                        }
                    }
                }
                catch 
                {
                    // corrupted transaction file
                    File.Delete(fileName);
                }
            }
        }

        public string GetTicketTransactionFilePathName(int ticketTransactionId)
        {
            // The id is zero-padded to ten characters, so id 7 gives 0000000007.xml, string
            // sorting matches numeric order, and the name fits the 0?????????.xml pattern; ids
            // above 999,999,999 would no longer fit that pattern.
            return Path.Combine(ticketsRoot, string.Format("0{0:000000000}.xml", ticketTransactionId) );
        }

        /// <summary>
        /// Joins the ticket fields with fixed separators and hashes the string. WhenRedeemed and
        /// HashCode itself are left out, so any change to an included field, IsRedeemed among them,
        /// needs the hash recomputed before writing, or the ticket later reads as Checksum Failure.
        /// </summary>
        public int GetHashCode(TicketTransaction ticketTransaction)
        {
            // generate the hashcode
            return string.Format("{0}|X|{1}|&|{2}|l|{3}|5|{4}|t|{5}|~|{6}|]|{7}",
                ticketTransaction.TicketNo,
                ticketTransaction.UnitId,
                ticketTransaction.WhenIssued,
                ticketTransaction.IsRedeemed,
                ticketTransaction.Amount,
                ticketTransaction.ValidationNo,
                ticketTransaction.Barcode,
                ticketTransaction.ExpiryPeriodInDays
                ).GetHashCode();
        }

        public int GetLastTicketTransactionId()
        {
            // get the filename with the highest number
            int lastTicketTransactionId = 0;
            string[] ticketTransactionFileNames = Directory.GetFiles(ticketsRoot, "0?????????.xml");
            Array.Sort(ticketTransactionFileNames);
            if (ticketTransactionFileNames.Length > 0)
            {
                // Takes the part before the first dot of the last sorted name, so 0000000012.xml
                // gives 12; with no files the id is 0 and the first file written is
                // 0000000001.xml.
                lastTicketTransactionId = Int32.Parse(Path.GetFileName(ticketTransactionFileNames[ticketTransactionFileNames.Length-1]).Split('.')[0]);
            }

            return lastTicketTransactionId;
        }

        private int GetNextTicketNumber()
        {
            return ++lastTicketNumber;
        }

        /// <summary>
        /// Files with TicketNo 0, such as the records ValidatePlaysafeBarcode writes for remote
        /// tickets, are passed over, so the counter resumes from the newest issued ticket. When
        /// none is found it returns 0 and the next ticket is number 1.
        /// </summary>
        private int GetLastTicketNumber()
        {
            // get the list of all tickets
            string[] ticketTransactionFileNames = Directory.GetFiles(ticketsRoot, "0?????????.xml");
            if (ticketTransactionFileNames.Length > 0)
            {
                Array.Sort(ticketTransactionFileNames);

                // parse the list of transactions backwards to find the last ticket
                for (int i=ticketTransactionFileNames.Length-1;i>=0;i--)
                {
                    string fileName = ticketTransactionFileNames[i];
                    try
                    {
                        TicketTransaction ticketTransaction = LoadTicketTransaction(fileName);
                        if (ticketTransaction.TicketNo > 0)
                        {
                            return ticketTransaction.TicketNo;
                        }
                    }
                    catch
                    {
                        // unreadable files are skipped; they are removed by DeleteOldTicketTransactions
                        continue;
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Returns null for a missing file. Callers that read fields from the result mostly do so
        /// inside try blocks, where a missing file then fails like a corrupt one.
        /// </summary>
        private TicketTransaction LoadTicketTransaction(string fileName)
        {
            // check the file exists
            if (!File.Exists(fileName))
            {
                return null;
            }

            // read the transaction from the file 
            using (StreamReader streamReader = new StreamReader(fileName))
            {
                XmlReaderSettings readerSettings = new XmlReaderSettings();
                // DTDs are rejected and no external resources are resolved while the XML is read.
                readerSettings.DtdProcessing = DtdProcessing.Prohibit;
                readerSettings.XmlResolver = null;
                using (XmlReader xmlReader = XmlReader.Create(streamReader, readerSettings))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(TicketTransaction));
                    TicketTransaction ticketTransaction = (TicketTransaction)serializer.Deserialize(xmlReader);
                    return ticketTransaction;
                }
            }
        }

        public ValidateBarcodeResponse ValidateBarcode(string barcode)
        {
            if (usePlaysafe)
            {
                return ValidatePlaysafeBarcode(barcode);
            }
            else
            {
                return ValidateLocalBarcode(barcode);
            }
        }

        /// <summary>
        /// Only 18-character barcodes that start with 01 are sent to the service. After the service
        /// accepts one, a local record is made to exist, because RedeemPlaysafeBarcode redeems only
        /// what ValidateLocalBarcode accepts, so validation must come before redemption.
        /// </summary>
        public ValidateBarcodeResponse ValidatePlaysafeBarcode(string barcode)
        {
            if (barcode.Length != 18 || !barcode.StartsWith("01"))
            {
                return new ValidateBarcodeResponse() { Success = false, ResultText = "Unsupported Barcode", Amount = 0m, WhenIssued = DateTime.MinValue };
            }

            ValidateBarcodeResponse res = core.PlaysafeGBGTitoService.ValidateTicket(barcode);
            if (!res.Success)
            {
                return res;
            }
            // Find any local ticket, add if necessary
            try
            {
                ValidateBarcodeResponse rx = ValidateLocalBarcode(barcode);
                // When the local lookup fails for any reason, not only Not Found, a new record is
                // written from the service's amount and issue time.
                if (!rx.Success)
                {
                    string validationNo = barcode;
                    if (validationNo != null && validationNo.Length == 18)
                    {
                        // Rebuilds the dashed form, so 011234567890123456 becomes
                        // 01-1234-5678-9012-3456.
                        validationNo = validationNo.Substring(0, 2) + "-" +
                                       validationNo.Substring(2, 4) + "-" +
                                       validationNo.Substring(6, 4) + "-" +
                                       validationNo.Substring(10, 4) + "-" +
                                       validationNo.Substring(14, 4);
                    }

                    // load the transaction
                    TicketTransaction ticketTransaction = new TicketTransaction();
                    // TicketNo 0 keeps this record from seeding the ticket counter in
                    // GetLastTicketNumber.
                    ticketTransaction.TicketNo = 0;
                    ticketTransaction.UnitId = String.Empty;
                    ticketTransaction.Amount = res.Amount;
                    ticketTransaction.WhenIssued = res.WhenIssued;
                    ticketTransaction.IsRedeemed = false; /* assume that the Vallidate =/= Redeemed */
                    ticketTransaction.WhenRedeemed = DateTime.MinValue;
                    ticketTransaction.ValidationNo = validationNo;
                    ticketTransaction.Barcode = barcode;
                    ticketTransaction.ExpiryPeriodInDays = -1;

                    // generate the hash code
                    ticketTransaction.HashCode = GetHashCode(ticketTransaction);

                    // get the new ticket filename
                    int lastTicketTransactionId = GetLastTicketTransactionId();
                    int ticketTransactionId = lastTicketTransactionId + 1;
                    string fname = GetTicketTransactionFilePathName(ticketTransactionId);

                    // write the ticket transaction to disk
                    WriteTicketTransaction(ticketTransaction, fname);
                }
                else
                {
                    LoadTicketTransaction(rx.FileName);
                }
            }
            catch (Exception)
            {
                // Any local file error turns the service's success into a failure, so the caller
                // is not told to go on without a local record.
                return new ValidateBarcodeResponse() { Success = false, ResultText = "Exception", Amount = 0m, WhenIssued = DateTime.MinValue };
            }
            return res;
        }

        /// <summary>
        /// Scans files in the order the directory returns them and answers for the first one whose
        /// barcode matches. It checks the hash, then the redeemed flag, then expiry, in that order.
        /// Unreadable files are skipped, and Not Found carries no file name and a zero amount.
        /// </summary>
        public ValidateBarcodeResponse ValidateLocalBarcode(string barcode)
        {
            // scan through all ticket transactions for a match... if found... return true
            string[] ticketTransactionFileNames = Directory.GetFiles(ticketsRoot, "0?????????.xml");
            foreach (string fileName in ticketTransactionFileNames)
            {
                try
                {
                    TicketTransaction ticketTransaction = LoadTicketTransaction(fileName);
                    if (ticketTransaction.Barcode == barcode)
                    {
                        if (ticketTransaction.HashCode != GetHashCode(ticketTransaction))
                        {
                            return new ValidateBarcodeResponse() { Success = false, Amount = ticketTransaction.Amount, ResultText = "Checksum Failure", FileName = fileName };
                        }
                        if (ticketTransaction.IsRedeemed)
                        {
                            return new ValidateBarcodeResponse() { Success = false, Amount = ticketTransaction.Amount, ResultText = "Already Redeemed", FileName = fileName };
                        }
                        // A ticket issued at noon UTC on day 0 validates until noon on day 30,
                        // whatever its ExpiryPeriodInDays field holds.
                        if (System.DateTime.UtcNow > ticketTransaction.WhenIssued.AddDays(TicketExpiryPeriodInDays))
                        {
                            return new ValidateBarcodeResponse() { Success = false, Amount = ticketTransaction.Amount, ResultText = "Ticket Expired", FileName = fileName };
                        }
                        return new ValidateBarcodeResponse() { Success = true, Amount = ticketTransaction.Amount, ResultText = "OK", FileName = fileName };
                    }
                }
                catch
                {
                    continue;
                }
            }
            return new ValidateBarcodeResponse() { Success = false, ResultText = "Not Found" };
        }

        public RedeemBarcodeResponse RedeemBarcode(string barcode)
        {
            if (usePlaysafe)
            {
                return RedeemPlaysafeBarcode(barcode);
            }
            else
            {
                return RedeemLocalBarcode(barcode);
            }
        }

        /// <summary>
        /// The local record must validate first, then the service confirms payment with the amount
        /// in hundredths. Only after both succeed is the file rewritten as redeemed, and the amount
        /// returned is the service's.
        /// </summary>
        public RedeemBarcodeResponse RedeemPlaysafeBarcode(string barcode)
        {
            ValidateBarcodeResponse val = ValidateLocalBarcode(barcode);
            if (!val.Success)
            {
                return new RedeemBarcodeResponse() { Success = false, ResultText = val.ResultText, Amount = val.Amount };
            }
            RedeemBarcodeResponse redeem = core.PlaysafeGBGTitoService.ValidateTicketComplete(barcode, (int)(val.Amount * 100.0m));
            if (!redeem.Success)
            {
                return new RedeemBarcodeResponse() { Success = false, ResultText = redeem.ResultText, Amount = redeem.Amount };
            }

            // update the file
            try
            {
                TicketTransaction ticketTransaction = LoadTicketTransaction(val.FileName);

                // set the transaction to redeemed
                ticketTransaction.IsRedeemed = true;
                // WhenRedeemed starts the 30-day deletion clock that DeleteOldTicketTransactions
                // checks.
                ticketTransaction.WhenRedeemed = System.DateTime.UtcNow;

                // recalculate the hash code
                ticketTransaction.HashCode = GetHashCode(ticketTransaction);

                // save off the file
                WriteTicketTransaction(ticketTransaction, val.FileName);

                return new RedeemBarcodeResponse() { Success = true, Amount = redeem.Amount, ResultText = "OK" };
            }
            catch
            {
                return new RedeemBarcodeResponse() { Success = false, Amount = 0, ResultText = "Exception" };
            }
        }

        /// <summary>
        /// The same rewrite as the Playsafe path, without the remote step; the amount returned is
        /// the one stored in the file.
        /// </summary>
        public RedeemBarcodeResponse RedeemLocalBarcode(string barcode)
        {
            ValidateBarcodeResponse val = ValidateLocalBarcode(barcode);
            if (!val.Success)
            {
                return new RedeemBarcodeResponse() { Success = val.Success, Amount = val.Amount, ResultText = val.ResultText };
            }

            // update the file
            try
            {
                TicketTransaction ticketTransaction = LoadTicketTransaction(val.FileName);

                // set the transaction to redeemed
                ticketTransaction.IsRedeemed = true;
                ticketTransaction.WhenRedeemed = System.DateTime.UtcNow;

                // recalculate the hash code
                ticketTransaction.HashCode = GetHashCode(ticketTransaction);

                // save off the file
                WriteTicketTransaction(ticketTransaction, val.FileName);

                return new RedeemBarcodeResponse() { Success = true, Amount = val.Amount, ResultText = "OK" };
            }
            catch
            {
                return new RedeemBarcodeResponse() { Success = false, Amount = 0, ResultText = "Exception" };
            }
        }
       
        /// <summary>
        /// Overwrites any file at fileName and omits the XML declaration. The empty namespace entry
        /// stops the serializer from adding its default xsi and xsd namespace declarations.
        /// </summary>
        public void WriteTicketTransaction(TicketTransaction ticketTransaction, string fileName)
        {
            // open a text stream
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.OmitXmlDeclaration = true;
            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
            ns.Add("", "");
            using (XmlWriter writer = XmlWriter.Create(fileName, settings))
            {
                // create a serializer
                XmlSerializer serializer = new XmlSerializer(ticketTransaction.GetType());

                // write out the transaction to the stream
                serializer.Serialize(writer, ticketTransaction, ns);
            }
        }
    }
}
