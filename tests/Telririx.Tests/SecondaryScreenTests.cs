/*
 * Checks the top screen on a display with a second monitor by reading lines that begin "topscreen:
 * " or "game: sent 1/ini" from the StandIn log, counting only what was written after the test
 * object was made. The advert must be stopped once the game first sends its ini, loop while the
 * service door is open, and stop again once the door closes and the ini is sent a second time.
 * Dispose closes the service door, so a failed fact does not leave it open for the next shell.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Telririx.Unit.Shell;
using Telririx.Unit.Shell.Interfaces;
using Xunit;

namespace Telririx.Tests
{
    /// <summary>
    /// The top screen on a display with a second screen (build.sh runs the tests on one).
    /// </summary>
    [Collection("Shell")]
    public class SecondaryScreenTests : IDisposable
    {
        /// <summary>
        /// The field initializer runs when xUnit creates the test object, before the fact, so Since
        /// sees only this fact's lines.
        /// </summary>
        private readonly int logStart = StandIn.Log().Length;

        public void Dispose()
        {
            StandIn.Feed("door service close");
        }

        private string[] Since()
        {
            // Split on '\n', so a line that is still being written can show up cut short.
            return StandIn.Log().Substring(logStart).Split('\n');
        }

        private int Count(string line)
        {
            // Counts lines by prefix, so "topscreen: playing attract.avi" also matches lines that
            // carry more text after it.
            return Since().Count(l => l.StartsWith(line));
        }

        /// <summary>
        /// What the top screen did last.
        /// </summary>
        private string Last()
        {
            // Returns an empty string when no top-screen line exists yet, so the asserts compare
            // strings and never null.
            return Since().LastOrDefault(l => l.StartsWith("topscreen: ")) ?? string.Empty;
        }

        [Fact]
        public void TheAdvertLoopsOnTheSecondScreenWhileNoGameRunsAndStopsForTheGame()
        {
            using (ShellRun shell = new ShellRun(ShellRun.NewInstall()))
            {
                Assert.NotNull(shell.Core.SecondaryScreen);
                shell.WaitForMode(ModeSetting.LIVE);
                // The first ini sent to the game marks the point at which the advert should have
                // stopped.
                StandIn.WaitFor(() => Count("game: sent 1/ini") > 0);
                Assert.Equal("topscreen: stopped", Last());
                Form top = shell.OnUi(() => (Form)Application.OpenForms.OfType<FormSecondary>().Single());
                // Bounds are read on the UI thread; the top form must fill exactly the second
                // screen's area.
                Assert.Equal(shell.Core.SecondaryScreen.Bounds, shell.OnUi(() => top.Bounds));

                StandIn.Feed("door service open");
                StandIn.WaitFor(() => Last().StartsWith("topscreen: playing attract.avi"));
                int plays = Count("topscreen: playing attract.avi");
                // A second play line after the first shows that the clip restarted, that is, it
                // loops.
                StandIn.WaitFor(() => Count("topscreen: playing attract.avi") > plays);

                StandIn.Feed("door service close");
                // More than one ini line means the game was sent its ini again after the door
                // closed.
                StandIn.WaitFor(() => Count("game: sent 1/ini") > 1);
                Assert.Equal("topscreen: stopped", Last());
            }
        }
    }
}
