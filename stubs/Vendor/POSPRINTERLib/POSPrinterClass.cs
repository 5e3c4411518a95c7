// Stand-in for the Epic 950 ticket printer's COM control (POSPRINTERLib.POSPrinterClass), not part
// of the shell. One printer in the process, whichever object talks to it. It takes the bytes the
// shell sends: GS y asks for the combined status (answered as GS y, the status byte and the
// hardware status byte), GS C n loads template field n, GS O N prints the template as a ticket,
// and other text is printed when a form feed (0x0C) ejects it. A ticket printed sets "barcode
// completed" (a print that fails clears it) and leaves the ticket in the path until a person
// takes it. Each ticket printed is
// written to devices.out ("printer: ticket ..."); fed lines (devices.in): "printer take" takes
// the ticket from the path, "printer paper out" and "printer paper in" empty and load the paper.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Stubs;

namespace POSPRINTERLib
{
    public class POSPrinterClass : POSPrinter
    {
        private const byte GS = 0x1D;
        private static readonly Encoding Printer = Encoding.GetEncoding(28591);
        private static readonly object sync = new object();
        private static readonly DeviceFeed feed = new DeviceFeed();
        private static readonly Dictionary<int, string> fields = new Dictionary<int, string>();
        private static readonly StringBuilder text = new StringBuilder();
        private static string reply = string.Empty;
        private static bool open;
        private static bool paperOut;
        private static bool printed;
        private static bool ticketInPath;

        public int OpenPort(string port, string setup)
        {
            lock (sync)
            {
                open = !string.IsNullOrEmpty(port);
                DeviceFeed.Log("printer", open ? "port {0} opened" : "no port given", port);
                return open ? 1 : 0;
            }
        }

        public int PortState()
        {
            return open ? 1 : 0;
        }

        public int SendString(string data, int length)
        {
            lock (sync)
            {
                Poll();
                if (!open)
                    return 0;
                byte[] bytes = Printer.GetBytes(data.Substring(0, length));
                for (int i = 0; i < bytes.Length; i++)
                {
                    if (bytes[i] == GS && i + 1 < bytes.Length && bytes[i + 1] == (byte)'y')
                    {
                        byte status = (byte)((paperOut ? 0x20 : 0x01));
                        byte hardware = (byte)((paperOut ? 0 : 0x02) | (printed ? 0x30 : 0) | (ticketInPath ? 0x40 : 0));
                        reply += Printer.GetString(new byte[] { GS, (byte)'y', status, hardware });
                        i++;
                    }
                    else if (bytes[i] == GS && i + 2 < bytes.Length && bytes[i + 1] == (byte)'O' && bytes[i + 2] == (byte)'N')
                    {
                        Print(string.Join(" | ", new[] { 7, 10, 8, 1, 13, 2, 3, 4, 5, 6, 11, 12 }.Select(Field)));
                        i += 2;
                    }
                    else if (bytes[i] == 0x0C)
                    {
                        Print(text.ToString());
                        text.Clear();
                    }
                    else if (bytes[i] >= 0x20)
                    {
                        text.Append((char)bytes[i]);
                    }
                }
                return 1;
            }
        }

        public string ReadString(int timeout)
        {
            lock (sync)
            {
                string answer = reply;
                reply = string.Empty;
                return answer;
            }
        }

        /// <summary>
        /// A template field: GS C, the field's number, its text.
        /// </summary>
        public int SendDataArr(byte[] data, int length)
        {
            lock (sync)
            {
                if (!open)
                    return 0;
                if (length >= 3 && data[0] == GS && data[1] == (byte)'C')
                    fields[data[2]] = Printer.GetString(data, 3, length - 3).TrimEnd('\r');
                return 1;
            }
        }

        private static string Field(int number)
        {
            string value;
            return fields.TryGetValue(number, out value) ? value : string.Empty;
        }

        private static void Print(string ticket)
        {
            printed = !paperOut;
            if (paperOut)
            {
                DeviceFeed.Log("printer", "out of paper: nothing printed");
                return;
            }
            ticketInPath = true;
            DeviceFeed.Log("printer", "ticket {0}", ticket);
        }

        private static void Poll()
        {
            feed.Poll(line =>
            {
                if (line.Length == 2 && line[0] == "printer" && line[1] == "take" && ticketInPath)
                {
                    ticketInPath = false;
                    DeviceFeed.Log("printer", "ticket taken");
                }
                else if (line.Length == 3 && line[0] == "printer" && line[1] == "paper")
                {
                    paperOut = line[2] == "out";
                    DeviceFeed.Log("printer", "paper {0}", paperOut ? "out" : "in");
                }
            });
        }
    }
}
