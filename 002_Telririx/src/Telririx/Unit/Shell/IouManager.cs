/*
 * Keeps one IOU record as iou.xml in the shell vars folder, protected by a salted hash over its
 * fields. CreateIou writes a fresh unsettled record. The read paths accept it only if it parses,
 * its version matches and the hash rebuilt from the XML text equals the stored hash.
 * SettleCurrentIou stamps the settlement, re-hashes, rewrites the file, moves it to
 * iou-settled.xml and, for a recredit, pays the amount back through the wallet. Editing any hashed
 * field in the file makes the record read as absent.
 */
using System;
using System.IO;
using System.Xml;
using System.Text;

using Telririx.Unit.Library;
using Telririx.Unit.Shell.Interfaces;
using Telririx.Unit.Shell.Serializers;

namespace Telririx.Unit.Shell
{
    public class IouManager
    {
        /// <summary>
        /// Only this version passes ValidateHash, so files with any other version are ignored.
        /// </summary>
        private const string IouFileVersion = "1";
        private const string HashSalt = "HASH_SALT_PLACEHOLDER";
        private const string IouFileName = "iou.xml";
        private readonly Core core;

        public IouManager(Core core)
        {
            this.core = core;
        }

        /// <summary>
        /// True only when a readable, hash-valid IOU exists and has no settlement time.
        /// </summary>
        public bool IsUnsettledIouPending()
        {
            Iou iou = GetUnsettledIou();
            if (iou == null) return false;
            if (iou.WhenSettled != null) return false;
            return true;
        }

        public Iou GetUnsettledIou()
        {
            string pathName = Path.Combine(core.Paths.ShellVarsRoot, IouFileName);
            Iou iou = ReadIou(pathName);
            if (iou == null) return (null);
            if (iou.WhenSettled != null) return (null);
            return (iou);
        }

        /// <summary>
        /// If ReadIou gives null (missing, unreadable or failing its hash), nothing is done and the
        /// file stays in place.
        /// </summary>
        public void SettleCurrentIou(SettlementType settlementType)
        {
            string pathName = Path.Combine(core.Paths.ShellVarsRoot, IouFileName);
            Iou iou = ReadIou(pathName);
            if (iou == null) return;

            // archive it
            // filename will be iou-settled.xml - if it exists overwrite it
            string archivePathName = Path.Combine(core.Paths.ShellVarsRoot, "iou-settled.xml");
            // An unsettled record is amended here. Otherwise it is taken to be already settled and
            // only archived.
            if (iou.WhenSettled == null && iou.SettlementType == SettlementType.None && iou.SettledAmount == 0)
            {
                // amend the iou
                iou.WhenSettled = DateTime.Now;
                iou.SettlementType = settlementType;
                iou.SettledAmount = iou.Amount;
                // Recomputed after amending the fields so the rewritten file still validates.
                iou.Hash = CalculateHash(iou);

                // write back
                WriteIou(iou, pathName);

                // Deleted first because File.Move does not overwrite an existing target.
                if (File.Exists(archivePathName)) File.Delete(archivePathName);
                File.Move(pathName, archivePathName);

                // if the session is recreditable, credit it back to the player's account 
                if (settlementType == SettlementType.Recredit)
                {
                    // The wallet is opened, credited and closed in that order around the recredit.
                    core.Wallet.Open(false);
                    core.Wallet.RecreditIou(iou);
                    core.Wallet.Close();
                }
            }
            else
            {
                // move the file to the archive file without settling it
                // it is assumed that the IOU has already been amended
                File.Move(pathName, archivePathName);
            }
        }

        /// <summary>
        /// Replaces any existing iou.xml, whether or not it was settled.
        /// </summary>
        public void CreateIou(string transactionGuid, MoneyType moneyType, int amount)
        {
            Iou iou = new Iou();
            iou.Version = IouFileVersion;
            iou.WhenCreated = DateTime.Now;
            iou.UnitGuid = core.UnitId;
            iou.TransactionGuid = transactionGuid;
            iou.MoneyType = moneyType;
            iou.Amount = amount;
            iou.WhenSettled = null;
            iou.SettlementType = SettlementType.None;
            iou.SettledAmount = 0;
            iou.Hash = CalculateHash(iou);
            string pathName = Path.Combine(core.Paths.ShellVarsRoot, IouFileName);
            WriteIou(iou, pathName);
        }

        #region -- IOU I/O --------------------------------------------------------------

        private void WriteIou(Iou iou, string pathName)
        {
            if (File.Exists(pathName)) File.Delete(pathName);
            IouXmlSerializer.Serialize(iou).Save(pathName);
        }

        /// <summary>
        /// Returns null for a missing file, a parse or hash failure, or any exception. Exceptions
        /// are logged to the trace.
        /// </summary>
        private Iou ReadIou(string pathName)
        {
            if (!File.Exists(pathName))
            {
                return (null);
            }

            try
            {
                XmlDocument iouDocument = new XmlDocument();
                iouDocument.Load(pathName);

                XmlNode iouNode = iouDocument.SelectSingleNode("/Iou");

                Iou iou = IouXmlSerializer.Deserialize(iouNode);
                if (iou == null) throw new Exception("Could not deserialize IOU file: " + pathName);

                if (!ValidateHash(iouNode, iou))
                {
                    return (null);
                }

                return (iou);
            }
            catch (Exception x)
            {
                System.Diagnostics.Trace.WriteLine("Could not deserialise IOU: " + x.Message);
                return null;
            }
        }

        #endregion

        #region -- Hash Code ------------------------------------------------------------

        /// <summary>
        /// The fields must be appended in the same order as in ValidateHash, and each must format
        /// exactly as the serializer writes it. Dates use the round-trip "O" format, and a null
        /// settlement time adds nothing.
        /// </summary>
        private string CalculateHash(Iou iou)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(iou.WhenCreated.ToString("O"));
            sb.Append(iou.UnitGuid);
            sb.Append(iou.TransactionGuid);
            sb.Append(iou.MoneyType.ToString());
            sb.Append(iou.Amount.ToString());
            sb.Append(iou.WhenSettled == null ? null : iou.WhenSettled.GetValueOrDefault().ToString("O"));
            sb.Append(iou.SettlementType.ToString());
            sb.Append(iou.SettledAmount.ToString());
            return Telririx.Unit.Library.Crypt.Hash(sb.ToString(), HashSalt);
        }

        /// <summary>
        /// Rebuilds the hashed string from the raw XML text: WhenCreated comes from an attribute
        /// and the rest from child elements. A missing element throws, which ReadIou turns into
        /// null.
        /// </summary>
        private bool ValidateHash(XmlNode iouNode, Iou iou)
        {
            StringBuilder sb = new StringBuilder();
            string salty = HashSalt;
            if (iou.Version == IouFileVersion)
            {
                sb.Append(iouNode.Attributes["WhenCreated"].InnerText);
                sb.Append(iouNode["UnitGuid"].InnerText);
                sb.Append(iouNode["TransactionGuid"].InnerText);
                sb.Append(iouNode["MoneyType"].InnerText);
                sb.Append(iouNode["Amount"].InnerText);
                sb.Append(iouNode["WhenSettled"].InnerText);
                sb.Append(iouNode["SettlementType"].InnerText);
                sb.Append(iouNode["SettledAmount"].InnerText);
            }            
            else
            {
                return false;
            }
            string hash = Telririx.Unit.Library.Crypt.Hash(sb.ToString(), salty);
            return iou.Hash == hash;
        }

        #endregion
    }
}
