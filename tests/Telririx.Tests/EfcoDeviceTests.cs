/*
 * Runs the Efco interfacer with its hopper, coin acceptor and note recycler under one IOManager,
 * and checks how fed coins, notes, dispenses and door or key lines turn into IO manager events and
 * store counts. EfcoBoard builds, enables and starts the devices once for the whole "Efco board"
 * collection, and its handlers append each ItemAccepted, ItemEscrowed, ItemDispensed and
 * InputsChanged event to a list. Tests note a list's length before feeding and then wait, through
 * Next, for the entries after it. Because the board and its stores are shared, each test measures
 * changes from its own starting counts rather than absolute values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Telririx.Unit.Cabinets;
using Telririx.Unit.IO.Manager;
using Telririx.Unit.Shell;
using Telririx.Unit.Shell.Interfaces;
using Xunit;

namespace Telririx.Tests
{
    /// <summary>
    /// The Efco board's devices as EfcoCabinet creates them, with a £10 note recycler, running on
    /// the Efco stand-in library through the IO manager.
    /// </summary>
    public class EfcoBoard : IDisposable
    {
        public readonly IOManager IO = new IOManager();
        public readonly IAcceptor CoinAcceptor;
        public readonly IDispenser Hopper;
        public readonly IAcceptor NoteAcceptor;
        public readonly IDispenser NoteRecycler;
        /// <summary>
        /// The same store backs the hopper's dispenser item and the £1 coin's route into the
        /// hopper, so tests read it to see where accepted £1 coins went and how many the hopper
        /// still holds.
        /// </summary>
        public readonly IItemStore HopperStore;
        /// <summary>
        /// Handlers append to these lists on the IO manager's threads under a lock on the list
        /// itself; readers must take the same lock, as Next does.
        /// </summary>
        public readonly List<ItemAcceptedArgs> Accepted = new List<ItemAcceptedArgs>();
        public readonly List<ItemEscrowedArgs> Escrowed = new List<ItemEscrowedArgs>();
        public readonly List<ItemDispensedArgs> Dispensed = new List<ItemDispensedArgs>();
        public readonly List<InputsChangedEventArgs> Inputs = new List<InputsChangedEventArgs>();

        public EfcoBoard()
        {
            // The store files are created in the same folder the IO manager is initialized with.
            string folder = StandIn.Folder;
            IO.Initialize(folder);
            // The configuration goes to CreateDevice before the child devices exist; its dispenser
            // and acceptor references are set on the same object once those devices have been
            // created.
            EfcoInterfacerConfiguration configuration = new EfcoInterfacerConfiguration { Address = "COM2" };
            // The interfacer has no parent and is passed as the parent of every device created
            // below.
            IDevice efco = IO.CreateDevice(DeviceType.INTERFACER, DeviceModel.EFCO, "Efco", null, configuration);

            HopperStore = new ItemStore(Path.Combine(folder, "is_0.nvr"), 0, "£1.00 Hopper", 200);
            IItemStore coinCashbox = new ItemStore(Path.Combine(folder, "is_2.nvr"), 2, "Cashbox", 10000);
            IItemStore notebox = new ItemStore(Path.Combine(folder, "is_3.nvr"), 3, "Notebox", 10000);
            // This store's last argument is 2, matching the test comment that the emptied recycler
            // takes two notes.
            IItemStore recyclerStore = new ItemStore(Path.Combine(folder, "is_4.nvr"), 4, "NoteRecycler", 2);

            Hopper = (IDispenser)IO.CreateDevice(DeviceType.DISPENSER, DeviceModel.EFCO_COINDISPENSER, "Coin", efco, "0");
            // Hopper item 7, worth 100, is counted in HopperStore, so dispensing from it and
            // routing coins into it both change that one count.
            Hopper.CreateDispenserItem(DispenserItemType.Coin, 7, 100, HopperStore);
            CoinAcceptor = (IAcceptor)IO.CreateDevice(DeviceType.ACCEPTOR, DeviceModel.EFCO_COINACCEPTOR, "Coin", efco, "2");
            // Only the £1 coin is given HopperStore as a second store; the test below expects it
            // to arrive on path 2 and the 50 coin, which has none, on path 1.
            CoinAcceptor.CreateAcceptorItem(AcceptorItemType.Coin, 7, 100, 100, 3, 2, false, coinCashbox, HopperStore);
            CoinAcceptor.CreateAcceptorItem(AcceptorItemType.Coin, 6, 50, 50, 1, 1, false, coinCashbox, null);
            NoteAcceptor = (IAcceptor)IO.CreateDevice(DeviceType.ACCEPTOR, DeviceModel.EFCO_NOTERECYCLER, "Note", efco, "40");
            NoteAcceptor.CreateAcceptorItem(AcceptorItemType.Note, 1, 500, 500, 0, 0, false, notebox, null);
            // Only the £10 note item shares recyclerStore with the recycler's dispenser item, so
            // stacked £10 notes become notes the recycler can pay.
            NoteAcceptor.CreateAcceptorItem(AcceptorItemType.Note, 2, 1000, 500, 0, 1, false, notebox, recyclerStore);
            // The note acceptor device also serves as the recycler dispenser; both fields refer to
            // one object.
            NoteRecycler = (IDispenser)NoteAcceptor;
            NoteRecycler.CreateDispenserItem(DispenserItemType.Note, 2, 1000, recyclerStore);
            configuration.CoinDispenser = Hopper;
            configuration.CoinAcceptor = CoinAcceptor;
            configuration.NoteAcceptor = NoteAcceptor;
            configuration.NoteDispenser = NoteRecycler;

            // The handlers are attached before Start, so events raised once the devices run are
            // recorded.
            IO.ItemAccepted += (s, a) => { lock (Accepted) Accepted.Add(a); };
            IO.ItemEscrowed += (s, a) => { lock (Escrowed) Escrowed.Add(a); };
            IO.ItemDispensed += (s, a) => { lock (Dispensed) Dispensed.Add(a); };
            IO.InputsChanged += (s, a) => { lock (Inputs) Inputs.Add(a); };
            foreach (IDevice device in IO.Devices)
                device.Enable();
            IO.Start();
            // The enables below are sent only once the interfacer and all three devices report
            // Idle.
            StandIn.WaitFor(() => new IDevice[] { efco, Hopper, CoinAcceptor }.All(d => d.Status == DeviceStatus.Idle) && NoteAcceptor.Status == DeviceStatus.Idle);
            CoinAcceptor.ConfigureMasterEnable(true);
            foreach (AcceptorItem item in CoinAcceptor.AcceptorItems.Concat(NoteAcceptor.AcceptorItems))
            {
                CoinAcceptor.ConfigureAcceptorItemEnable(item, true);
                NoteAcceptor.ConfigureAcceptorItemEnable(item, true);
            }
            // A fixed pause after the enables, before any test feeds an item.
            Thread.Sleep(1200);
        }

        public void Dispose()
        {
            // Called once, when the collection's last test has finished.
            IO.Stop();
        }
    }

    /// <summary>
    /// Makes xUnit create a single EfcoBoard for every test class in this collection and dispose it
    /// after them.
    /// </summary>
    [CollectionDefinition("Efco board")]
    public class EfcoBoardCollection : ICollectionFixture<EfcoBoard>
    {
    }

    [Collection("Efco board")]
    public class EfcoDeviceTests
    {
        private readonly EfcoBoard board;

        public EfcoDeviceTests(EfcoBoard board)
        {
            this.board = board;
        }

        /// <summary>
        /// Waits until the list holds at least count events and returns the count-th one. For
        /// example, with 4 events seen before a feed, Next(list, 5) returns list[4], the first
        /// event after it. Both the check and the read lock the list, as the fixture's handlers do.
        /// </summary>
        private static T Next<T>(List<T> events, int count)
        {
            StandIn.WaitFor(() => { lock (events) return events.Count >= count; });
            lock (events) return events[count - 1];
        }

        [Fact]
        public void ACoinIsAcceptedWithItsValueAndGoesToTheHopperWhileItHasRoom()
        {
            int before = board.Accepted.Count;
            int inHopper = board.HopperStore.NumItems;

            StandIn.Feed("coin 100");
            ItemAcceptedArgs pound = Next(board.Accepted, before + 1);
            StandIn.Feed("coin 50");
            ItemAcceptedArgs fifty = Next(board.Accepted, before + 2);

            Assert.Equal(new object[] { 100m, 2, AcceptorItemType.Coin }, new object[] { pound.Value, pound.Path, pound.Type });
            Assert.Equal(new object[] { 50m, 1 }, new object[] { fifty.Value, fifty.Path });
            // Two coins are accepted but only the £1 coin reaches the hopper store, so it grows by
            // one.
            Assert.Equal(inHopper + 1, board.HopperStore.NumItems);
        }

        [Fact]
        public void AnEscrowedNoteIsStackedOnAcceptAndGivenBackOnReturn()
        {
            // Escrow mode is set on the shared device, so the finally block turns it off again for
            // the tests that follow.
            board.NoteAcceptor.SetEscrowMode(true);
            try
            {
                int accepted = board.Accepted.Count;
                int escrowed = board.Escrowed.Count;

                StandIn.Feed("note 500");
                // An escrowed note raises ItemEscrowed and waits on AcceptItem or ReturnItem
                // before it is accepted.
                Assert.Equal(500m, Next(board.Escrowed, escrowed + 1).Value);
                board.NoteAcceptor.AcceptItem();
                ItemAcceptedArgs note = Next(board.Accepted, accepted + 1);
                Assert.Equal(new object[] { 500m, AcceptorItemType.Note }, new object[] { note.Value, note.Type });

                StandIn.Feed("note 500");
                Next(board.Escrowed, escrowed + 2);
                board.NoteAcceptor.ReturnItem();
                StandIn.WaitFor(() => StandIn.Log().Contains("efco: note 500 returned"));
                // The pause leaves time for a late ItemAccepted; the count must still show only
                // the first note.
                Thread.Sleep(1500);
                Assert.Equal(accepted + 1, board.Accepted.Count);
            }
            finally
            {
                board.NoteAcceptor.SetEscrowMode(false);
            }
        }

        [Fact]
        public void TheHopperPaysWholeCoinsOneEventEachAndReportsEmptyWhenItRunsOut()
        {
            // Sets three coins for item 7; the pause lets the board take the count before
            // dispensing.
            board.Hopper.SetNumItems(7, 3);
            Thread.Sleep(1200);
            int before = board.Dispensed.Count;

            // 250 is paid in whole £1 coins: two coins, one ItemDispensed each, and the events are
            // already in the list when Dispense returns.
            DispenseResult two = board.IO.Dispense(new DispenseArgs { Dispenser = board.Hopper, Data = 250 });
            Assert.True(two.Success, two.ResultText);
            Assert.Equal(before + 2, board.Dispensed.Count);

            // 300 needs three coins while one is left: that coin is paid, the result fails with
            // Empty set, and the store ends at 0.
            DispenseResult three = board.IO.Dispense(new DispenseArgs { Dispenser = board.Hopper, Data = 300 });
            Assert.False(three.Success);
            Assert.True(three.Empty);
            Assert.Equal(before + 3, board.Dispensed.Count);
            Assert.Equal(0, board.HopperStore.NumItems);
        }

        [Fact]
        public void TheRecyclerPaysANoteItHolds()
        {
            int before = board.Dispensed.Count;
            // Without escrow a £10 note is stacked straight into the recycler; the pause after the
            // log line lets the recycler's count settle.
            StandIn.Feed("note 1000");
            StandIn.WaitFor(() => StandIn.Log().Contains("note 1000 stacked to recycler"));
            Thread.Sleep(1500);

            DispenseResult result = board.IO.Dispense(new DispenseArgs { Dispenser = board.NoteRecycler, Data = 1000 });

            Assert.True(result.Success, result.ResultText);
            Assert.Equal(before + 1, board.Dispensed.Count);
            Assert.Contains("note 1000 paid from recycler", StandIn.Log());

            // Emptied to the cashbox, the recycler takes two notes; both are paid in one Dispense.
            DispenseResult dump = board.IO.Dispense(new DispenseArgs { Dispenser = board.NoteRecycler, Data = 9999 });
            Assert.True(dump.Success, dump.ResultText);
            before = board.Dispensed.Count;
            // Searching only log text after this mark keeps lines from earlier in the run out of
            // the counts.
            int mark = StandIn.Log().Length;
            StandIn.Feed("note 1000");
            StandIn.Feed("note 1000");
            StandIn.WaitFor(() => Regex.Matches(StandIn.Log().Substring(mark), "note 1000 stacked to recycler").Count == 2);
            Thread.Sleep(1500);

            // 2000 is paid as two £10 notes, one ItemDispensed and one log line each.
            result = board.IO.Dispense(new DispenseArgs { Dispenser = board.NoteRecycler, Data = 2000 });

            Assert.True(result.Success, result.ResultText);
            Assert.Equal(before + 2, board.Dispensed.Count);
            Assert.Equal(2, Regex.Matches(StandIn.Log().Substring(mark), "note 1000 paid from recycler").Count);

            // Asked for two notes while it holds one: it pays that one and runs empty.
            mark = StandIn.Log().Length;
            StandIn.Feed("note 1000");
            StandIn.WaitFor(() => StandIn.Log().Substring(mark).Contains("note 1000 stacked to recycler"));
            Thread.Sleep(1500);

            // 2000 needs two notes while the recycler holds one, so the result fails with Empty
            // set.
            result = board.IO.Dispense(new DispenseArgs { Dispenser = board.NoteRecycler, Data = 2000 });

            Assert.False(result.Success, result.ResultText);
            Assert.True(result.Empty);
        }

        [Fact]
        public void DoorsAndTheManagersKeyChangeTheInputsTheCabinetReads()
        {
            // This cabinet is used only to read input bits; it takes no part in the board.
            EfcoCabinet cabinet = new EfcoCabinet();
            cabinet.Initialize();
            int before = board.Inputs.Count;

            StandIn.Feed("door service open");
            InputsChangedEventArgs open = Next(board.Inputs, before + 1);
            StandIn.Feed("door service close");
            StandIn.Feed("door cash open");
            StandIn.Feed("key manager on");
            // Service door closed, cash door open and key on read as 0x500 here; the asserts below
            // check the cabinet agrees.
            StandIn.WaitFor(() => board.IO.GetInputs() == 0x500);
            StandIn.Feed("door cash close");
            StandIn.Feed("key manager off");
            StandIn.WaitFor(() => board.IO.GetInputs() == 0);

            // Opening the service door changed just bit 0x200, and in that state the cabinet reads
            // the service door open and the cash door closed.
            Assert.Equal(0x200u, open.ChangedBits);
            Assert.False(cabinet.ServiceDoorClosed(open.InputsState));
            Assert.True(cabinet.CashDoorClosed(open.InputsState));
            Assert.True(cabinet.ServiceDoorClosed(0x500));
            Assert.False(cabinet.CashDoorClosed(0x500));
            Assert.True(cabinet.ManagersKeyClosed(0x500));
            Assert.False(cabinet.ManagersKeyClosed(0));
        }
    }
}
