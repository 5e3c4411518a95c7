/*
 * Keeps a time-limited license on a smartcard. It reads a header block, a write-once block and two
 * copies of a read/write block, checks the card against the caller's application, edition and
 * company, deducts elapsed time and writes the updated copy back. Init must run first: it creates
 * the lock object that ReadLicense and WhenExpires take and sets the first-load flag, and locking
 * on the null field before then throws, which LoadLicense reports as status -1. LoadLicense drives
 * ReadLicense and records the outcome in StatusCode and StatusText, which Validate later rechecks
 * against the clock through WhenExpires. Format writes default contents to the blocks.
 */
using System;
using System.Runtime.InteropServices;
using Telririx.Unit.Smartcard;
using Telririx.Unit.Shell;
using Telririx.Unit.Smartcard.Models;

namespace Telririx.Unit.Shell
{
    public class SmartcardManager
    {
        [Serializable]
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct OpenBlock
        {
            public string DaysRemaining;
            public string LastAccess;
            public string RequireSignUp;
            public string CardVersion;
            public string CardIdentification;
        }

        private const bool useBackup = true;
        private int rwBlock;  //1 or 2: specifies which block is written back by LoadLicense
        /// <summary>
        /// Guards the cached card blocks; created in Init, so it is null until Init has run.
        /// </summary>
        private object ReadLock;

        private Telririx.Unit.Smartcard.Smartcard smartcard;

        /// <summary>
        /// 0 after Init, 1 after a successful LoadLicense, -1 after any failure or once the license
        /// is seen to have expired.
        /// </summary>
        public int StatusCode { get; protected set; }
        public string StatusText { get; protected set; }
        /// <summary>
        /// True from Init until the first LoadLicense that gets past all the checks, so the
        /// off-time deduction is skipped only on that first load.
        /// </summary>
        private bool firstLoad;
        private bool cardPresent;

        private Telririx.Unit.Smartcard.Models.OH_HD openhubHeader;
        private Telririx.Unit.Smartcard.Models.HW1_WO openhubWO;
        /// <summary>
        /// The copy chosen by ReadLicense; it is the same object as openhubRW1 or openhubRW2, so
        /// edits made through it also show through that field.
        /// </summary>
        private Telririx.Unit.Smartcard.Models.HW1_RW openhubRW;
        /// <summary>
        /// Copies read from the blocks at offsets 96 and 126 respectively; either one is null when
        /// its read failed.
        /// </summary>
        private Telririx.Unit.Smartcard.Models.HW1_RW openhubRW1;
        private Telririx.Unit.Smartcard.Models.HW1_RW openhubRW2;

        /// <summary>
        /// Creates the card object only on the first call, so repeated calls keep the same reader;
        /// every call resets the lock, the first-load flag and the status. The result reports
        /// whether any reader was found.
        /// </summary>
        public bool Init()
        {
            ReadLock = new Object();

            firstLoad = true;

            StatusCode = 0;
            StatusText = "Unknown";

            if (smartcard == null)
            {
                smartcard = new Telririx.Unit.Smartcard.Smartcard();
                smartcard.CardInit();
            }

            return (smartcard.NumOfReaders > 0);
        }

        /// <summary>
        /// Depends only on the card object having a reader name; false before Init.
        /// </summary>
        public bool ReaderPresent
        {
            get
            {
                if (smartcard == null) return false;
                return (smartcard.ReaderName != null);
            }
        }

        public string ReaderName
        {
            get
            {
                if (smartcard == null) return null;
                return smartcard.ReaderName;
            }
        }

        /// <summary>
        /// Compares the whole status with 2, while LoadLicense tests only bit 2, so a status with
        /// other bits also set counts as a card there but not here.
        /// </summary>
        public bool CardPresent
        {
            get
            {
                if (smartcard == null) return false;
                return (smartcard.CardStatus() == 2);
            }
        }


        /// <summary>
        /// Reads the license from the smartcard, deducts used time and writes it back.
        /// </summary>
        /// <param name="applicationID"></param>
        /// <param name="licenseTypeID"></param>
        /// <param name="editionID"></param>
        /// <param name="companyID"></param>
        /// <param name="cabinetID"></param>
        /// <param name="scCode"></param>
        public void LoadLicense(string applicationID, ref string licenseTypeID, string editionID, int companyID, short cabinetID, string scCode)
        {
            // Each failure below is thrown as an Exception whose message becomes StatusText with
            // StatusCode -1, so callers read the outcome from those properties rather than from an
            // exception.
            try
            {
                //No Card Connect
                if (smartcard == null)
                {
                    // Reached when Init was never called or when the no-card branch below dropped
                    // the object, so a later call can recover on its own.
                    smartcard = new Telririx.Unit.Smartcard.Smartcard();
                    if (smartcard.CardInit() != 0)
                    {
                        throw new Exception("Failed to initialise card reader");
                    }
                }

                //Connect
                if (!smartcard.Connected)
                {
                    smartcard.CardConnect();
                    if (!smartcard.Connected)
                    {
                        throw new Exception("Failed to connect");
                    }
                }

                //No Card Inserted
                cardPresent = ((smartcard.CardStatus() & 2) != 0);
                // The card is disconnected and the object dropped, so the next call starts again
                // from a fresh CardInit.
                if (!cardPresent)
                {
                    //Disconnect
                    smartcard.CardDisconnect();
                    smartcard = null;
                    throw new Exception("No card present");
                }
                
                //Read Card Error
                if (!ReadLicense())
                {
                    throw new Exception("Unable to read card ... missing or corrupt card");
                }

                //Mismatch Errors
                licenseTypeID = openhubWO.LicenseTypeID;
                // licenseTypeID has already been copied from the card, so the caller receives the
                // card's type even when one of these mismatch checks fails.
                if (openhubHeader.ApplicationCode != applicationID)
                {
                    throw new Exception("Application Code Mismatch");
                }
                // Edition and company only have to match when the card's flags make it exclusive
                // to them; otherwise any value passes.
                if (openhubWO.IsExclusiveToEdition && (openhubWO.EditionID != editionID))
                {
                    throw new Exception("Edition Mismatch");
                }
                if (openhubWO.IsExclusiveToCompany && (openhubWO.CompanyID != companyID))
                {
                    throw new Exception("Company Mismatch");
                }
                // A UTC time before this fixed cutoff is treated as a failed cabinet clock, and
                // nothing is deducted or written.
                if (DateTime.UtcNow < new DateTime(2011, 1, 1))
                {
                    //The cabinet clock failure
                    throw new Exception("Clock failure");
                }

                //Read/Write Logic
                DateTime utc = DateTime.UtcNow;  //don't call system clock more than once

                // A card that has not started is started now: its full Duration becomes the
                // remaining seconds and LastAccess is set to now, so the off-time below works out
                // to zero.
                if (!openhubRW.HasStarted)
                {
                    openhubRW.WhenStarted = utc;
                    openhubRW.SecondsRemaining = openhubWO.Duration;
                    openhubRW.LastAccess = utc;
                }

                // A clock earlier than the last recorded access costs a flat day, clamped at zero,
                // e.g. 100000 seconds left becomes 13600. Resetting LastAccess to now also makes
                // the off-time below zero.
                if (utc < openhubRW.LastAccess)
                {
                    //Card is used and clock rolls back
                    openhubRW.SecondsRemaining -= 24 * 60 * 60;
                    openhubRW.SecondsUsed += 24 * 60 * 60;

                    if (openhubRW.SecondsRemaining < 0)
                    {
                        openhubRW.SecondsRemaining = 0;
                    }
                    openhubRW.LastAccess = utc;
                }

                //skip on the first load unless off time is included
                if (!firstLoad || openhubWO.IncludeOfftime)
                {
                    // Time since the last recorded access, charged as off time. Example: 30 hours
                    // offline gives 108000 seconds, which is capped to 86400 below; with only
                    // 50000 seconds left, just 50000 is charged, leaving 0.
                    TimeSpan offTime = utc - openhubRW.LastAccess;
                    //Convert seconds to int, clamped to its range
                    double offTimeSeconds = offTime.TotalSeconds;
                    int offTimeRaw = 0;
                    // Clamping before the cast keeps a span beyond int range from overflowing in
                    // the conversion.
                    if (offTimeSeconds > int.MaxValue)
                    {
                        offTimeRaw = int.MaxValue;
                    }
                    else if (offTimeSeconds < int.MinValue)
                    {
                        offTimeRaw = int.MinValue;
                    }
                    else
                    {
                        offTimeRaw = (int)offTimeSeconds;
                    }
                
                    //limit off time to positive max 1 day
                    int offTimeLimited = 0;               
                    // Zero or negative spans are charged nothing. A positive span is capped at one
                    // day and then at what is left, so SecondsRemaining never drops below zero
                    // here.
                    if (offTimeRaw > 0)
                    {
                        if (offTimeRaw > 24 * 60 * 60)
                        {
                            offTimeRaw = 24 * 60 * 60;
                        }
                        if (openhubRW.SecondsRemaining >= offTimeRaw)
                        {
                            offTimeLimited = offTimeRaw;
                        }
                        else
                        {
                            offTimeLimited = openhubRW.SecondsRemaining;
                        }
                    }

                    if (offTimeLimited > 0)
                    {
                        openhubRW.SecondsRemaining -= offTimeLimited;
                        openhubRW.SecondsUsed += offTimeLimited;
                    }
                }

                firstLoad = false;
                openhubRW.LastAccess = utc;
                // Bumped on every write; ReadLicense compares this count to choose the newer of
                // the two copies.
                openhubRW.SecondsLost += 1;  //counter

                // The PIN must be submitted before either CardWrite below.
                smartcard.SubmitPin(HWPinCode);
                // When scCode is given, its first three characters replace the card's license
                // type. A shorter string makes Substring throw, which ends as status -1 before the
                // time block is written. The write-once block is rewritten only when the type
                // actually changes.
                if (scCode != null)
                {
                    string newLicenseTypeID = scCode.Substring(0, 3);
                    if (openhubWO.LicenseTypeID != newLicenseTypeID)
                    {
                        openhubWO.LicenseTypeID = newLicenseTypeID;
                        smartcard.CardWrite(48, openhubWO.ToBytes());
                        licenseTypeID = openhubWO.LicenseTypeID;
                    }
                }

                // Writes to the copy ReadLicense did not choose, leaving the block just read
                // intact: rwBlock 1 targets offset 96 and rwBlock 2 targets offset 126.
                if (rwBlock == 1)
                {
                    smartcard.CardWrite(96, openhubRW.ToBytes());
                }
                else if (rwBlock == 2)
                {
                    smartcard.CardWrite(126, openhubRW.ToBytes());
                }
                else
                {
                    throw new Exception("No write block specified");
                }

                // Uses a fresh clock reading rather than utc. Example: 2.5 days left gives
                // StatusCode 1 and "2.50 days left"; more than 90 days gives just "OK"; 0.5 days
                // gives "12.00 hours left".
                TimeSpan remaining = WhenExpires() - DateTime.UtcNow;
                if (remaining.TotalSeconds <= 0)
                {
                    StatusCode = -1;
                    StatusText = "Expired";
                }
                else
                {
                    StatusCode = 1;
                    if (remaining.TotalDays > 90)
                    {
                        StatusText = "OK";
                    }
                    else if (remaining.TotalDays >= 1)
                    {
                        StatusText = string.Format("{0:F2} days left", remaining.TotalDays);
                    }
                    else if (remaining.TotalHours >= 1)
                    {
                        StatusText = string.Format("{0:F2} hours left", remaining.TotalHours);
                    }
                    else if (remaining.TotalMinutes >= 1)
                    {
                        StatusText = string.Format("{0:F2} minutes left", remaining.TotalMinutes);
                    }
                    else
                    {
                        StatusText = string.Format("{0:F2} seconds left", remaining.TotalSeconds);
                    }
                }
            }
            catch (Exception e)
            {
                StatusCode = -1;
                StatusText = e.Message;
            }
        }


        /// <summary>
        /// Null until a license has been read; ReadLicense also clears it at the start of each
        /// read.
        /// </summary>
        public string Edition
        {
            get
            {
                if (openhubWO == null) return null;
                return openhubWO.EditionID;
            }
        }

        /// <summary>
        /// Returns 0 when no license is loaded, the card's CabinetID when the card is exclusive to
        /// a cabinet, and -1 when it is not.
        /// </summary>
        public short ExclusiveToCabinet()
        {
            if (openhubWO == null)
            {
                return 0;
            }
            if (openhubWO.IsExclusiveToCabinet)
            {
                return openhubWO.CabinetID;
            }
            return -1;
        }

        /// <summary>
        /// Sent through SubmitPin before LoadLicense and Format write to the card.
        /// </summary>
        private byte[] HWPinCode = new byte[] { 0x00, 0x00, 0x00 };


        /// <summary>
        /// Expiry is LastAccess plus SecondsRemaining, e.g. a last access at 10:00 with 3600
        /// seconds left expires at 11:00. Returns DateTime.MinValue when no read/write block is
        /// loaded, which Validate treats as already expired.
        /// </summary>
        public DateTime WhenExpires()
        {
            lock (ReadLock)
            {
                if (openhubRW == null) return DateTime.MinValue;
                return openhubRW.LastAccess.AddSeconds(openhubRW.SecondsRemaining);
            }
        }

        /// <summary>
        /// Passes only after a successful LoadLicense has set StatusCode to 1. It then rechecks the
        /// clock, so a license that ran out since loading flips the status to -1.
        /// </summary>
        public bool Validate()
        {
            if (StatusCode <= 0)
            {
                return false;
            }
            if (DateTime.UtcNow >= WhenExpires())
            {
                StatusCode = -1;
                StatusText = "Smartcard Expired";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the header (16 bytes at 32), the write-once block (48 bytes at 48) and both
        /// 30-byte read/write copies at 96 and 126. All cached blocks and rwBlock are cleared
        /// first, so a failure leaves nothing stale behind. Each copy is read in its own try, so
        /// one bad copy does not stop the other. Returns true only when a copy was chosen; a header
        /// or write-once read that throws or yields null gives false.
        /// </summary>
        private bool ReadLicense()
        {
            bool result = false;
            byte[] data = null;
            byte[] data2 = null;

            lock (ReadLock)
            {
                openhubHeader = null;
                openhubWO = null;
                openhubRW = null;
                openhubRW1 = null;
                openhubRW2 = null;
                rwBlock = 0;

                try
                {
                    smartcard.CardRead(32, 16, out data);
                    if (data != null)
                    {
                        openhubHeader = new Telririx.Unit.Smartcard.Models.OH_HD(data);

                        smartcard.CardRead(48, 48, out data);
                        if (data != null)
                        {
                            openhubWO = new Telririx.Unit.Smartcard.Models.HW1_WO(data);

                            rwBlock = 0;
                            try
                            {
                                smartcard.CardRead(96, 30, out data);
                                if (data != null)
                                {
                                    openhubRW1 = new Telririx.Unit.Smartcard.Models.HW1_RW(data);
                                }
                            }
                            catch (Exception)
                            {
                                //ignore: readAttempt 1 failed
                            }

                            try
                            {
                                smartcard.CardRead(126, 30, out data2);
                                if (data2 != null)
                                {
                                    openhubRW2 = new Telririx.Unit.Smartcard.Models.HW1_RW(data2);
                                }
                            }
                            catch (Exception)
                            {
                                //ignore: readAttempt 2 failed
                            }

                            // rwBlock names the block to write next, which is the one not chosen:
                            // choosing the copy from 96 sets 2, and choosing the copy from 126
                            // sets 1. If both reads fail, rwBlock stays 0 and the result is false.
                            if (openhubRW1 == null)
                            {
                                //1 failed, try 2
                                if (openhubRW2 != null)
                                {
                                    openhubRW = openhubRW2;
                                    rwBlock = 1;
                                }
                            }
                            else if (openhubRW2 == null)
                            {
                                //2 failed try 1
                                openhubRW = openhubRW1;
                                rwBlock = 2;
                            }
                            else
                            {
                                //1 and 2 succeeded - take the one 
                                //with the highest write count
                                if (openhubRW1.SecondsLost >= openhubRW2.SecondsLost)
                                {
                                    // Ties go to the copy at 96. Example: counts 7 and 8 choose
                                    // the copy at 126, and the next write goes to 96.
                                    openhubRW = openhubRW1;
                                    rwBlock = 2;
                                }
                                else
                                {
                                    openhubRW = openhubRW2;
                                    rwBlock = 1;
                                }
                            }

                            result = (rwBlock > 0);
                        }
                    }
                }
                catch (Exception)
                {
                    result = false;
                }

                if (data != null)
                {
                    data = null;
                }
            }

            return result;
        }

        //format the card with default values if required
        public bool Format()
        {
            // Submits the PIN, then writes the default header, the write-once block and only the
            // first read/write block at 96. Returns false when there is no card object or any step
            // throws; writes made before the failing step stay on the card.
            bool formatted = false;
            if (smartcard != null)
            {
                try
                {
                    smartcard.SubmitPin(HWPinCode);
                    Telririx.Unit.Smartcard.Models.OH_HD openhubHDTemp = new Telririx.Unit.Smartcard.Models.OH_HD();
                    openhubHDTemp.IssuerCode = "FS";
                    openhubHDTemp.ApplicationCode = "HW";
                    openhubHDTemp.ApplicationVersion = 1;
                    openhubHDTemp.SmartcardID = 0x00000001;
                    smartcard.CardWrite(32, openhubHDTemp.ToBytes());

                    //write default value to write-once data section
                    Telririx.Unit.Smartcard.Models.HW1_WO openhubWOTemp = new
                        Telririx.Unit.Smartcard.Models.HW1_WO();
                    openhubWOTemp.WhenCreated = DateTime.UtcNow;
                    openhubWOTemp.Duration = 120;
                    openhubWOTemp.CompanyID = 1;
                    openhubWOTemp.CabinetID = 0;
                    openhubWOTemp.EditionID = "";
                    openhubWOTemp.LicenseFlags = 0;
                    openhubWOTemp.FeatureFlags = 0;
                    smartcard.CardWrite(48, openhubWOTemp.ToBytes());

                    //write default values to external write data section
                    Telririx.Unit.Smartcard.Models.HW1_RW openhubRWTemp = new
                        Telririx.Unit.Smartcard.Models.HW1_RW();
                    // These defaults leave 30 seconds remaining with a LastAccess of now.
                    openhubRWTemp.WhenStarted = System.DateTime.MinValue;
                    openhubRWTemp.SecondsRemaining = 30;
                    openhubRWTemp.SecondsUsed = 0;
                    openhubRWTemp.SecondsLost = 0;
                    openhubRWTemp.LastAccess = System.DateTime.UtcNow;
                    smartcard.CardWrite(96, openhubRWTemp.ToBytes());

                    formatted = true;
                }
                catch (Exception)
                {
                    formatted = false;
                }
            }

            return formatted;
        }
    }
}
