/*
 * Tracks one dial-up mobile broadband connection, named by a phonebook entry, through the DotRas
 * library, and exposes its state, link statistics, interface details and modem signal quality as
 * properties. Open creates the dialer and, when the all-users phonebook lacks the entry, builds
 * one for a matching modem device. Connect, Disconnect, RequestModemMetrics and
 * UpdateLinkStatistics each call Open first, so any of them can be the first call.
 * UpdateRasConnection is the shared step that finds the active connection by entry name and maps
 * its status onto ConnectionState; watcher events, dial completion and UpdateError all go through
 * it. Signal quality is read through a short-lived Modem on the serial port found by a WMI query,
 * and only while no connection is active.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices.ComTypes;

namespace Telririx.Unit.Internet	
{
    public class GsmModem	
    {
        /// <summary>
        /// Closed before Open and after Close; otherwise set by UpdateRasConnection and the dial
        /// callbacks, with Connecting and Disconnecting set just before an asynchronous dial or
        /// hang-up.
        /// </summary>
        public ConnectionState ConnectionState { get; protected set; }
        public string ConnectionName { get; protected set; }

        public string DeviceName { get; protected set; }
        public string PortName { get; protected set; }

        /// <summary>
        /// Holds the dialer's latest progress state during a dial, the outcome text after a failed
        /// dial, and null after a successful one.
        /// </summary>
        public string Message { get; protected set; }
        /// <summary>
        /// Copied from the Modem when its command finishes; a request that got no +CSQ reply sets
        /// it to null, because each Modem starts without a value.
        /// </summary>
        public string SignalQuality { get; protected set; }

        public Int32 LinkSpeed { get; protected set; }
        public TimeSpan LinkDuration { get; protected set; }
        public Int64 LinkBytesTransmitted { get; protected set; }
        /// <summary>
        /// These four keep their last values when no matching connection is found; nothing resets
        /// them to zero.
        /// </summary>
        public Int64 LinkBytesReceived { get; protected set; }

        public OperationalStatus OperationalStatus { get; protected set; }
        public string Description { get; protected set; }

        public string MAC { get; set; }

        /// <summary>
        /// Set to -1 by UpdateNetworkInterface when no network interface is present.
        /// </summary>
        public Int64 Speed { get; set; }

        public string IPAddresses { get; protected set; }

        /// <summary>
        /// Environment.TickCount value at which a failed dial may be re-read; set in dial
        /// completion as the current tick count plus InterDialDelay.
        /// </summary>
        private Int32 InterDialTicks;
        /// <summary>
        /// Milliseconds to wait after a dial error before UpdateError refreshes the state.
        /// </summary>
        private Int32 InterDialDelay = 30000;

        /// <summary>
        /// Non-null exactly while open; IsOpen tests this field.
        /// </summary>
        private DotRas.RasDialer RasDialer;
        private DotRas.RasConnectionWatcher _RasConnectionWatcher;

        /// <summary>
        /// Created on demand for one signal quality request and released when its command finishes
        /// or on Close; null means no request is in flight.
        /// </summary>
        private Modem Modem;

        public GsmModem(string connectionName)
        {
            ConnectionName = connectionName;
            ConnectionState = ConnectionState.Closed;

            // Open switches its events on; Close discards it, and a later Open builds a fresh one
            // with the same handlers.
            _RasConnectionWatcher = new DotRas.RasConnectionWatcher();
            _RasConnectionWatcher.Connected += _RasConnectionWatcher_Connected;            
            _RasConnectionWatcher.Disconnected += _RasConnectionWatcher_Disconnected;
        }

        /// <summary>
        /// Both watcher events ignore their arguments and re-read the state from the active
        /// connections.
        /// </summary>
        void _RasConnectionWatcher_Disconnected(object sender, DotRas.RasConnectionEventArgs e)
        {
            UpdateRasConnection();
        }

        void _RasConnectionWatcher_Connected(object sender, DotRas.RasConnectionEventArgs e)
        {
            UpdateRasConnection();
        }

        public bool IsOpen
        {
            get { return RasDialer != null; }
        }

        /// <summary>
        /// When already open, setup is skipped but interface information and connection state are
        /// still refreshed. The result is true whenever the dialer exists, even if the phonebook
        /// step threw, because that exception is swallowed and dialing then relies on whatever
        /// entry is already stored.
        /// </summary>
        public bool Open()
        {
            if (IsOpen == false)
            {
                // Create a new RasDialer object.
                RasDialer = new DotRas.RasDialer();

                // Open the phonebook file so that we can programmatically create our entry.
                try
                {
                    // Create an entry and add it to the phonebook file.
                    DotRas.RasPhoneBook phoneBook = new DotRas.RasPhoneBook();
                    phoneBook.Open(DotRas.RasPhoneBook.GetPhoneBookPath(DotRas.RasPhoneBookType.AllUsers));

                    // An existing entry with this name is left as it is, so the settings below
                    // reach only newly created entries.
                    if (phoneBook.Entries.Contains(ConnectionName) == false)
                    {
                        bool auto = false;

                        // Dialled unless the second device lookup below succeeds, which switches
                        // the number.
                        string number = "*99***1#";

                        DotRas.RasEntry entry = new DotRas.RasEntry(ConnectionName);

                        // *99# is the default PDP Context

                        DotRas.RasDevice gsmModem = DotRas.RasDevice.GetDeviceByName("ZTE Proprietary USB Modem", "modem", false);
                        // A second device name is tried only when the first is absent; if neither
                        // is found, the entry's device is null.
                        if (gsmModem == null)
                        {
                            gsmModem = DotRas.RasDevice.GetDeviceByName("HUAWEI Mobile Connect - 3G Modem", "modem", false);
                            if (gsmModem != null)
                            {
                                number = "*99***2#";
                                auto = true;
                            }
                        }

                        // Set the device the phone book entry will use, this will be the broadband modem.
                        entry.Device = gsmModem;

                        // Set our phone book entry type as Phone.
                        entry.EntryType = DotRas.RasEntryType.Phone;

                        entry.CountryCode = 44;
                        entry.CountryId = 44;

                        // Set the framing protocol to PPP (default).
                        entry.FramingProtocol = DotRas.RasFramingProtocol.Ppp;

                        // Set the network protocol to IP (default).
                        entry.NetworkProtocols = DotRas.RasNetworkProtocols.IP;

                        // Set the phone number.
                        entry.PhoneNumber = number;

                        // The first assignment replaces the default options; each later line ORs
                        // one more flag in.
                        entry.Options = DotRas.RasEntryOptions.RemoteDefaultGateway;
                        entry.Options = entry.Options | DotRas.RasEntryOptions.DisableLcpExtensions;
                        entry.Options = entry.Options | DotRas.RasEntryOptions.SecureLocalFiles;
                        entry.Options = entry.Options | DotRas.RasEntryOptions.RequirePap;
                        entry.Options = entry.Options | DotRas.RasEntryOptions.RequireSpap;
                        entry.Options = entry.Options | DotRas.RasEntryOptions.Custom;
                        entry.Options = entry.Options | DotRas.RasEntryOptions.PreviewPhoneNumber;
                        entry.Options = entry.Options | DotRas.RasEntryOptions.SharedPhoneNumbers;
                        entry.Options = entry.Options | DotRas.RasEntryOptions.PreviewUserPassword;
                        entry.Options = entry.Options | DotRas.RasEntryOptions.RequireChap;
                        entry.Options = entry.Options | DotRas.RasEntryOptions.RequireMSChap;
                        entry.Options = entry.Options | DotRas.RasEntryOptions.RequireMSChap2;
                        entry.Options = entry.Options | DotRas.RasEntryOptions.RequireWin95MSChap;

                        // Any exception in this block, from opening the phonebook or adding the
                        // entry, is caught and ignored.
                        phoneBook.Entries.Add(entry);
                    }
                }
                catch (Exception)
                {
                }

                // Specify the name of the entry that will be used to dial.
                RasDialer.EntryName = ConnectionName;

                // Specify the path to the phonebook to use.
                RasDialer.PhoneBookPath = DotRas.RasPhoneBook.GetPhoneBookPath(DotRas.RasPhoneBookType.AllUsers);

                // Register the DialCompleted and StateChanget events
                RasDialer.DialCompleted += RasDialer_DialCompleted;
                RasDialer.StateChanged += RasDialer_StateChanged;

                // Provisional: the UpdateRasConnection call at the end of Open overwrites it from
                // the live connection.
                ConnectionState = ConnectionState.Disconnected;

                if (_RasConnectionWatcher == null)
                {
                    _RasConnectionWatcher = new DotRas.RasConnectionWatcher();
                    _RasConnectionWatcher.Connected += _RasConnectionWatcher_Connected;
                    _RasConnectionWatcher.Disconnected += _RasConnectionWatcher_Disconnected;
                }
                _RasConnectionWatcher.EnableRaisingEvents = true;
            }

            // Runs on every Open call, so each public operation re-queries the phonebook and WMI.
            UpdateInterfaceInformation();
            UpdateRasConnection();

            return (IsOpen);
        }

        /// <summary>
        /// Tears down in order: the watcher, then the dialer, then the serial modem. The watcher is
        /// set to null, and a later Open on this instance creates a new one.
        /// </summary>
        public void Close()
        {
            if (_RasConnectionWatcher != null)
            {
                _RasConnectionWatcher.EnableRaisingEvents = false;
                _RasConnectionWatcher.Connected -= _RasConnectionWatcher_Connected;
                _RasConnectionWatcher.Disconnected -= _RasConnectionWatcher_Disconnected;
                _RasConnectionWatcher = null;
            }

            if (RasDialer != null)
            {
                RasDialer.DialCompleted -= RasDialer_DialCompleted;
                RasDialer.StateChanged -= RasDialer_StateChanged;
                RasDialer.Dispose();
                RasDialer = null;
            }

            ModemClose();

            // Open fills these again through UpdateInterfaceInformation.
            DeviceName = null;
            PortName = null;

            ConnectionState = ConnectionState.Closed;
        }

        public void Connect()
        {
            if (Open())
            {
                UpdateRasConnection();

                // After the refresh the state is Connected, Disconnected or Unknown, so a dial
                // starts only when no matching connection is active or the matching one reports
                // Disconnected.
                if (ConnectionState == ConnectionState.Disconnected)
                {
                    // Set before DialAsync so that readers see Connecting until DialCompleted
                    // settles the outcome.
                    ConnectionState = ConnectionState.Connecting;

                    try
                    {
                        // If starting the dial throws, the exception is dropped and the state
                        // stays Connecting until the next refresh.
                        RasDialer.DialAsync();
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Meant to be polled. It acts only while open and in Error; once the delay has passed, the
        /// refresh replaces Error with the live state so Connect can dial again. Example: an error
        /// at tick 1000 sets InterDialTicks to 31000; at tick 20000 the difference is -11000 and it
        /// waits; at tick 31000 the difference is 0 and it refreshes.
        /// </summary>
        public void UpdateError()
        {
            if (IsOpen == true)
            {
                if (ConnectionState == ConnectionState.Error)
                {
                    // TickCount wraps around after about 24.9 days. The difference is compared, so
                    // a target that overflows to a negative value does not end the wait early.
                    if (unchecked(Environment.TickCount - InterDialTicks) >= 0)
                    {
                        UpdateRasConnection();
                    }
                }
            }
        }

        public void Disconnect()
        {
            if (Open())
            {
                // The refresh sets Disconnected when nothing is active, so only an existing
                // connection is hung up.
                DotRas.RasConnection rasConnection = UpdateRasConnection();

                if (rasConnection != null)
                {
                    ConnectionState = ConnectionState.Disconnecting;

                    // The final Disconnected state arrives later through the watcher's
                    // Disconnected event and UpdateRasConnection.
                    rasConnection.HangUp();
                }
            }
        }

        /// <summary>
        /// Takes the first active connection whose entry name matches. Only Connected and
        /// Disconnected map directly; every intermediate RAS state becomes Unknown. With no match
        /// the state becomes Disconnected, replacing Connecting or Error as well, so Error lasts
        /// only until any caller triggers a refresh. When not open it returns null and leaves the
        /// state untouched.
        /// </summary>
        private DotRas.RasConnection UpdateRasConnection()
        {
            DotRas.RasConnection rasConnection = null;

            if (IsOpen == true)
            {
                foreach (var rc in RasDialer.GetActiveConnections())
                {
                    if (rc.EntryName == RasDialer.EntryName)
                    {
                        rasConnection = rc;

                        DotRas.RasConnectionStatus rs = rasConnection.GetConnectionStatus();

                        switch (rs.ConnectionState)
                        {
                            case DotRas.RasConnectionState.Connected:
                                ConnectionState = ConnectionState.Connected;
                                break;
                            case DotRas.RasConnectionState.Disconnected:
                                ConnectionState = ConnectionState.Disconnected;
                                break;
                            default:
                                ConnectionState = ConnectionState.Unknown;
                                break;
                        }

                        // Statistics are copied here as well, so every refresh also updates the
                        // link figures.
                        DotRas.RasLinkStatistics rls = rasConnection.GetConnectionStatistics();
                        LinkSpeed = rls.LinkSpeed;
                        LinkDuration = rls.ConnectionDuration;
                        LinkBytesTransmitted = rls.BytesTransmitted;
                        LinkBytesReceived = rls.BytesReceived;

                        break;
                    }
                }

                if (rasConnection == null)
                {
                    ConnectionState = ConnectionState.Disconnected;
                }
            }

            return (rasConnection);
        }

        public void UpdateLinkStatistics()
        {
            // The refresh already copies the statistics; this reads them once more from the same
            // connection.
            DotRas.RasConnection rasConnection = UpdateRasConnection();
            if (rasConnection != null)
            {
                DotRas.RasLinkStatistics rls = rasConnection.GetConnectionStatistics();
                LinkSpeed = rls.LinkSpeed;
                LinkDuration = rls.ConnectionDuration;
                LinkBytesTransmitted = rls.BytesTransmitted;
                LinkBytesReceived = rls.BytesReceived;
            }
        }

        private void RasDialer_StateChanged(object sender, DotRas.StateChangedEventArgs e)
        {
            // Shows the name of each dialing step while the dial is in progress.
            Message = e.State.ToString();
        }

        private void RasDialer_DialCompleted(object sender, DotRas.DialCompletedEventArgs e)
        {
            // The refresh runs first, and the outcome below then overrides whatever state it set.
            UpdateRasConnection();

            if (e.Connected == true)
            {
                ConnectionState = ConnectionState.Connected;
                Message = null;
            }
            else
            {
                // Cancel, timeout and unknown outcomes go straight to Disconnected without arming
                // the retry delay, so Connect may dial again at once.
                if (e.Cancelled == true)
                {
                    // The operation was cancelled.
                    Message = "Cancelled";
                    ConnectionState = ConnectionState.Disconnected;
                }
                else if (e.TimedOut == true)
                {
                    // The connection attempt timed out.
                    Message = "Timed Out";
                    ConnectionState = ConnectionState.Disconnected;
                }
                else if (e.Error != null)
                {
                    // An error occurred while attempting to establish a connection.
                    Message = e.Error.Message;
                    ConnectionState = ConnectionState.Error;
                    // Example: an error at tick 5000 gives 35000, and UpdateError waits until
                    // TickCount reaches it.
                    InterDialTicks = Environment.TickCount + InterDialDelay;
                }
                else
                {
                    Message = "Unknown";
                    ConnectionState = ConnectionState.Disconnected;
                }
            }
        }

        /// <summary>
        /// Looks up the device used by the phonebook entry and the
        /// serial port the modem is attached to.
        /// It assumes the RasBook is the all users phonebook
        /// </summary>
        private void UpdateInterfaceInformation()
        {
            // Cleared first, so a failed phonebook open or a missing entry leaves both null.
            DeviceName = null;
            PortName = null;

            if (IsOpen == true)
            {
                DotRas.RasEntry rasEntry = null;

                // List all the phonebook entries
                DotRas.RasPhoneBook phoneBook = new DotRas.RasPhoneBook();
                try
                {
                    phoneBook.Open(DotRas.RasPhoneBook.GetPhoneBookPath(DotRas.RasPhoneBookType.AllUsers));
                }
                catch (Exception)
                {
                    return;
                }

                // Exact name match; the first match wins.
                foreach (DotRas.RasEntry entry in phoneBook.Entries)
                {
                    if (entry.Name == ConnectionName)
                    {
                        rasEntry = entry;
                        break;
                    }
                }

                if (rasEntry != null)
                {
                    // We found the ras connection, so now lets try and get
                    // the device information
                    DeviceName = rasEntry.Device != null ? rasEntry.Device.Name : null;

                    // Find the modem and the serial port name
                    string comName = "SELECT Name,AttachedTo FROM Win32_POTSModem WHERE Name=\"{0}\"";
                    // Escapes backslashes and double quotes so the name can sit inside the
                    // double-quoted WQL literal; a name a"b becomes a\"b. A null device name is
                    // queried as an empty name.
                    string escapedName = (DeviceName ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");
                    comName = string.Format(comName, escapedName);

                    System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher(comName);

                    // Only the first result is used; AttachedTo is the serial port that ModemOpen
                    // later hands to the Modem.
                    foreach (System.Management.ManagementObject queryObj in searcher.Get())
                    {
                        PortName = (string)queryObj["AttachedTo"];
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Receives the matching network interface, or null when it is absent. Only the first null
        /// after the interface was present re-reads the phonebook and RAS state, because
        /// OperationalStatus is then set to NotPresent and later null calls skip that step.
        /// </summary>
        public void UpdateNetworkInterface(NetworkInterface networkInterface)
        {
            if (networkInterface == null)
            {
                if (OperationalStatus != OperationalStatus.NotPresent)
                {
                    // probably connected/disconnected - the interface is no
                    // longer available, so the connection name may have changed
                    UpdateInterfaceInformation();
                    UpdateRasConnection();
                }

                OperationalStatus = OperationalStatus.NotPresent;
                Description = null;
                MAC = null;
                Speed = -1;
                IPAddresses = null;
            }
            else
            {
                OperationalStatus = networkInterface.OperationalStatus;
                Description = networkInterface.Description;
                MAC = networkInterface.GetPhysicalAddress().ToString();
                Speed = networkInterface.Speed;

                string ipAddresses = String.Empty;

                foreach (var c in networkInterface.GetIPProperties().UnicastAddresses)
                {
                    // Each address is followed by a space, so two addresses produce "A B " with a
                    // trailing space; a null address adds only the space.
                    ipAddresses = ipAddresses + (c.Address != null ? c.Address.ToString() : "") + " ";
                }

                IPAddresses = ipAddresses;
            }
        }

        /// <summary>
        /// The port is queried only when the refresh finds no active connection for the entry.
        /// </summary>
        public void RequestModemMetrics()
        {
            if (Open() == true)
            {
                UpdateRasConnection();

                if (ConnectionState == ConnectionState.Disconnected)
                {
                    // ModemOpen is true only when it created a new Modem, so while one request is
                    // in flight, later calls do nothing until CommandFinished releases it.
                    if (ModemOpen() == true)
                    {
                        Modem.RequestMetrics();
                    }
                }
            }
        }

        bool ModemOpen()
        {
            bool didOpen = false;

            if (Modem == null)
            {
                // The port name comes from the last UpdateInterfaceInformation and may be null.
                Modem = new Modem(PortName);
                Modem.CommandFinished += Modem_CommandFinished;

                didOpen = true;
            }

            return (didOpen);
        }

        void ModemClose()
        {
            if (Modem != null)
            {
                Modem.Close();
                Modem.CommandFinished -= Modem_CommandFinished;
                Modem = null;
            }
        }

        /// <summary>
        /// Raised either from the timer's thread-pool callback or synchronously inside
        /// RequestMetrics when the port will not open; in both cases the value is copied before the
        /// Modem is dropped.
        /// </summary>
        void Modem_CommandFinished(object sender, EventArgs e)
        {
            Modem modem = (Modem)sender;
            SignalQuality = modem.SignalQuality;

            ModemClose();
        }
    }
}
