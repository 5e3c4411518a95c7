/*
 * Runs one set of cabinet facts against two cabinets, Paylink and GwhPaylink, each on a shell that
 * xUnit builds once per test class and shares across that class's facts. CabinetShell makes a
 * fresh install, rewrites the Cabinet value in settings.xml, and copies the Paylink driver program
 * beside the shell. It then starts the shell, waits for LIVE, records accepted and dispensed
 * items, waits for every non-dataport device to be Idle, and turns the manager key on.
 * CabinetTests<TShell> holds the facts both cabinets share, and the two derived classes add
 * cabinet-specific ones. Device lookups rely on the models array listing devices in the order the
 * cabinet creates them, with the last three fixed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Telririx.Unit.Shell.Interfaces;
using Xunit;

namespace Telririx.Tests
{
    /// <summary>
    /// The shell started from a fresh install with the Cabinet setting naming a cabinet, run until
    /// its board and devices are Idle, then held in manager mode, where play does not take the
    /// money the tests put in.
    /// </summary>
    public abstract class CabinetShell : IDisposable
    {
        /// <summary>
        /// The running shell, started in the constructor and disposed either there on a failed
        /// start or in Dispose.
        /// </summary>
        public readonly ShellRun Shell;
        /// <summary>
        /// Filled by the IO.ItemAccepted handler, which may run on another thread, so every add and
        /// read here takes a lock on the list; Insert and Next find new items by comparing its
        /// count before and after a feed.
        /// </summary>
        public readonly List<ItemAcceptedArgs> Accepted = new List<ItemAcceptedArgs>();
        /// <summary>
        /// Filled under a lock by the IO.ItemDispensed handler, in the same way as Accepted.
        /// </summary>
        public readonly List<ItemDispensedArgs> Dispensed = new List<ItemDispensedArgs>();
        /// <summary>
        /// The expected models, compared in order with CabinetDevices by the first fact. Hopper,
        /// CoinAcceptor and NoteRecycler index from the end of this array, so whatever comes first,
        /// the last three entries must be dispenser, coin acceptor and note recycler in that order.
        /// </summary>
        public readonly DeviceModel[] Models;

        /// <summary>
        /// models: the board, then its devices in the order the cabinet creates them, the coin
        /// dispenser, coin acceptor and note recycler last.
        /// </summary>
        protected CabinetShell(string cabinet, params DeviceModel[] models)
        {
            Models = models;
            // A fresh install for each fixture, so settings and device stores start from the
            // install's defaults rather than from an earlier shell's run.
            string bin = ShellRun.NewInstall();
            string settings = Path.Combine(bin, "settings.xml");
            // Swaps every occurrence of the install's "<Value>Efco</Value>" for the cabinet name;
            // if the text is not present, the shell starts with the install's cabinet unchanged.
            File.WriteAllText(settings, File.ReadAllText(settings).Replace("<Value>Efco</Value>", "<Value>" + cabinet + "</Value>"));
            // The Paylink driver program's stand-in, as build.sh puts it beside the shell.
            string driver = Path.Combine("paylink", "Sr3-Mode14", "Paylink.exe");
            // File.Copy does not create folders, so the nested paylink folder must exist before
            // the copy.
            Directory.CreateDirectory(Path.Combine(bin, "paylink", "Sr3-Mode14"));
            // The driver is taken from the folder of the assembly holding ShellRun and placed at
            // the same relative path under bin. File.Copy throws if the target exists, which a
            // fresh install avoids.
            File.Copy(Path.Combine(Path.GetDirectoryName(typeof(ShellRun).Assembly.Location), driver), Path.Combine(bin, driver));

            Shell = new ShellRun(bin);
            // If any wait fails, the catch disposes the shell before rethrowing, so a failed
            // fixture does not leave a shell process running.
            try
            {
                // The handlers are attached only once LIVE is reached, so items reported before
                // this point are not recorded in Accepted or Dispensed.
                Shell.WaitForMode(ModeSetting.LIVE);
                IO.ItemAccepted += (s, a) => { lock (Accepted) Accepted.Add(a); };
                IO.ItemDispensed += (s, a) => { lock (Dispensed) Dispensed.Add(a); };
                // WaitFor polls the condition until it holds. The dataport is left out because
                // CabinetDevices excludes it, which means only the board and its cash devices must
                // reach Idle.
                StandIn.WaitFor(() => CabinetDevices.All(d => d.Status == DeviceStatus.Idle));
                // Manager mode is where the fixture rests between facts; facts that leave it, such
                // as the door test and the play payout, end back in MANAGER.
                StandIn.Feed("key manager on");
                Shell.WaitForMode(ModeSetting.MANAGER);
            }
            catch
            {
                // The shell is disposed and the same exception is rethrown, so xUnit reports the
                // original failure.
                Shell.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Every acceptor item enabled and routed to its dispenser, as the service mode's acceptor
        /// test routes them.
        /// </summary>
        public void EnableAll()
        {
            // Each device that implements IAcceptor gets its master enable turned on and every
            // item enabled on the dispenser path the item already names.
            foreach (IAcceptor acceptor in IO.Devices.OfType<IAcceptor>())
            {
                acceptor.ConfigureMasterEnable(true);
                foreach (AcceptorItem item in acceptor.AcceptorItems)
                    acceptor.ConfigureAcceptorItem(item, true, item.DispenserPath);
            }
            // The acceptors pick up new enables on their next poll, so the pause lets them take
            // effect before a fact feeds coins or notes.
            Thread.Sleep(1200);
        }

        public IIO IO
        {
            // Read through Shell.Core on every access rather than cached.
            get { return Shell.Core.IO; }
        }

        /// <summary>
        /// The board and its devices; the data port has no serial port here.
        /// </summary>
        public IEnumerable<IDevice> CabinetDevices
        {
            // The first fact compares this sequence, in order, with Models, so its order is the
            // cabinet's device creation order.
            get { return IO.Devices.Where(d => !(d is IDataport)); }
        }

        /// <summary>
        /// First throws if no device has the model, and the cast throws if that device is not a T.
        /// </summary>
        private T Device<T>(DeviceModel model)
        {
            return (T)IO.Devices.First(d => d.Model == model);
        }

        public IDispenser Hopper
        {
            // Third from the end: with Paylink's five models this is index 2,
            // PAYLINK_COINDISPENSER; with GwhPaylink's four it is index 1,
            // GWHPAYLINK_COINDISPENSER.
            get { return Device<IDispenser>(Models[Models.Length - 3]); }
        }

        public IAcceptor CoinAcceptor
        {
            // Second from the end, the coin acceptor, for either cabinet.
            get { return Device<IAcceptor>(Models[Models.Length - 2]); }
        }

        public IAcceptor NoteRecycler
        {
            // Last entry, the note recycler; InPlay... casts it to IDispenser as well, so it must
            // be both.
            get { return Device<IAcceptor>(Models[Models.Length - 1]); }
        }

        /// <summary>
        /// Waits until the list holds at least count items, then returns the count-th one, with
        /// count being 1-based.
        /// </summary>
        private static T Next<T>(List<T> events, int count)
        {
            // The predicate takes the lock because the event handlers add to the list from another
            // thread while WaitFor polls.
            StandIn.WaitFor(() => { lock (events) return events.Count >= count; });
            lock (events) return events[count - 1];
        }

        /// <summary>
        /// Inserts an item and returns what the IO manager reported of it.
        /// </summary>
        public ItemAcceptedArgs Insert(string line)
        {
            // The count is taken before feeding so that the wait targets the item this call
            // inserts. For example, with 3 items recorded it waits for a 4th and returns
            // events[3]. This holds only if no other item arrives in between.
            int count = Accepted.Count;
            StandIn.Feed(line);
            // The returned args are whatever the IO manager reported for that item, which the
            // acceptance fact checks field by field.
            return Next(Accepted, count + 1);
        }

        public void Dispose()
        {
            // The shell is disposed first, then the manager key is fed off, so a shell started
            // later does not begin with the key the constructor turned on.
            Shell.Dispose();
            StandIn.Feed("key manager off");
        }
    }

    public class PaylinkShell : CabinetShell
    {
        /// <summary>
        /// Paylink's order: the board, its meter, then coin dispenser, coin acceptor and note
        /// recycler as Models' last three.
        /// </summary>
        public PaylinkShell() : base("Paylink", DeviceModel.PAYLINK, DeviceModel.PAYLINK_METER, DeviceModel.PAYLINK_COINDISPENSER,
            DeviceModel.PAYLINK_COINACCEPTOR, DeviceModel.PAYLINK_NOTERECYCLER)
        {
        }
    }

    public class GwhPaylinkShell : CabinetShell
    {
        /// <summary>
        /// GwhPaylink has no meter device, so its dispenser sits at index 1 rather than 2.
        /// </summary>
        public GwhPaylinkShell() : base("GwhPaylink", DeviceModel.GWHPAYLINK, DeviceModel.GWHPAYLINK_COINDISPENSER,
            DeviceModel.GWHPAYLINK_COINACCEPTOR, DeviceModel.GWHPAYLINK_NOTERECYCLER)
        {
        }
    }

    /// <summary>
    /// The jobs both Paylink boards do, each on its cabinet's shell.
    /// </summary>
    public abstract class CabinetTests<TShell> where TShell : CabinetShell
    {
        /// <summary>
        /// The fixture xUnit passes in, shared by every fact of the class, so each fact reads
        /// baselines before acting.
        /// </summary>
        protected readonly TShell cabinet;

        protected CabinetTests(TShell cabinet)
        {
            this.cabinet = cabinet;
        }

        [Fact]
        public void TheCabinetStartsTheBoardAndItsDevices()
        {
            // Assert.Equal on the two arrays checks both the set of models and their order.
            Assert.Equal(cabinet.Models, cabinet.CabinetDevices.Select(d => d.Model).ToArray());
            Assert.All(cabinet.CabinetDevices, d => Assert.Equal(DeviceStatus.Idle, d.Status));
        }

        /// <summary>
        /// Each door and key step is waited on before the next. The sequence ends in MANAGER so the
        /// shared shell is left in the mode the other facts expect.
        /// </summary>
        [Fact]
        public void TheDoorsAndTheManagersKeySwitchTheModes()
        {
            StandIn.Feed("door cash open");
            cabinet.Shell.WaitForMode(ModeSetting.CASHDOOROPEN);
            StandIn.Feed("door cash close");
            cabinet.Shell.WaitForMode(ModeSetting.MANAGER);
            StandIn.Feed("door service open");
            cabinet.Shell.WaitForMode(ModeSetting.SERVICEDOOROPEN);
            StandIn.Feed("door service close");
            cabinet.Shell.WaitForMode(ModeSetting.MANAGER);
            StandIn.Feed("key manager off");
            cabinet.Shell.WaitForMode(ModeSetting.LIVE);
            StandIn.Feed("key manager on");
            cabinet.Shell.WaitForMode(ModeSetting.MANAGER);
        }

        /// <summary>
        /// A £1 coin goes to the hopper, a 50p to the cashbox, a £10 note to the recycler.
        /// </summary>
        [Fact]
        public void CoinsAndNotesAreAcceptedThroughTheIoManagerIntoTheStoresTheirPathsFeed()
        {
            // Enabling every item first means the acceptors take the coins and notes instead of
            // refusing them.
            cabinet.EnableAll();
            // First throws if the acceptor has no item of that value, which makes the fact fail
            // before any feed.
            AcceptorItem pound = cabinet.CoinAcceptor.AcceptorItems.First(i => i.Value == 100);
            AcceptorItem fifty = cabinet.CoinAcceptor.AcceptorItems.First(i => i.Value == 50);
            AcceptorItem tenner = cabinet.NoteRecycler.AcceptorItems.First(i => i.Value == 1000);
            // Store counts carry over from earlier facts on the same shell, so the fact compares
            // changes from these baselines rather than absolute counts.
            int inHopper = pound.DispenserItemStore.NumItems;
            int inCashbox = fifty.CashboxItemStore.NumItems;
            int inRecycler = tenner.DispenserItemStore.NumItems;

            // The inserts run one after another; each waits for its own ItemAccepted event before
            // the next is fed.
            ItemAcceptedArgs coin = cabinet.Insert("coin 100");
            ItemAcceptedArgs coin50 = cabinet.Insert("coin 50");
            ItemAcceptedArgs note = cabinet.Insert("note 1000");

            // The fields are compared as object arrays so one assert covers all three. The
            // literals are decimals (100m) because a boxed int 100 would not equal a boxed decimal
            // Value.
            Assert.Equal(new object[] { AcceptorItemType.Coin, 100m, 2 }, new object[] { coin.Type, coin.Value, coin.Path });
            Assert.Equal(new object[] { AcceptorItemType.Coin, 50m, 1 }, new object[] { coin50.Type, coin50.Value, coin50.Path });
            Assert.Equal(new object[] { AcceptorItemType.Note, 1000m, 1 }, new object[] { note.Type, note.Value, note.Path });
            // Each store must have grown by exactly one. For example, a hopper at 40 must read 41
            // and a cashbox at 12 must read 13.
            Assert.Equal(new[] { inHopper + 1, inCashbox + 1, inRecycler + 1 },
                new[] { pound.DispenserItemStore.NumItems, fifty.CashboxItemStore.NumItems, tenner.DispenserItemStore.NumItems });
        }

        [Fact]
        public void InPlayTheHopperFillsAndPaysChangeAndACollectIsPaidFromTheRecyclerAndTheHopper()
        {
            // Play needs LIVE. PlayPayouts ends by turning the manager key on and waiting for
            // MANAGER, so the shared shell is back in manager mode afterwards.
            StandIn.Feed("key manager off");
            cabinet.Shell.WaitForMode(ModeSetting.LIVE);
            // The two lines passed in empty and then refill hopper 0 for the run-dry step; the
            // recycler is passed as an IDispenser, and the cast throws if it is not one.
            PlayPayouts.Check(cabinet.Shell, cabinet.Hopper, (IDispenser)cabinet.NoteRecycler, "hopper 0 coins 0", "hopper 0 coins 100");
        }
    }

    /// <summary>
    /// Classes in the same xUnit collection never run in parallel, so these facts do not interleave
    /// feeds or log reads with other shell tests.
    /// </summary>
    [Collection("Shell")]
    public class PaylinkCabinetTests : CabinetTests<PaylinkShell>, IClassFixture<PaylinkShell>
    {
        public PaylinkCabinetTests(PaylinkShell cabinet) : base(cabinet)
        {
        }

        [Fact]
        public void TheDriverProgramIsStartedAgainWhenItEnds()
        {
            // Captures the process id from each driver start line the log records.
            Regex started = new Regex(@"paylink driver: started with With-NoteRecycler\.cfg \(pid (\d+)\)");
            // Waits for at least one start line before taking the snapshot below.
            StandIn.WaitFor(() => started.IsMatch(StandIn.Log()));
            // The snapshot's count is the baseline for detecting the next restart.
            MatchCollection starts = started.Matches(StandIn.Log());

            // Kills the driver process started last, using the pid from the newest match.
            Process.GetProcessById(int.Parse(starts[starts.Count - 1].Groups[1].Value)).Kill();

            // Passes only once exactly one more start line has appeared after the kill.
            StandIn.WaitFor(() => started.Matches(StandIn.Log()).Count == starts.Count + 1);
        }

        [Fact]
        public void AHopperThatRunsOutEndsThePayoutEmpty()
        {
            // Sets the hopper to hold two coins; the finally block puts it back to 100 so later
            // facts on the shared shell find it full.
            StandIn.Feed("hopper 0 coins 2");
            try
            {
                // Waits until the board reports the new count, so the dispense below runs against
                // the two-coin hopper rather than a stale count.
                StandIn.WaitFor(() => StandIn.Log().Contains("paylink: hopper 3 holds 2"));

                DispenseResult result = cabinet.IO.Dispense(new DispenseArgs { Dispenser = cabinet.Hopper, itemId = 7, Data = 500 });

                // The dispense is expected to fail with Empty set, not merely to fail.
                Assert.False(result.Success);
                Assert.True(result.Empty);
            }
            finally
            {
                // Runs even when an assert fails, so a failed fact does not leave the shared
                // hopper nearly empty.
                StandIn.Feed("hopper 0 coins 100");
            }
        }

        [Fact]
        public void TheMetersCountOnTheBoard()
        {
            // The meter keeps its value across facts, so the fact checks growth from this reading.
            int before = cabinet.IO.GetCounterValue(3);

            // Two adds of 5 and 2 must total 7. For example, 40 becomes 47, and the log's last
            // counter line then reads "+2 = 47".
            cabinet.IO.CounterAdd(3, 5);
            cabinet.IO.CounterAdd(3, 2);

            Assert.Equal(before + 7, cabinet.IO.GetCounterValue(3));
            Assert.Contains(string.Format("paylink: counter 3 +2 = {0}", before + 7), StandIn.Log());
        }
    }

    /// <summary>
    /// Same collection as the Paylink tests, so the two cabinets' shells never run at once.
    /// </summary>
    [Collection("Shell")]
    public class GwhPaylinkCabinetTests : CabinetTests<GwhPaylinkShell>, IClassFixture<GwhPaylinkShell>
    {
        public GwhPaylinkCabinetTests(GwhPaylinkShell cabinet) : base(cabinet)
        {
        }

        /// <summary>
        /// Counts whole log lines equal to the text exactly. A fact takes the count before acting
        /// and then waits for it to rise, because the log still holds lines from earlier facts.
        /// </summary>
        private static int Lines(string line)
        {
            return StandIn.Log().Split('\n').Count(l => l == line);
        }

        [Fact]
        public void NotesAreRefusedWhileTheNoteAcceptorIsDisabled()
        {
            // Enables everything first, so the note recycler is on before the fact turns it off.
            cabinet.EnableAll();
            IAcceptor notes = cabinet.NoteRecycler;
            // Both counts are taken before the change so the waits below react only to lines this
            // fact causes.
            int inhibited = Lines("gwh: notes inhibited");
            int accepted = Lines("gwh: notes accepted");
            notes.ConfigureMasterEnable(false);
            try
            {
                // Waits for the board to report the inhibit before feeding, otherwise the note
                // might still be accepted.
                StandIn.WaitFor(() => Lines("gwh: notes inhibited") > inhibited);
                int before = cabinet.Accepted.Count;
                StandIn.Feed("note 500");
                StandIn.WaitFor(() => StandIn.Log().Contains("gwh: note 500 returned"));
                // The pause gives a late ItemAccepted event time to arrive before the fact asserts
                // that none did.
                Thread.Sleep(1000);
                Assert.Equal(before, cabinet.Accepted.Count);
            }
            finally
            {
                // Re-enables notes and waits for the board to confirm, so later facts on the
                // shared shell find notes accepted.
                notes.ConfigureMasterEnable(true);
                StandIn.WaitFor(() => Lines("gwh: notes accepted") > accepted);
            }
        }
    }
}
