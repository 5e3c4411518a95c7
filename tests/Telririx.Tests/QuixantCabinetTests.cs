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
            string settings = Path.Combine(bin, "settings.xml");
            File.WriteAllText(settings, File.ReadAllText(settings).Replace(
                "Section=\"Cabinet\"><Value>Efco</Value>", "Section=\"Cabinet\"><Value>Quixant</Value>"));

            Shell = new ShellRun(bin);
            Shell.WaitForMode(ModeSetting.LIVE);
            IO = Shell.Core.IO;
            Board = IO.Devices.Single(d => d.Model == DeviceModel.QXI200);
            Bus = IO.Devices.Single(d => d.Model == DeviceModel.CCTALK);
            Hopper = (IDispenser)IO.Devices.Single(d => d.Model == DeviceModel.MCL_SCH3);
            CoinAcceptor = (IAcceptor)IO.Devices.Single(d => d.Model == DeviceModel.MCL_SR5I);
            NoteAcceptor = (IAcceptor)IO.Devices.Single(d => d.Model == DeviceModel.ITL_NV11);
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
            Thread.Sleep(600);
        }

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
        }

        [Fact]
        public void TheDoorsOnTheIntrusionSensorsAndTheManagersKeySwitchTheModes()
        {
            ShellRun shell = quixant.Shell;
            Assert.True(quixant.Board.IsFunctional());

            StandIn.Feed("door cash open");
            shell.WaitForMode(ModeSetting.CASHDOOROPEN);
            StandIn.Feed("door cash close");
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
        public void ACoinIsAcceptedWithItsValueToTheCashboxOrTheHopperPathItsPositionIsSetTo()
        {
            quixant.EnableItems();
            AcceptorItem pound = quixant.CoinAcceptor.AcceptorItems.Single(i => i.Value == 100);
            int before = quixant.Accepted.Count;
            int inHopper = pound.DispenserItemStore.NumItems;

            StandIn.Feed("coin 100");
            ItemAcceptedArgs toCashbox = QuixantShell.Next(quixant.Accepted, before + 1);
            quixant.CoinAcceptor.ConfigureAcceptorItemPath(pound, pound.DispenserPath);
            Thread.Sleep(300);
            StandIn.Feed("coin 100");
            ItemAcceptedArgs toHopper = QuixantShell.Next(quixant.Accepted, before + 2);
            quixant.CoinAcceptor.ConfigureAcceptorItemPath(pound, pound.CashboxPath);

            Assert.Equal(new object[] { 100m, AcceptorItemType.Coin, 2, false }, new object[] { toCashbox.Value, toCashbox.Type, toCashbox.Path, toCashbox.WentToDispenserFloat });
            Assert.Equal(new object[] { 100m, 1, true }, new object[] { toHopper.Value, toHopper.Path, toHopper.WentToDispenserFloat });
            Assert.Equal(inHopper + 1, pound.DispenserItemStore.NumItems);
            Assert.Contains("sr5i: coin 100 accepted to path 1, the hopper", StandIn.Log());
        }

        [Fact]
        public void AnInhibitedCoinIsRejectedAndCountsNothing()
        {
            quixant.EnableItems();
            AcceptorItem fifty = quixant.CoinAcceptor.AcceptorItems.Single(i => i.Value == 50);
            quixant.CoinAcceptor.ConfigureAcceptorItemEnable(fifty, false);
            Thread.Sleep(600);
            int before = quixant.Accepted.Count;

            StandIn.Feed("coin 50");
            StandIn.Feed("coin 20");
            ItemAcceptedArgs twenty = QuixantShell.Next(quixant.Accepted, before + 1);
            Thread.Sleep(500);

            Assert.Equal(20m, twenty.Value);
            Assert.Equal(before + 1, quixant.Accepted.Count);
            Assert.Contains("sr5i: coin 50 rejected", StandIn.Log());
        }

        [Fact]
        public void TheHopperPaysWholeCoinsOneEventEachAndReportsEmptyWhenItRunsDry()
        {
            quixant.Hopper.SetNumItems(7, 10);
            StandIn.Feed("hopper 3 coins 3");
            StandIn.WaitFor(() => StandIn.Log().Contains("sch3: holds 3"));
            int before = quixant.Dispensed.Count;

            DispenseResult two = quixant.IO.Dispense(new DispenseArgs { Dispenser = quixant.Hopper, Data = 250 });
            Assert.True(two.Success, two.ResultText);
            Assert.Equal(before + 2, quixant.Dispensed.Count);
            Assert.Equal(8, quixant.Hopper.GetNumItems(7));

            DispenseResult three = quixant.IO.Dispense(new DispenseArgs { Dispenser = quixant.Hopper, Data = 300 });
            Assert.False(three.Success);
            Assert.True(three.Empty, three.ResultText);
            Assert.Equal(before + 3, quixant.Dispensed.Count);
            Assert.Equal(7, quixant.Hopper.GetNumItems(7));
        }

        [Fact]
        public void AnEscrowedNoteIsStackedToTheRecyclerOrGivenBackAndARecycledNotePaysOut()
        {
            quixant.EnableItems();
            List<ItemEscrowedArgs> escrowed = new List<ItemEscrowedArgs>();
            ItemEscrowedHandler onEscrow = (s, a) => { lock (escrowed) escrowed.Add(a); };
            quixant.NoteAcceptor.ItemEscrowed += onEscrow;
            quixant.NoteAcceptor.SetEscrowMode(true);
            try
            {
                int accepted = quixant.Accepted.Count;
                int dispensed = quixant.Dispensed.Count;
                IDispenser recycler = (IDispenser)quixant.NoteAcceptor;

                StandIn.Feed("note 1000");
                Assert.Equal(1000m, QuixantShell.Next(escrowed, 1).Value);
                quixant.NoteAcceptor.AcceptItem();
                ItemAcceptedArgs stacked = QuixantShell.Next(quixant.Accepted, accepted + 1);
                Assert.Equal(new object[] { 1000m, AcceptorItemType.Note, 1 }, new object[] { stacked.Value, stacked.Type, stacked.Path });
                int held = recycler.GetNumItems(2);

                StandIn.Feed("note 1000");
                QuixantShell.Next(escrowed, 2);
                quixant.NoteAcceptor.ReturnItem();
                StandIn.WaitFor(() => StandIn.Log().Contains("nv11: note 1000 returned"));

                DispenseResult paid = quixant.IO.Dispense(new DispenseArgs { Dispenser = recycler, itemId = 2, Data = 1000 });
                Assert.True(paid.Success, paid.ResultText);
                Assert.Equal(dispensed + 1, quixant.Dispensed.Count);
                Assert.Equal(held - 1, recycler.GetNumItems(2));
                Assert.Equal(accepted + 1, quixant.Accepted.Count);
                Assert.Contains("nv11: note 1000 paid from recycler", StandIn.Log());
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
            quixant.IO.SetOutputState(20, 3);
            StandIn.WaitFor(() => StandIn.Log().Contains("quixant: output 20 on"));
            Assert.Equal(3, quixant.IO.GetOutput(20));

            quixant.IO.SetOutputState(20, 0);
            StandIn.WaitFor(() => StandIn.Log().Contains("quixant: output 20 off"));
        }
    }
}
