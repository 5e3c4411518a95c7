/*
 * Reconciles a unit's registration record, a hashed XML file kept both in a working store under
 * VarsRoot and in a backup store under BbmRoot/Backup.Latest, and syncs it with a remote service.
 * InitialiseRegistration loads each copy through LoadRegistrationFile, where a record whose hash
 * does not verify comes back with Hash set to null and is then discarded. It compares the stored
 * hardware serial numbers with the ones the core reports, picks a RegistrationAction, and lets
 * ApplyRegistrationAction set CurrentRegistration and write, restore or rebuild files. Register
 * and ApplyRegistration later copy server-assigned fields into CurrentRegistration, recompute its
 * hash with CalculateHash and rewrite the working file. SerialiseForHeartbeat also reads
 * CurrentRegistration. Most public members read CurrentRegistration, so InitialiseRegistration
 * must run first and must have succeeded.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Management;
using System.Diagnostics;
using Telririx.Unit.Library;
using Telririx.Unit.Shell;
using Telririx.Unit.Shell.Interfaces;
using Telririx.Unit.Shell.Serializers;

namespace Telririx.Unit.Shell
{
    /// <summary>
    /// Holds the single in-memory registration record for the unit, plus the core paths and
    /// identifiers it is checked against.
    /// </summary>
    public class UnitRegistrationManager : Interfaces.IRegistrationManager
    {
        /// <summary>
        /// Key mixed into every hash built by CalculateHash and checked by ValidateHash; changing
        /// it makes every file already on disk fail validation, which then loads as a discarded
        /// record.
        /// </summary>
        private static string HashKey = "HASH_KEY_PLACEHOLDER";
        private readonly Core core;
        private readonly UIF uif;
        private readonly string regFileName;
        /// <summary>
        /// Outcome of comparing the stored copies with the current hardware;
        /// ApplyRegistrationAction maps each value to the record it adopts and the files it writes.
        /// </summary>
        private enum RegistrationAction { None, RestoreFromBbmVars, BackupToBbmVars, CreateNew, Rewrite, BaseboardReplacement }
        public Registration CurrentRegistration { get; private set; }
        /// <summary>
        /// When true, SerialiseForHeartbeat asks for the full record even if WhenChanged is set.
        /// </summary>
        public bool SendData { get; set; }
        private object varsRegistrationLock;
        /// <summary>
        /// Records loaded with any other version are passed through UpgradeRegistration and written
        /// back; ValidateHash knows only null, "1" and "2".
        /// </summary>
        private const string RegistrationFileVersion = "2";

        public UnitRegistrationManager(Core core, UIF uif)
        {
            this.core = core;
            this.uif = uif;
            // Same file name in both stores, both at their root and in the per-software-version
            // fallback folders.
            this.regFileName = "reg.xml";
        }

        public bool IsRegistered
        {
            get
            {
                // CompanyID is compared as a nullable, so a null CompanyID (new or cleared record)
                // reads as not registered; a null CurrentRegistration throws here instead.
                return this.CurrentRegistration.CompanyID > 0;
            }
        }

        /// <summary>
        /// Set to null by Clear together with the registration fields.
        /// </summary>
        public string Reason { get; protected set; }

        /// <summary>
        /// Order matters: the action settles CurrentRegistration, then the serial numbers are
        /// brought up to date, and only then is the backup taken, so the backup module gets the
        /// refreshed record. The backup is skipped after a restore, or an attempted restore, so that
        /// the backed-up data is not overwritten. All failures are only traced, and
        /// CurrentRegistration may then stay null.
        /// </summary>
        public void InitialiseRegistration()
        {
            try
            {
                RegistrationAction registrationAction = RegistrationAction.None;

                // A null result here covers a missing file and a failed hash check alike; a
                // malformed file throws instead, which ends initialisation in the catch below with
                // CurrentRegistration possibly still null.
                Registration varsRegistration = this.LoadVarsRegistration();
                Registration bbmRegistration = null;

                // With a backup store available, both copies take part in the decision, and a
                // restore or backup becomes possible.
                if (core.Paths.BbmRoot != null)
                {
                    bbmRegistration = this.LoadBbmRegistration();
                    registrationAction = this.DetermineRegistrationActionWhenBbmPresent(varsRegistration, bbmRegistration);
                    this.ApplyRegistrationAction(registrationAction, varsRegistration, bbmRegistration);

                    this.EnsureSerialNumbersAreUpToDate();

                    // Also checks the core flag, since RestoreFromBbmVars sets it only when the
                    // restore actually completed, and a restore run elsewhere should equally stop
                    // the backup.
                    if (!core.HasRestoreOperationRun && registrationAction != RegistrationAction.RestoreFromBbmVars)
                    {
                        this.BackupToBbmVars();
                    }
                }
                else
                {
                    // Without a backup store, the only possible outcomes are None, Rewrite and
                    // CreateNew.
                    registrationAction = this.DetermineRegistrationActionWhenBbmNotPresent(varsRegistration);
                    this.ApplyRegistrationAction(registrationAction, varsRegistration, bbmRegistration);

                    this.EnsureSerialNumbersAreUpToDate();
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Exception initialising registration module: " + ex.Message);
            }
        }

        /// <summary>
        /// Copies any changed identifier from the core into CurrentRegistration, then restamps,
        /// rehashes and writes the working file once if anything changed. For example, a new
        /// network card changes MacAddress only, so one field is replaced and one write follows.
        /// Only the working copy is written; the backup copy gets the change through the
        /// BackupToBbmVars call that follows in InitialiseRegistration.
        /// </summary>
        private void EnsureSerialNumbersAreUpToDate()
        {
            bool shouldChange = false;

            if (this.CurrentRegistration.HardwareSerialNumber != core.HardwareSerialNumber)
            {
                this.CurrentRegistration.HardwareSerialNumber = core.HardwareSerialNumber;

                shouldChange = true;
            }

            if (this.CurrentRegistration.MacAddress != core.MacAddress)
            {
                this.CurrentRegistration.MacAddress = core.MacAddress;

                shouldChange = true;
            }

            if (this.CurrentRegistration.VarsSerialNumber != core.VarsSerialNo)
            {
                this.CurrentRegistration.VarsSerialNumber = core.VarsSerialNo;

                shouldChange = true;
            }

            // An empty BBM serial from the core never overwrites a stored one, so a boot without
            // the backup device keeps the last known value.
            if ((this.CurrentRegistration.BbmSerialNumber != core.BbmSerialNo) && (!string.IsNullOrEmpty(core.BbmSerialNo)))
            {
                this.CurrentRegistration.BbmSerialNumber = core.BbmSerialNo;

                shouldChange = true;
            }

            // The hash covers all four identifiers, so it must be recomputed after any of them
            // changes or the file fails validation on the next load.
            if (shouldChange)
            {
                this.CurrentRegistration.WhenChanged = DateTime.Now;
                this.CurrentRegistration.Hash = this.CalculateHash(this.CurrentRegistration);

                this.WriteVarsRegistration(this.CurrentRegistration);
            }
        }

        /// <summary>
        /// Decides which loaded copy becomes CurrentRegistration and performs the writes each
        /// action needs. Any exception thrown here propagates to InitialiseRegistration's catch.
        /// </summary>
        private void ApplyRegistrationAction(RegistrationAction registrationAction, Registration varsRegistration, Registration bbmRegistration)
        {
            switch (registrationAction)
            {
                case RegistrationAction.None:
                    {
                        this.CurrentRegistration = varsRegistration;
                    }
                    break;

                case RegistrationAction.RestoreFromBbmVars:
                    {
                        // The backup copy is adopted before the restore runs, so
                        // CurrentRegistration is valid even if the restore then fails and only
                        // reports an event.
                        this.CurrentRegistration = bbmRegistration;

                        this.RestoreFromBbmVars();
                    }
                    break;

                case RegistrationAction.BackupToBbmVars:
                    {
                        // Only selects the working copy; the backup itself is taken later in
                        // InitialiseRegistration, after the serial numbers are refreshed.
                        this.CurrentRegistration = varsRegistration;
                    }
                    break;

                case RegistrationAction.CreateNew:
                    {
                        // The new record is written straight away, so it exists on disk before
                        // EnsureSerialNumbersAreUpToDate compares against it.
                        this.CurrentRegistration = this.CreateNew();

                        this.WriteVarsRegistration(this.CurrentRegistration);
                    }
                    break;

                case RegistrationAction.Rewrite:
                    {
                        this.CurrentRegistration = varsRegistration;

                        this.Update(varsRegistration);
                    }
                    break;

                case RegistrationAction.BaseboardReplacement:
                    {
                        this.CurrentRegistration = varsRegistration;

                        this.BaseboardReplacement(varsRegistration);
                    }
                    break;

                default:
                    {
                        // Reached only for an enum value that has no case here.
                        throw new Exception(String.Format("Unhandled registration action: {0}", registrationAction));
                    }
            }
        }

        /// <summary>
        /// Tries the root file first, then a copy in a folder named after the current software
        /// version. Because LoadRegistrationFile returns a record with a nulled hash rather than
        /// null, a root file that fails validation does not fall back to the versioned copy; it is
        /// discarded.
        /// </summary>
        private Registration LoadVarsRegistration()
        {
            string registrationFilePath = System.IO.Path.Combine(this.core.Paths.VarsRoot, this.regFileName);
            Registration registration = this.LoadRegistrationFile(registrationFilePath);
            if (registration == null)
            {
                registrationFilePath = System.IO.Path.Combine(this.core.Paths.VarsRoot, core.SoftwareVersion, this.regFileName);
                registration = this.LoadRegistrationFile(registrationFilePath);
            }

            if (registration != null)
            {
                if (registration.Hash == null)
                {
                    Trace.WriteLine("Registration hash is invalid for file: " + registrationFilePath);
                    registration = null;
                }
                else
                {
                    // A verified record of an older version is upgraded and saved to the root
                    // path, so the next load finds it there in the current format.
                    if (registration.Version != RegistrationFileVersion)
                    {
                        this.UpgradeRegistration(registration);

                        this.WriteVarsRegistration(registration);
                    }
                }
            }

            return registration;
        }

        /// <summary>
        /// Mirrors LoadVarsRegistration for the backup store under Backup.Latest, writing upgraded
        /// records back to that store rather than the working one.
        /// </summary>
        private Registration LoadBbmRegistration()
        {
            string registrationFilePath = System.IO.Path.Combine(this.core.Paths.BbmRoot, "Backup.Latest", this.regFileName);
            Registration registration = this.LoadRegistrationFile(registrationFilePath);
            if (registration == null)
            {
                registrationFilePath = System.IO.Path.Combine(this.core.Paths.BbmRoot, "Backup.Latest", core.SoftwareVersion, this.regFileName);
                registration = this.LoadRegistrationFile(registrationFilePath);
            }

            if (registration != null)
            {
                if (registration.Hash == null)
                {
                    Trace.WriteLine("Registration hash is invalid for file: " + registrationFilePath);
                    registration = null;
                }
                else
                {
                    if (registration.Version != RegistrationFileVersion)
                    {
                        this.UpgradeRegistration(registration);

                        this.WriteBbmRegistration(registration);
                    }
                }
            }

            return registration;
        }

        /// <summary>
        /// Takes the hardware serial from the core as the reference. A copy that matches it wins,
        /// and the other copy is rebuilt from it. Example: working copy says "A", backup says "B",
        /// core reports "B", so the backup is restored. If neither copy matches, two copies
        /// agreeing with each other mean the same unit on new hardware (BaseboardReplacement); two
        /// disagreeing copies mean a fresh record.
        /// </summary>
        private RegistrationAction DetermineRegistrationActionWhenBbmPresent(Registration varsRegistration, Registration bbmRegistration)
        {
            if (bbmRegistration == null)
            {
                if (varsRegistration == null)
                {
                    Trace.WriteLine("Need to create or replace both VARS and BBM registrations");
                    return RegistrationAction.CreateNew;
                }
                else
                {
                    if (varsRegistration.HardwareSerialNumber == core.HardwareSerialNumber)
                    {
                        Trace.WriteLine("Need to create or replace BBM registration with VARS registration");
                        return RegistrationAction.BackupToBbmVars;
                    }
                    else
                    {
                        Trace.WriteLine("Need to create or replace both VARS and BBM registrations");
                        return RegistrationAction.CreateNew;
                    }
                }
            }
            else
            {
                if (varsRegistration == null)
                {
                    if (bbmRegistration.HardwareSerialNumber == core.HardwareSerialNumber)
                    {
                        Trace.WriteLine("Need to create or replace VARS registration with BBM registration");
                        return RegistrationAction.RestoreFromBbmVars;
                    }
                    else
                    {
                        Trace.WriteLine("Need to create or replace both VARS and BBM registrations");
                        return RegistrationAction.CreateNew;
                    }
                }
                else
                {
                    if (varsRegistration.HardwareSerialNumber == core.HardwareSerialNumber)
                    {
                        if (bbmRegistration.HardwareSerialNumber == varsRegistration.HardwareSerialNumber)
                        {
                            // Both copies already agree with the hardware, so only the file
                            // version decides whether the working copy needs rewriting.
                            if (varsRegistration.Version == RegistrationFileVersion)
                            {
                                Trace.WriteLine("Everything matches - No action required");
                                return RegistrationAction.None;
                            }
                            else
                            {
                                return RegistrationAction.Rewrite;
                            }
                        }
                        else
                        {
                            Trace.WriteLine("Need to create or replace BBM registration with VARS registration");
                            return RegistrationAction.BackupToBbmVars;
                        }
                    }
                    else
                    {
                        if (bbmRegistration.HardwareSerialNumber == core.HardwareSerialNumber)
                        {
                            Trace.WriteLine("Need to create or replace VARS registration with BBM registration");
                            return RegistrationAction.RestoreFromBbmVars;
                        }
                        else
                        {
                            // Example: both copies say "A" while the core reports "C", so the unit
                            // identity is kept and only the hardware fields are replaced.
                            if (varsRegistration.HardwareSerialNumber != bbmRegistration.HardwareSerialNumber)
                            {
                                Trace.WriteLine("Need to create or replace both VARS and BBM registrations");
                                return RegistrationAction.CreateNew;
                            }
                            else
                            {
                                Trace.WriteLine("Baseboard replacement - update registration with current mac address");
                                return RegistrationAction.BaseboardReplacement;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Without a backup to compare with, a working copy that is missing, fails its hash or
        /// belongs to other hardware is replaced by a brand new record with a new UnitGuid.
        /// </summary>
        private RegistrationAction DetermineRegistrationActionWhenBbmNotPresent(Registration varsRegistration)
        {
            if (varsRegistration == null)
            {
                Trace.WriteLine("Need to create or replace from motherboard");
                return RegistrationAction.CreateNew;
            }
            else
            {
                if (varsRegistration.HardwareSerialNumber == core.HardwareSerialNumber)
                {
                    if (varsRegistration.Version == RegistrationFileVersion)
                    {
                        Trace.WriteLine("Everything matches - No action required");
                        return RegistrationAction.None;
                    }
                    else
                    {
                        return RegistrationAction.Rewrite;
                    }
                }
                else
                {
                    Trace.WriteLine("Need to create or replace from motherboard");
                    return RegistrationAction.CreateNew;
                }
            }
        }

        /// <summary>
        /// Returns a result that starts unsuccessful; every failure, including a missing uif, a
        /// null CurrentRegistration, a missing node or a number that will not parse, ends in the
        /// catch, with the exception message in Information. A null payload, or one without both
        /// top-level nodes, returns the unsuccessful result with Information left unset.
        /// </summary>
        public Interfaces.RegistrationResult Register(string username, string password, string platformID, string terminalReference)
        {
            Interfaces.RegistrationResult registrationResult = new Interfaces.RegistrationResult() { IsSuccessful = false };

            try
            {
                if (this.uif == null)
                {
                    throw new Exception("UIF not instanced");
                }

                XmlNode payload = uif.Register(this.CurrentRegistration.UnitGuid, username, password, platformID, terminalReference);

                if (payload != null)
                {
                    // Absolute XPaths, so both are looked up from the root of the document that
                    // owns payload.
                    XmlNode result = payload.SelectSingleNode("/methodResult");
                    XmlNode methodPayload = payload.SelectSingleNode("/methodPayload");
                    if ((result != null) && (methodPayload != null))
                    {
                        if (result.InnerText.StartsWith("OK"))
                        {
                            // Each child read below must exist: SelectSingleNode returns null for
                            // a missing one, and reading its InnerText throws.
                            XmlNode resultData = methodPayload.SelectSingleNode("Register");
                            if (resultData == null)
                            {
                                throw new Exception("Missing register node.");
                            }

                            registrationResult.Information = "Registered Ok";
                            registrationResult.RegisteredTo = resultData.SelectSingleNode("CompanyName").InnerText;
                            registrationResult.UnitId = int.Parse(resultData.SelectSingleNode("UnitID").InnerText);
                            registrationResult.CompanyId = int.Parse(resultData.SelectSingleNode("CompanyID").InnerText);
                            registrationResult.AssetId = int.Parse(resultData.SelectSingleNode("AssetID").InnerText);
                            registrationResult.AssetNo = resultData.SelectSingleNode("AssetNo").InnerText;
                            registrationResult.WhenRegistered = DateTimeOffset.Parse(resultData.SelectSingleNode("WhenRegistered").InnerText);
                            registrationResult.WhenChanged = DateTimeOffset.Parse(resultData.SelectSingleNode("WhenChanged").InnerText);
                            registrationResult.IsSuccessful = true;

                            // CurrentRegistration is changed only after every field has parsed, so
                            // a malformed reply leaves the stored record as it was.
                            this.CurrentRegistration.UnitID = registrationResult.UnitId;
                            this.CurrentRegistration.CompanyID = registrationResult.CompanyId;
                            this.CurrentRegistration.CompanyName = registrationResult.RegisteredTo;
                            this.CurrentRegistration.AssetID = registrationResult.AssetId;
                            this.CurrentRegistration.AssetNo = registrationResult.AssetNo;
                            this.CurrentRegistration.WhenRegistered = registrationResult.WhenRegistered;
                            this.CurrentRegistration.WhenChanged = registrationResult.WhenChanged;
                            // The hash is rebuilt with the new identity fields so the file
                            // verifies on the next load; only the working copy is written, and the
                            // backup copy changes only through BackupToBbmVars.
                            this.CurrentRegistration.Hash = this.CalculateHash(this.CurrentRegistration);

                            this.WriteVarsRegistration(this.CurrentRegistration);
                        }
                        else
                        {
                            registrationResult.IsSuccessful = false;
                            registrationResult.Information = methodPayload.InnerText;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                registrationResult.Information = ex.Message;
            }

            return registrationResult;
        }

        /// <summary>
        /// Returns null only when the file does not exist. Malformed XML throws from
        /// XmlDocument.Load, and an unreadable record throws below. A record that fails its hash
        /// check is still returned, but with Hash set to null, which the callers treat as invalid.
        /// </summary>
        private Registration LoadRegistrationFile(string filePath)
        {
            if (!File.Exists(filePath))
            {
                return null;
            }

            XmlDocument registrationDocument = new XmlDocument();
            registrationDocument.Load(filePath);

            XmlNode registrationNode = registrationDocument.SelectSingleNode("/Registration");
            Registration registration = RegistrationXmlSerializer.Deserialize(registrationNode);
            if (registration == null)
            {
                throw new Exception("Could not deserialize registration file: " + filePath);
            }

            // ValidateHash works on the raw XML text, not on the parsed values, so the exact
            // stored formatting is what is checked.
            if (!this.ValidateHash(registrationNode, registration))
            {
                registration.Hash = null;
            }

            return registration;
        }

        /// <summary>
        /// Overwrites the target file with the serialized record; no hash is computed here, so
        /// callers must set Hash beforehand.
        /// </summary>
        public void SaveRegistration(Registration registration, string fileName)
        {
            XmlDocument document = RegistrationXmlSerializer.AsXmlDocument(registration);
            document.Save(fileName);
        }

        public string SerialiseForHeartbeat()
        {
            // Sends the full record when it has never been stamped with a change time or when
            // SendData is set.
            bool sendFullData = (this.CurrentRegistration.WhenChanged == null) || (this.SendData);

            return RegistrationXmlSerializer.SerializeForHeartbeat(this.CurrentRegistration, sendFullData);
        }

        /// <summary>
        /// Accepts a registration pushed from outside, and adopts it only if it verifies against
        /// the shared key and names this unit's GUID. Failures are traced and swallowed, leaving
        /// CurrentRegistration and the file unchanged.
        /// </summary>
        public void ApplyRegistration(XmlNode registrationNode)
        {
            try
            {
                Trace.WriteLine("ApplyRegistration: " + registrationNode.OuterXml);

                Registration receivedRegistration = RegistrationXmlSerializer.Deserialize(registrationNode);

                Trace.WriteLine("" + receivedRegistration.UnitGuid);

                // Checked against the received node's text, so a record pushed with an unknown
                // version fails here.
                if (!this.ValidateHash(registrationNode, receivedRegistration))
                {
                    throw new Exception("Registration hash is invalid");
                }

                if (receivedRegistration.UnitGuid != this.CurrentRegistration.UnitGuid)
                {
                    throw new Exception("UnitGuid does not match");
                }

                // Only the server-owned identity and company fields are copied; the local hardware
                // identifiers and UnitGuid stay as they are.
                this.CurrentRegistration.UnitID = receivedRegistration.UnitID;
                this.CurrentRegistration.CompanyID = receivedRegistration.CompanyID;
                this.CurrentRegistration.CompanyName = receivedRegistration.CompanyName;
                this.CurrentRegistration.WhenRegistered = receivedRegistration.WhenRegistered;
                this.CurrentRegistration.AssetID = receivedRegistration.AssetID;
                this.CurrentRegistration.AssetNo = receivedRegistration.AssetNo;
                this.CurrentRegistration.WhenChanged = receivedRegistration.WhenChanged;
                // Rehashed locally because the copied fields feed the hash together with the local
                // hardware fields.
                this.CurrentRegistration.Hash = this.CalculateHash(this.CurrentRegistration);

                this.WriteVarsRegistration(this.CurrentRegistration);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Exception in ApplyRegistration: " + ex.Message);
            }
        }

        /// <summary>
        /// Drops the company and asset assignment so that IsRegistered becomes false; UnitID,
        /// UnitGuid and the hardware fields are left in place.
        /// </summary>
        private void Clear()
        {
            this.CurrentRegistration.WhenRegistered = null;
            this.CurrentRegistration.CompanyID = null;
            this.CurrentRegistration.CompanyName = null;
            this.CurrentRegistration.AssetID = null;
            this.CurrentRegistration.AssetNo = null;
            this.CurrentRegistration.WhenChanged = null;

            this.Reason = null;
        }

        #region BBM STUFF
        /// <summary>
        /// Restores the system from the backup store, then deletes the wallet file under
        /// ShellVarsRoot. Any failure is reported as a boot event rather than thrown, so
        /// initialisation continues with the backup copy already adopted.
        /// </summary>
        private void RestoreFromBbmVars()
        {
            try
            {
                core.RaiseCoreEventWithoutLog(CoreCategory.INFO, CoreSource.BOOT, "Attempting to restore system ... Please wait.");

                SystemMaintenanceService systemMaintenanceService = new SystemMaintenanceService();
                systemMaintenanceService.Restore(this.core.Paths);

                // Set only once Restore has returned without throwing, so a failed restore leaves
                // the flag as it was.
                this.core.HasRestoreOperationRun = true;

                string walletFileName = System.IO.Path.Combine(this.core.Paths.ShellVarsRoot, "wallet.nvr");
                if (System.IO.File.Exists(walletFileName))
                {
                    System.IO.File.Delete(walletFileName);
                }

                core.RaiseCoreEventWithoutLog(CoreCategory.INFO, CoreSource.BOOT, "Restore complete.");
            }
            catch (Exception ex)
            {
                core.RaiseCoreEventWithoutLog(CoreCategory.EXCEPTION, CoreSource.BOOT, "Failed to restore system: " + ex.Message);
            }
        }

        /// <summary>
        /// Takes a system backup and then writes CurrentRegistration into Backup.Latest. A backup
        /// failure is reported as a boot error, and the outer catch covers failures while
        /// reporting.
        /// </summary>
        private void BackupToBbmVars()
        {
            try
            {
                this.core.CreateBootInfo("Performing system backup ... Please wait");

                try
                {
                    SystemMaintenanceService systemMaintenanceService = new SystemMaintenanceService();
                    systemMaintenanceService.Backup(this.core.Paths);

                    // Written after the backup so the backup store holds the current record, with
                    // refreshed serial numbers, rather than whatever copy the backup took.
                    this.WriteBbmRegistration(this.CurrentRegistration);
                }
                catch (Exception ex)
                {
                    this.core.CreateBootError("System backup failed: " + ex.Message);
                }
            }
            catch (Exception ex)
            {
                core.RaiseCoreEventWithoutLog(CoreCategory.EXCEPTION, CoreSource.BOOT, "Failed to backup system: " + ex.Message);
            }
        }
        #endregion

        /// <summary>
        /// Builds a record for this hardware with a new GUID and no unit, company or asset
        /// assignment, so IsRegistered is false until Register or ApplyRegistration fills those in.
        /// WhenChanged starts null, which makes SerialiseForHeartbeat send full data.
        /// </summary>
        private Registration CreateNew()
        {
            Trace.WriteLine("CreateNew");

            Registration registration = new Registration()
            {
                Version = RegistrationFileVersion,
                WhenChanged = null,
                HardwareSerialNumber = core.HardwareSerialNumber,
                MacAddress = core.MacAddress,
                VarsSerialNumber = core.VarsSerialNo,
                BbmSerialNumber = core.BbmSerialNo,
                UnitGuid = Guid.NewGuid().ToString(),
                WhenRegistered = null
            };

            registration.Hash = this.CalculateHash(registration);

            return registration;
        }

        /// <summary>
        /// Marks the working copy with the current version and a new change time, then writes it
        /// with the hash it already carries.
        /// </summary>
        private void Update(Registration varsRegistration)
        {
            Trace.WriteLine("Update");

            varsRegistration.Version = RegistrationFileVersion;
            varsRegistration.WhenChanged = DateTime.Now;


            this.WriteVarsRegistration(varsRegistration);
        }

        /// <summary>
        /// Keeps the unit's identity and registration but adopts the new board's hardware serial
        /// and MAC address, then rehashes and writes only the working copy.
        /// </summary>
        private void BaseboardReplacement(Registration varsRegistration)
        {
            Trace.WriteLine("Baseboard Replacement");

            varsRegistration.WhenChanged = DateTime.Now;
            varsRegistration.HardwareSerialNumber = core.HardwareSerialNumber;
            varsRegistration.MacAddress = core.MacAddress;

            varsRegistration.Hash = this.CalculateHash(varsRegistration);

            this.WriteVarsRegistration(varsRegistration);
        }

        private void WriteVarsRegistration(Registration varsRegistration)
        {
            string registrationFilePath = System.IO.Path.Combine(this.core.Paths.VarsRoot, this.regFileName);
            this.SaveRegistration(varsRegistration, registrationFilePath);
        }

        private void WriteBbmRegistration(Registration bbmRegistration)
        {
            string registrationFilePath = System.IO.Path.Combine(this.core.Paths.BbmRoot, "Backup.Latest", this.regFileName);
            this.SaveRegistration(bbmRegistration, registrationFilePath);
        }

        /// <summary>
        /// Rebuilds the hashed string from the node's raw element text, using the field set of the
        /// record's version, and compares the result with the stored hash. A missing element for
        /// that version makes the indexer return null and throws; an unknown version returns false.
        /// </summary>
        private bool ValidateHash(XmlNode registrationNode, Registration registration)
        {
            StringBuilder dataBuilder = new StringBuilder();
			string hashKey = UnitRegistrationManager.HashKey;

            switch (registration.Version)
            {
                // The oldest format is keyed with the unit id appended to the key, and this case
                // also copies that unit id into UnitGuid as a side effect of validating.
                case null:
                {
                    string unitId = registrationNode["UnitID"].InnerText;

                    dataBuilder.Append(unitId);
                    dataBuilder.Append(registrationNode["CompanyID"].InnerText);
                    dataBuilder.Append(registrationNode["CompanyName"].InnerText);
                    dataBuilder.Append(registrationNode["WhenRegistered"].InnerText);

                    hashKey += "." + unitId;
                    registration.UnitGuid = unitId;
                    break;
                }

                // Version "1" covers fewer fields than version "2": no UnitID and no AssetID.
                case "1":
                {
                    dataBuilder.Append(registrationNode["HardwareSerialNumber"].InnerText);
                    dataBuilder.Append(registrationNode["MacAddress"].InnerText);
                    dataBuilder.Append(registrationNode["VarsSerialNumber"].InnerText);
                    dataBuilder.Append(registrationNode["BbmSerialNumber"].InnerText);
                    dataBuilder.Append(registrationNode["UnitGuid"].InnerText);
                    dataBuilder.Append(registrationNode["CompanyID"].InnerText);
                    dataBuilder.Append(registrationNode["WhenRegistered"].InnerText);
                    dataBuilder.Append(registrationNode["AssetNo"].InnerText);
                    break;
                }

                // Same fields in the same order as CalculateHash, so a record written by this
                // class verifies only if the serializer stores each value as the text
                // CalculateHash appended.
                case "2":
                {
                    dataBuilder.Append(registrationNode["HardwareSerialNumber"].InnerText);
                    dataBuilder.Append(registrationNode["MacAddress"].InnerText);
                    dataBuilder.Append(registrationNode["VarsSerialNumber"].InnerText);
                    dataBuilder.Append(registrationNode["BbmSerialNumber"].InnerText);
                    dataBuilder.Append(registrationNode["UnitID"].InnerText);
                    dataBuilder.Append(registrationNode["UnitGuid"].InnerText);
                    dataBuilder.Append(registrationNode["CompanyID"].InnerText);
                    dataBuilder.Append(registrationNode["WhenRegistered"].InnerText);
                    dataBuilder.Append(registrationNode["AssetID"].InnerText);
                    dataBuilder.Append(registrationNode["AssetNo"].InnerText);
                    break;
                }

                default:
                {
                    return false;
                }
            }

            string hash = Crypt.Hash(dataBuilder.ToString(), hashKey);

            return registration.Hash == hash;
        }


        /// <summary>
        /// Brings a verified older record up to RegistrationFileVersion and rehashes it. Versions
        /// without a case are left unchanged.
        /// </summary>
        private void UpgradeRegistration(Registration registration)
        {
            string registrationVersion = registration.Version;
            switch (registrationVersion)
            {
                case null:
                    {
                        registration.Version = RegistrationFileVersion;
                        // The oldest format carries no hardware identifiers, so all four are taken
                        // from the core.
                        registration.MacAddress = core.MacAddress;
                        registration.HardwareSerialNumber = core.HardwareSerialNumber;
                        registration.VarsSerialNumber = core.VarsSerialNo;
                        registration.BbmSerialNumber = core.BbmSerialNo;

                        registration.Hash = this.CalculateHash(registration);
                        break;
                    }

                case "1":
                    {
                        // Derives the serial from the stored MAC, e.g. "00:11:22:33:44:55" gives
                        // "01-001122334455".
                        string newHardwareSerialNumber = "01-" + registration.MacAddress.Replace(":", "");

                        registration.Version = RegistrationFileVersion;
                        registration.HardwareSerialNumber = newHardwareSerialNumber;

                        registration.Hash = this.CalculateHash(registration);
                        break;
                    }
            }
        }

        /// <summary>
        /// Concatenates the ten fields in a fixed order and hashes them with the shared key. Null
        /// fields append nothing, so a null field and an empty one give the same input.
        /// </summary>
        private string CalculateHash(Registration registration)
        {
            StringBuilder dataBuilder = new StringBuilder();
            string hashKey = UnitRegistrationManager.HashKey;

            dataBuilder.Append(registration.HardwareSerialNumber);
            dataBuilder.Append(registration.MacAddress);
            dataBuilder.Append(registration.VarsSerialNumber);
            dataBuilder.Append(registration.BbmSerialNumber);
            dataBuilder.Append(registration.UnitID);
            dataBuilder.Append(registration.UnitGuid);
            dataBuilder.Append(registration.CompanyID);
            // Round-trip "O" format, so the text is the same each time for the same timestamp and
            // offset.
            dataBuilder.Append(registration.WhenRegistered.HasValue ? registration.WhenRegistered.Value.ToString("O") : null);
            dataBuilder.Append(registration.AssetID);
            dataBuilder.Append(registration.AssetNo);

            string hash = Crypt.Hash(dataBuilder.ToString(), hashKey);

            return hash;
        }

        /// <summary>
        /// Builds the same "01-" plus colon-free MAC form as the version "1" upgrade, e.g.
        /// "AA:BB:CC:DD:EE:FF" gives "01-AABBCCDDEEFF".
        /// </summary>
        private string MakeHardwareSerialNumber(string macAddress)
        {
            string hardwareSerialNumber = "01-" + macAddress.Replace(":", "");

            return hardwareSerialNumber;
        }
    }
}
