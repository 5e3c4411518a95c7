/*
 * Sends one AT+CSQ query over a serial port and parses the reply into SignalQuality. Incoming
 * chunks are appended under a lock to a text buffer and split on CRLF; each complete line starting
 * with +CSQ: updates the value, and an incomplete tail waits for the next chunk. A one-shot timer
 * ends the request after 500 ms by raising CommandFinished, which is the owner's cue to read
 * SignalQuality and close the port.
 */
using System;
using System.IO.Ports;
using System.Timers;

namespace Telririx.Unit.Internet
{
    public class Modem
    {
        SerialPort SerialPort;

        const string CommandDelimiter = "\r\n";

        string RxBuffer;
        /// <summary>
        /// Guards RxBuffer between the appending and the parsing steps.
        /// </summary>
        object RxBufferPadlock;

        string PortName;
        Timer CommandTimer;

        public string SignalQuality;

        public event EventHandler CommandFinished;

        public Modem(string portName)
        {
            PortName = portName;
            RxBufferPadlock = new object();

            SerialPort = new SerialPort();
            SerialPort.PortName = PortName;
            SerialPort.DataReceived += SerialPort_DataReceived;

            CommandTimer = new Timer();
            // Fires once per Start, so each request ends with a single CommandFinished.
            CommandTimer.AutoReset = false;
            CommandTimer.Elapsed += CommandTimer_Elapsed;
        }

        void CommandTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            RaiseCommandFinished();
        }

        /// <summary>
        /// Raised once the time is up, whether or not a reply came, or at once when the port
        /// cannot be opened.
        /// </summary>
        void RaiseCommandFinished()
        {
            if (CommandFinished != null)
            {
                CommandFinished(this, EventArgs.Empty);
            }
        }

        public bool IsOpen
        {
            get { return SerialPort.IsOpen; }
        }

        /// <summary>
        /// True if the port was already open or opens now; any exception from opening gives false.
        /// </summary>
        public bool Open()
        {
            bool result = false;

            try
            {
                if (SerialPort.IsOpen == false)
                {
                    SerialPort.Open();
                }

                result = true;
            }
            catch
            {
            }

            return (result);
        }

        public void Close()
        {
            SerialPort.Close();
        }

        void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            string readBuffer = SerialPort.ReadExisting();

            lock (RxBufferPadlock)
            {
                // Concatenating onto a null string yields just the chunk, so the first read needs
                // no initialized buffer.
                RxBuffer = RxBuffer + readBuffer;
            }

            ProcessRxBuffer();
        }

        void ProcessRxBuffer()
        {
            lock (RxBufferPadlock)
            {
                int nPos;
                // Consumes every complete line. Example: "+CSQ: 17,99\r\nOK\r\n" sets
                // SignalQuality to "17,99", then drops "OK", leaving the buffer empty.
                while ((nPos = RxBuffer.IndexOf(CommandDelimiter)) >= 0)
                {
                    string response = RxBuffer.Substring(0, nPos);

                    if (response.StartsWith("+CSQ:"))
                    {
                        // AT+CSQ
                        // Signal quality test
                        // +CSQ: <rssi>,<ber>
                        SignalQuality = response.Substring(5).Trim();
                    }

                    RxBuffer = RxBuffer.Substring(nPos + CommandDelimiter.Length);
                }
            }
        }

        public void RequestMetrics()
        {
            if (Open() == true)
            {
                string command = "AT+CSQ" + "\r\n";
                SerialPort.WriteLine(command);

                // Allow the device 500ms to respond, then close
                CommandTimer.Interval = 500;
                CommandTimer.Start();
            }
            else
            {
                // A port that cannot be opened ends the request at once, so GsmModem lets go of
                // this Modem and asks again later.
                RaiseCommandFinished();
            }
        }
    }
}
