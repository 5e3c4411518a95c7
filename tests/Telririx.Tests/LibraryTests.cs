/*
 * Round-trips data through the library's serializers and helpers, then checks the result against
 * what the shell's own checks need. A meter-shaped struct goes through RawSerialize and
 * RawDeserialize. Registrations and IOUs go through their XML serializers, and their hashes are
 * rebuilt from the reloaded XML the way the validators rebuild them. The remaining tests check the
 * folder layout from Paths and password zips unpacked through ZipUtil. Every XML document is
 * turned into text and parsed again before reading, and temporary folders get a unique name and
 * are deleted in finally blocks.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using ICSharpCode.SharpZipLib.Zip;
using Telririx.Unit.Library;
using Telririx.Unit.Shell.Interfaces;
using Telririx.Unit.Shell.Serializers;
using Xunit;

namespace Telririx.Tests
{
    public class LibraryTests
    {
        /// <summary>
        /// The same key is passed to Crypt.Hash when building a hash and when checking it, so only
        /// agreement between the two sides matters.
        /// </summary>
        private const string TestKey = "test-key";

        /// <summary>
        /// Pack = 1 leaves no padding between the DateTime and the long, unlike Blob, which keeps
        /// the default layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct Term
        {
            public DateTime StartUTC;
            public long CashIn;
        }

        /// <summary>
        /// Shaped like Blackbox's BBBlob: default layout, dates, nested packed terms, a
        /// ByValArray of longs and a ByValTStr.
        /// </summary>
        private struct Blob
        {
            public long Ticks;
            public DateTime StartUTC;
            public Term Ever;
            public int MeterUID;
            /// <summary>
            /// SizeConst 6 fixes the marshalled array at six slots, which the six values assigned
            /// below fill exactly.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6, ArraySubType = UnmanagedType.Bool)]
            public long[] CashStoreCount;
            public DateTime LastWinUTC;
            /// <summary>
            /// ByValTStr stores the string inline in 101 characters, one of which holds the
            /// terminator, so up to 100 characters can round-trip.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 101)]
            public string LastWinFrom;
            public short CAAcceptLogCount;
            public long NAAcceptLog;
        }

        [Fact]
        public void AMeterBlobWithDatesReadsBackAsItWasWritten()
        {
            Blob blob = new Blob();
            blob.Ticks = 637000000000000001;
            // A leap day with AddTicks(1234567) adds sub-second ticks, so any rounding of dates
            // would show up.
            blob.StartUTC = new DateTime(2020, 2, 29, 23, 59, 59, DateTimeKind.Utc).AddTicks(1234567);
            // Equality ignores DateTimeKind, so for this Local date only the ticks are checked.
            // StartUTC's Utc kind is asserted separately.
            blob.Ever.StartUTC = new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Local);
            blob.Ever.CashIn = -5;
            blob.MeterUID = 77;
            blob.CashStoreCount = new long[] { 1, 2, 3, 4, 5, long.MaxValue };
            // DateTime.MaxValue and the extreme long values test the edges of each field's range.
            blob.LastWinUTC = DateTime.MaxValue;
            blob.LastWinFrom = "Game42";
            blob.CAAcceptLogCount = 3;
            blob.NAAcceptLog = long.MinValue;

            byte[] bytes = Serialization.RawSerialize(blob);
            Blob back = (Blob)Serialization.RawDeserialize(bytes, 0, typeof(Blob));

            // The output length must equal the marshalled size of Blob, which is what
            // RawDeserialize reads back from offset 0.
            Assert.Equal(Marshal.SizeOf(typeof(Blob)), bytes.Length);
            Assert.Equal(blob.StartUTC, back.StartUTC);
            Assert.Equal(DateTimeKind.Utc, back.StartUTC.Kind);
            Assert.Equal(blob.Ever.StartUTC, back.Ever.StartUTC);
            Assert.Equal(DateTime.MaxValue, back.LastWinUTC);
            Assert.Equal(blob.CashStoreCount, back.CashStoreCount);
            Assert.Equal("Game42", back.LastWinFrom);
            // Serializing the read-back struct must give identical bytes, so nothing in the layout
            // depends on how the struct was filled.
            Assert.Equal(bytes, Serialization.RawSerialize(back));
        }

        [Fact]
        public void ARegistrationStillPassesItsHashCheckAfterTheSerializer()
        {
            Registration registration = new Registration
            {
                Version = "2",
                HardwareSerialNumber = "01-001A2B3C4D5E",
                MacAddress = "00:1A:2B:3C:4D:5E",
                VarsSerialNumber = "1A2B3C4D",
                UnitGuid = Guid.NewGuid().ToString(),
                UnitID = 12,
                CompanyID = 3,
                CompanyName = "Arcade & Co <North>",
                WhenRegistered = new DateTimeOffset(2021, 6, 1, 10, 30, 0, TimeSpan.FromHours(1)).AddTicks(42),
                AssetNo = "A-7"
            };
            // As UnitRegistrationManager.CalculateHash does it.
            registration.Hash = Crypt.Hash(registration.HardwareSerialNumber + registration.MacAddress + registration.VarsSerialNumber
                + registration.BbmSerialNumber + registration.UnitID + registration.UnitGuid + registration.CompanyID
                + registration.WhenRegistered.Value.ToString("O") + registration.AssetID + registration.AssetNo, TestKey);

            // The serializer's document is reloaded from its text, then deserialized from its
            // Registration root.
            XmlNode node = Reload(RegistrationXmlSerializer.AsXmlDocument(registration)).SelectSingleNode("/Registration");
            Registration back = RegistrationXmlSerializer.Deserialize(node);

            // As UnitRegistrationManager.ValidateHash does it for version "2".
            StringBuilder data = new StringBuilder();
            // The elements' inner text is joined in this order, so the hash matches only if each
            // element holds exactly the text that was hashed. Null fields such as BbmSerialNumber
            // and AssetID must still be written as elements, since a missing one makes node[name]
            // null. WhenRegistered must keep its offset and extra ticks in "O" format.
            foreach (string name in new[] { "HardwareSerialNumber", "MacAddress", "VarsSerialNumber", "BbmSerialNumber", "UnitID", "UnitGuid", "CompanyID", "WhenRegistered", "AssetID", "AssetNo" })
            {
                data.Append(node[name].InnerText);
            }
            Assert.Equal(back.Hash, Crypt.Hash(data.ToString(), TestKey));
            Assert.Equal("2", back.Version);
            // Null fields written as empty elements must read back as null, not as empty strings.
            Assert.Null(back.BbmSerialNumber);
            Assert.Null(back.AssetID);
            Assert.Null(back.WhenChanged);
            // The company name carries & and angle brackets, so this checks that XML escaping is
            // undone on reading.
            Assert.Equal(registration.CompanyName, back.CompanyName);
            Assert.Equal(registration.WhenRegistered.Value.ToString("O"), back.WhenRegistered.Value.ToString("O"));
        }

        [Fact]
        public void AnIouStillPassesItsHashCheckAfterTheSerializer()
        {
            // WhenCreated is a Local time, so its "O" text carries the local offset, and the round
            // trip must keep that text.
            Iou iou = new Iou
            {
                Version = "1",
                WhenCreated = DateTime.Now,
                UnitGuid = "1A2B3C4D",
                TransactionGuid = Guid.NewGuid().ToString(),
                MoneyType = MoneyType.EMoney,
                Amount = 2550
            };

            // Unsettled, then settled as IouManager.SettleCurrentIou settles it.
            foreach (DateTimeOffset? whenSettled in new DateTimeOffset?[] { null, DateTime.Now })
            {
                // The same Iou is hashed and round-tripped twice. The first pass is unsettled,
                // where the settlement date adds nothing to the hash and SettledAmount is 0. The
                // second pass is settled by recredit for the full 2550.
                iou.WhenSettled = whenSettled;
                iou.SettlementType = whenSettled == null ? SettlementType.None : SettlementType.Recredit;
                iou.SettledAmount = whenSettled == null ? 0 : iou.Amount;
                // As IouManager.CalculateHash does it.
                iou.Hash = Crypt.Hash(iou.WhenCreated.ToString("O") + iou.UnitGuid + iou.TransactionGuid + iou.MoneyType + iou.Amount
                    + (whenSettled == null ? null : whenSettled.Value.ToString("O")) + iou.SettlementType + iou.SettledAmount, TestKey);

                XmlNode node = Reload(IouXmlSerializer.Serialize(iou)).SelectSingleNode("/Iou");
                Iou back = IouXmlSerializer.Deserialize(node);

                // As IouManager.ValidateHash does it for version "1".
                string data = node.Attributes["WhenCreated"].InnerText + node["UnitGuid"].InnerText + node["TransactionGuid"].InnerText
                    + node["MoneyType"].InnerText + node["Amount"].InnerText + node["WhenSettled"].InnerText
                    + node["SettlementType"].InnerText + node["SettledAmount"].InnerText;
                // WhenCreated is read from an attribute and the rest from child elements.
                // WhenSettled must be present even when unsettled, and its empty text stands in
                // the hash for the null that was hashed.
                Assert.Equal(back.Hash, Crypt.Hash(data, TestKey));
                Assert.Equal("1", back.Version);
                Assert.Equal(iou.WhenCreated.ToString("O"), back.WhenCreated.ToString("O"));
                // Nullable DateTimeOffset equality compares instants, so a null must stay null and
                // a set value must keep its instant.
                Assert.Equal(whenSettled, back.WhenSettled);
                Assert.Equal(iou.SettlementType, back.SettlementType);
            }
        }

        [Fact]
        public void PathsPutTheVersionsFolderInTheUnitsFolderBesideTheInstall()
        {
            string installRoot = NewFolder();
            try
            {
                string exePath = Path.Combine(installRoot, "Shell", "Telririx.Unit.Shell.exe");
                Paths paths = new Paths();

                // VarsRoot is Vars/<serial> under the install root, which is the parent of the
                // Shell folder holding the exe. With no Bbm folder there, BbmRoot stays null.
                paths.Init(exePath, "DEV", "4");
                Assert.Equal(Path.Combine(installRoot, "Vars", "DEV"), paths.VarsRoot);
                Assert.Equal(Path.Combine(paths.VarsRoot, "4"), paths.ShellVarsRoot);
                Assert.Null(paths.BbmRoot);

                // Once the Bbm folder exists, a second Init makes BbmRoot point to it. That call
                // also replaces the earlier serial and version.
                Directory.CreateDirectory(Path.Combine(installRoot, "Bbm"));
                paths.Init(exePath, "1A2B3C4D", "5");
                Assert.Equal(Path.Combine(installRoot, "Vars", "1A2B3C4D", "5"), paths.ShellVarsRoot);
                Assert.Equal(Path.Combine(installRoot, "Bbm"), paths.BbmRoot);
            }
            finally
            {
                Directory.Delete(installRoot, true);
            }
        }

        [Fact]
        public void APasswordZipUnpacksThroughZipUtil()
        {
            string folder = NewFolder();
            try
            {
                string zipFileName = Path.Combine(folder, "update.hwz");
                using (ZipOutputStream zip = new ZipOutputStream(File.Create(zipFileName)))
                {
                    // The password is set before any entry is added, so every entry written after
                    // it is encrypted with it.
                    zip.Password = "secret";
                    foreach (string name in new[] { "update/patch.edd", "update/bits/setup.txt" })
                    {
                        zip.PutNextEntry(new ZipEntry(name));
                        byte[] content = Encoding.UTF8.GetBytes("content of " + name);
                        zip.Write(content, 0, content.Length);
                    }
                }

                string patchFileName = Path.Combine(folder, "patch.tmp");
                // The entry path is given with the platform's separator, while the zip stores
                // forward slashes, so UnzipFile has to match the two forms.
                ZipUtil.UnzipFile(zipFileName, "secret", Path.Combine("update", "patch.edd"), patchFileName);
                Assert.Equal("content of update/patch.edd", File.ReadAllText(patchFileName));

                string outputFolder = Path.Combine(folder, "downloads");
                // Unpacks every entry under outputFolder and keeps the entry's own folders.
                ZipUtil.UnZipFiles(zipFileName, outputFolder, "secret", false);
                Assert.Equal("content of update/bits/setup.txt", File.ReadAllText(Path.Combine(outputFolder, "update", "bits", "setup.txt")));
                // The static counter is expected to read 0 once UnZipFiles has returned.
                Assert.Equal(0, ZipUtil.UnZipCount);

                // A wrong password must make UnZipFiles throw.
                Assert.ThrowsAny<Exception>(() => ZipUtil.UnZipFiles(zipFileName, outputFolder, "wrong", false));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// Parses the document's text into a new XmlDocument, so nothing from the original object
        /// tree carries over.
        /// </summary>
        private static XmlDocument Reload(XmlDocument document)
        {
            XmlDocument reloaded = new XmlDocument();
            reloaded.LoadXml(document.OuterXml);
            return reloaded;
        }

        private static string NewFolder()
        {
            // The GUID in "N" format gives each call its own folder under the temp path.
            string folder = Path.Combine(Path.GetTempPath(), "telririx-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
