/*
 * Checks that License.Valid refuses a unit in three cases, and what Reason reports for each. The
 * cases are no licence file in a fresh install, a file whose hash does not fit its fields, and a
 * running shell with no smartcard reader. The first two build a License for unit "0" and load it
 * from a path. The third starts a shell only to get its unit id, then loads the licence through a
 * SmartcardManager whose Init found no reader.
 */
using System.IO;
using Telririx.Unit.Shell;
using Telririx.Unit.Shell.Interfaces;
using Xunit;

namespace Telririx.Tests
{
    /// <summary>
    /// The licence refuses a unit that holds no licence file, an edited one, or no smartcard reader.
    /// </summary>
    [Collection("Shell")]
    public class LicenseTests
    {
        [Fact]
        public void WithNoLicenceFileTheLicenceIsRefused()
        {
            License license = new License("0");
            license.LoadFromFile(Path.Combine(ShellRun.NewInstall(), "license.xml"));

            Assert.False(license.Valid());
            Assert.Equal("License File Not Found", license.Reason());
        }

        [Fact]
        public void ALicenceFileWhoseFieldsNoLongerMatchItsHashIsRefused()
        {
            // For this unit, started and running until 2099: only its hash does not fit the
            // fields, as when the end date has been moved.
            string file = Path.Combine(ShellRun.NewInstall(), "license.xml");
            // Unit 0 in the file matches the id given to License, so the refusal below has to come
            // from the hash.
            File.WriteAllText(file,
                "<License><LicenseID>7</LicenseID><UnitID>0</UnitID><CompanyID>3</CompanyID>" +
                "<CompanyName>Operator</CompanyName><WhenStarts>2020-01-01T00:00:00</WhenStarts>" +
                "<WhenEnds>2099-01-01T00:00:00</WhenEnds>" +
                "<Hash>5d41402abc4b2a76b9719d911017c5925d41402abc4b2a76b9719d911017c592</Hash></License>");

            License license = new License("0");
            license.LoadFromFile(file);

            Assert.False(license.Valid());
            // A failed hash reports the same reason as finding no licence by either method, not a
            // message of its own.
            Assert.Equal("No valid licenses found (Network or Smartcard)", license.Reason());
        }

        [Fact]
        public void WithNoSmartcardReaderTheCardCheckReportsNoReaderAndTheNetworkLicenceApplies()
        {
            using (ShellRun shell = new ShellRun(ShellRun.NewInstall()))
            {
                shell.WaitForMode(ModeSetting.LIVE);
                SmartcardManager smartcard = new SmartcardManager();
                // Init returns false when no reader is found. Loading from the card after that
                // leaves the licence on the Network method.
                Assert.False(smartcard.Init());

                License license = new License(shell.Core.UnitId);
                license.LoadFromSmartcard(smartcard);

                Assert.False(smartcard.ReaderPresent);
                Assert.Null(smartcard.ReaderName);
                Assert.False(smartcard.CardPresent);
                Assert.False(license.Valid());
                Assert.Equal(License.Method.Network, license.ActiveMethod);
                Assert.Equal("No valid licenses found (Network or Smartcard)", license.Reason());
            }
        }
    }
}
