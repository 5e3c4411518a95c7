using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Telririx.Unit.Shell;
using Telririx.Unit.Shell.Interfaces;
using Xunit;

namespace Telririx.Tests
{
    /// <summary>
    /// The heartbeat, the server's jobs and the registration, from the running shell against the
    /// UIF stand-in.
    /// </summary>
    [Collection("Shell")]
    public class BackOfficeTests
    {
        /// <summary>
        /// Looked up by the id the shell's core reports; a null result is taken to mean the server
        /// has no record of the unit yet.
        /// </summary>
        private static JObject UnitOnServer(UifStandIn server, ShellRun shell)
        {
            return server.Unit(shell.Core.UnitId);
        }

        /// <summary>
        /// Gives 0 while the server has no record, so a wait can start before the first beat
        /// arrives.
        /// </summary>
        private static int Beats(UifStandIn server, ShellRun shell)
        {
            JObject unit = UnitOnServer(server, shell);
            return unit == null ? 0 : (int)unit["beats"];
        }

        private static void WaitForBeats(UifStandIn server, ShellRun shell, int more)
        {
            // The target is relative to the count read now: with 3 beats already recorded and more
            // = 4, the wait lasts until at least 7.
            int beats = Beats(server, shell) + more;
            StandIn.WaitFor(() => Beats(server, shell) >= beats, 45000);
        }

        /// <summary>
        /// A server handing out a period of 1 s (told before, if given, before the start) and a
        /// shell pointed at it, in play.
        /// </summary>
        private static void InPlay(Action<UifStandIn, ShellRun> test, Action<UifStandIn> before = null)
        {
            // The nesting disposes the shell before the server it talks to.
            using (UifStandIn server = new UifStandIn())
            {
                // Told before the install and start, so the shell's first reply can already carry
                // the 1 s period that the spacing checks (0.9 to 5 s) rely on.
                server.Tell("period", new { seconds = 1 });
                if (before != null)
                    before(server);
                using (ShellRun shell = new ShellRun(server.NewInstall()))
                {
                    shell.WaitForMode(ModeSetting.LIVE);
                    test(server, shell);
                }
            }
        }

        /// <summary>
        /// Resolves to Vars/DEV/reg.xml in the folder that contains bin, not inside bin.
        /// </summary>
        private static string RegFile(string bin)
        {
            return Path.Combine(Path.GetDirectoryName(bin), "Vars", "DEV", "reg.xml");
        }

        [Fact]
        public void TheHeartbeatGoesOutOnItsPeriodAndItsStatusReadsOk()
        {
            InPlay((server, shell) =>
            {
                StandIn.WaitFor(() => shell.Core.UIF.Status == "OK", 20000);
                WaitForBeats(server, shell, 4);

                JObject unit = UnitOnServer(server, shell);
                DateTime[] received = unit["beatLog"].Select(b => b["received"].Value<DateTime>()).ToArray();
                // Each pair of consecutive arrivals must be 0.9 to 5 s apart, which is one period
                // plus slack.
                for (int i = 1; i < received.Length; i++)
                    Assert.InRange((received[i] - received[i - 1]).TotalSeconds, 0.9, 5);
                Assert.Equal("LIVE", (string)unit["report"]["Mode"]);
                Assert.Equal("OK", shell.Core.UIF.Status);
            });
        }

        [Fact]
        public void EventsReachTheServerAndEachBeatStartsAfterTheAcknowledgedId()
        {
            InPlay((server, shell) =>
            {
                CoreEvent last = null;
                // Only the last event is kept, because its TransactionId marks where the server
                // must catch up to.
                for (int i = 0; i < 25; i++)
                {
                    last = new CoreEvent { Category = CoreCategory.INFO, Source = CoreSource.CORE, Message = "BACKOFFICE|" + i };
                    shell.Core.CreateCoreEvent(last);
                }

                StandIn.WaitFor(() => UnitOnServer(server, shell) != null && (long)UnitOnServer(server, shell)["lastEventId"] >= last.TransactionId, 45000);
                string[] events = File.ReadAllLines(Path.Combine(server.DataFolder, "events.log"));
                // Each events.log line is tab separated, with the id in its second field. The
                // first last+1 lines must be exactly 0..last in order; with a final id of 24, that
                // is 25 lines with no gap or repeat.
                Assert.Equal(Enumerable.Range(0, (int)last.TransactionId + 1).Select(i => i.ToString()), events.Select(e => e.Split('\t')[1]).Take((int)last.TransactionId + 1));
                Assert.EndsWith("BACKOFFICE|24", events.Single(e => e.Split('\t')[1] == last.TransactionId.ToString()));

                JArray beats = (JArray)UnitOnServer(server, shell)["beatLog"];
                // Nothing is sent until the server has said where it stands.
                Assert.Equal(JTokenType.Null, beats[0]["firstEventId"].Type);
                for (int i = 1; i < beats.Count; i++)
                {
                    // Beats that carried no events have a null firstEventId and are skipped.
                    if (beats[i]["firstEventId"].Type != JTokenType.Null)
                    {
                        // Each beat resumes right after the id the previous beat had acknowledged,
                        // and sends fewer than 10 events. For example, with 9 acknowledged, the
                        // next beat starts at 10 and sends at most up to 18.
                        Assert.Equal((long)beats[i - 1]["acknowledged"] + 1, (long)beats[i]["firstEventId"]);
                        Assert.True((long)beats[i]["lastEventIdSent"] - (long)beats[i]["firstEventId"] < 10);
                    }
                }
            });
        }

        [Fact]
        public void AStoppedServerTurnsTheStatusToErrorAndBackToOkWhenItReturns()
        {
            InPlay((server, shell) =>
            {
                StandIn.WaitFor(() => shell.Core.UIF.Status == "OK", 20000);

                server.Stop();
                StandIn.WaitFor(() => shell.Core.UIF.Status == "Error", 20000);
                Assert.NotEmpty(shell.Core.UIF.Reason);

                server.Start();
                StandIn.WaitFor(() => shell.Core.UIF.Status == "OK", 20000);
                WaitForBeats(server, shell, 1);
            });
        }

        [Fact]
        public void ASettingsChangeMadeOnTheUnitIsSentOnce()
        {
            InPlay((server, shell) =>
            {
                WaitForBeats(server, shell, 2);

                // The change is made on the UI thread. The returned stamp is the key the server
                // files the full report under.
                string stamp = shell.OnUi(() =>
                {
                    shell.Core.Settings.Set("SiteName", "Pier Arcade");
                    shell.Core.Settings.ApplyChanges();
                    shell.Core.Settings.Save();
                    return shell.Core.Settings.WhenChanged.Value.ToString("yyyy-MM-dd HH:mm:ss");
            });

            StandIn.WaitFor(() => UnitOnServer(server, shell)["settings"]["fullReports"][stamp] != null, 45000);
            WaitForBeats(server, shell, 4);
            // After four more beats there is still exactly one report for the stamp, so the change
            // was not resent. SendData is then false.
            Assert.Equal(1, (int)UnitOnServer(server, shell)["settings"]["fullReports"][stamp]);
            Assert.Contains("<Value>Pier Arcade</Value>", File.ReadAllText(Path.Combine(server.DataFolder, "units", shell.Core.UnitId, "settings.xml")));
            Assert.False(shell.Core.Settings.SendData);
            });
        }

        [Fact]
        public void AJobTheServerQueuesRunsAndItsStateGoesBack()
        {
            InPlay((server, shell) =>
            {
                WaitForBeats(server, shell, 1);

                string output = Path.Combine(StandIn.Folder, "job-" + Guid.NewGuid().ToString("N"));
                // The job writes to a uniquely named file, so its output shows the command really
                // ran on the unit.
                JObject job = server.Tell("job", new { unit = shell.Core.UnitId, action = "/bin/sh", data = "-c 'echo ran > " + output + "'" });
                int id = (int)job["id"];

                Func<JToken> onServer = () => server.Show()["jobs"].Single(j => (int)j["id"] == id);
                StandIn.WaitFor(() => (int)onServer()["state"] == (int)JobState.Completed, 30000);
                Assert.Equal("ran\n", File.ReadAllText(output));
                Assert.Equal(0, (int)onServer()["statusCode"]);
                Assert.Equal("Completed", (string)onServer()["statusInfo"]);

                // The server no longer lists it, so the unit closes it too.
                StandIn.WaitFor(() => shell.Core.Jobs.JobArray.Single(j => j.JobId == id).State == (int)JobState.Completed, 20000);
            });
        }

        [Fact]
        public void TheRegistrationSurvivesARestartWhileAnEditedRegXmlFailsItsHashCheck()
        {
            using (UifStandIn server = new UifStandIn())
            {
                server.Tell("period", new { seconds = 1 });
                // The company is told before the shell starts, so that Register with the same user
                // and password can find it.
                server.Tell("company", new { id = 42, name = "Acme Amusements", user = "operator", password = "secret" });
                string bin = server.NewInstall();
                string unitGuid;

                using (ShellRun shell = new ShellRun(bin))
                {
                    shell.WaitForMode(ModeSetting.LIVE);
                    UnitRegistrationManager registration = shell.Core.RegistrationManager;
                    Assert.False(registration.IsRegistered);

                    RegistrationResult result = registration.Register("operator", "secret", "P1", "T100");
                    Assert.True(result.IsSuccessful, result.Information);
                    Assert.Equal(42, result.CompanyId);
                    Assert.Equal("Acme Amusements", result.RegisteredTo);
                    unitGuid = registration.CurrentRegistration.UnitGuid;
                    Assert.Equal(42, (int)server.Show()["registrations"][unitGuid]["companyId"]);
                    StandIn.WaitFor(() => (string)UnitOnServer(server, shell)["companyId"] == "42", 20000);
                }

                // A second start from the same install has to read the registration back from
                // reg.xml.
                using (ShellRun shell = new ShellRun(bin))
                {
                    shell.WaitForMode(ModeSetting.LIVE);
                    Registration registration = shell.Core.RegistrationManager.CurrentRegistration;
                    Assert.True(shell.Core.RegistrationManager.IsRegistered);
                    Assert.Equal(42, registration.CompanyID);
                    Assert.Equal("Acme Amusements", registration.CompanyName);
                    Assert.Equal("T100", registration.AssetNo);
                    Assert.Equal(unitGuid, registration.UnitGuid);
                }

                // Only CompanyID is edited and nothing else in the file changes, so the third
                // start must reject the file and issue a new UnitGuid.
                File.WriteAllText(RegFile(bin), File.ReadAllText(RegFile(bin)).Replace("<CompanyID>42</CompanyID>", "<CompanyID>43</CompanyID>"));
                using (ShellRun shell = new ShellRun(bin))
                {
                    shell.WaitForMode(ModeSetting.LIVE);
                    Assert.False(shell.Core.RegistrationManager.IsRegistered);
                    Assert.NotEqual(unitGuid, shell.Core.RegistrationManager.CurrentRegistration.UnitGuid);
                }
            }
        }

        [Fact]
        public void ABeatThatFailsBeforeItIsSentIsTriedAgain()
        {
            using (UifStandIn server = new UifStandIn())
            {
                string bin = server.NewInstall();
                Directory.CreateDirectory(Path.GetDirectoryName(RegFile(bin)));
                // Truncated XML that cannot be parsed as a registration.
                File.WriteAllText(RegFile(bin), "<Registration><Version>2");

                using (ShellRun shell = new ShellRun(bin))
                {
                    shell.WaitForMode(ModeSetting.LIVE);
                    // An unreadable reg.xml leaves no registration, so building the beat fails.
                    Assert.Null(shell.Core.RegistrationManager.CurrentRegistration);
                    StandIn.WaitFor(() => shell.Core.UIF.Status == "Error", 20000);
                    Assert.Null(UnitOnServer(server, shell));

                    // With the file gone, re-initialising gives the shell a registration, so beats
                    // can be built and the status recovers.
                    File.Delete(RegFile(bin));
                    shell.Core.RegistrationManager.InitialiseRegistration();
                    StandIn.WaitFor(() => shell.Core.UIF.Status == "OK", 45000);
                    Assert.NotNull(UnitOnServer(server, shell));
                }
            }
        }

        [Fact]
        public void AServerClockAnHourOffChangesNeitherTheClockNorTheRestOfTheFirstBeat()
        {
            InPlay((server, shell) =>
            {
                WaitForBeats(server, shell, 3);

                JArray beats = (JArray)UnitOnServer(server, shell)["beatLog"];
                // The first reply's period and last event id were taken.
                Assert.InRange((beats[2]["received"].Value<DateTime>() - beats[1]["received"].Value<DateTime>()).TotalSeconds, 0.9, 5);
                Assert.Equal(0L, (long)beats[1]["firstEventId"]);
                // The server's receive time for the third beat stays within a minute of the host's
                // UTC, so the told offset did not shift it.
                Assert.InRange((DateTime.UtcNow - beats[2]["received"].Value<DateTime>().ToUniversalTime()).TotalSeconds, -60, 60);
                // No CLOCK event appears, so the unit did not act on the offset.
                Assert.DoesNotContain(shell.Core.CoreEventLog.GetEventsById(0, 1000), e => e.source == "CLOCK");
            }, server => server.Tell("clock", new { seconds = 3600 }));
        }
    }
}
