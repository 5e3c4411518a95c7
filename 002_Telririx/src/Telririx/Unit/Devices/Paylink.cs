/////////////////////////////////////////////////////////////////////////////////
//Paylink.cs
//The device driver for the Paylink interface board
//
/////////////////////////////////////////////////////////////////////////////////
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Devices
{
    /// <summary>
    /// Driver for the Paylink interface board, over the board's API (AESImhei). Pump opens the
    /// board from Starting and walks it through Opened and Initializing to Initialized, where the
    /// devices on it (coin acceptor, coin dispenser, note recycler, meter) may use it; once enabled
    /// it goes to Idle, where inputs are read and outputs written on every call.
    /// The acceptor and dispenser members work on the copy of a unit that the last Read call took
    /// from the board, and Write sends that copy back. GetCurrentPaid, PayStatus and
    /// IsDispenserDumping ask the board each time.
    /// </summary>
    public class Paylink : MappedInterfacer, IPaylink
    {

        private const int OpenRetryInterval = 2000;

        /// <summary>
        /// Units read from the board, by acceptor or dispenser number.
        /// </summary>
        private Dictionary<int, AESImhei.AcceptorBlock> acceptors;
        private Dictionary<int, AESImhei.DispenserBlock> dispensers;

        /// <summary>
        /// The raw input word of the last pass. Until inputsKnown is set, the next pass reports
        /// every input as changed.
        /// </summary>
        private uint lastInputs;
        private bool inputsKnown;

        /// <summary>
        /// The note acceptor's key. It is kept, so that a key given before the board is open is
        /// sent when it opens, and again whenever it reopens.
        /// </summary>
        private string deviceKey;
        private bool boardOpen;
        private readonly object keyLock = new object();


        public Paylink()
        {
            acceptors = new Dictionary<int, AESImhei.AcceptorBlock>();
            dispensers = new Dictionary<int, AESImhei.DispenserBlock>();
        }

        public override void Initialize(int id, DeviceType type, DeviceModel model, string name, IDevice parentDevice, object configuration)
        {
            base.Initialize(id, type, model, name, parentDevice, configuration);

            UpdateStatus(DeviceStatus.Stopped, string.Empty);
        }

        public override void Stop()
        {
            if (Status != DeviceStatus.Stopped)
            {
                UpdateStatus(DeviceStatus.Stopping, string.Empty);
            }
        }

        /// <summary>
        /// Runs the board's update program fileName from the folder rootName and waits for it to
        /// end. Returns its exit code (0 when the update was made), or -1 when the program is not
        /// there or cannot be run.
        /// </summary>
        public int FirmwareUpdate(string rootName, string fileName)
        {
            string program = System.IO.Path.Combine(rootName, fileName);

            if (!File.Exists(program))
            {
                return -1;
            }

            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo(System.IO.Path.GetFullPath(program));
                startInfo.WorkingDirectory = System.IO.Path.GetFullPath(rootName);
                startInfo.UseShellExecute = false;

                using (Process process = Process.Start(startInfo))
                {
                    process.WaitForExit();
                    return process.ExitCode;
                }
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// Must be called repeatedly. Starting retries the board every two seconds until it
        /// answers; Idle reads the inputs and writes the outputs on every call. Any exception
        /// from the board leaves the device Fatal.
        /// </summary>
        public override void Pump()
        {
            try
            {
                switch (Status)
                {
                    case DeviceStatus.Starting:
                        if (unchecked(Environment.TickCount - nextTick) >= 0)
                        {
                            Open();
                        }
                        break;

                    case DeviceStatus.Opened:
                        // The first Idle pass reports every input as changed and writes the
                        // whole output word, so the shell and the lamps start from the board.
                        inputsKnown = false;
                        outputsWritten = false;
                        UpdateStatus(DeviceStatus.Initializing, string.Empty);
                        break;

                    case DeviceStatus.Initializing:
                        UpdateStatus(DeviceStatus.Initialized, string.Empty);
                        break;

                    case DeviceStatus.Initialized:
                        // The device stays Initialized until Enable has been called, and only
                        // then goes to Idle.
                        if (enabled)
                        {
                            UpdateStatus(DeviceStatus.Idle, string.Empty);
                        }
                        break;

                    case DeviceStatus.Idle:
                        // Inputs are processed before outputs on every pump while Idle.
                        UpdateInputs();
                        UpdateOutputs();
                        break;

                    case DeviceStatus.Stopping:
                        lock (keyLock)
                        {
                            boardOpen = false;
                        }
                        UpdateStatus(DeviceStatus.Stopped, string.Empty);
                        break;
                }
            }
            catch (Exception ex)
            {
                UpdateStatus(DeviceStatus.Fatal, ex.Message);
            }
        }

        //==========================================================================
        // Opens the board, reads its version and sends it the note acceptor's key
        //==========================================================================
        private void Open()
        {
            int result = AESImhei.Open();

            if (result == 0)
            {
                Version = AESImhei.GetVersion();

                // Units read before a restart may have changed.
                acceptors.Clear();
                dispensers.Clear();

                lock (keyLock)
                {
                    if (deviceKey != null)
                    {
                        AESImhei.SetDeviceKey(deviceKey);
                    }
                    boardOpen = true;
                }

                UpdateStatus(DeviceStatus.Opened, Version);
            }
            else
            {
                nextTick = Environment.TickCount + OpenRetryInterval;
                UpdateStatus(DeviceStatus.Starting, string.Format("Paylink not found ({0})", result));
            }
        }

        /// <summary>
        /// Sets the note acceptor's key. A key given before the board is open is kept and sent
        /// when it opens. Returns a positive number when the key is taken, 0 when it is not.
        /// </summary>
        public int SetDeviceKey(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return 0;
            }

            lock (keyLock)
            {
                deviceKey = key;

                if (boardOpen)
                {
                    return AESImhei.SetDeviceKey(key);
                }
            }

            return 1;
        }

        //==========================================================================
        // Inputs
        //==========================================================================

        /// <summary>
        /// A set bit in the board's input word is an active input: a button pressed, a door open.
        /// The cabinet reads the doors as closed when their bit is clear.
        /// </summary>
        private void UpdateInputs()
        {
            uint inputs = AESImhei.ReadInputs();
            uint inputsChanged = inputsKnown ? (inputs ^ lastInputs) : 0xFFFFFFFF;

            lastInputs = inputs;
            inputsKnown = true;

            // We only want to generate an event when something has changed
            if (inputsChanged != 0)
            {
                SetInputs(inputs, inputsChanged);
            }
        }

        //==========================================================================
        // Acceptors
        //==========================================================================

        /// <summary>
        /// Finds the acceptor at the address the device is configured with (its configuration
        /// string, e.g. "2" for the coin acceptor, "40" for the note recycler) that takes currency.
        /// Returns its number, which is left read, or -1.
        /// </summary>
        public int FindAcceptor(IDevice device, string currency)
        {
            int address;

            if (device == null || !int.TryParse(device.Configuration as string, out address))
            {
                return -1;
            }

            int count = AESImhei.AcceptorCount();
            for (int index = 0; index < count; index++)
            {
                if (ReadAcceptor(index) >= 0)
                {
                    AESImhei.AcceptorBlock block = acceptors[index];
                    if (block.Address == address && string.Equals(block.Currency, currency, StringComparison.OrdinalIgnoreCase))
                    {
                        return index;
                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// Reads the acceptor from the board. Returns 0 or more when it was read, less than 0 when
        /// there is no such acceptor.
        /// </summary>
        public int ReadAcceptor(int index)
        {
            AESImhei.AcceptorBlock block = new AESImhei.AcceptorBlock();
            int result = AESImhei.ReadAcceptor(index, block);

            if (result >= 0)
            {
                acceptors[index] = block;
            }
            else
            {
                acceptors.Remove(index);
            }

            return result;
        }

        /// <summary>
        /// Sends the master enable and the channel enables and paths set since the last read.
        /// </summary>
        public int WriteAcceptor(int index)
        {
            AESImhei.AcceptorBlock block;

            if (!acceptors.TryGetValue(index, out block))
            {
                return -1;
            }

            return AESImhei.WriteAcceptor(index, block);
        }

        public string GetAcceptorVersion(int index)
        {
            AESImhei.AcceptorBlock block;

            if (!acceptors.TryGetValue(index, out block))
            {
                return string.Empty;
            }

            return block.Version;
        }

        /// <summary>
        /// The value of the coin or note on a channel, or -1 when the acceptor has no such
        /// channel.
        /// </summary>
        public int GetAcceptorItemId(int index, int item)
        {
            AESImhei.AcceptorCoin coin = GetAcceptorCoin(index, item);

            if (coin == null || coin.Value <= 0)
            {
                return -1;
            }

            return coin.Value;
        }

        /// <summary>
        /// The number accepted on a channel since the board was powered up.
        /// </summary>
        public int GetAcceptorItemCount(int index, int item)
        {
            AESImhei.AcceptorCoin coin = GetAcceptorCoin(index, item);

            if (coin == null)
            {
                return 0;
            }

            return coin.Count;
        }

        /// <summary>
        /// The number held in escrow on a channel: 1 while a note waits to be accepted or returned.
        /// </summary>
        public int GetAcceptorItemEscrowCount(int index, int item)
        {
            AESImhei.AcceptorCoin coin = GetAcceptorCoin(index, item);

            if (coin == null)
            {
                return 0;
            }

            return coin.EscrowCount;
        }

        /// <summary>
        /// Sets a channel's enable (greater than 0 accepts) and path; WriteAcceptor sends them.
        /// </summary>
        public void ConfigureAcceptorItem(int index, int item, int enable, int path)
        {
            AESImhei.AcceptorCoin coin = GetAcceptorCoin(index, item);

            if (coin != null)
            {
                coin.Enabled = enable > 0;
                coin.Path = path;
            }
        }

        /// <summary>
        /// Sets the acceptor's master enable; WriteAcceptor sends it. The board starts with it on.
        /// </summary>
        public void SetAcceptorMasterEnable(int index, bool enable)
        {
            AESImhei.AcceptorBlock block;

            if (acceptors.TryGetValue(index, out block))
            {
                block.MasterEnable = enable;
            }
        }

        private AESImhei.AcceptorCoin GetAcceptorCoin(int index, int item)
        {
            AESImhei.AcceptorBlock block;

            if (!acceptors.TryGetValue(index, out block) || block.Coins == null || item < 0 || item >= block.Coins.Length)
            {
                return null;
            }

            return block.Coins[item];
        }

        //==========================================================================
        // Dispensers
        //==========================================================================

        /// <summary>
        /// Finds the dispenser at the address the device is configured with (e.g. "3" for the
        /// hopper, "40" for the note recycler) that pays currency. Returns its number, which is
        /// left read, or -1.
        /// </summary>
        public int FindDispenser(IDevice device, string currency)
        {
            int address;

            if (device == null || !int.TryParse(device.Configuration as string, out address))
            {
                return -1;
            }

            int count = AESImhei.DispenserCount();
            for (int index = 0; index < count; index++)
            {
                if (ReadDispenser(index) >= 0)
                {
                    AESImhei.DispenserBlock block = dispensers[index];
                    if (block.Address == address && string.Equals(block.Currency, currency, StringComparison.OrdinalIgnoreCase))
                    {
                        return index;
                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// Reads the dispenser from the board. Returns 0 or more when it was read, less than 0
        /// when there is no such dispenser.
        /// </summary>
        public int ReadDispenser(int index)
        {
            AESImhei.DispenserBlock block = new AESImhei.DispenserBlock();
            int result = AESImhei.ReadDispenser(index, block);

            if (result >= 0)
            {
                dispensers[index] = block;
            }
            else
            {
                dispensers.Remove(index);
            }

            return result;
        }

        /// <summary>
        /// Sends the dispenser read last, with a dump if Dump asked for one.
        /// </summary>
        public int WriteDispenser(int index)
        {
            AESImhei.DispenserBlock block;

            if (!dispensers.TryGetValue(index, out block))
            {
                return -1;
            }

            int result = AESImhei.WriteDispenser(index, block);

            // A dump is asked for once.
            block.Dump = false;
            return result;
        }

        public string GetDispenserVersion(int index)
        {
            AESImhei.DispenserBlock block;

            if (!dispensers.TryGetValue(index, out block))
            {
                return string.Empty;
            }

            return block.Version;
        }

        /// <summary>
        /// The value of the coin or note the dispenser pays, as last read; 0 for a recycler that
        /// holds no notes and has none routed to it.
        /// </summary>
        public int GetDispenserItemValue(int index)
        {
            AESImhei.DispenserBlock block;

            if (!dispensers.TryGetValue(index, out block))
            {
                return 0;
            }

            return block.Value;
        }

        /// <summary>
        /// The number of coins or notes the dispenser held when last read.
        /// </summary>
        public int GetDispenserCoinCount(int index)
        {
            AESImhei.DispenserBlock block;

            if (!dispensers.TryGetValue(index, out block))
            {
                return 0;
            }

            return block.Count;
        }

        /// <summary>
        /// Reads the dispenser again and tells whether it is still dumping.
        /// </summary>
        public bool IsDispenserDumping(int index)
        {
            return ReadDispenser(index) >= 0 && dispensers[index].Dumping;
        }

        /// <summary>
        /// Asks for the dispenser to be emptied into the cashbox; WriteDispenser sends the request.
        /// Returns 0, or -1 when the dispenser has not been read.
        /// </summary>
        public int Dump(int index)
        {
            AESImhei.DispenserBlock block;

            if (!dispensers.TryGetValue(index, out block))
            {
                return -1;
            }

            block.Dump = true;
            return 0;
        }

        /// <summary>
        /// The value the dispenser has paid since the board was powered up. A payout's progress
        /// is the rise from the value read before PayStart.
        /// </summary>
        public int GetCurrentPaid(int index)
        {
            return AESImhei.GetCurrentPaid(index);
        }

        /// <summary>
        /// Starts paying count coins or notes of value. Returns 0 or more when the payout started,
        /// less than 0 when the dispenser refused it.
        /// </summary>
        public int PayStart(int index, int count, int value)
        {
            return AESImhei.PayStart(index, count, value);
        }

        /// <summary>
        /// PAY_OK (also named PAY_IDLE) while the payout runs, then PAY_FINISHED, or PAY_EMPTY when
        /// the dispenser ran out before paying all.
        /// </summary>
        public PayStatus PayStatus(int index)
        {
            switch (AESImhei.GetPayStatus(index))
            {
                case AESImhei.PayoutStatus.Running:
                    return Telririx.Unit.Shell.Interfaces.PayStatus.PAY_OK;
                case AESImhei.PayoutStatus.Empty:
                    return Telririx.Unit.Shell.Interfaces.PayStatus.PAY_EMPTY;
                case AESImhei.PayoutStatus.Missing:
                    return Telririx.Unit.Shell.Interfaces.PayStatus.MISSING;
                default:
                    return Telririx.Unit.Shell.Interfaces.PayStatus.PAY_FINISHED;
            }
        }

        //==========================================================================
        // Meters
        //==========================================================================

        public void CounterAdd(byte index, int amount)
        {
            AESImhei.CounterAdd(index, amount);
        }

        public uint CounterValue(byte index)
        {
            return AESImhei.CounterValue(index);
        }

        /// <summary>
        /// Writes the output word to the board when it has changed.
        /// </summary>
        private void UpdateOutputs()
        {
            uint outputState = OutputWord();

            // Bit n of the word is the board's output n.
            if (!outputsWritten || outputState != _OutputsState)
            {
                AESImhei.WriteOutputs(outputState);
                _OutputsState = outputState;
                outputsWritten = true;
            }
        }

        private uint _OutputsState; // The output word last written to the board.
        private bool outputsWritten;
    }
}
