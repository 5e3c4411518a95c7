/*
 * Starts the shell once for the class with Cabinet set to Quixant and the £10 note credited 500,
 * finds its board, ccTalk bus, hopper, coin acceptor and note acceptor by model, and checks modes,
 * coin routing, inhibits, escrow, recycling, payouts and lamp outputs. QuixantShell is a class
 * fixture, so every test shares one shell and its event lists and works from counts taken before
 * it feeds anything. After each test, Dispose closes both doors, turns the manager's key off and
 * waits for LIVE, so the next test starts from that state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Telririx.Unit.Shell.Interfaces;
using Xunit;

namespace Telririx.Tests
{
    /// <summary>
    /// The shell started with Cabinet set to Quixant, on the Quixant board and ccTalk stand-ins,
    /// with its devices Idle.
    /// </summary>
    public class QuixantShell : IDisposable
    {
        public readonly ShellRun Shell;
        public readonly IIO IO;
        public readonly IDevice Board;
        public readonly IDevice Bus;
        public readonly IDispenser Hopper;
        public readonly IAcceptor CoinAcceptor;
        public readonly IAcceptor NoteAcceptor;
        public readonly List<ItemAcceptedArgs> Accepted = new List<ItemAcceptedArgs>();
        public readonly List<ItemDispensedArgs> Dispensed = new List<ItemDispensedArgs>();

        public QuixantShell()
        {
            string bin = ShellRun.NewInstall();
            // The settings file is edited before the shell starts; if a searched text is absent,
            // Replace leaves it as it was and the device lookups by model below throw.
            string settings = Path.Combine(bin, "settings.xml");
            // A £10 note credited £5, so that its change is paid.
            File.WriteAllText(settings, File.ReadAllText(settings).Replace(
                "Section=\"Cabinet\"><Value>Efco</Value>", "Section=\"Cabinet\"><Value>Quixant</Value>").Replace(
                "Credit\" Section=\"Notes\"><Value>1000</Value>", "Credit\" Section=\"Notes\"><Value>500</Value>"));

            Shell = new ShellRun(bin);
            Shell.WaitForMode(ModeSetting.LIVE);
            IO = Shell.Core.IO;
            // Single throws unless exactly one device has the model, so a wrong cabinet fails
            // here.
            Board = IO.Devices.Single(d => d.Model == DeviceModel.QXI200);
            Bus = IO.Devices.Single(d => d.Model == DeviceModel.CCTALK);
            Hopper = (IDispenser)IO.Devices.Single(d => d.Model == DeviceModel.MCL_SCH3);
            CoinAcceptor = (IAcceptor)IO.Devices.Single(d => d.Model == DeviceModel.MCL_SR5I);
            NoteAcceptor = (IAcceptor)IO.Devices.Single(d => d.Model == DeviceModel.ITL_NV11);
            // The handlers are attached only once all five devices report Idle.
            StandIn.WaitFor(() => new IDevice[] { Board, Bus, Hopper, CoinAcceptor, NoteAcceptor }.All(d => d.Status == DeviceStatus.Idle));
            IO.ItemAccepted += (s, a) => { lock (Accepted) Accepted.Add(a); };
            IO.ItemDispensed += (s, a) => { lock (Dispensed) Dispensed.Add(a); };
        }

        /// <summary>
        /// Lets the acceptors take their items, as play does; the devices send it on their next
        /// poll.
        /// </summary>
        public void EnableItems()
        {
            foreach (IAcceptor acceptor in new[] { CoinAcceptor, NoteAcceptor })
                foreach (AcceptorItem item in acceptor.AcceptorItems)
                    acceptor.ConfigureAcceptorItemEnable(item, true);
            // The pause leaves the devices their next poll to take the enables.
            Thread.Sleep(600);
        }

        /// <summary>
        /// Waits for at least count events and returns the count-th, taking the list's lock as the
        /// handlers do.
        /// </summary>
        public static T Next<T>(List<T> events, int count)
        {
            StandIn.WaitFor(() => { lock (events) return events.Count >= count; });
            lock (events) return events[count - 1];
        }

        public void Dispose()
        {
            Shell.Dispose();
        }
    }

    [Collection("Shell")]
    public class QuixantCabinetTests : IClassFixture<QuixantShell>, IDisposable
    {
        private readonly QuixantShell quixant;

        public QuixantCabinetTests(QuixantShell quixant)
        {
            this.quixant = quixant;
        }

        public void Dispose()
        {
            // Every test leaves the cabinet closed.
            StandIn.Feed("door service close");
            StandIn.Feed("door cash close");
            StandIn.Feed("key manager off");
            // Waiting for LIVE means the mode changes from the closed doors and key are over
            // before the next test.
            quixant.Shell.WaitForMode(ModeSetting.LIVE);
        }

        [Fact]
        public void TheDoorsOnTheIntrusionSensorsAndTheManagersKeySwitchTheModes()
        {
            ShellRun shell = quixant.Shell;
            Assert.True(quixant.Board.IsFunctional());

            StandIn.Feed("door cash open");
            shell.WaitForMode(ModeSetting.CASHDOOROPEN);
            StandIn.Feed("door cash close");
            // Closing the cash door passes through ANTISHUDDER before LIVE; closing the service
            // door goes straight back.
            shell.WaitForMode(ModeSetting.ANTISHUDDER);
            shell.WaitForMode(ModeSetting.LIVE);

            StandIn.Feed("door service open");
            shell.WaitForMode(ModeSetting.SERVICEDOOROPEN);
            StandIn.Feed("door service close");
            shell.WaitForMode(ModeSetting.LIVE);

            StandIn.Feed("key manager on");
            shell.WaitForMode(ModeSetting.MANAGER);
            StandIn.Feed("key manager off");
            shell.WaitForMode(ModeSetting.LIVE);
        }

        [Fact]
        public void InPlayAPoundCoinGoesToTheHopperWhileItsStoreHasRoomThenToTheCashbox()
        {
            quixant.EnableItems();
            AcceptorItem pound = quixant.CoinAcceptor.AcceptorItems.Single(i => i.Value == 100);
            IItemStore hopper = pound.DispenserItemStore;
            int max = hopper.MaxItems;
            // Room for exactly one more coin: with 40 held, MaxItems becomes 41, so the first £1
            // coin fills the store and the second goes to the cashbox.
            hopper.MaxItems = hopper.NumItems + 1;
            try
            {
                int before = quixant.Accepted.Count;
                StandIn.Feed("coin 100");
                ItemAcceptedArgs toHopper = QuixantShell.Next(quixant.Accepted, before + 1);
                // Gives the acceptor a poll to take the route change made when the store filled,
                // before the second coin.
                Thread.Sleep(600);
                StandIn.Feed("coin 100");
                ItemAcceptedArgs toCashbox = QuixantShell.Next(quixant.Accepted, before + 2);

                Assert.Equal(new object[] { 100m, AcceptorItemType.Coin, 1, true }, new object[] { toHopper.Value, toHopper.Type, toHopper.Path, toHopper.WentToDispenserFloat });
                Assert.Equal(new object[] { 2, false }, new object[] { toCashbox.Path, toCashbox.WentToDispenserFloat });
                Assert.Equal(hopper.MaxItems, hopper.NumItems);
                Assert.Contains("sr5i: coin 100 accepted to path 1, the hopper", StandIn.Log());
            }
            finally
            {
                hopper.MaxItems = max;
                // Restores the limit and points the £1 coin back at its dispenser path, which it
                // left once the store was full.
                quixant.CoinAcceptor.ConfigureAcceptorItemPath(pound, pound.DispenserPath);
                Thread.Sleep(600);
            }
        }

        [Fact]
        public void AnInhibitedCoinIsRejectedAndCountsNothing()
        {
            quixant.EnableItems();
            AcceptorItem fifty = quixant.CoinAcceptor.AcceptorItems.Single(i => i.Value == 50);
            // Only the 50 coin is inhibited; the 20 stays enabled and shows the acceptor still
            // accepting.
            quixant.CoinAcceptor.ConfigureAcceptorItemEnable(fifty, false);
            Thread.Sleep(600);
            int before = quixant.Accepted.Count;

            StandIn.Feed("coin 50");
            StandIn.Feed("coin 20");
            ItemAcceptedArgs twenty = QuixantShell.Next(quixant.Accepted, before + 1);
            // The pause leaves time for a late event from the rejected 50 coin; only the 20 may be
            // counted.
            Thread.Sleep(500);

            Assert.Equal(20m, twenty.Value);
            Assert.Equal(before + 1, quixant.Accepted.Count);
            Assert.Contains("sr5i: coin 50 rejected", StandIn.Log());
        }

        [Fact]
        public void InPlayTheHopperFillsAndPaysChangeAndACollectIsPaidFromTheRecyclerAndTheHopper()
        {
            // On this board the hopper is emptied and refilled through its address 3.
            PlayPayouts.Check(quixant.Shell, quixant.Hopper, (IDispenser)quixant.NoteAcceptor, "hopper 3 coins 0", "hopper 3 coins 100");
        }

        [Fact]
        public void AnEscrowedNoteIsStackedToTheRecyclerOrGivenBackAndARecycledNotePaysOut()
        {
            quixant.EnableItems();
            List<ItemEscrowedArgs> escrowed = new List<ItemEscrowedArgs>();
            // The handler is on the note acceptor itself and is removed in the finally block so
            // that it does not outlive the test.
            ItemEscrowedHandler onEscrow = (s, a) => { lock (escrowed) escrowed.Add(a); };
            quixant.NoteAcceptor.ItemEscrowed += onEscrow;
            quixant.NoteAcceptor.SetEscrowMode(true);
            try
            {
                int accepted = quixant.Accepted.Count;
                // In play the note's change is paid from the hopper: only the recycler's count.
                IDispenser recycler = (IDispenser)quixant.NoteAcceptor;
                // Counts only the recycler's dispense events, leaving out coins the hopper pays as
                // the note's change.
                Func<int> notesPaid = () => { lock (quixant.Dispensed) return quixant.Dispensed.Count(d => d.Device == recycler); };
                int dispensed = notesPaid();

                StandIn.Feed("note 1000");
                Assert.Equal(1000m, QuixantShell.Next(escrowed, 1).Value);
                quixant.NoteAcceptor.AcceptItem();
                ItemAcceptedArgs stacked = QuixantShell.Next(quixant.Accepted, accepted + 1);
                Assert.Equal(new object[] { 1000m, AcceptorItemType.Note, 1 }, new object[] { stacked.Value, stacked.Type, stacked.Path });
                // How many £10 notes the recycler holds after stacking, to compare after it pays
                // one.
                int held = recycler.GetNumItems(2);

                StandIn.Feed("note 1000");
                QuixantShell.Next(escrowed, 2);
                quixant.NoteAcceptor.ReturnItem();
                StandIn.WaitFor(() => StandIn.Log().Contains("nv11: note 1000 returned"));

                // Item 2 is the £10 recycler item; paying 1000 takes one note, and the returned
                // note has added nothing to the accepted count.
                DispenseResult paid = quixant.IO.Dispense(new DispenseArgs { Dispenser = recycler, itemId = 2, Data = 1000 });
                Assert.True(paid.Success, paid.ResultText);
                Assert.Equal(dispensed + 1, notesPaid());
                Assert.Equal(held - 1, recycler.GetNumItems(2));
                Assert.Equal(accepted + 1, quixant.Accepted.Count);
                Assert.Contains("nv11: note 1000 paid from recycler", StandIn.Log());

                // Emptied to the cashbox, the recycler pays no note: a payout that falls short fails.
                DispenseResult dump = quixant.IO.Dispense(new DispenseArgs { Dispenser = recycler, itemId = 2, Data = 9999 });
                Assert.True(dump.Success, dump.ResultText);
                // Once emptied, the recycler cannot pay a £10 note.
                Assert.False(quixant.IO.Dispense(new DispenseArgs { Dispenser = recycler, itemId = 2, Data = 1000 }).Success);
            }
            finally
            {
                quixant.NoteAcceptor.SetEscrowMode(false);
                quixant.NoteAcceptor.ItemEscrowed -= onEscrow;
            }
        }

        [Fact]
        public void ALampStateSetThroughTheIoManagerReachesTheBoardOutput()
        {
            // The state 3 is read back unchanged by GetOutput, and the board logs output 20 as on;
            // setting 0 logs it off.
            quixant.IO.SetOutputState(20, 3);
            StandIn.WaitFor(() => StandIn.Log().Contains("quixant: output 20 on"));
            Assert.Equal(3, quixant.IO.GetOutput(20));

            quixant.IO.SetOutputState(20, 0);
            StandIn.WaitFor(() => StandIn.Log().Contains("quixant: output 20 off"));
        }
    }
}
