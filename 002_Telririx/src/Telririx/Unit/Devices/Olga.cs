#region Using Directives

using System;
using System.Collections.Generic;
using System.Text;
using System.Collections;
using System.IO.Ports;
using System.Diagnostics;
using System.Threading;

using Telririx.Unit.Shell.Interfaces;

#endregion


namespace Telririx.Unit.Devices
{
    /// <summary>
    /// A Dataport device which talks to a Bacta Dataport Simulator or Dataport over a serial port.
    /// </summary>
    public class Olga : Device, IDataport
    {
        #region Private Data

        /// <summary>
        /// When Ready, we poll the Dataport to keep the Idle time
        /// </summary>
        const int PollInterval = 100; // in milliseconds

        /// <summary>
        /// The communications object
        /// </summary>
        private SerialPort serialPort;

        /// <summary>
        /// The messageId of the next message to be sent, used when constructing a new message
        /// </summary>
        int messageId = 0;
        
        /// <summary>
        /// The port name: e.g. COM4
        /// </summary>
        string portName;
        
        /// <summary>
        /// The next tick
        /// </summary>
        int nextTick = 0;

        /// <summary>
        /// Number of open attempts
        /// </summary>
        int openAttempts = 0;

        /// <summary>
        /// Number of messages sent
        /// </summary>
        int sentCount = 0;

        /// <summary>
        /// Messages in the queue
        /// </summary>
        Queue<DataportMessage> messageQueue;

        /// <summary>
        /// The input buffer
        /// </summary>
        byte[] inputBuffer;

        /// <summary>
        /// The head of the input buffer
        /// </summary>
        int inputBufferHead;

        /// <summary>
        /// ACK
        /// </summary>
        const byte ACK = 0x06;

        /// <summary>
        /// NAK
        /// </summary>
        const byte NAK = 0x15;

        /// <summary>
        /// RVI
        /// </summary>
        const byte RVI = 0x16;

        /// <summary>
        /// NUL
        /// </summary>
        const byte NUL = 0x80;

        /// <summary>
        /// Number of ACKs
        /// </summary>
        int acksCount = 0;

        /// <summary>
        /// Number of NAKs
        /// </summary>
        int naksCount = 0;

        /// <summary>
        /// Idle tick count.
        /// </summary>
        int idleTickCount = 0;

        /// <summary>
        /// Whether the device is enabled.
        /// </summary>
        bool enabled = false;

        int _cdorState = -1;
        int _sdorState = -1;
        int _protocolMode = -1;

        int _doorTickCount = 0;

        byte[] nulResponse = new byte[] { NUL };

        /// <summary>
        /// Reply received on the serial event thread, waiting to be attached by ProcessQueue.
        /// </summary>
        byte[] pendingResponse;
        #endregion

        /// <summary>
        /// A direction for message logging
        /// </summary>
        enum MessageSource
        {
            Client,
            Server
        }

        /// <summary>
        /// Internal class which manages the message
        /// </summary>
        class DataportMessage
        {
            public DataportMessage()
            {
                SendCount = 0;
            }

            /// <summary>
            /// The message ID
            /// </summary>
            public int Id;
            
            /// <summary>
            /// The request message.
            /// </summary>
            public byte[] Request; 
            
            /// <summary>
            /// The number of times we've sent it.
            /// </summary>
            public int SendCount;

            /// <summary>
            /// When to re-transmit - in miliseconds.
            /// Not submitted to the device until this has passed.
            /// </summary>
            public int SendTick;

            /// <summary>
            /// The response message.
            /// </summary>
            public byte[] Response;

            /// <summary>
            /// Description for logging.
            /// </summary>
            public string Description;
        }

        /// <summary>
        /// Initialize the device to its default state.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="type"></param>
        /// <param name="model"></param>
        /// <param name="configuration"></param>
        public override void Initialize(int id, DeviceType type, DeviceModel model, string name, IDevice parentDevice, object configuration)
        {
            base.Initialize(id, type, model, name, parentDevice, configuration);

            string port = (string) configuration;

            this.portName = port;
            Version = "1.0";


            LogMessage(Olga.MessageSource.Client, string.Format("Dataport address: {0}\n", portName));

            serialPort = new SerialPort(portName);

            // The line runs at 1200 baud, 8 data bits, odd parity, one stop bit and no handshake.
            // Both ends must match this framing.
            serialPort.BaudRate = 1200;
            serialPort.DataBits = 8;
            serialPort.Parity = Parity.Odd;
            serialPort.Handshake = Handshake.None;
            serialPort.StopBits = StopBits.One;

            serialPort.DataReceived += new SerialDataReceivedEventHandler(serialPort_DataReceived);
            serialPort.ErrorReceived += new SerialErrorReceivedEventHandler(serialPort_ErrorReceived);

            messageQueue = new Queue<DataportMessage>();
            // A fixed 100-byte receive buffer. It is cleared after every read, so it never holds
            // more than one burst.
            inputBuffer = new byte[100];

            UpdateStatus(DeviceStatus.Stopped, string.Empty);
        }

        /// <summary>
        /// Dispose of the device
        /// </summary>
        public override void Dispose()
        {
            if (serialPort != null)
            {
                if (serialPort.IsOpen == true)
                {
                    serialPort.Close();
                }

                serialPort.DataReceived -= new SerialDataReceivedEventHandler(serialPort_DataReceived);
                serialPort.ErrorReceived -= new SerialErrorReceivedEventHandler(serialPort_ErrorReceived);

                serialPort.Dispose();
                serialPort = null;
            }
        }

        #region Properties

        /// <summary>
        /// The port name
        /// </summary>
        public string PortName
        {
            get
            {
                return portName;
            }
        }

        #endregion

        /// <summary>
        /// Get the number of messages sent
        /// </summary>
        public int NumOfMessagesSent
        {
            get { return sentCount; }
        }

        /// <summary>
        /// Get the number of ACKs received
        /// </summary>
        public int NumOfAcks
        {
            get { return acksCount; }
        }

        /// <summary>
        /// Get the number of NAKs received
        /// </summary>
        public int NumOfNaks
        {
            get { return naksCount; }
        }

        /// <summary>
        /// Is this device in a functional state?
        /// </summary>
        /// <returns></returns>
        public override bool IsFunctional()
        {
            switch (Status)
            {
                // These states we class as functional
                case DeviceStatus.Idle:
                case DeviceStatus.Ready:
                case DeviceStatus.Busy:
                    return(true);
                // Whatever other state the device is in, we class as non-functional
                default:
                    return(false);
            }
        }

        /// <summary>
        /// Is this device in a usable state?
        /// </summary>
        /// <returns></returns>
        public override bool IsUsable()
        {
            // Return true if we're 'Idle'.
            if (Status == DeviceStatus.Idle)
            {
                return (true);
            }
            // All other states should return false.
            return (false);
        }

        /// <summary>
        /// Send the SDOR / CDOR door states, every time they're received.
        /// Note: it does not requeue these requests if they are not answered.
        /// </summary>
        /// <param name="isCDORClosed"></param>
        /// <param name="isSDORClosed"></param>
        public void SendDoorStates(bool isCDORClosed, bool isSDORClosed)
        {
            // Get current states
            int stateCDOR = isCDORClosed ? 1 : 0;
            int stateSDOR = isSDORClosed ? 1 : 0;
            // Each door change restarts a five-second window that
            // GetConfirmDoorStatesTimeRemaining counts down. The caller then decides when to call
            // ConfirmDoorStates.
            int tick = Environment.TickCount + 5000;

            // Has cash door state changed?
            if (stateCDOR != _cdorState)
            {
                // Store value and target new time
                _cdorState = stateCDOR;
                // The stored states start at -1, so the first call always sends both doors. After
                // that, a door is only sent when its state changes.
                _doorTickCount = tick;

                // Send the query
                SendCDOR(isCDORClosed);
            }

            // Has service door state changed?
            if (stateSDOR != _sdorState)
            {
                // Store value and target new time
                _sdorState = stateSDOR;
                _doorTickCount = tick;

                // Send the query
                SendSDOR(isSDORClosed);
            }
        }

        /// <summary>
        /// Send the SDOR / CDOR door states, regardless of whether they've changed
        /// </summary>
        public void ConfirmDoorStates()
        {
            // Send interface door states - for backward compatibility
            if (_cdorState >= 0)
            {
                SendCDOR(_cdorState > 0);
            }

            if (_sdorState >= 0)
            {
                SendSDOR(_sdorState > 0);
            }
        }

        /// <summary>
        /// Retrieve the time remaining before door states should be confirmed.
        /// Return 0 if this time is elapsed.
        /// </summary>
        /// <returns></returns>
        public int GetConfirmDoorStatesTimeRemaining()
        {
            // Already elapsed?
            if (unchecked(Environment.TickCount - _doorTickCount) >= 0)
            {
                return 0;
            }
            else
            {
                // Return remaining time
                return _doorTickCount - Environment.TickCount;
            }
        }

        /// <summary>
        /// Primary Machine Code Received - selects the protocol mode.
        /// </summary>
        public void Configure(byte[] primaryMachineCode)
        {
            /**
             *  Primary Machine Code is only 8 bytes long.
             */
            if (primaryMachineCode != null && primaryMachineCode.Length == 8)
            {
                // Sets protocol based on manufacturer: bacta & xpr work differently to everyone else
                if (primaryMachineCode[3] == (byte) 'P')
                    _protocolMode = 1;
                else
                    _protocolMode = 0;
            }
        }

        #region Messages

        /// <summary>
        /// Send CDOR
        /// </summary>
        /// <remarks>
        /// This is sent by the Fileserver in the old Autostak TCU, and where the slot doorswitch is connected in the BPSU.
        /// </remarks>
        public void SendCDOR(bool isDoorClosed)
        {
            // Create message
            byte[] cdorMessage = new byte[2] { 0x00, 0x00 }; 

            // Door messages are a one-byte command plus the byte that Send fills with the
            // checksum.
            cdorMessage[0] = isDoorClosed ? (byte)44 : (byte)43;

            DataportMessage dpm = new DataportMessage();
            dpm.Id = ++messageId;
            dpm.Request = cdorMessage;
            dpm.Description = string.Format("Cash Door {0}", isDoorClosed ? "Closed" : "Open");

            messageQueue.Enqueue(dpm);
        }

        /// <summary>
        /// SendSDOR
        /// </summary>
        /// <remarks>
        /// This is sent by the Fileserver in the old Autostak TCU, and where the service doorswitch is connected in the BPSU.
        /// </remarks>
        public void SendSDOR(bool isDoorClosed)
        {
            // Create message
            byte[] sdorMessage = new byte[2] { 0x00, 0x00 }; 

            sdorMessage[0] = isDoorClosed ? (byte)46 : (byte)45;

            DataportMessage dpm = new DataportMessage();
            dpm.Id = ++messageId;
            dpm.Request = sdorMessage;
            dpm.Description = string.Format("Service Door {0}", isDoorClosed ? "Closed" : "Open");

            messageQueue.Enqueue(dpm);
        }

        /// <summary>
        /// MDC - 0x60
        /// </summary>
        public void SendPrimaryMachineCode(byte[] primaryMachineCode)
        {
            if (primaryMachineCode == null || primaryMachineCode.Length != 8) return;

            // Command 0x60, length 0x08, eight data bytes, then the checksum byte. A null or
            // wrong-length code queues nothing.
            byte[] mdcMessage = new byte[11]; // Header + data = 2 + 8 = 10 bytes + 1 for checksum

            // Build the message
            int i = 0;
            mdcMessage[i++] = (byte)0x60;
            mdcMessage[i++] = (byte)0x08;
            Array.Copy(primaryMachineCode, 0, mdcMessage, 2, 8);

            DataportMessage dpm = new DataportMessage();
            dpm.Id = ++messageId;
            dpm.Request = mdcMessage;
            dpm.Description = "Primary Machine Code";

            messageQueue.Enqueue(dpm);
        }

        /// <summary>
        /// RMC - 0x62
        /// </summary>
        public void SendSecondaryMachineCode(byte[] secondaryMachineCode)
        {
            if (secondaryMachineCode == null || secondaryMachineCode.Length != 16) return;

            // 2 header bytes + 16 data bytes + 1 checksum byte = 19.
            byte[] rmcMessage = new byte[19];

            // Build message RMC - no extension bit
            int i = 0;
            rmcMessage[i++] = (byte)0x62;
            rmcMessage[i++] = (byte)0x10;
			Array.Copy(secondaryMachineCode, 0, rmcMessage, 2, 16); 
              
            DataportMessage dpm = new DataportMessage();
            dpm.Id = ++messageId;
            dpm.Request = rmcMessage;
            dpm.Description = "Secondary Machine Code";

            messageQueue.Enqueue(dpm);
        }

        /// <summary>
        /// Request for Idle
        /// </summary>
        public void SendIdle()
        {
            byte[] idleMessage = new byte[2];
            idleMessage[0] = (byte)0x07;

            DataportMessage dpm = new DataportMessage();
            dpm.Id = ++messageId;
            dpm.Request = idleMessage;
            dpm.Description = "Idle";

            messageQueue.Enqueue(dpm);
        }

        /// <summary>
        /// Virtual ticket printer - 0x2f (no data)
        /// </summary>
        public void SendVtp(int n)
        {
            // One single-byte message is queued per count, so n = 3 queues three VTP messages.
            if (n <= 0) return;
            
            for (int i = 0; i < n; i++)
			{
                byte[] vtpMessage = new byte[2];
                vtpMessage[0] = (byte)0x2f;

                DataportMessage dpm = new DataportMessage();
                dpm.Id = ++messageId;
                dpm.Request = vtpMessage;
                dpm.Description = "VTP (10P)";

                messageQueue.Enqueue(dpm);
            }
        }

        /// <summary>
        /// Cash In message (coins / notes)
        /// Cash and Float coins/notes are from a pool - generally the fileserver counts them, so we might as well send them both..
        /// </summary>
        /// <remarks>
        /// These are coins/notes AFTER they've been processed by Salmon (end of SAS chain) and the host has acknowledged their value.
        /// No data in this event.
        /// </remarks>
        public void SendCashIn(int value, bool isFloat)
        {
            byte command = 0;
            string description = null;

            switch (value)
            {
                case 2: command = 0x29; description = "2p Cash In"; break;
                case 5: command = 0x30; description = "5p Cash In"; break;
                case 10: command = 0x31; description = "10p Cash In"; break;
                case 20: command = 0x32; description = "20p Cash In"; break;
                case 50: command = 0x33; description = "50p Cash In"; break;
                case 100: command = 0x34; description = "£1 Cash In"; break;
                case 200: command = 0x35; description = "£2 Cash In"; break;
                case 500: command = 0x36; description = "£5 Cash In"; break;
                case 1000: command = 0x37; description = "£10 Cash In"; break;
                case 2000: command = 0x27; description = "£20 Cash In"; break;
                case 5000: command = 0x28; description = "£50 Cash In"; break;
            }

            // Only the listed pence values map to a command; any other value queues nothing at
            // all.
            if (command == 0x00) return; // Don't sent any messages for triticale/groat.

            // Send cash-in message
            byte[] cashMessage = new byte[2];
            cashMessage[0] = command;

            DataportMessage cashDpm = new DataportMessage();
            cashDpm.Id = ++messageId;
            cashDpm.Request = cashMessage;
            cashDpm.Description = description;

            messageQueue.Enqueue(cashDpm);

            // Send corresponding float-in message - cash and float coins store into the same tube - the server knows how many have been put in the Salmon pool
            if (!isFloat) return;

            command = 0;
            description = null;

            switch (value)
            {
                case 10: command = 0x21; description = "10p Float In"; break;
                case 20: command = 0x22; description = "20p Float In"; break;
                case 50: command = 0x23; description = "50p Float In"; break;
                case 100: command = 0x24; description = "£1 Float In"; break;
                case 200: command = 0x25; description = "£2 Float In"; break;
                case 500: command = 0x26; description = "£5 Float In"; break;
                case 1000: command = 0x38; description = "£10 Float In"; break;
                case 2000: command = 0x48; description = "£20 Float In"; break;
                case 5000: command = 0x58; description = "£50 Float In"; break;
            }

            if (command == 0x00) return; // Don't sent any messages for triticale/groat.

            // Send float-in message
            byte[] floatMessage = new byte[2];
            floatMessage[0] = command;

            DataportMessage floatDpm = new DataportMessage();
            floatDpm.Id = ++messageId;
            floatDpm.Request = floatMessage;
            floatDpm.Description = description;

            messageQueue.Enqueue(floatDpm);
        }

        /// <summary>
        /// Cash Out message (coins / notes)
        /// </summary>
        public void SendCashOut(int value)
        {
            byte command = 0;
            string description = null;

            switch (value)
            {
                case 2: command = 0x2A; description = "2p Cash Out"; break;
                case 5: command = 0x40; description = "5p Cash Out"; break;
                case 10: command = 0x41; description = "10p Cash Out"; break;
                case 20: command = 0x42; description = "20p Cash Out"; break;
                case 50: command = 0x43; description = "50p Cash Out"; break;
                case 100: command = 0x44; description = "£1 Cash Out"; break;
                case 200: command = 0x45; description = "£2 Cash Out"; break;
                case 500: command = 0x46; description = "£5 Cash Out"; break;
                case 1000: command = 0x47; description = "£10 Cash Out"; break;
                case 2000: command = 0x10; description = "£20 Cash Out"; break;
                case 5000: command = 0x11; description = "£50 Cash Out"; break;
            }

            if (command == 0x00) return; // Don't sent any messages for triticale/groat.

            // Send cash-in message
            byte[] cashMessage = new byte[2];
            cashMessage[0] = command;

            DataportMessage cashDpm = new DataportMessage();
            cashDpm.Id = ++messageId;
            cashDpm.Request = cashMessage;
            cashDpm.Description = description;

            messageQueue.Enqueue(cashDpm);
        }

        /// <summary>
        /// Cash Refill message (coins / notes)
        /// Refills are initiated by test equipment, thus requiring this hydra have cash-refill capacity for tests
        /// However, production hydras should have cashless anyway, so this won't do anything.
        /// </summary>
        public void SendCashRefill(int value)
        {
            byte command = 0;
            string description = null;

            switch (value)
            {
                case 5: command = 0x50; description = "5p Cash Refill"; break;
                case 10: command = 0x51; description = "10p Cash Refill"; break;
                case 20: command = 0x52; description = "20p Cash Refill"; break;
                case 50: command = 0x53; description = "50p Cash Refill"; break;
                case 100: command = 0x54; description = "£1 Cash Refill"; break;
                case 200: command = 0x55; description = "£2 Cash Refill"; break;
                case 500: command = 0x56; description = "£5 Cash Refill"; break;
                case 1000: command = 0x57; description = "£10 Cash Refill"; break;
                case 2000: command = 0x12; description = "£20 Cash Refill"; break;
                case 5000: command = 0x13; description = "£50 Cash Refill"; break;
            }

            if (command == 0x00) return; // Don't sent any messages for triticale/groat.

            // Send cash-in message
            byte[] cashMessage = new byte[2];
            cashMessage[0] = command;

            DataportMessage cashDpm = new DataportMessage();
            cashDpm.Id = ++messageId;
            cashDpm.Request = cashMessage;
            cashDpm.Description = description;

            messageQueue.Enqueue(cashDpm);
        }

        /// <summary>
        /// Update Level Log message with coins / notes
        /// Reflects changes in float level
        /// </summary>
        /// <remarks>
        /// Can be used for refloat, and on slot down in emu mode (all tubes)
        /// </remarks>
        public void SendFloatLevel(int value, int level, bool wasRefloated)
        {
            byte levelType = 0;
            string description = null;

            switch (value)
            {
                case 5: levelType = 0x40; description = "5p Float Level"; break;
                case 10: levelType = 0x41; description = "10p Float Level"; break;
                case 20: levelType = 0x42; description = "20p Float Level"; break;
                case 50: levelType = 0x43; description = "50p Float Level"; break;
                case 100: levelType = 0x44; description = "£1 Float Level"; break;
                case 200: levelType = 0x45; description = "£2 Float Level"; break;
                case 500: levelType = 0x46; description = "£5 Float Level"; break;
                case 1000: levelType = 0x47; description = "£10 Float Level"; break;
                case 2000: levelType = 0x10; description = "£20 Float Level"; break;
                case 5000: levelType = 0x11; description = "£50 Float Level"; break;
            }

            // Don't send messages for triticale/groat; this isn't an option in KF
            if (levelType == 0x00) return;

            byte[] levelMessage = new byte[7] { 0x61, 0x04, 0x00, 0x00, 0x00, 0x00, 0x00 };

            levelMessage[2] = levelType;
            // level is sent as a big-endian 16-bit value, so only the low 16 bits survive; 300
            // becomes 0x01, 0x2C. Byte 6 is the checksum.
            levelMessage[3] = (byte)(level >> 8);
            levelMessage[4] = (byte)(level & 0x00ff);
            levelMessage[5] = (byte)(wasRefloated ? 0x01 : 0x00);

            // Send cash-in message
            DataportMessage dpm = new DataportMessage();
            dpm.Id = ++messageId;
            dpm.Request = levelMessage;
            dpm.Description = string.Format("{0} = {1} ({2})", description, level, wasRefloated);

            messageQueue.Enqueue(dpm);
        }

        #endregion

        #region Manage Serial Port and Connectivity

        /// <summary>
        /// Start
        /// </summary>
        public override void Start()
        {
            // Only a Stopped device can start. Any other state, including Fatal, is left as it is.
            if (Status != DeviceStatus.Stopped)
            {
                // Fatal error. Must restart host to clear.
                return;
            }

            // Initiate connect check
            nextTick = Environment.TickCount;

            UpdateStatus(DeviceStatus.Starting, string.Empty);
        }

        /// <summary>
        /// Stop
        /// </summary>
        public override void Stop()
        {
            // Can't stop if we've already stopped
            if (Status == DeviceStatus.Stopped) return;

            UpdateStatus(DeviceStatus.Stopping, string.Empty);
        }

        /// <summary>
        /// Enable - stimulates the flow of messages, excludes resync offers.
        /// </summary>
        public override void Enable()
        {
            enabled = true;
        }
        #endregion

        /// <summary>
        /// Send a payout command - the server should see this is a power-bank and payout coins (etc)
        /// based on the number of pennies sent here.
        /// </summary>
        /// <param name="pence"></param>
        public void SendHandPay(int pence)
        {
            if (pence < 0)
            {
                return;
            }

            // Send ICMD to the server to indicate we're sending CPO coins, rather than inserting cash/float
            byte[] hPayMessage = new byte[4] { 0x69, 0x01, 0x03, 0x00 };

            DataportMessage dpmHPay = new DataportMessage();
            dpmHPay.Id = ++messageId;
            dpmHPay.Request = hPayMessage;
            dpmHPay.Description = "Cashless Source = HandPay";

            messageQueue.Enqueue(dpmHPay);

            /**
             * Algorithm:
             * 1) While >= 100p, send CPO £1s
             * 2) While >= 10p, send CPO 10ps
             * 3) 1-9p, send CPO 1ps
             * 
             * CPO £1: 0x1c
             * CPO 10p: 0x1b
             * CPO 1p: 0x1a
             */

            byte[] hPaySingleMessage;

            // Breaking into units: 257p gives two £1, five 10p and seven 1p messages, 15 units
            // after the marker. Each unit waits for its own reply, so large amounts take a long
            // time to drain.
            while (pence >= 100)
            {
                pence -= 100;

                hPaySingleMessage = new byte[2] { 0x1c, 0x00 };

                DataportMessage dpmPound = new DataportMessage();
                dpmPound.Id = ++messageId;
                dpmPound.Request = hPaySingleMessage;
                dpmPound.Description = "£1 Cashless Out";

                messageQueue.Enqueue(dpmPound);
            }

            while (pence >= 10)
            {
                pence -= 10;

                hPaySingleMessage = new byte[2] { 0x1b, 0x00 };

                DataportMessage dpmTen = new DataportMessage();
                dpmTen.Id = ++messageId;
                dpmTen.Request = hPaySingleMessage;
                dpmTen.Description = "10p Cashless Out";

                messageQueue.Enqueue(dpmTen);
            }

            while (pence >= 1)
            {
                pence--;

                hPaySingleMessage = new byte[2] { 0x1a, 0x00 };

                DataportMessage dpmOne = new DataportMessage();
                dpmOne.Id = ++messageId;
                dpmOne.Request = hPaySingleMessage;
                dpmOne.Description = "1p Cashless Out";

                messageQueue.Enqueue(dpmOne);
            }
        }

        /// <summary>
        /// Sends a security event for meting-out to the hub / fileserver
        /// </summary>
        /// <param name="securityDeviceId"></param>
        /// <param name="securityDeviceFingerprint"></param>
        /// <param name="meterId"></param>
        /// <param name="meterValue"></param>
        public void SendSecurityMeter(int securityDeviceId, int securityDeviceFingerprint, int meterId, int meterValue)
        {
            // Construct SEC Meter message
            byte[] secMessage = new byte[13] { 0x6b, 0x0a, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            // Device and meter IDs are truncated to one byte. The fingerprint and meter value are
            // big-endian 32-bit values; byte 12 is the checksum.
            int i = 2;
            secMessage[i++] = (byte)securityDeviceId;
            secMessage[i++] = (byte)((securityDeviceFingerprint >> 24) & 0xFF);
            secMessage[i++] = (byte)((securityDeviceFingerprint >> 16) & 0xFF);
            secMessage[i++] = (byte)((securityDeviceFingerprint >> 8) & 0xFF);
            secMessage[i++] = (byte)(securityDeviceFingerprint & 0xFF);
            secMessage[i++] = (byte)meterId;
            secMessage[i++] = (byte)((meterValue >> 24) & 0xFF);
            secMessage[i++] = (byte)((meterValue >> 16) & 0xFF);
            secMessage[i++] = (byte)((meterValue >> 8) & 0xFF);
            secMessage[i++] = (byte)(meterValue & 0xFF);

            DataportMessage dpm = new DataportMessage();
            dpm.Id = ++messageId;
            dpm.Request = secMessage;
            dpm.Description = "SEC Meter";

            messageQueue.Enqueue(dpm);
        }

        /// <summary>
        /// Send Single Game Stake - used on HOOD, emulator, and so forth.
        /// </summary>
        /// <param name="pence">Stake value - sent in pennies</param>
        public void SendSingleGameStakeValue(int pence)
        {
            // Construct SGS message
            byte[] sgsMessage = new byte[5] { 0x6a, 0x02, 0x00, 0x00, 0x00 };
            // The stake is big-endian 16-bit; 500p becomes 0x01, 0xF4. Byte 4 is the checksum.
            sgsMessage[2] = (byte)((pence >> 8) & 0xFF);
            sgsMessage[3] = (byte)((pence >> 0) & 0xFF);

            DataportMessage dpm = new DataportMessage();
            dpm.Id = ++messageId;
            dpm.Request = sgsMessage;

            dpm.Description = string.Format("SingleGameStake: {0}", pence);

            messageQueue.Enqueue(dpm);
        }

        /// <summary>
        /// Send Fault - sends a message with fault and critical status.
        /// </summary>
        /// <remarks>
        /// See BACTA OEM protocol document v 6.1 section 3.5.
        /// Supplementary code can optionally be supplied to further describe the fault (e.g. ADC5 or 6 portal failure).
        /// </remarks>
        /// <param name="bactaAlarmCode"></param>
        /// <param name="isCritical"></param>
        public void SendFaultReport(int bactaAlarmCode, int supplementaryCode, string faultString, bool isCritical)
        {
            if (bactaAlarmCode == 0 || faultString == null) return;
            // The text is cut to 14 characters. Shorter text leaves the remaining bytes as zero,
            // so the message length stays a fixed 16.
            if (faultString.Length > 14) faultString = faultString.Substring(0, 14);

            // ASCII encoding gives one byte per character, so this copy length matches faultBytes;
            // characters outside ASCII become '?'.
            byte[] faultBytes = Encoding.ASCII.GetBytes(faultString);

            // Construct message
            byte[] faultMessage = new byte[19];

            // Command ID
            faultMessage[0] = isCritical ? (byte)0x63 : (byte)0x64; 
            faultMessage[1] = 16; // Number of bytes following (not including checksum) (16 = 1 + 1 + 14)
            faultMessage[2] = (byte)(bactaAlarmCode & 0xFF);
            faultMessage[3] = (byte)(supplementaryCode & 0xFF);
            Array.Copy(faultBytes, 0, faultMessage, 4, faultString.Length);

            DataportMessage dpm = new DataportMessage();
            dpm.Id = ++messageId;
            dpm.Request = faultMessage;
            dpm.Description = string.Format("Fault Report: {0}", faultString);

            messageQueue.Enqueue(dpm);
        }

        /// <summary>
        /// Send Peripheral device fitted message - alerts the host to peripherals such as MCDUs
        /// </summary>
        /// <param name="dataportDeviceType"></param>
        /// <param name="manufacturerCode"></param>
        /// <param name="modelIdentifier"></param>
        /// <param name="firmwareVersion"></param>
        /// <param name="serialNumber"></param>
        public void SendPeripheralDeviceFitted(DataportDeviceType dataportDeviceType, string manufacturerCode, string modelIdentifier, string firmwareVersion, string serialNumber)
        {
            // Clip strings to sizes copied from bacta dataport message for peripheral device fitted
            manufacturerCode = manufacturerCode.Substring(0, Math.Min(manufacturerCode.Length, 8));
            modelIdentifier = modelIdentifier.Substring(0, Math.Min(modelIdentifier.Length, 8));
            firmwareVersion = firmwareVersion.Substring(0, Math.Min(firmwareVersion.Length, 16));
            serialNumber = serialNumber.Substring(0, Math.Min(serialNumber.Length, 16));

            byte[] address = Encoding.ASCII.GetBytes(manufacturerCode);
            byte[] model = Encoding.ASCII.GetBytes(modelIdentifier);
            byte[] version = Encoding.ASCII.GetBytes(firmwareVersion);
            byte[] serial = Encoding.ASCII.GetBytes(serialNumber);

            // Construct message
            byte[] message = new byte[53];

            message[0] = 0x67; // Command ID
            message[1] = 50; // Number of bytes following (not including checksum) = 0x32
            message[2] = 0x26; // Sub command
            message[3] = (byte)dataportDeviceType;
            Array.Copy(address, 0, message, 4, address.Length);
            Array.Copy(model, 0, message, 12, model.Length);
            Array.Copy(version, 0, message, 20, version.Length); // copy firmware version in
            Array.Copy(serial, 0, message, 36, serial.Length);

            DataportMessage dpm = new DataportMessage();
            dpm.Id = ++messageId;
            dpm.Request = message;
            dpm.Description = string.Format("Peripheral Device Fitted: {0}", dataportDeviceType);

            messageQueue.Enqueue(dpm);
        }

        /// <summary>
        /// Send Game Identification - identifies a supported game
        /// </summary>
        /// <param name="gamePosition">1 1 or 1 2 for TAG6; 0 0 elsewhere</param>
        /// <param name="isEnabled"></param>
        /// <param name="gameIdentifier">7 characters</param>
        /// <param name="softwareVersion">3 characters</param>
        /// <param name="targetPercentage">3 characters</param>
        /// <param name="stake"></param>
        /// <param name="lastEnabledDateTime"></param>
        public void SendGameIdentification(int gamePosition, bool isEnabled, string gameIdentifier, string softwareVersion, string targetPercentage, int stake, DateTime lastEnabledDateTime)
        {
            // Clip strings to sizes copied from bacta dataport message for game selected
            gameIdentifier = gameIdentifier.Substring(0, Math.Min(gameIdentifier.Length, 7));
            softwareVersion = softwareVersion.Substring(0, Math.Min(softwareVersion.Length, 3));
            targetPercentage = targetPercentage.Substring(0, Math.Min(targetPercentage.Length, 3));

            byte[] game = Encoding.ASCII.GetBytes(gameIdentifier);
            byte[] version = Encoding.ASCII.GetBytes(softwareVersion);
            // The percentage is right-aligned in its three-byte field with spaces, while the
            // identifier and version are left-aligned and padded with zeros.
            byte[] paybackPercentage = Encoding.ASCII.GetBytes(targetPercentage.PadLeft(3));
            TimeSpan timeSpanSince1970 = lastEnabledDateTime.Subtract(new DateTime(1970, 1, 1));
            // Seconds since 1970 with no time-zone conversion. Dates before 1970 are sent as 0,
            // and dates after 2038 overflow the int cast.
            int dateOffset = (int)timeSpanSince1970.TotalSeconds;
            if (dateOffset < 0) dateOffset = 0;

            // Construct message
            byte[] message = new byte[26];

            message[0] = 0x6F; // ID (length within this class must be 2 bytes (e.g. 0x6F))
            message[1] = 23; // Length
            message[2] = 0x00; // Sub command (Game Identification)
            message[3] = 0x00; // extension bit
            message[4] = (byte)gamePosition;
            message[5] = isEnabled ? (byte)0x45 : (byte)0x44; // 'E' / 'D'

            Array.Copy(game, 0, message, 6, game.Length);
            Array.Copy(version, 0, message, 13, version.Length);
            Array.Copy(paybackPercentage, 0, message, 16, paybackPercentage.Length);

            // The stake is written as a 16-bit high and low byte pair; 300 becomes 1, 44.
            message[19] = (byte)(stake / 256);
            message[20] = (byte)(stake % 256);

            message[21] = (byte)((dateOffset >> 24) & 0xFF);
            message[22] = (byte)((dateOffset >> 16) & 0xFF);
            message[23] = (byte)((dateOffset >> 8) & 0xFF);
            message[24] = (byte)(dateOffset & 0xFF);

            DataportMessage dpm = new DataportMessage();
            dpm.Id = ++messageId;
            dpm.Request = message;
            dpm.Description = string.Format("Game Identification: {0} - {1}", gamePosition, gameIdentifier);

            messageQueue.Enqueue(dpm);
        }

        /// <summary>
        /// Send Game Selected - causes the host to start a game bet, and expect a subsequent Amount Won message
        /// </summary>
        /// <param name="gamePosition"></param>
        /// <param name="gameIdentifier"></param>
        public void SendGameSelected(int gamePosition, string gameIdentifier)
        {
            // Clip strings to sizes copied from bacta dataport message for game selected
            gameIdentifier = gameIdentifier.Substring(0, Math.Min(gameIdentifier.Length, 7));

            byte[] game = Encoding.ASCII.GetBytes(gameIdentifier);

            // Construct message
            byte[] message = new byte[13];

            message[0] = 0x6F; // ID (length within this class must be 2 bytes (e.g. 0x6F))
            message[1] = 10; // Length
            message[2] = 0x00; // Sub command (Game Identification)
            message[3] = 0x01; // extension bit
            message[4] = (byte)gamePosition;
            Array.Copy(game, 0, message, 5, game.Length);

            DataportMessage dpm = new DataportMessage();
            dpm.Id = ++messageId;
            dpm.Request = message;
            dpm.Description = string.Format("Game Selected: {0} - {1}", gamePosition, gameIdentifier);

            messageQueue.Enqueue(dpm);
        }

        /// <summary>
        /// Send Amount Won - indicates that a game has been won (n is a non-zero value)
        /// </summary>
        /// <param name="amount"></param>
        public void SendAmountWon(int amount)
        {
            // Zero or negative amounts send nothing. The amount is sent big-endian in four bytes.
            if (amount <= 0) return;

            // Construct message
            byte[] message = new byte[8];

            message[0] = 0x6F; // ID (length within this class must be 2 bytes (e.g. 0x6F))
            message[1] = 5; // Length
            message[2] = 0x01; // Sub command (Amount Won)
            message[3] = (byte)((amount >> 24) & 0xFF);
            message[4] = (byte)((amount >> 16) & 0xFF);
            message[5] = (byte)((amount >> 8) & 0xFF);
            message[6] = (byte)(amount & 0xFF);

            DataportMessage dpm = new DataportMessage();
            dpm.Id = ++messageId;
            dpm.Request = message;
            dpm.Description = string.Format("Amount Won: {0}", amount);

            messageQueue.Enqueue(dpm);
        }

        /// <summary>
        /// Send Menu Information - announces the Bacta menu style and software version (two-part sub-command in one message)
        /// </summary>
        /// <param name="bactaMenuStyle"></param>
        /// <param name="bactaMenuVersion"></param>
        public void SendMenuInformation(int bactaMenuStyle, string bactaMenuVersion)
        {
            // Clip strings to sizes copied from bacta dataport message for game selected
            bactaMenuVersion = bactaMenuVersion.Substring(0, Math.Min(bactaMenuVersion.Length, 3));

            byte[] menu = Encoding.ASCII.GetBytes(bactaMenuVersion);

            // Construct message
            byte[] message = new byte[9];

            message[0] = 0x6F; // ID (length within this class must be 2 bytes (e.g. 0x6F))
            message[1] = 6; // Length
            message[2] = 0x00; // Sub command (Menu Information)
            message[3] = 0x02; // extension bit
            message[4] = (byte)bactaMenuStyle; 
            Array.Copy(menu, 0, message, 5, menu.Length); // copy version in

            DataportMessage dpm = new DataportMessage();
            dpm.Id = ++messageId;
            dpm.Request = message;
            dpm.Description = string.Format("Menu Information: {0}, {1}", bactaMenuStyle, bactaMenuVersion);

            messageQueue.Enqueue(dpm);
        }

        /// <summary>
        /// Send cashless in - for virtual note/coin acceptance e.g. from altair - works up to £20
        /// </summary>
        /// <param name="value"></param>
        public void SendCashlessIn(int value)
        {
            int valueRemaining = value;

            // One cashless-source marker is queued before every unit, so 21p queues six messages:
            // three markers and three units. A value of zero or less queues nothing.
            while (valueRemaining > 0)
            {
                byte command = 0;
                string description = null;

                if (valueRemaining >= 100)
                {
                    command = 25;
                    description = "£1 Cashless In";
                    valueRemaining -= 100;
                }
                else if (valueRemaining >= 10)
                {
                    command = 24;
                    description = "10p Cashless In";
                    valueRemaining -= 10;
                }
                else if (valueRemaining >= 1)
                {
                    command = 23;
                    description = "1p Cashless In";
                    valueRemaining -= 1;
                }

                if (command != 0x00)
                {
                    // Send ICMD to the server to indicate we're sending CPO coins, rather than inserting cash/float
                    byte[] hPayMessage = new byte[4] { 0x69, 0x01, 0x04, 0x00 };

                    DataportMessage dpmHPay = new DataportMessage();
                    dpmHPay.Id = ++messageId;
                    dpmHPay.Request = hPayMessage;
                    dpmHPay.Description = "Cashless Source";

                    messageQueue.Enqueue(dpmHPay);

                    // Construct command
                    byte[] cashlessInMessage = new byte[2] { 0x00, 0x00 };
                    cashlessInMessage[0] = command;

                    // Send message
                    DataportMessage dpm = new DataportMessage();
                    dpm.Id = ++messageId;
                    dpm.Request = cashlessInMessage;
                    dpm.Description = description;

                    messageQueue.Enqueue(dpm);
                }
            }
        }

        /// <summary>
        /// Send cashless out - for Nitro PC-based testing
        /// </summary>
        /// <param name="value"></param>
        public void SendCashlessOut(int value)
        {
            int valueRemaining = value;

            // Built the same way as cashless in, with a marker before every unit but using the out
            // commands 28, 27 and 26.
            while (valueRemaining > 0)
            {
                byte command = 0;
                string description = null;

                if (valueRemaining >= 100)
                {
                    command = 28;
                    description = "£1 Cashless Out";
                    valueRemaining -= 100;
                }
                else if (valueRemaining >= 10)
                {
                    command = 27;
                    description = "10p Cashless Out";
                    valueRemaining -= 10;
                }
                else if (valueRemaining >= 1)
                {
                    command = 26;
                    description = "1p Cashless Out";
                    valueRemaining -= 1;
                }

                if (command != 0x00)
                {
                    // Send ICMD to the server to indicate we're sending CPO coins, rather than inserting cash/float
                    byte[] hPayMessage = new byte[4] { 0x69, 0x01, 0x04, 0x00 };

                    DataportMessage dpmHPay = new DataportMessage();
                    dpmHPay.Id = ++messageId;
                    dpmHPay.Request = hPayMessage;
                    dpmHPay.Description = "Cashless Source";

                    messageQueue.Enqueue(dpmHPay);

                    // Construct command
                    byte[] cashlessOutMessage = new byte[2] { 0x00, 0x00 };
                    cashlessOutMessage[0] = command;

                    // Send message
                    DataportMessage dpm = new DataportMessage();
                    dpm.Id = ++messageId;
                    dpm.Request = cashlessOutMessage;
                    dpm.Description = description;

                    messageQueue.Enqueue(dpm);
                }
            }
        }

        /// <summary>
        /// Pump the state machine.
        /// </summary>
        public override void Pump()
        {
            // Wait for signal
            if (Environment.TickCount - nextTick < 0) return;

            // Every state step, including a queue send, runs at most once per PollInterval (100
            // ms), unless a branch overrides nextTick, as the Missing transition does.
            nextTick = Environment.TickCount + PollInterval;

            switch (Status)
            {
                #region Stopping

                // States with no case here make no progress. Only Stopped
                // resets the open counter.
                case DeviceStatus.Stopping:
                    if (serialPort.IsOpen)
                    {
                        serialPort.Close();
                    }
                    UpdateStatus(DeviceStatus.Stopped, string.Empty);
                    break;

                case DeviceStatus.Stopped:
                    // Prepare to start
                    openAttempts = 0;
                    break;

                case DeviceStatus.Starting:

                    // Attempt to open port
                    try
                    {
                        serialPort.Open();
                        // Bytes left in the driver from before the open are discarded, so the
                        // first reply seen belongs to the first request sent.
                        serialPort.DiscardInBuffer();
                        serialPort.DiscardOutBuffer();

                        UpdateStatus(DeviceStatus.Opened, string.Empty);
                    }
                    catch (Exception ex)
                    {
                        // Open failures are retried every poll interval. The 50th failure, roughly
                        // five seconds after Start, makes the device Fatal, and Start will not
                        // leave Fatal.
                        if (++openAttempts >= 50)
                        {
                            UpdateStatus(DeviceStatus.Fatal, ex.Message);
                        }
                    }

                    break;

                case DeviceStatus.Opened:

                    // Execute any special functions we need
                    UpdateStatus(DeviceStatus.Initializing, string.Empty);
                    break;

                case DeviceStatus.Initializing:

                    // Discard input buffer - previous messages can be ignored.
                    inputBufferHead = 0;

                    // Prepare
                    UpdateStatus(DeviceStatus.Initialized, string.Empty);
                    break;

                case DeviceStatus.Initialized:

                    // The device waits in Initialized until Enable has been called. Messages
                    // queued before then are held until the device is Ready.
                    if (!enabled) break;

                    // Initialize state
                    idleTickCount = Environment.TickCount + 5000; // allow 5 seconds initialization

                    // Device is ready for operation
                    UpdateStatus(DeviceStatus.Ready, string.Empty);

                    break;

                    #endregion

                    #region Ready

                case DeviceStatus.Ready:
                    ProcessQueue();
                    break;

                #endregion

                    #region Missing

                case DeviceStatus.Missing:
                    
                    // When the underlying problem is resolved, initialize the device again
                    if (enabled)
                    {
                        // Restart the current queue
                        DataportMessage dpm = messageQueue.Peek();
                        
                        if (dpm != null)
                        {
                            dpm.SendCount = 0;
                        }

                        // This goes back through Initializing, which resets inputBufferHead but
                        // does not reopen the port and does not reset idleTickCount.
                        UpdateStatus(DeviceStatus.Initializing, "Initialize after missing");
                    }
                    break;

                #endregion
            }
        }

        /// <summary>
        /// Process the outgoing messages.
        /// </summary>
        private void ProcessQueue()
        {
            // Determine whether to send an idle message.
            if (messageQueue.Count > 0)
            {
                DataportMessage dpm = messageQueue.Peek();

                byte[] response = Interlocked.Exchange(ref pendingResponse, null);
                if (response != null)
                {
                    dpm.Response = response;
                }

                // Have we tried to send it too many times?
                if (dpm.SendCount >= 10)
                {
                    UpdateStatus(DeviceStatus.Missing, "Dataport Communication Failure");
                    nextTick = Environment.TickCount + 5000;
                    return; 
                }

                // Is there a response?
                if (dpm.Response == null)
                {
                    // Also need to check send time - don't want to send immediately
                    if (unchecked(Environment.TickCount - dpm.SendTick) >= 0)
                    {
                        // If its a retry, set extension bit
                        if (dpm.SendCount > 0)
                        {
                            // A resend sets the top bit of the command byte, and the change stays
                            // in the stored request, so every later resend also carries it. The
                            // checksum is recomputed in Send after this, so it covers the altered
                            // byte.
                            dpm.Request[0] |= 0x80;
                        }

                        Send(dpm.Request, dpm.Description);
                        dpm.SendCount++;

                        // Configure next send tick
                        if (_protocolMode > 0)
                        {
                            // Bacta - allow one whole second for response, and extension bit to indicate next message
                            dpm.SendTick = Environment.TickCount + 1000;
                        }
                        else
                        {
                            // Model T - need NUL response instead.
                            dpm.Response = nulResponse;
                        }
                    }
                }
                else
                {
                    // Decision time
                    if (dpm.Response[0] == ACK)
                    {
                        LogMessage(MessageSource.Client, "Message ACK'ed and removed");
                        messageQueue.Dequeue();
                        acksCount++;
                    }
                    else if (dpm.Response[0] == NAK)
                    {
                        LogMessage(MessageSource.Client, "Message NAK'ed and set to retry");
                        naksCount++;
                        dpm.SendTick = Environment.TickCount + 500; // 0.5 seconds
                        dpm.Response = null;
                    }
                    else if (dpm.Response[0] == RVI)
                    {
                        LogMessage(MessageSource.Client, "Message RVI'ed - unhandled");
                        dpm.SendTick = Environment.TickCount + 500; // 0.5 seconds
                        dpm.Response = null;
                    }
                    else if (dpm.Response[0] == NUL)
                    {
                        LogMessage(MessageSource.Client, "NUL message");
                        messageQueue.Dequeue();
                    }
                    else
                    {
                        LogMessage(MessageSource.Client, "Unhandled");
                        dpm.SendTick = Environment.TickCount + 500; // 0.5 seconds
                        dpm.Response = null;
                    }
                }
            }
            else
            {
                Interlocked.Exchange(ref pendingResponse, null);

                // See if we're ready to send an idle request.
                if (unchecked(Environment.TickCount - idleTickCount) >= 0)
                {
                    SendIdle();
                }
            }
        }

        #region Low Level Communication

        /// <summary>
        /// Send the message to the device.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="description"></param>
        private void Send(byte[] data, string description)
        {
            if (data.Length == 0)
            {
                return;
            }

            byte checkValue = 0x00;
            // The last byte of every request is reserved for the checksum and is overwritten here,
            // so each builder sizes its array one byte larger than header plus data. The sum is
            // over all bytes before it and wraps modulo 256 because checkValue is a byte: for
            // example 0x6A, 0x02, 0x01, 0xF4 sums to 0x161, which is stored as 0x61.
            int checkOffset = data.Length - 1;

            // Calculate the checksum
            for (int i = 0; i < checkOffset; i++)
            {
                checkValue += data[i];
            }

            // Stamp it into the data array
            data[checkOffset] = checkValue;

            LogMessage(MessageSource.Client, data, description);

            serialPort.Write(data, 0, data.Length);
            sentCount++;

            // Force a restart of the idle count
            idleTickCount = Environment.TickCount + 5000;
        }

        /// <summary>
        /// Handle an error from the underlying device.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void serialPort_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            LogMessage(MessageSource.Client, "serialPort_ErrorReceived: " + e.ToString());
        }

        /// <summary>
        /// Handle byte(s) received, check buffer and react accordingly.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void serialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            int numBytes = serialPort.BytesToRead;

            if (numBytes > 0)
            {
                // The buffer is normally cleared after every read, so this only trips when more
                // than 100 bytes are waiting at once. The exception is thrown on the serial port's
                // event thread, not to the caller of Pump.
                if (inputBufferHead + numBytes > inputBuffer.Length)
                {
                    LogMessage(MessageSource.Client, "Input buffer full");
                    throw new Exception("Input buffer full");
                }

                int read = serialPort.Read(inputBuffer, inputBufferHead, numBytes);

                if (read > 0)
                {
                    inputBufferHead += read;
                }

                AnalyseInputBuffer();
            }
        }

        /// <summary>
        /// Clear the input buffer.
        /// </summary>
        private void ClearInputBuffer()
        {
            inputBufferHead = 0;
            Array.Clear(inputBuffer, 0, inputBuffer.Length);
        }

        /// <summary>
        /// Store all messages servers send back, NACK / ACK / RVI
        /// </summary>
        private void HandleResponseMessage(byte [] responseMessage)
        {
            if (messageQueue.Count > 0)
            {
                if (responseMessage != null)
                {
                    // A reply arriving when the queue is empty is discarded. This runs on the
                    // serial port's event thread, so the reply is handed to ProcessQueue, which
                    // attaches it to the message at the head of the queue from Pump.
                    Interlocked.Exchange(ref pendingResponse, responseMessage);
                }
            }
        }

        /// <summary>
        /// Parse the input buffer and attempt to find a complete message.
        /// </summary>
        private void AnalyseInputBuffer()
        {
            byte[] stuff;

            // Only a buffer holding exactly one byte is treated as a reply. Any larger burst is
            // logged and dropped as a whole, so two replies arriving in one read are both lost.
            if (inputBufferHead == 1)
            {
                stuff = new byte[1];
                stuff[0] = inputBuffer[0];

                if (stuff[0] == ACK)
                {
                    LogMessage(MessageSource.Server, stuff, "ACK");
                    HandleResponseMessage(stuff);
                }
                else if (stuff[0] == NAK)
                {
                    LogMessage(MessageSource.Server, stuff, "NAK");
                    HandleResponseMessage(stuff);
                }
                else if (inputBuffer[0] == RVI)
                {
                    LogMessage(MessageSource.Server, stuff, "RVI");
                    HandleResponseMessage(stuff);
                }
                else
                {
                    LogMessage(MessageSource.Server, string.Format("Unhandled response from server: 0x{0:X2}", stuff[0]));
                    // A null argument leaves any response already stored untouched. An
                    // unrecognised byte therefore neither counts as a reply nor clears one, and
                    // the message is sent again when its SendTick passes.
                    HandleResponseMessage(null);
                }

                ClearInputBuffer();
            }
            else
            {
                stuff = new byte[inputBufferHead];
                Array.Copy(inputBuffer, stuff, inputBufferHead);

                HandleResponseMessage(null);

                LogMessage(MessageSource.Server, stuff, "Unhandled response from server");
                ClearInputBuffer();
            }
        }

        #endregion

        /// <summary>
        /// Log messages between OLGA and the server
        /// </summary>
        /// <param name="messageSource">The source of the message</param>
        /// <param name="message">The content of the message</param>
        /// <param name="description">A loggable description of the message</param>
        private void LogMessage(MessageSource messageSource, byte[] message, string description)
        {
            // Only used by the emulator
        }

        /// <summary>
        /// Log messages between OLGA and the server
        /// </summary>
        /// <param name="messageSource">The source of the message</param>
        /// <param name="description">A loggable description of the message</param>
        private void LogMessage(MessageSource messageSource, string description)
        {
            // Only used by the emulator
        }
    }
}
