/*
 * Drives a serial-attached ticket printer as a dispenser. A caller invokes Pump repeatedly, and at
 * most once per 500 ms it advances a status state machine: open the port, send a reset string,
 * poll with a single byte, and map the reply's status bytes to a device status. Replies arrive on
 * the serial port's DataReceived thread. They are framed by '*' characters into rxBuffer under
 * rxLock, and parsed into slaveStatus, which sets receivedCmd for Pump to see. Dispense runs on
 * the caller's thread: it sends the ticket text and blocks on printerSignal, which
 * HandlePollResponse sets from Pump when a poll reports the print done. Initialize must precede
 * Start, and Enable is needed before the device leaves Initialized or Missing.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;

using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Devices
{
    public class FlGen2 : Dispenser, IDispenser, IDevice
    {
        /// <summary>
        /// Set only by Enable and never cleared here; while false, Pump leaves the device sitting
        /// in Initialized or Missing.
        /// </summary>
        bool enabled;

        /// <summary>
        /// Minimum milliseconds between Pump steps; also used as the receive buffer size in bytes.
        /// </summary>
        const int PollInterval = 500;

        SerialPort serialPort;
        string portName;

        /// <summary>
        /// sentCmd records the outstanding request and receivedCmd becomes Poll once the receive
        /// thread parses a valid status reply; None means nothing is outstanding.
        /// </summary>
        enum Cmd
        {
            None,
            Poll,
            PrintTicket,
        }

        /// <summary>
        /// Both delimiters are the same character, so one '*' closes a frame and the receive loop
        /// only ever tests STX.
        /// </summary>
        const char STX = '*';
        const char ETX = '*';

        /// <summary>
        /// Holds the current frame, starting with its opening '*'; rxLen counts the bytes held and
        /// drops to 0 after each frame.
        /// </summary>
        byte[] rxBuffer;
        object rxLock;
        int rxLen;
        object txLock;

        /// <summary>
        /// nextTick is when Pump next acts, rxTimeoutTick is the reply deadline set 1000 ms after a
        /// send, and commsFailures counts consecutive missed replies.
        /// </summary>
        int nextTick;
        int rxTimeoutTick;
        int commsFailures;

        Cmd sentCmd;
        Cmd receivedCmd;

        /// <summary>
        /// Manual-reset event: Dispense resets and waits on it, and HandlePollResponse sets it.
        /// </summary>
        ManualResetEvent printerSignal;

        /// <summary>
        /// printing blocks overlapping Dispense calls; printed stays ' ' until a poll reports
        /// completion, so ' ' after the wait means the ticket timed out.
        /// </summary>
        bool printing;
        char printed;

        int openAttempts;

        /// <summary>
        /// Last parsed reply; written on the receive thread and read on the Pump and Dispense
        /// threads.
        /// </summary>
        SlaveStatus slaveStatus;
        SlaveStatus masterStatus;

        public FlGen2()
        {
            DispenserItems = new List<DispenserItem>();
            // With 500 bytes, the receive loop discards a frame once it reaches 499 bytes.
            rxBuffer = new byte[PollInterval];
            rxLen = 0;
            rxLock = new object();
            txLock = new object();
            printerSignal = new ManualResetEvent(false);
        }

        public override void Initialize(int id, DeviceType type, DeviceModel model, string name, IDevice parentDevice, object configuration)
        {
            base.Initialize(id, type, model, name, parentDevice, configuration);
            // configuration must be a string naming the serial port; any other type throws
            // InvalidCastException here.
            string s = (string)configuration;
            portName = s;
            serialPort = new SerialPort(portName);
            serialPort.BaudRate = 38400;
            serialPort.DataBits = 8;
            serialPort.Parity = Parity.None;
            serialPort.Handshake = Handshake.XOnXOff;
            serialPort.StopBits = StopBits.One;
            // SerialPort raises these events on a secondary thread, not the thread that calls
            // Pump.
            serialPort.DataReceived += new SerialDataReceivedEventHandler(serialPort_DataReceived);
            serialPort.ErrorReceived += new SerialErrorReceivedEventHandler(serialPort_ErrorReceived);
            // Start only acts from Stopped, so this status is what lets the first Start proceed.
            UpdateStatus(DeviceStatus.Stopped, string.Empty);
        }

        public override void Dispose()
        {
            ItemDispensed = null;

            if (serialPort != null)
            {
                if (serialPort.IsOpen)
                {
                    serialPort.Close();
                }
                // Removal works with new delegate instances because delegates compare equal by
                // target and method.
                serialPort.DataReceived -= new SerialDataReceivedEventHandler(serialPort_DataReceived);
                serialPort.ErrorReceived -= new SerialErrorReceivedEventHandler(serialPort_ErrorReceived);
                serialPort.Dispose();
                serialPort = null;
            }

            if (printerSignal != null)
            {
                printerSignal.Close();
                printerSignal = null;
            }

            rxBuffer = null;
            rxLock = null;
            txLock = null;
        }

        /// <summary>
        /// Busy counts as functional but not usable, so a printer mid-job is healthy yet cannot
        /// take another job.
        /// </summary>
        public override Boolean IsFunctional()
        {
            switch (Status)
            {
                case DeviceStatus.Idle:
                case DeviceStatus.Busy:
                case DeviceStatus.PleaseTake:
                    return true;
            }
            return false;
        }

        public override Boolean IsUsable()
        {
            switch (Status)
            {
                case DeviceStatus.Idle:
                case DeviceStatus.PleaseTake:
                    return true;
            }
            return false;
        }

        public List<DispenserItem> DispenserItems { get; set; }
        public event ItemDispensedHandler ItemDispensed;

        /// <summary>
        /// Dispense and DetermineDispensability read DispenserItems[0], so an item must be created
        /// before either is called.
        /// </summary>
        public DispenserItem CreateDispenserItem(DispenserItemType type, int id, int value, IItemStore itemStore)
        {
            DispenserItem dispenserItem = new DispenserItem(type, id, value, itemStore);
            DispenserItems.Add(dispenserItem);
            return dispenserItem;
        }

        /// <summary>
        /// Setting nextTick to now makes the next Pump call try to open the port at once.
        /// </summary>
        public override void Start()
        {
            if (Status == DeviceStatus.Stopped)
            {
                nextTick = Environment.TickCount;
                UpdateStatus(DeviceStatus.Starting, string.Empty);
            }
        }

        /// <summary>
        /// Only marks Stopping; the next Pump tick closes the port and reaches Stopped.
        /// </summary>
        public override void Stop()
        {
            if (Status != DeviceStatus.Stopped)
            {
                UpdateStatus(DeviceStatus.Stopping, string.Empty);
            }
        }

        public override void Enable()
        {
            enabled = true;
        }

        /// <summary>
        /// Each call does nothing until nextTick. The unchecked difference survives TickCount
        /// wrapping: with nextTick = int.MaxValue - 100 and the clock at int.MinValue + 100, the
        /// difference is 201, so the step runs.
        /// </summary>
        public override void Pump()
        {
            if (unchecked(Environment.TickCount - nextTick) >= 0)
            {
                // Rescheduled before the switch; CommsFailure overwrites this with a 2000 ms
                // pause.
                nextTick = Environment.TickCount + PollInterval;
                switch (Status)
                {
                    // Pump takes no action in these statuses, so from Fatal the device stays put
                    // as far as this class goes.
                    case DeviceStatus.Closing:
                    case DeviceStatus.Closed:
                    case DeviceStatus.Configuring:
                    case DeviceStatus.Updating:
                    case DeviceStatus.Resetting:
                    case DeviceStatus.Offline:
                    case DeviceStatus.Ready:
                    case DeviceStatus.Restart:
                    case DeviceStatus.Restarting:
                    case DeviceStatus.Fatal:
                        break;
                    case DeviceStatus.Stopped:
                        // Resetting here gives a later Start a full set of 50 open attempts.
                        openAttempts = 0;
                        break;
                    case DeviceStatus.Stopping:
                        // Close errors are swallowed so Stopping always reaches Stopped.
                        try
                        {
                            if (serialPort.IsOpen)
                            {
                                serialPort.Close();
                            }
                        }
                        catch (Exception)
                        {
                        }
                        // Clearing sentCmd makes Initializing send a fresh poll after a restart
                        // instead of waiting on a stale one.
                        sentCmd = Cmd.None;
                        UpdateStatus(DeviceStatus.Stopped, string.Empty);
                        break;
                    case DeviceStatus.Starting:
                        try
                        {
                            serialPort.Open();
                            serialPort.DiscardInBuffer();
                            // The same string is sent again before every ticket in Dispense.
                            Send("^C|^");
                            UpdateStatus(DeviceStatus.Opened, string.Empty);
                        }
                        catch (Exception ex)
                        {
                            // An open is retried on each 500 ms tick, so the 50th failure, about
                            // 25 seconds after Start, makes the device Fatal.
                            if (++openAttempts >= 50)
                            {
                                UpdateStatus(DeviceStatus.Fatal, ex.Message);
                            }
                        }
                        break;
                    case DeviceStatus.Opened:
                        UpdateStatus(DeviceStatus.Initializing, string.Empty);
                        break;
                    case DeviceStatus.Initializing:
                        // On one tick a poll is sent and on later ticks its reply is checked; a
                        // missed 1000 ms deadline counts as a comms failure.
                        if (sentCmd == Cmd.None)
                        {
                            SendPoll();
                        }
                        else if (sentCmd == Cmd.Poll)
                        {
                            if (receivedCmd == Cmd.Poll)
                            {
                                sentCmd = Cmd.None;
                                Version = string.Format("{0}", slaveStatus.soft_ver);
                                UpdateStatus(DeviceStatus.Initialized, string.Empty);
                            }
                            else if (unchecked(Environment.TickCount - rxTimeoutTick) >= 0)
                            {
                                CommsFailure();
                            }
                        }
                        break;
                    case DeviceStatus.Initialized:
                        // Once enabled, the last reply is mapped once; every status that mapping
                        // yields falls in the polled group below, so polling continues from then
                        // on.
                        if (!enabled)
                            break;
                        UpdateDeviceStatusFromSlaveStatus();
                        break;
                    case DeviceStatus.Missing:
                        if (!enabled)
                            break;
                        // Reached after CommsFailure's 2000 ms pause; going back through
                        // Initializing sends a fresh poll.
                        UpdateStatus(DeviceStatus.Initializing, "Initialize after missing");
                        break;
                    case DeviceStatus.Faulty:
                    case DeviceStatus.Idle:
                    case DeviceStatus.Busy:
                    case DeviceStatus.PaperOut:
                    case DeviceStatus.PlatenUp:
                    case DeviceStatus.Jammed:
                    case DeviceStatus.PleaseTake:
                        // Status is remapped before HandlePollResponse, so Dispense's please-take
                        // loop sees the same reply that signalled completion.
                        if (sentCmd == Cmd.None)
                        {
                            SendPoll();
                        }
                        else if (sentCmd == Cmd.Poll)
                        {
                            if (receivedCmd == Cmd.Poll)
                            {
                                sentCmd = Cmd.None;
                                UpdateDeviceStatusFromSlaveStatus();
                                HandlePollResponse();
                            }
                            else if (unchecked(Environment.TickCount - rxTimeoutTick) >= 0)
                            {
                                CommsFailure();
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Bits are tested in priority order: the status1 0x10 error bit and its cause, then 0x20
        /// busy, then status3 0x08 please-take. For example, status1 = 0x34 has 0x10 and 0x04 set
        /// but not 0x08, so the result is PaperOut even though the busy bit is also set.
        /// </summary>
        void UpdateDeviceStatusFromSlaveStatus()
        {
            string s = string.Format("{0:X2},{1:X2},{2:X2},{3:X2},{4:X2}",
                slaveStatus.status1,
                slaveStatus.status2,
                slaveStatus.status3,
                slaveStatus.status4,
                slaveStatus.status5);
            if ((slaveStatus.status1 & 0x10) != 0)
            {
                if ((slaveStatus.status1 & 0x08) != 0)
                {
                    UpdateStatus(DeviceStatus.PlatenUp, s);
                }
                else if ((slaveStatus.status1 & 0x04) != 0)
                {
                    UpdateStatus(DeviceStatus.PaperOut, s);
                }
                else if ((slaveStatus.status4 & 0x02) != 0)
                {
                    UpdateStatus(DeviceStatus.Jammed, s);
                }
                else
                {
                    UpdateStatus(DeviceStatus.Faulty, s);
                }
            }
            else if ((slaveStatus.status1 & 0x20) != 0)
            {
                UpdateStatus(DeviceStatus.Busy, s);
            }
            else if ((slaveStatus.status3 & 0x08) != 0)
            {
                UpdateStatus(DeviceStatus.PleaseTake, s);
            }
            else
            {
                UpdateStatus(DeviceStatus.Idle, s);
            }
        }

        /// <summary>
        /// Failures one through five give Missing and the sixth gives Fatal; only a valid reply
        /// resets the count.
        /// </summary>
        void CommsFailure()
        {
            if (++commsFailures > 5)
            {
                UpdateStatus(DeviceStatus.Fatal, "No response from device");
            }
            else
            {
                UpdateStatus(DeviceStatus.Missing, "No response from device");
            }
            sentCmd = Cmd.None;
            nextTick = Environment.TickCount + 2000;
        }

        void serialPort_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
        }

        void serialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // Characters outside ASCII end up as '?' bytes after the conversion below.
            string s = serialPort.ReadExisting();

            if (!string.IsNullOrEmpty(s))
            {
                byte[] bytes = System.Text.Encoding.ASCII.GetBytes(s);

                lock (rxLock)
                {
                    // A '*' opens a frame and the next '*' ends it; the frame, without the closing
                    // '*', is parsed, so each frame needs its own opening '*'. For "**S|...*", the
                    // second '*' at rxLen 1 restarts the frame, leaving one '*'.
                    for (int i = 0; i < bytes.Length; ++i)
                    {
                        // Bytes before an opening '*' are skipped.
                        if (rxLen == 0 && bytes[i] != STX)
                        {
                            continue;
                        }
                        else if (rxLen + 1 >= rxBuffer.Length)
                        {
                            rxLen = 0;
                            break;
                        }
                        else if (rxLen > 0 && bytes[i] == STX)
                        {
                            if (rxLen == 1)
                            {
                                rxLen = 0;
                                rxBuffer[rxLen++] = bytes[i];
                            }
                            else
                            {
                                ProcessRxMessage(rxBuffer, rxLen);
                                rxLen = 0;
                            }
                        }
                        else
                        {
                            rxBuffer[rxLen++] = bytes[i];
                        }
                    }
                }
            }
        }

        void ProcessRxMessage(byte[] bytes, int len)
        {
            // Decodes from the fields rxBuffer and rxLen, which equal the arguments as called;
            // this runs on the receive thread under rxLock.
            String s = System.Text.Encoding.ASCII.GetString(rxBuffer, 0, rxLen);
            string[] tokens = s.Split('|');
            
            // Frames are only accepted while a command is outstanding; with sentCmd None they are
            // ignored.
            switch (sentCmd)
            {
                case Cmd.Poll:
                case Cmd.PrintTicket:
                    // tokens[0] is "*S" because the kept opening '*' starts the first field. The
                    // check needs nine fields, non-empty status fields 3 to 7, and at least two
                    // characters in field 8, whose second character becomes temp_numb.
                    if (tokens.Length >= 9 && tokens[0] == "*S" &&
                        tokens[3].Length > 0 && tokens[4].Length > 0 && tokens[5].Length > 0 &&
                        tokens[6].Length > 0 && tokens[7].Length > 0 && tokens[8].Length > 1)
                    {
                        slaveStatus.unit_addr = tokens[1];
                        slaveStatus.soft_ver = tokens[2];
                        slaveStatus.status1 = (byte)tokens[3][0];
                        slaveStatus.status2 = (byte)tokens[4][0];
                        slaveStatus.status3 = (byte)tokens[5][0];
                        slaveStatus.status4 = (byte)tokens[6][0];
                        slaveStatus.status5 = (byte)tokens[7][0];
                        slaveStatus.temp_numb = tokens[8][1];
                        // This flag is the only way Pump learns that a reply arrived.
                        receivedCmd = Cmd.Poll;
                        commsFailures = 0;
                    }
                    break;
            }
        }

        struct SlaveStatus
        {
            public string unit_addr;
            public string soft_ver;
            public byte status1;
            public byte status2;
            public byte status3;
            public byte status4;
            public byte status5;
            public char temp_numb;
        }

        /// <summary>
        /// txLock keeps writes from the Pump thread and the Dispense thread from interleaving.
        /// </summary>
        void Send(string s)
        {
            lock (txLock)
            {
                serialPort.Write(s);
            }
        }

        void Send(byte[] data)
        {
            lock (txLock)
            {
                serialPort.Write(data, 0, data.Length);
            }
        }

        /// <summary>
        /// sentCmd is set before writing because the receive handler rejects replies unless a
        /// command is outstanding, and a fast reply could otherwise be lost.
        /// </summary>
        void WrapAndSend(Cmd cmd, byte[] data)
        {
            sentCmd = cmd;
            receivedCmd = Cmd.None;
            rxTimeoutTick = Environment.TickCount + 1000;
            Send(data);
        }

        void WrapAndSend(Cmd cmd, string data)
        {
            sentCmd = cmd;
            receivedCmd = Cmd.None;
            rxTimeoutTick = Environment.TickCount + 1000;
            Send(data);
        }

        void SendPoll()
        {
            // The poll is a single byte with no '*' framing.
            WrapAndSend(Cmd.Poll, new byte[] { 5 });
        }

        void HandlePollResponse()
        {
            // Only matches while Dispense is waiting and has not yet seen completion, so later
            // polls cannot signal the same ticket twice.
            if (printing && printed == ' ' && (slaveStatus.status5 & 0x20) != 0)
            {
                printed = slaveStatus.temp_numb;
                printerSignal.Set();
            }
        }

        /// <summary>
        /// Blocks the caller up to about 30 s for completion, then 4 s, then up to 10 s more while
        /// the ticket waits to be taken. The ticket text is sent raw, outside WrapAndSend, so
        /// Pump's poll tracking carries on and detects completion.
        /// </summary>
        public override DispenseResult Dispense(DispenseArgs dispenseArgs)
        {
            DispenseResult result = new DispenseResult();
            bool accepted = false;
            try
            {
                // A rejected call leaves accepted false, so its finally block does not clear the
                // first call's printing flag.
                if (printing)
                {
                    throw new Exception("Already printing");
                }
                accepted = true;
                // printing is set last so HandlePollResponse cannot match before printed is
                // cleared and the event reset.
                printerSignal.Reset();
                printed = ' ';
                printing = true;
                Send("^C|^");
                // dispenseArgs.Data must be a string; any other type ends up as an "Exception:"
                // result.
                string data = (string)dispenseArgs.Data;
                Send(data);
                if (printerSignal.WaitOne(30000))
                {
                    // After completion, this waits up to 10 s in 100 ms steps while status3 bit
                    // 0x08 (please-take) is still set, with the same wrap-safe tick test as Pump.
                    Thread.Sleep(4000);
                    int ticks = Environment.TickCount + 10000;
                    do
                    {
                        Thread.Sleep(100);
                    } while ((slaveStatus.status3 & 0x08) != 0 && unchecked(Environment.TickCount - ticks) < 0);
                }
                // Raised whether or not the print completed, using the first item's Id.
                if (ItemDispensed != null)
                {
                    ItemDispensedArgs itemDispensedArgs = new ItemDispensedArgs(this, DispenserItems[0].Id);
                    ItemDispensed(this, itemDispensedArgs);
                }
                // printed still ' ' means no completion was seen within 30 s.
                if (printed == ' ')
                {
                    result.Success = false;
                    result.ResultText = "Timed Out";
                }
                else
                {
                    result.Success = true;
                    result.ResultText = "OK";
                }
            }
            catch(Exception ex)
            {
                result.Success = false;
                result.ResultText = "Exception: " + ex.Message;
            }
            finally
            {
                if (accepted)
                {
                    printing = false;
                }
            }
            return result;
        }

        /// <summary>
        /// Item counts are not tracked: both getters return 0, and SetNumItems ignores its input.
        /// </summary>
        public int GetMaxItems(int itemId)
        {
            return 0;
        }

        public int GetNumItems(int itemId)
        {
            return 0;
        }

        public void SetNumItems(int itemId, int nitems)
        {
        }

        /// <summary>
        /// An int argument is treated as a print type and returned as DispensableValue while the
        /// first item's store has items. For example, 2 with 3 items stored gives IsDispensable
        /// true and value 2, while 0 or a negative type is never dispensable. Any non-int gives
        /// "Invalid parameter".
        /// </summary>
        public DispensabilityResult DetermineDispensability(object dispensabilityObject)
        {
            if (dispensabilityObject is int)
            {
                int printType = (int)dispensabilityObject;
                int returnValue = DispenserItems[0].ItemStore.NumItems > 0 ? printType : 0;
                return new DispensabilityResult()
                {
                    IsDispensable = returnValue > 0,
                    DispensableValue = returnValue
                };
            }
            return new DispensabilityResult()
            {
                ResultText = "Invalid parameter"
            };
        }
    }
}
