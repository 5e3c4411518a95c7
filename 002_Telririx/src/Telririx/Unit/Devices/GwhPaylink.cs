/////////////////////////////////////////////////////////////////////////////////
//GwhPaylink.cs
//The device driver for the GWH interface board (GwInterface.dll)
//
/////////////////////////////////////////////////////////////////////////////////
using System;
using System.Collections.Generic;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Devices
{
    /// <summary>
    /// Driver for the GWH interface board, over the GwInterface.dll calls in GwhImhei. Pump opens
    /// the board from Starting and walks it through Opened and Initializing to Initialized, where
    /// the devices on it (coin acceptor, coin dispenser, note recycler) may use it; once enabled it
    /// goes to Idle, where the value taken, the switches and the lamps are handled on every call.
    /// The board's calls are global, so the dispenser numbers the devices pass are not used: the
    /// board has one coin payout.
    /// </summary>
    public class GwhPaylink : MappedInterfacer, IPaylink
    {

        private const int MaxInputs = 32;
        private const int OpenRetryInterval = 2000;

        /// <summary>
        /// The note acceptor's place on the board, for SetDeviceKey: interface 0, at the ccTalk
        /// address the note recycler is configured with.
        /// </summary>
        private const int NoteAcceptorInterface = 0;
        private const int NoteAcceptorAddress = 40;

        /// <summary>
        /// Counts by coin or note value, largest value first. The board reports only the total
        /// value taken; each rise of it is shared out over these values, largest first.
        /// </summary>
        private List<GwhImhei.AcceptorCoin> acceptorCoins;
        private uint lastCurrentValue;

        /// <summary>
        /// The raw switch word of the last pass. Until inputsKnown is set, the next pass reports
        /// every input as changed.
        /// </summary>
        private uint lastInputs;
        private bool inputsKnown;

        /// <summary>
        /// The note acceptor's key. It is kept, so that a key given before the board is open is
        /// sent when it opens, and again whenever it reopens.
        /// </summary>
        private int deviceKey;
        private bool deviceKeySet;
        private bool boardOpen;
        private readonly object keyLock = new object();


        public GwhPaylink()
        {
            acceptorCoins = new List<GwhImhei.AcceptorCoin>();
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
        /// GwInterface.dll has no firmware update, so this always returns -1.
        /// </summary>
        public int FirmwareUpdate(string rootName, string fileName)
        {
            return -1;
        }

        /// <summary>
        /// Must be called repeatedly. Starting retries the board every two seconds until it
        /// answers; Idle reads the value taken and the switches and writes the lamps on every call.
        /// Any exception from the board, such as a missing GwInterface.dll, leaves the device
        /// Fatal.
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
                        // The first Idle pass reports every input as changed and sets every lamp,
                        // so the shell and the lamps start from the board.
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
                        UpdateAcceptorCounts();
                        UpdateInputs();
                        UpdateOutputs();
                        break;

                    case DeviceStatus.Stopping:
                        lock (keyLock)
                        {
                            if (boardOpen)
                            {
                                GwhImhei.DisableInterface();
                                boardOpen = false;
                            }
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
        // Opens the board, enables it and sends it the note acceptor's key
        //==========================================================================
        private void Open()
        {
            int result = GwhImhei.OpenMHE();

            if (result == 0)
            {
                GwhImhei.EnableInterface();

                // Value taken before the board was opened is not shared out.
                lastCurrentValue = GwhImhei.CurrentValue();

                lock (keyLock)
                {
                    if (deviceKeySet)
                    {
                        GwhImhei.SetDeviceKey(NoteAcceptorInterface, NoteAcceptorAddress, deviceKey);
                    }
                    boardOpen = true;
                }

                UpdateStatus(DeviceStatus.Opened, string.Empty);
            }
            else
            {
                nextTick = Environment.TickCount + OpenRetryInterval;
                UpdateStatus(DeviceStatus.Starting, string.Format("GWH board not found ({0})", result));
            }
        }

        /// <summary>
        /// Sets the note acceptor's key, which must be a number. A key given before the board is
        /// open is kept and sent when it opens. Returns 1 when the key is taken, 0 when it is not a
        /// number.
        /// </summary>
        public int SetDeviceKey(string key)
        {
            int keyValue;

            if (!int.TryParse(key, out keyValue))
            {
                return 0;
            }

            lock (keyLock)
            {
                deviceKey = keyValue;
                deviceKeySet = true;

                if (boardOpen)
                {
                    GwhImhei.SetDeviceKey(NoteAcceptorInterface, NoteAcceptorAddress, deviceKey);
                }
            }

            return 1;
        }

        //==========================================================================
        // Acceptors
        //==========================================================================

        /// <summary>
        /// The number of coins or notes of value taken since the board was opened. A value is
        /// counted from the first time it is asked for.
        /// </summary>
        public int GetAcceptorItemCount(int value)
        {
            GwhImhei.AcceptorCoin acceptorCoin = acceptorCoins.Find(ac => ac.Value == value);

            if (acceptorCoin == null)
            {
                acceptorCoin = new GwhImhei.AcceptorCoin();
                acceptorCoin.Value = value;
                acceptorCoins.Add(acceptorCoin);
                acceptorCoins.Sort((a, b) => b.Value.CompareTo(a.Value));
            }

            return acceptorCoin.Count;
        }

        /// <summary>
        /// Shares the rise in the board's total value taken out over the values asked for, largest
        /// first: a rise of 120 counts one 100 and one 20. Polled every pump, a rise is nearly
        /// always one coin or note. What no value fits is dropped.
        /// </summary>
        private void UpdateAcceptorCounts()
        {
            uint currentValue = GwhImhei.CurrentValue();

            if (currentValue < lastCurrentValue)
            {
                // The board has restarted its total.
                lastCurrentValue = currentValue;
                return;
            }

            uint rise = currentValue - lastCurrentValue;
            lastCurrentValue = currentValue;

            foreach (GwhImhei.AcceptorCoin acceptorCoin in acceptorCoins)
            {
                if (acceptorCoin.Value > 0)
                {
                    while (rise >= (uint)acceptorCoin.Value)
                    {
                        acceptorCoin.Count++;
                        rise -= (uint)acceptorCoin.Value;
                    }
                }
            }
        }

        //==========================================================================
        // Payout
        //==========================================================================

        /// <summary>
        /// The value the board has paid in coins since it was powered up. A payout's progress is
        /// the rise from the value read before PayStart.
        /// </summary>
        public int GetCurrentPaid(int index)
        {
            return (int)GwhImhei.CurrentPaid();
        }

        /// <summary>
        /// Starts paying count coins of value, as one amount. Returns 0, or -1 for a negative
        /// count or a value that is not positive.
        /// </summary>
        public int PayStart(int index, int count, int value)
        {
            if (count < 0 || value <= 0)
            {
                return -1;
            }

            GwhImhei.PayOut(count * value);
            return 0;
        }

        /// <summary>
        /// The board's status of the last payout: PAY_PAYING (also named PAY_NONE) while it runs,
        /// then PAY_FINISHED, PAY_EMPTY or a fault.
        /// </summary>
        public PayStatus PayStatus(int index)
        {
            return (Telririx.Unit.Shell.Interfaces.PayStatus)GwhImhei.LastPayStatus();
        }

        /// <summary>
        /// Tells the board how many coins the hopper can hold and holds now.
        /// </summary>
        public void SetFloat(int maxFloat, int currentFloat)
        {
            GwhImhei.SetFloat(maxFloat, currentFloat);
        }

        //==========================================================================
        // Inputs
        //==========================================================================

        /// <summary>
        /// The board counts each switch's opens and closes; a switch is closed while it has closed
        /// more often than it has opened. A closed switch sets its bit: a button pressed, a door
        /// open. The cabinet reads the doors as closed when their bit is clear.
        /// </summary>
        private void UpdateInputs()
        {
            uint inputs = 0;
            uint one = 0x00000001;

            for (int ii = 0; ii < MaxInputs; ii++, one <<= 1)
            {
                if (GwhImhei.SwitchCloses(ii) > GwhImhei.SwitchOpens(ii))
                {
                    inputs |= one;
                }
            }

            uint inputsChanged = inputsKnown ? (inputs ^ lastInputs) : 0xFFFFFFFF;

            lastInputs = inputs;
            inputsKnown = true;

            // We only want to generate an event when something has changed
            if (inputsChanged != 0)
            {
                SetInputs(inputs, inputsChanged);
            }
        }

        /// <summary>
        /// Switches on or off each lamp whose state has changed; bit n of the word is the board's
        /// lamp n.
        /// </summary>
        private void UpdateOutputs()
        {
            uint outputState = OutputWord();

            uint outputBit = 1;
            for (short OutputNo = 0; OutputNo < 32; OutputNo++, outputBit <<= 1)
            {
                if (!outputsWritten || ((outputState ^ _OutputsState) & outputBit) != 0)
                {
                    if ((outputState & outputBit) != 0)
                    {
                        GwhImhei.LampOn(OutputNo);
                    }
                    else
                    {
                        GwhImhei.LampOff(OutputNo);
                    }
                }
            }

            _OutputsState = outputState;
            outputsWritten = true;
        }

        private uint _OutputsState; // The lamp word last written to the board.
        private bool outputsWritten;
    }
}
