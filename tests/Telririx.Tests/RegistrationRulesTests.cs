/*
 * Checks that a unit's registration is bound to the hardware serial number the shell starts with,
 * by starting the same install several times under different serial numbers set through
 * reflection. Each fact runs its own UifStandIn server, which must be told about a company before
 * registration can succeed. Shells are disposed between starts by their using blocks, so each
 * start reads what the one before it saved. The second fact adds a Bbm folder next to the install.
 * A start after registration backs the unit up there, deleting Vars forces a restore from it, and
 * starting on another serial then keeps the registration while rebinding it to the new board.
 */
using System;
using System.IO;
using Telririx.Unit.Shell;
using Telririx.Unit.Shell.Interfaces;
using Xunit;

namespace Telririx.Tests
{
    /// <summary>
    /// The registration's binding to the board it was made on, with and without a backup module.
    /// Another board is the same unit started with another hardware serial number.
    /// </summary>
    [Collection("Shell")]
    public class RegistrationRulesTests
    {
        /// <summary>
        /// The callback given to ShellRun receives the Core and sets its HardwareSerialNumber
        /// property through reflection; if Core has no such public property, GetProperty returns
        /// null and SetValue throws. Each start then waits for LIVE, so callers see a shell that
        /// has finished starting.
        /// </summary>
        private static ShellRun Start(string bin, string board)
        {
            ShellRun shell = new ShellRun(bin, core => typeof(Core).GetProperty("HardwareSerialNumber").SetValue(core, board));
            shell.WaitForMode(ModeSetting.LIVE);
            return shell;
        }

        private static Registration Current(ShellRun shell)
        {
            // The registration the manager holds now, which is read for its UnitGuid and
            // HardwareSerialNumber.
            return shell.Core.RegistrationManager.CurrentRegistration;
        }

        [Fact]
        public void ARegistrationHoldsOnlyOnTheBoardItWasMadeOn()
        {
            // The server is disposed after every shell inside it, because the using blocks nest.
            using (UifStandIn server = new UifStandIn())
            {
                string bin = server.NewInstall();
                string unitGuid;
                using (ShellRun shell = Start(bin, "BOARD-A"))
                {
                    UnitRegistrationManager registration = shell.Core.RegistrationManager;
                    // Before the server knows any company, Register fails with this message.
                    Assert.Equal("No company to register with", registration.Register("operator", "secret", "P1", "T1").Information);
                    // The company is given a user and password, so the next two attempts test
                    // wrong and right credentials.
                    server.Tell("company", new { id = 7, name = "Seaside Leisure", user = "operator", password = "secret" });
                    // A wrong password must fail and leave the unit unregistered.
                    Assert.Equal("Invalid username or password", registration.Register("operator", "wrong", "P1", "T1").Information);
                    Assert.False(registration.IsRegistered);

                    Assert.True(registration.Register("operator", "secret", "P1", "T1").IsSuccessful);
                    // The UnitGuid is kept so later starts can check whether they kept or replaced
                    // the unit.
                    unitGuid = Current(shell).UnitGuid;
                }

                // A restart on the same serial must find the saved registration with the same
                // UnitGuid.
                using (ShellRun shell = Start(bin, "BOARD-A"))
                {
                    Assert.True(shell.Core.RegistrationManager.IsRegistered);
                    Assert.Equal(unitGuid, Current(shell).UnitGuid);
                }

                // The disk in another machine: a new unit, unregistered, bound to that board.
                using (ShellRun shell = Start(bin, "BOARD-B"))
                {
                    // A different serial without a backup module gives a new, unregistered unit
                    // with a new UnitGuid, bound to the new serial.
                    Assert.False(shell.Core.RegistrationManager.IsRegistered);
                    Assert.NotEqual(unitGuid, Current(shell).UnitGuid);
                    Assert.Equal("BOARD-B", Current(shell).HardwareSerialNumber);
                }
            }
        }

        [Fact]
        public void TheBackupModuleRestoresTheRegistrationAndFollowsANewBaseboard()
        {
            using (UifStandIn server = new UifStandIn())
            {
                // Here the company is told without user or password fields, and the Register call
                // below is still expected to succeed.
                server.Tell("company", new { id = 7, name = "Seaside Leisure" });
                string bin = server.NewInstall();
                // Bbm and Vars are siblings of the bin folder, under the install root.
                string installRoot = Path.GetDirectoryName(bin);
                // Creating the Bbm folder is what gives this install its backup module.
                Directory.CreateDirectory(Path.Combine(installRoot, "Bbm"));
                // The registration file inside Vars, checked after the restore recreates it.
                string varsReg = Path.Combine(installRoot, "Vars", "DEV", "reg.xml");
                string unitGuid;

                using (ShellRun shell = Start(bin, "BOARD-A"))
                {
                    Assert.True(shell.Core.RegistrationManager.Register("operator", "secret", "P1", "T1").IsSuccessful);
                    unitGuid = Current(shell).UnitGuid;
                    // The setting is changed and saved on the UI thread; SiteName then shows that
                    // settings, not only the registration, come back from the backup.
                    shell.OnUi(() =>
                    {
                        shell.Core.Settings.Set("SiteName", "Pier Arcade");
                        shell.Core.Settings.Save();
                    });
                }

                // The next start backs the registered unit up.
                using (ShellRun shell = Start(bin, "BOARD-A"))
                {
                    Assert.True(shell.Core.RegistrationManager.IsRegistered);
                }
                // The backup is checked only after the shell is disposed, once the second start
                // has finished.
                Assert.True(File.Exists(Path.Combine(installRoot, "Bbm", "Backup.Latest", "reg.xml")));

                // A new disk: the unit's data comes back from the backup module.
                Directory.Delete(Path.Combine(installRoot, "Vars"), true);
                // Vars was deleted before this start, so the shell must rebuild the unit from Bbm:
                // the same UnitGuid and the saved SiteName.
                using (ShellRun shell = Start(bin, "BOARD-A"))
                {
                    Assert.True(shell.Core.HasRestoreOperationRun);
                    Assert.True(shell.Core.RegistrationManager.IsRegistered);
                    Assert.Equal(unitGuid, Current(shell).UnitGuid);
                    Assert.Equal("Pier Arcade", shell.Core.Settings.Get("SiteName", null));
                }
                // The restore wrote the registration file back into Vars.
                Assert.True(File.Exists(varsReg));

                // A new baseboard with the same disk and backup module keeps the registration.
                using (ShellRun shell = Start(bin, "BOARD-B"))
                {
                    // Vars still exists, so no restore runs; the registration keeps its UnitGuid
                    // while its HardwareSerialNumber moves to the new serial.
                    Assert.False(shell.Core.HasRestoreOperationRun);
                    Assert.True(shell.Core.RegistrationManager.IsRegistered);
                    Assert.Equal(unitGuid, Current(shell).UnitGuid);
                    Assert.Equal("BOARD-B", Current(shell).HardwareSerialNumber);
                }
                // A further start on the new serial must still find the rebound registration.
                using (ShellRun shell = Start(bin, "BOARD-B"))
                {
                    Assert.True(shell.Core.RegistrationManager.IsRegistered);
                    Assert.Equal(unitGuid, Current(shell).UnitGuid);
                }
            }
        }
    }
}
