// Stand-in for the Paylink interface board's vendor .NET API (AESImhei), with only the members that
// the shell's Paylink interfacer and PaylinkNoteRecycler call. It keeps one board in memory: a coin
// acceptor (address 2) whose path 2 feeds a £1 hopper (address 3, 100 coins at start), a note
// acceptor (address 40) whose path 1 feeds a note recycler (address 40, empty at start), 32
// inputs, 32 outputs and 256 counters. Payouts and dumps run in time, one coin or note a step.
//
// Events come from the shared feed (stubs/Vendor/DeviceFeed.cs), one per line:
//   coin <pence>                           a coin is inserted
//   note <pence>                           a note is inserted
//   door service|cash open|close           inputs 9 and 8 (an input is active while its door is open)
//   key manager on|off                     input 10
//   button test|calibrate press|release    inputs 11 and 12
//   switch <n> on|off                      any input 0-31
//   hopper 0 coins <count>                 what the £1 hopper physically holds
// What the board does (coins and notes taken, stacked, returned and paid, outputs, counters) goes
// to devices.out, each line starting "paylink:".
using System;
using System.Collections.Generic;

/// <summary>
/// The Paylink board's API. Every member is static, as the board is one per machine. Acceptors and
/// dispensers are numbered from 0; a unit is read into a block, changed and written back.
/// </summary>
public static class AESImhei
{
    private const string Device = "paylink";

    /// <summary>
    /// Outcome of a dispenser's last payout. Finished is also what a dispenser that has never paid
    /// reports; Missing is reported for a dispenser number the board does not have.
    /// </summary>
    public enum PayoutStatus
    {
        Finished,
        Running,
        Empty,
        Missing
    }

    /// <summary>
    /// One coin or note channel of an acceptor. Count is the number accepted since power-up and
    /// EscrowCount the number held in escrow; Enabled and Path are what WriteAcceptor changes.
    /// </summary>
    public class AcceptorCoin
    {
        public int Value;
        public int Count;
        public int EscrowCount;
        public bool Enabled;
        public int Path;
    }

    /// <summary>
    /// An acceptor as ReadAcceptor reports it. WriteAcceptor takes MasterEnable and each channel's
    /// Enabled and Path from it.
    /// </summary>
    public class AcceptorBlock
    {
        public int Address;
        public string Currency;
        public string Version;
        public bool MasterEnable;
        public AcceptorCoin[] Coins;
    }

    /// <summary>
    /// A dispenser as ReadDispenser reports it. Value is the coin or note it pays (0 for an empty
    /// recycler that has not been given a note value) and Count the number it holds. Setting Dump
    /// and writing the block starts a dump, which empties the dispenser into the cashbox.
    /// </summary>
    public class DispenserBlock
    {
        public int Address;
        public string Currency;
        public string Version;
        public int Value;
        public int Count;
        public bool Dumping;
        public bool Dump;
    }

    private class Acceptor
    {
        public AcceptorBlock Block;
        /// <summary>
        /// Items accepted on this path go to Feeds; items on any other path go to the cashbox.
        /// </summary>
        public int FeedPath;
        public Dispenser Feeds;
        public int Cashbox;
    }

    private class Dispenser
    {
        public DispenserBlock Block;
        /// <summary>
        /// A recycler takes the value of the notes routed to it; a hopper's coin value is fixed.
        /// </summary>
        public bool Recycler;
        /// <summary>
        /// Milliseconds a coin or note takes to pay or dump.
        /// </summary>
        public int StepTime;
        public int NextStep;
        public PayoutStatus Status;
        public int ToPay;
        /// <summary>
        /// Running value paid since power-up.
        /// </summary>
        public int Paid;
        public int Dumped;
        /// <summary>
        /// The note value a recycler takes once its dump ends, or 0.
        /// </summary>
        public int NextValue;
    }

    private static readonly object sync = new object();
    private static readonly Stubs.DeviceFeed feed = new Stubs.DeviceFeed();
    private static readonly List<Acceptor> acceptors = new List<Acceptor>();
    private static readonly List<Dispenser> dispensers = new List<Dispenser>();
    private static readonly uint[] counters = new uint[256];
    private static uint inputs;
    private static uint outputs;
    private static string deviceKey;
    private static bool escrowEnabled;

    static AESImhei()
    {
        Dispenser hopper = AddDispenser(3, "Hopper 1.0", 100, 100, 100, false);
        Dispenser recycler = AddDispenser(40, "Note recycler 1.0", 0, 0, 500, true);

        AddAcceptor(2, "Coin acceptor 1.0", new int[] { 5, 10, 20, 50, 100, 200 }, 2, hopper);
        AddAcceptor(40, "Note acceptor 1.0", new int[] { 500, 1000, 2000 }, 1, recycler);
    }

    private static Dispenser AddDispenser(int address, string version, int value, int count, int stepTime, bool recycler)
    {
        Dispenser dispenser = new Dispenser();
        dispenser.Block = new DispenserBlock();
        dispenser.Block.Address = address;
        dispenser.Block.Currency = "GB";
        dispenser.Block.Version = version;
        dispenser.Block.Value = value;
        dispenser.Block.Count = count;
        dispenser.Recycler = recycler;
        dispenser.StepTime = stepTime;
        dispenser.Status = PayoutStatus.Finished;
        dispensers.Add(dispenser);
        return dispenser;
    }

    private static void AddAcceptor(int address, string version, int[] values, int feedPath, Dispenser feeds)
    {
        Acceptor acceptor = new Acceptor();
        acceptor.Block = new AcceptorBlock();
        acceptor.Block.Address = address;
        acceptor.Block.Currency = "GB";
        acceptor.Block.Version = version;
        // The master enable starts on and every channel starts inhibited.
        acceptor.Block.MasterEnable = true;
        acceptor.Block.Coins = new AcceptorCoin[values.Length];
        for (int i = 0; i < values.Length; i++)
        {
            acceptor.Block.Coins[i] = new AcceptorCoin();
            acceptor.Block.Coins[i].Value = values[i];
        }
        acceptor.FeedPath = feedPath;
        acceptor.Feeds = feeds;
        acceptors.Add(acceptor);
    }

    /// <summary>
    /// Returns 0 when the board answers. The stand-in board always does.
    /// </summary>
    public static int Open()
    {
        return 0;
    }

    public static string GetVersion()
    {
        return "Paylink stand-in 1.0";
    }

    public static int AcceptorCount()
    {
        lock (sync)
        {
            return acceptors.Count;
        }
    }

    /// <summary>
    /// Fills block with a copy of the acceptor. Returns 0, or -1 when there is no such acceptor.
    /// </summary>
    public static int ReadAcceptor(int index, AcceptorBlock block)
    {
        lock (sync)
        {
            feed.Poll(Handle);
            if (index < 0 || index >= acceptors.Count || block == null)
            {
                return -1;
            }

            AcceptorBlock source = acceptors[index].Block;
            block.Address = source.Address;
            block.Currency = source.Currency;
            block.Version = source.Version;
            block.MasterEnable = source.MasterEnable;
            block.Coins = new AcceptorCoin[source.Coins.Length];
            for (int i = 0; i < source.Coins.Length; i++)
            {
                block.Coins[i] = new AcceptorCoin();
                block.Coins[i].Value = source.Coins[i].Value;
                block.Coins[i].Count = source.Coins[i].Count;
                block.Coins[i].EscrowCount = source.Coins[i].EscrowCount;
                block.Coins[i].Enabled = source.Coins[i].Enabled;
                block.Coins[i].Path = source.Coins[i].Path;
            }
            return 0;
        }
    }

    /// <summary>
    /// Takes the master enable and each channel's enable and path from block. Returns 0, or -1 when
    /// there is no such acceptor. A recycler fed by this acceptor takes the value of the notes now
    /// routed to it, dumping first any notes of another value that it holds.
    /// </summary>
    public static int WriteAcceptor(int index, AcceptorBlock block)
    {
        lock (sync)
        {
            if (index < 0 || index >= acceptors.Count || block == null)
            {
                return -1;
            }

            Acceptor acceptor = acceptors[index];
            acceptor.Block.MasterEnable = block.MasterEnable;
            if (block.Coins != null)
            {
                for (int i = 0; i < block.Coins.Length && i < acceptor.Block.Coins.Length; i++)
                {
                    acceptor.Block.Coins[i].Enabled = block.Coins[i].Enabled;
                    acceptor.Block.Coins[i].Path = block.Coins[i].Path;
                }
            }
            Route(acceptor);
            return 0;
        }
    }

    public static int DispenserCount()
    {
        lock (sync)
        {
            return dispensers.Count;
        }
    }

    /// <summary>
    /// Fills block with a copy of the dispenser, Dump cleared. Returns 0, or -1 when there is no
    /// such dispenser.
    /// </summary>
    public static int ReadDispenser(int index, DispenserBlock block)
    {
        lock (sync)
        {
            feed.Poll(Handle);
            if (index < 0 || index >= dispensers.Count || block == null)
            {
                return -1;
            }

            Run();
            DispenserBlock source = dispensers[index].Block;
            block.Address = source.Address;
            block.Currency = source.Currency;
            block.Version = source.Version;
            block.Value = source.Value;
            block.Count = source.Count;
            block.Dumping = source.Dumping;
            block.Dump = false;
            return 0;
        }
    }

    /// <summary>
    /// Starts a dump when block.Dump is set. Returns 0; -1 when there is no such dispenser, or
    /// when a dump is asked for while the dispenser is paying.
    /// </summary>
    public static int WriteDispenser(int index, DispenserBlock block)
    {
        lock (sync)
        {
            if (index < 0 || index >= dispensers.Count || block == null)
            {
                return -1;
            }

            Run();
            Dispenser dispenser = dispensers[index];
            if (block.Dump && !dispenser.Block.Dumping)
            {
                if (dispenser.Status == PayoutStatus.Running)
                {
                    return -1;
                }
                dispenser.Block.Dumping = true;
                dispenser.NextStep = Environment.TickCount + dispenser.StepTime;
            }
            return 0;
        }
    }

    /// <summary>
    /// Starts paying count coins or notes of value from a dispenser. Returns 0; -1 when there is no
    /// such dispenser, value is not the one it pays, count is negative, or it is busy.
    /// </summary>
    public static int PayStart(int index, int count, int value)
    {
        lock (sync)
        {
            if (index < 0 || index >= dispensers.Count || count < 0)
            {
                return -1;
            }

            Run();
            Dispenser dispenser = dispensers[index];
            if (value <= 0 || value != dispenser.Block.Value ||
                dispenser.Status == PayoutStatus.Running || dispenser.Block.Dumping)
            {
                return -1;
            }

            dispenser.ToPay = count;
            Stubs.DeviceFeed.Log(Device, "{0} {1} paying {2}", dispenser.Recycler ? "recycler" : "hopper", dispenser.Block.Address, count);
            dispenser.Status = count > 0 ? PayoutStatus.Running : PayoutStatus.Finished;
            dispenser.NextStep = Environment.TickCount + dispenser.StepTime;
            return 0;
        }
    }

    /// <summary>
    /// The value a dispenser has paid since power-up, or -1 when there is no such dispenser.
    /// </summary>
    public static int GetCurrentPaid(int index)
    {
        lock (sync)
        {
            if (index < 0 || index >= dispensers.Count)
            {
                return -1;
            }

            Run();
            return dispensers[index].Paid;
        }
    }

    public static PayoutStatus GetPayStatus(int index)
    {
        lock (sync)
        {
            if (index < 0 || index >= dispensers.Count)
            {
                return PayoutStatus.Missing;
            }

            Run();
            return dispensers[index].Status;
        }
    }

    /// <summary>
    /// Bit n is set while input n is active (a button pressed, a door open).
    /// </summary>
    public static uint ReadInputs()
    {
        lock (sync)
        {
            feed.Poll(Handle);
            return inputs;
        }
    }

    /// <summary>
    /// Bit n switches output n on.
    /// </summary>
    public static void WriteOutputs(uint outputWord)
    {
        lock (sync)
        {
            for (int n = 0; n < 32; n++)
            {
                uint bit = 1u << n;
                if (((outputs ^ outputWord) & bit) != 0)
                {
                    Stubs.DeviceFeed.Log(Device, "output {0} {1}", n, (outputWord & bit) != 0 ? "on" : "off");
                }
            }
            outputs = outputWord;
        }
    }

    /// <summary>
    /// Adds amount to a counter. Counters only count up: a negative amount is ignored.
    /// </summary>
    public static void CounterAdd(int counter, int amount)
    {
        lock (sync)
        {
            if (counter >= 0 && counter < counters.Length && amount > 0)
            {
                counters[counter] += (uint)amount;
                Stubs.DeviceFeed.Log(Device, "counter {0} +{1} = {2}", counter, amount, counters[counter]);
            }
        }
    }

    public static uint CounterValue(int counter)
    {
        lock (sync)
        {
            if (counter < 0 || counter >= counters.Length)
            {
                return 0;
            }
            return counters[counter];
        }
    }

    /// <summary>
    /// Sets the key the board uses with the note acceptor. Returns 1, or 0 for an empty key.
    /// </summary>
    public static int SetDeviceKey(string key)
    {
        lock (sync)
        {
            if (string.IsNullOrEmpty(key))
            {
                return 0;
            }
            deviceKey = key;
            Stubs.DeviceFeed.Log(Device, "note acceptor key set");
            return 1;
        }
    }

    /// <summary>
    /// From now on a note is held in escrow (its channel's EscrowCount is 1) until EscrowAccept or
    /// EscrowReturn.
    /// </summary>
    public static void EscrowEnable()
    {
        lock (sync)
        {
            escrowEnabled = true;
        }
    }

    /// <summary>
    /// From now on notes are stacked as they are accepted. A note already held stays held.
    /// </summary>
    public static void EscrowDisable()
    {
        lock (sync)
        {
            escrowEnabled = false;
        }
    }

    /// <summary>
    /// Stacks the note held in escrow: it is counted and routed by its channel's path.
    /// </summary>
    public static void EscrowAccept()
    {
        lock (sync)
        {
            Run();
            foreach (Acceptor acceptor in acceptors)
            {
                foreach (AcceptorCoin coin in acceptor.Block.Coins)
                {
                    while (coin.EscrowCount > 0)
                    {
                        coin.EscrowCount--;
                        Stack(acceptor, coin);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Hands the note held in escrow back.
    /// </summary>
    public static void EscrowReturn()
    {
        lock (sync)
        {
            foreach (Acceptor acceptor in acceptors)
            {
                foreach (AcceptorCoin coin in acceptor.Block.Coins)
                {
                    if (coin.EscrowCount > 0)
                    {
                        Stubs.DeviceFeed.Log(Device, "note {0} returned", coin.Value);
                    }
                    coin.EscrowCount = 0;
                }
            }
        }
    }

    /// <summary>
    /// Counts an accepted item, and puts it in the dispenser its path feeds when that dispenser
    /// pays its value (an empty recycler takes it), otherwise in the cashbox.
    /// </summary>
    private static void Stack(Acceptor acceptor, AcceptorCoin coin)
    {
        coin.Count++;

        Dispenser dispenser = acceptor.Feeds;
        if (coin.Path == acceptor.FeedPath && dispenser != null && !dispenser.Block.Dumping)
        {
            if (dispenser.Recycler && dispenser.Block.Count == 0)
            {
                dispenser.Block.Value = coin.Value;
            }
            if (dispenser.Block.Value == coin.Value)
            {
                dispenser.Block.Count++;
                Stubs.DeviceFeed.Log(Device, "{0} {1} stacked to {2} {3} ({4} held)", Kind(acceptor), coin.Value,
                    dispenser.Recycler ? "recycler" : "hopper", dispenser.Block.Address, dispenser.Block.Count);
                return;
            }
        }
        acceptor.Cashbox++;
        Stubs.DeviceFeed.Log(Device, "{0} {1} stacked to cashbox", Kind(acceptor), coin.Value);
    }

    private static string Kind(Acceptor acceptor)
    {
        return acceptor.Feeds != null && acceptor.Feeds.Recycler ? "note" : "coin";
    }

    /// <summary>
    /// One line of the feed: a coin or note inserted, an input changed, the hopper filled.
    /// </summary>
    private static void Handle(string[] words)
    {
        lock (sync)
        {
            if (words.Length == 2 && words[0] == "coin")
            {
                Insert(acceptors[0], words[1]);
            }
            else if (words.Length == 2 && words[0] == "note")
            {
                Insert(acceptors[1], words[1]);
            }
            else if (words.Length == 3 && words[0] == "door")
            {
                SetInput(words[1] == "service" ? 9 : words[1] == "cash" ? 8 : -1, words[2] == "open");
            }
            else if (words.Length == 3 && words[0] == "key" && words[1] == "manager")
            {
                SetInput(10, words[2] == "on");
            }
            else if (words.Length == 3 && words[0] == "button")
            {
                SetInput(words[1] == "test" ? 11 : words[1] == "calibrate" ? 12 : -1, words[2] == "press");
            }
            else if (words.Length == 3 && words[0] == "switch")
            {
                int n;
                SetInput(int.TryParse(words[1], out n) ? n : -1, words[2] == "on");
            }
            else if (words.Length == 4 && words[0] == "hopper" && words[1] == "0" && words[2] == "coins")
            {
                int count;
                if (int.TryParse(words[3], out count) && count >= 0)
                {
                    dispensers[0].Block.Count = count;
                    Stubs.DeviceFeed.Log(Device, "hopper 3 holds {0}", count);
                }
            }
        }
    }

    /// <summary>
    /// An acceptor takes an item of a value it knows while its master enable and the channel are
    /// on; a note is held in escrow while escrow is enabled and no other note is held.
    /// </summary>
    private static void Insert(Acceptor acceptor, string valueText)
    {
        int value;
        int.TryParse(valueText, out value);
        AcceptorCoin coin = Array.Find(acceptor.Block.Coins, c => c.Value == value);
        bool noteHeld = Array.Exists(acceptor.Block.Coins, c => c.EscrowCount > 0);
        string kind = Kind(acceptor);

        if (coin == null || !acceptor.Block.MasterEnable || !coin.Enabled || noteHeld)
        {
            Stubs.DeviceFeed.Log(Device, "{0} {1} {2}", kind, value, kind == "coin" ? "rejected" : "returned");
        }
        else if (kind == "note" && escrowEnabled)
        {
            coin.EscrowCount = 1;
            Stubs.DeviceFeed.Log(Device, "note {0} held in escrow", value);
        }
        else
        {
            Stack(acceptor, coin);
        }
    }

    private static void SetInput(int n, bool on)
    {
        if (n < 0 || n >= 32 || ((inputs & (1u << n)) != 0) == on)
        {
            return;
        }
        inputs = on ? inputs | (1u << n) : inputs & ~(1u << n);
        Stubs.DeviceFeed.Log(Device, "input {0} {1}", n, on ? "on" : "off");
    }

    /// <summary>
    /// Gives a recycler the value of the first note routed to it. A recycler still holding notes
    /// of another value dumps them first and takes the new value when the dump ends.
    /// </summary>
    private static void Route(Acceptor acceptor)
    {
        Dispenser dispenser = acceptor.Feeds;
        if (dispenser == null || !dispenser.Recycler)
        {
            return;
        }

        int value = 0;
        foreach (AcceptorCoin coin in acceptor.Block.Coins)
        {
            if (coin.Path == acceptor.FeedPath && coin.Value > 0)
            {
                value = coin.Value;
                break;
            }
        }

        if (value == 0)
        {
            return;
        }
        if (value == dispenser.Block.Value)
        {
            dispenser.NextValue = 0;
            return;
        }

        Run();
        if (dispenser.Block.Count == 0 && !dispenser.Block.Dumping)
        {
            dispenser.Block.Value = value;
        }
        else
        {
            dispenser.NextValue = value;
            if (!dispenser.Block.Dumping && dispenser.Status != PayoutStatus.Running)
            {
                dispenser.Block.Dumping = true;
                dispenser.NextStep = Environment.TickCount + dispenser.StepTime;
            }
        }
    }

    /// <summary>
    /// Moves every payout and dump on by the steps that are due: one coin or note a StepTime.
    /// A payout that finds its dispenser empty ends Empty.
    /// </summary>
    private static void Run()
    {
        int now = Environment.TickCount;

        foreach (Dispenser dispenser in dispensers)
        {
            while ((dispenser.Status == PayoutStatus.Running || dispenser.Block.Dumping) &&
                unchecked(now - dispenser.NextStep) >= 0)
            {
                dispenser.NextStep = unchecked(dispenser.NextStep + dispenser.StepTime);

                if (dispenser.Status == PayoutStatus.Running)
                {
                    if (dispenser.Block.Count == 0)
                    {
                        dispenser.Status = PayoutStatus.Empty;
                        Stubs.DeviceFeed.Log(Device, "{0} {1} empty", dispenser.Recycler ? "recycler" : "hopper", dispenser.Block.Address);
                    }
                    else
                    {
                        dispenser.Block.Count--;
                        dispenser.ToPay--;
                        dispenser.Paid += dispenser.Block.Value;
                        Stubs.DeviceFeed.Log(Device, "{0} {1} paid from {2} {3} ({4} held)", dispenser.Recycler ? "note" : "coin",
                            dispenser.Block.Value, dispenser.Recycler ? "recycler" : "hopper", dispenser.Block.Address, dispenser.Block.Count);
                        if (dispenser.ToPay == 0)
                        {
                            dispenser.Status = PayoutStatus.Finished;
                        }
                    }
                }
                else
                {
                    if (dispenser.Block.Count > 0)
                    {
                        dispenser.Block.Count--;
                        dispenser.Dumped++;
                        Stubs.DeviceFeed.Log(Device, "{0} {1} dumped to cashbox ({2} held)", dispenser.Recycler ? "recycler" : "hopper",
                            dispenser.Block.Address, dispenser.Block.Count);
                    }
                    if (dispenser.Block.Count == 0)
                    {
                        dispenser.Block.Dumping = false;
                        if (dispenser.NextValue > 0)
                        {
                            dispenser.Block.Value = dispenser.NextValue;
                            dispenser.NextValue = 0;
                        }
                    }
                }
            }
        }
    }
}
