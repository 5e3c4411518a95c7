namespace Telririx.Unit.Shell
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Text;
    using System.Threading;
    using System.Timers;
    using System.Xml;
    using Telririx.Domain.Dtos;
    using Telririx.Helpers;
    using Telririx.Unit.Shell.Interfaces;
    using Telririx.Unit.Shell.WS_UIF;

    /// <summary>
    /// Provides access to the Universal Integration Framework
    /// </summary>
    public class UIF
    {
        #region Fields

        /// <summary>
        /// The current server secret key
        /// </summary>
        private string _AuthKey = "YOUR_AUTH_KEY";

        /// <summary>The UIF web service reference.</summary>
        private Telririx.Unit.Shell.WS_UIF.UIF _WS;

        /// <summary>
        /// The core instance
        /// </summary>
        private Core _core;

        /// <summary>
        /// The UIF web service url
        /// </summary>
        private string _uifUrl;

        /// <summary>
        /// The ID of the last event received from the server
        /// </summary>
        private long serversLastEventId = -2L;

        /// <summary>
        /// The heartbeat XML response retrieved from the server
        /// </summary>
        private XmlNode _XmlNodeHeartbeatResponse;

        /// <summary>
        /// The heartbeat XML request sent to the server
        /// </summary>
        private string _HeartbeatRequest;

        /// <summary>
        /// When the heartbeat request was sent to the server
        /// </summary>
        private DateTime _WhenHeartbeatSent;

        /// <summary>
        /// When the heartbeat response was received from the server
        /// </summary>
        private DateTime _WhenHeartbeatReceived;

        /// <summary>
        /// The maximum number of event messages to send per heartbeat
        /// </summary>
        private const int maxEventsToSendPerHeartbeat = 10;

        /// <summary>
        /// The status of the last heatbeat (Connecting, OK, Error)
        /// </summary>
        public string Status;

        /// <summary>
        /// The reason for the last heatbeat error
        /// </summary>
        public string Reason;

        /// <summary>
        /// The address at the other end of the TCP/IP connection that the heartbeat is arriving from.
        /// </summary>
        /// <value>
        /// <c>ExternalIP</c> contains the address at the other end of the TCP/IP connection that the heartbeat is arriving from.
        /// </value>
        public string ExternalIP = null;

        /// <summary>
        /// Heartbeat Period [15,30,60]
        /// </summary>
        private int heartbeatPeriod = 30000;

        /// <summary>
        /// Clock Tolerance in Seconds (Between Unit and Server)
        /// </summary>
        private int _ClockToleranceInSeconds = 120;

        /// <summary>
        /// Signals that the heartbeat has completed
        /// </summary>
        private AutoResetEvent autoEvent = new AutoResetEvent(false);

        /// <summary>
        /// Global persisted time OOO reports began (us)
        /// </summary>
        private static DateTime OOOOnSince = DateTime.UtcNow;

        /// <summary>
        /// DateTime report started this session (us)
        /// </summary>
        private DateTime OOOOnlineSince = DateTime.MinValue;

        /// <summary>
        /// DateTime report last updated this session (us)
        /// </summary>
        private DateTime OOOOnlineUntil = DateTime.MinValue;

        /// <summary>
        /// DateTime report started this session (us)
        /// </summary>
        private DateTime OOOOperableSince = DateTime.UtcNow;

        /// <summary>
        /// DateTime report last updated this session (us)
        /// </summary>
        private DateTime OOOOperableUntil = DateTime.UtcNow;

        /// <summary>
        /// Connection status reported this session
        /// </summary>
        private string OOOConnectionStatus = string.Empty;

        /// <summary>
        /// out of order timer interval in milliseconds <c>OOOTimerInterval</c> contains the OOO timer interval specified in milliseconds
        /// </summary>
        private static double OOOTimerInterval = 60000.0;

        /// <summary>
        /// out of order report frequency <c>OOOReportFrequency</c> contains the OOO mark-time frequency specified in number of timer intervals
        /// </summary>
        private static int OOOReportFrequency = 30;

        /// <summary>
        /// The out-of-order timer
        /// </summary>
        private System.Timers.Timer OOOTimer;

        #endregion

        #region Events

        /// <summary>
        /// Raised when a heartbeat response has been processed
        /// </summary>
        public event HeartbeatReceivedEventHandler HeartbeatReceived;

        /// <summary>
        /// Raised when a heartbeat request has been sent
        /// </summary>
        public event EventHandler HeartbeatSent;

        #endregion

        #region Properties

        /// <summary>
        /// Initializes a new instance of the <see cref="UIF" /> class.
        /// </summary>
        public UIF()
        {
        }

        /// <summary>
        /// Gets a heartbeat response received flag.
        /// </summary>
        /// <value><c>true</c> if [heartbeat response received]; otherwise, <c>false</c>.</value>
        public bool HeartbeatResponseReceived { get { return _XmlNodeHeartbeatResponse != null; } }

        /// <summary>
        /// Gets if this instance is created.
        /// </summary>
        /// <value><c>true</c> if this instance is created; otherwise, <c>false</c>.</value>
        public bool Created
        {
            get { return (_WS != null); }
        }

        #endregion

        #region LOGIC

        /// <summary>
        /// Creates an instance of the UIF web service
        /// </summary>
        /// <param name="core">Core instance</param>
        /// <param name="url">UIF web service url</param>
        /// <exception cref="System.Exception">
        /// </exception>
        public void Create(Core core, string url)
        {
            _core = core;

            _uifUrl = url;

            // Create may succeed only once. If building the proxy throws, _WS is set back to null,
            // so Created stays false and Create can be called again.
            if (_WS != null) { throw new Exception("UIF Web Service Already Created"); }
            try
            {
                _WS = new Telririx.Unit.Shell.WS_UIF.UIF();
                _WS.Url = url;
            }
            catch (Exception)
            {
                _WS = null;
                throw;
            }
        }

        /// <summary>
        /// Starts the UIF synchronisation process
        /// </summary>
        public void Start()
        {
            // The completion handlers are attached before the thread starts, because the first
            // heartbeat fires immediately and its reply must be caught.
            this._WS.HeartbeatCompleted += new HeartbeatCompletedEventHandler(this._WS_HeartbeatCompleted);
            this._WS.JobUpdateCompleted += new JobUpdateCompletedEventHandler(this._WS_JobUpdateCompleted);

            InitHeartbeat();
            this.OOOInit();
            this.StartHeartbeat();
            this.OOOStart();
        }

        /// <summary>
        /// required to force a for a Heartbeat
        /// </summary>
        public bool UrgentHeartbeatRequired
        {
            // Any value assigned, even false, forces the short interval for the next beat.
            set { forceShortHeartbeatInterval = true; }
        }

        /// <summary>
        /// Initialises members related to the UIF Heartbeat BEFORE the timer is started
        /// </summary>
        private void InitHeartbeat()
        {
            // -2 marks "server position unknown". Until the server reports a LastEventID, no
            // events are sent and EventBacklog goes out empty.
            serversLastEventId = -2L;
        }

        /// <summary>
        /// The main heartbeat thread
        /// </summary>
        private Thread heartbeatThread;

        /// <summary>
        /// Start the heartbeat generation
        /// </summary>
        private void StartHeartbeat()
        {
            heartbeatThread = new Thread(HeartbeatThread);
            heartbeatThread.Start();
        }

        /// <summary>
        /// What the heartbeat thread does
        /// </summary>
        private void HeartbeatThread()
        {
            // The timer is one-shot: a due time of 0 fires the first heartbeat at once, and the
            // infinite period means each later heartbeat is armed by hand through Change. A new
            // request is therefore never sent while the previous one is still pending.
            // Both flags are reset before the timer is armed. The completion handler can then
            // set them for this round only, however soon it runs, and a short interval requested
            // earlier does not carry over.
            finished = false;
            forceShortHeartbeatInterval = false;
            autoEvent.Reset();
            System.Threading.Timer t = new System.Threading.Timer(new TimerCallback(HeartbeatTimerCallback), autoEvent, 0, System.Threading.Timeout.Infinite);
            while (!_core.Exiting)
            {
                // The loop polls every 500 ms rather than waiting without a limit. A shutdown is
                // then seen within half a second even when no heartbeat reply ever arrives.
                while ((!finished) && (!_core.Exiting))
                {
                    autoEvent.WaitOne(500, false);
                }

                // The timer is re-armed only after the reply has been handled. The gap between
                // beats is therefore measured from the end of one exchange to the start of the
                // next.
                if (finished && !_core.Exiting)
                {
                    int nextTime = heartbeatPeriod;

                    // Set for a full 'short' heartbeat interval
                    if (forceShortHeartbeatInterval) nextTime = DetermineShortHeartbeatPeriod();
                    // Set for a 'half' heartbeat interval
                    else if ((_core.CoreEventLog.NextEventId - serversLastEventId - 1L) >= _core.EventBacklogLimit)
                    {
                        // Half-interval delay used while the backlog is at or over the limit.
                        nextTime = 30000;
                    }
                    finished = false;
                    forceShortHeartbeatInterval = false;
                    autoEvent.Reset();
                    t.Change(nextTime, System.Threading.Timeout.Infinite);
                }
            }
            t.Dispose();
        }

        /// <summary>
        /// Determines the short heartbeat period
        /// </summary>
        /// <returns></returns>
        private int DetermineShortHeartbeatPeriod()
        {
            return 30000;
        }

        /// <summary>
        /// A call to run when timer event is fired to generate next heartbeat
        /// </summary>
        /// <param name="stateInfo">For implicit use in TimerCallBack delegate call</param>
        private void HeartbeatTimerCallback(object stateInfo)
        {
            try
            {
                HeartbeatAsync();
            }
            catch (Exception ex)
            {
                // Nothing went out, so no reply will release the heartbeat thread: it is
                // released here, and the next beat is tried after the usual period.
                Status = "Error";
                Reason = ex.Message;
                finished = true;
                autoEvent.Set();
            }
        }

        #region Heartbeat generation

        /// <summary>
        /// Function that runs when heartbeat timer has expired
        /// </summary>
        public void HeartbeatAsync()
        {
            _HeartbeatRequest = "<Data>";

            _HeartbeatRequest += string.Format("<CompanyId>{0}</CompanyId>", _core.RegistrationManager.CurrentRegistration.CompanyID.ToString());

            StringBuilder sys = new StringBuilder();
            try
            {
                sys.Append("<System>");
                sys.AppendFormat("<HDVolumeName>{0}</HDVolumeName>", _core.Computer.HDVolumeName);
                sys.AppendFormat("<ShellVersion>{0}</ShellVersion>", _core.ShellVersion.ToString());
                sys.AppendFormat("<SoftwareEdition>{0}</SoftwareEdition>", _core.SoftwareEdition);
                sys.AppendFormat("<NextEventID>{0}</NextEventID>", _core.CoreEventLog.NextEventId.ToString());
                sys.AppendFormat("<ServersLastEventID>{0}</ServersLastEventID>", serversLastEventId.ToString());
                sys.AppendFormat("<Cabinet>{0}</Cabinet>", _core.Settings.Get("Cabinet", null));
                sys.AppendFormat("<SiteName>{0}</SiteName>", XmlHelper.XmlString(_core.Settings.Get("SiteName", null), false));

                #region Wallet
                // The wallet is optional; credit and bank are left out when there is no wallet
                // state.
                Telririx.Unit.Shell.Interfaces.WalletState wst = _core.Wallet?.GetWalletState();

                if (wst != null)
                {
                    sys.AppendFormat("<Credit>{0}</Credit>", wst.Credit.ToString());
                    sys.AppendFormat("<Bank>{0}</Bank>", wst.Bank.ToString());
                }
                #endregion

                #region LastEventID
                // For example, NextEventId 50 and server last 44 give a backlog of 5.
                if (serversLastEventId > -2L)
                    sys.AppendFormat("<EventBacklog>{0}</EventBacklog>", (_core.CoreEventLog.NextEventId - (serversLastEventId + 1L)).ToString());
                else
                    sys.AppendFormat("<EventBacklog></EventBacklog>", new object[0]);
                #endregion

                #region Blackbox
                if (_core.Blackbox != null)
                {
                    sys.AppendFormat("<Spent>{0},{1}</Spent>", _core.Blackbox.GetSpent(Telririx.Unit.Shell.Interfaces.Blackbox.Term.Long), _core.Blackbox.GetSpent(Telririx.Unit.Shell.Interfaces.Blackbox.Term.Short));
                    sys.AppendFormat("<Won>{0},{1}</Won>", _core.Blackbox.GetWon(Telririx.Unit.Shell.Interfaces.Blackbox.Term.Long), _core.Blackbox.GetWon(Telririx.Unit.Shell.Interfaces.Blackbox.Term.Short));
                }
                #endregion

                #region Content
                if (_core.Content != null)
                {
                    sys.AppendFormat("<RunningApps>{0}</RunningApps>", _core.Content.RunningApps());
                }
                #endregion

                #region Mode + Devices
                sys.AppendFormat("<Mode>{0}</Mode>", _core.CurrentMode.ToString());
                // Device states are reported only in LIVE mode.
                if (_core.CurrentMode == Telririx.Unit.Shell.Interfaces.ModeSetting.LIVE)
                {
                    sys.AppendFormat("<CAStatus>{0}</CAStatus>", _core.GetLastCoinAcceptorStatusSetting().ToString());
                    sys.AppendFormat("<CDStatus>{0}</CDStatus>", _core.GetLastPayStatus().ToString());
                    sys.AppendFormat("<NAStatus>{0}</NAStatus>", _core.GetLastNoteAcceptorStatusSetting().ToString());
                }
                #endregion

                #region ItemStores
                if (_core.ItemStoreManager != null)
                {
                    sys.AppendFormat("<ItemStores>", new object[0]);
                    foreach (Telririx.Unit.Shell.Interfaces.IItemStore itemStore  in _core.ItemStoreManager.ItemStores)
                    {
                        string itemStoreName = itemStore.Name;
                        // The match ignores case. Note recyclers get the chosen option's title
                        // added to their name.
                        if (itemStore.Name.ToLower().Contains("noterecycler"))
                        {
                            Telririx.Models.UnitSettingOptionModel r = _core.Settings.GetCurrentUnitSettingOptionModel("NoteRecycler");
                            if (r != null)
                            {
                                itemStoreName = itemStoreName + " (" + r.Title + ")";
                            }
                        }
                        sys.Append(string.Format("<ItemStore Name=\"{0}\" MaxItems=\"{1}\" NumItems=\"{2}\" ValItems=\"{3}\" />", new object[] { XmlHelper.XmlString(itemStoreName, true), itemStore.MaxItems, itemStore.NumItems, itemStore.ValItems }));
                    }
                    sys.AppendFormat("</ItemStores>", new object[0]);
                } 
                #endregion

                sys.Append(GetLastPlaysAsXml());
                sys.Append(GetLastPayoutsAsXml());

                sys.Append("</System>");
            }
            catch (Exception ex)
            {
                // On any failure, the part of the System section already written, which may
                // leave elements open, is replaced by the exception message.
                sys.Length = 0;
                sys.AppendFormat("<System><Exception>{0}</Exception></System>", XmlHelper.XmlString(ex.Message, false));
            }

            _HeartbeatRequest += "<Shell>";
            _HeartbeatRequest += ("<Report>" + sys.ToString() + "</Report>");
            _HeartbeatRequest += "</Shell>";

            if (_core.RegistrationManager != null) {
                _HeartbeatRequest += _core.RegistrationManager.SerialiseForHeartbeat();
            }

            if (_core.Jobs != null) {
                _HeartbeatRequest += _core.Jobs.GetNonPendingJobsAsXml();
            }
            if (serversLastEventId > -2L)
            {
                // Sending starts at the event after the server's last acknowledged one, with at
                // most 10 events per beat.
                _HeartbeatRequest += _core.CoreEventLog.GetEventsForServerAsXml(serversLastEventId + 1, maxEventsToSendPerHeartbeat);
            }

            if (_core.Settings != null) {
                _HeartbeatRequest += _core.Settings.AsXmlDocument(_core.Settings.SendData).OuterXml.ToString();
            }
            if (_core.Content != null) {
                _HeartbeatRequest += _core.Content.SerialiseForHeartbeat(_core.Content.SendData).OuterXml.ToString();
            }
            if (_core.MenuManager != null) {
                _HeartbeatRequest += _core.MenuManager.SerialiseForHeartbeat(_core.MenuManager.SendData);
            }
            _HeartbeatRequest += "</Data>";
            // The send time is captured just before the call. The handler uses it for the round
            // trip and the clock correction.
            _WhenHeartbeatSent = DateTime.Now;
            this.Status = "Connecting ...";
            this.Reason = "";
            // The call returns at once; the reply arrives in _WS_HeartbeatCompleted, which
            // releases the heartbeat thread.
            this._WS.HeartbeatAsync(this._AuthKey, _core.UnitId, 0, 0, _HeartbeatRequest);

            if (this.HeartbeatSent != null) {
                this.HeartbeatSent(this, new EventArgs());
            }
        }

        /// <summary>
        /// Set when the heartbeat response has been processed
        /// </summary>
        private bool finished;

        /// <summary>
        /// Forces the short heartbeat period for the next heartbeat
        /// </summary>
        private bool forceShortHeartbeatInterval;

        /// <summary>
        /// Count of the number of heartbeat errors in a row
        /// </summary>
        private int heartbeatErrors;

        /// <summary>
        /// Set once any heartbeat has been processed this session
        /// </summary>
        private bool anyHeartbeatProcessed = false;

        /// <summary>
        /// Handles a heartbeat response from the server
        /// </summary>
        /// <param name="sender">Parent object</param>
        /// <param name="e">Event Arguments</param>
        private void _WS_HeartbeatCompleted(object sender, HeartbeatCompletedEventArgs e)
{
            try
            {
                _WhenHeartbeatReceived = DateTime.Now;
                TimeSpan totalSpan = _WhenHeartbeatReceived - _WhenHeartbeatSent;
                Trace.WriteLine(string.Format("Heartbeat took {0} seconds", totalSpan.TotalSeconds));

                if (e.Error != null)
                {
                    Status = "Error";
                    Reason = e.Error.Message;
                }
                else
                {
                    _XmlNodeHeartbeatResponse = e.Result;
                    Trace.WriteLine("Heartbeat Received: " + _XmlNodeHeartbeatResponse?.InnerXml);

                    if (_XmlNodeHeartbeatResponse == null)
                    {
                        Status = "Error";
                        Reason = "No Result";
                    }
                    else
                    {
                        XmlNode methodResult = _XmlNodeHeartbeatResponse.SelectSingleNode("/methodResult");
                        XmlNode methodPayload = _XmlNodeHeartbeatResponse.SelectSingleNode("/methodPayload");

                        // Any result that begins with "OK" counts as success. The payload is then
                        // parsed as a separate document rooted at Heartbeat.
                        if (methodResult.InnerText.StartsWith("OK"))
                        {
                            Status = "OK";
                            Reason = "";

                            XmlDocument doc = new XmlDocument();
                            // With no resolver, the payload cannot pull in external DTDs or
                            // entities.
                            doc.XmlResolver = null;
                            doc.LoadXml(methodPayload.InnerXml);
                            XmlNode hbNode = doc.SelectSingleNode("/Heartbeat");


                            ///Heartbeat Operation
                            if (_core.Blackbox != null)
                            {
                                _core.Blackbox.LastHeartbeatUTC = DateTime.UtcNow;
                                // The time of the last good heartbeat is saved right away, so it
                                // outlives a restart.
                                _core.Blackbox.Save();
                            }

                            // SECTION - LastEventID
                            object objEventId = GetObjectFromXmlNode(hbNode, "LastEventID", typeof(Int64));
                            if (objEventId is Int64)
                            {
                                serversLastEventId = (Int64)objEventId;
                                // If the server has already acknowledged an id beyond the local
                                // counter, the counter moves to server id + 1. For example, server
                                // 500 and local 480 give a next id of 501, so ids the server has
                                // already seen are not handed out again.
                                if (serversLastEventId > _core.CoreEventLog.NextEventId) _core.CoreEventLog.NextEventId = serversLastEventId + 1;
                            }


                            // SECTION - RemoteADDR
                            object objExternalIP = GetObjectFromXmlNode(hbNode, "RemoteAddr", typeof(string));
                            if (objExternalIP is string)
                            {
                                this.ExternalIP = (string)objExternalIP;
                            }
                            else
                            {
                                this.ExternalIP = null;
                            }

                            // SECTION - SERVER Date & Time
                            if (!anyHeartbeatProcessed)
                            {

                                object objServerDateTime = GetObjectFromXmlNode(hbNode, "ServerDateTime", typeof(DateTime));
                                if (objServerDateTime is DateTime)
                                {
                                    DateTime s = ((DateTime)objServerDateTime);
                                    DateTime s2 = s.ToUniversalTime();
                                    DateTime us = DateTime.UtcNow;
                                    TimeSpan ts = _WhenHeartbeatReceived - _WhenHeartbeatSent;
                                    
                                    // Only actual sanity check is done if: Clock sync is within 2 times the heartbeat timeout period
                                    if (ts.TotalSeconds < _ClockToleranceInSeconds * 2)
                                    {
                                        // Add one 'worst case' round trip latency period so that to take account of the instant in time that the server captured the clock
                                        s2 = s2 + new TimeSpan(ts.Ticks / 2);
                                        TimeSpan diff = us - s2;
                            
                                        // The clock is only changed when the gap exceeds the
                                        // tolerance. With 120 s, a 150 s gap resets the clock and
                                        // a 90 s gap is left alone.
                                        if (Math.Abs(diff.TotalSeconds) > _ClockToleranceInSeconds) 
                                        {
                                            // The message holds both the old and the new time
                                            // in UTC; it is logged only once the clock has moved
                                            // (SetLocalTime does nothing off Windows).
                                            string logMessage = "Clock changed from " + us.ToString("O") + " to " + s2.ToString("O");
                                            Telririx.Unit.Shell.Interfaces.CoreEvent nextEvent = new Telririx.Unit.Shell.Interfaces.CoreEvent();
                                            nextEvent.Source = Telririx.Unit.Shell.Interfaces.CoreSource.CLOCK;
                                            nextEvent.Category = Telririx.Unit.Shell.Interfaces.CoreCategory.INFO;
                                            nextEvent.Message = logMessage;
                                            // SetLocalTime expects local time, so the corrected
                                            // UTC value is converted first.
                                            DateTime dt = s2.ToLocalTime();
                                            Telririx.Unit.Library.Windows.SYSTEMTIME stime = new Telririx.Unit.Library.Windows.SYSTEMTIME();
                                            stime.FromDateTime(dt);
                                            if (Telririx.Unit.Library.Windows.SetLocalTime(ref stime))
                                                _core.CreateCoreEvent(nextEvent);
                                        }
                                    }

                                }
                            }

                            // SECTION - Heartbeat Period
                            object objHeartbeatPeriod = GetObjectFromXmlNode(hbNode, "HeartbeatPeriod", typeof(Int32));
                            // The server sends the period in seconds; it is stored in
                            // milliseconds, so 60 becomes 60000. A missing or unparsable value
                            // keeps the current period.
                            if (objHeartbeatPeriod is Int32) heartbeatPeriod = ((Int32)objHeartbeatPeriod) * 1000;

                            XmlNode regNode = doc.SelectSingleNode("/Heartbeat/Registration");
                            if (regNode != null)
                            {
                                this._core.RegistrationManager.ApplyRegistration(regNode);
                            }

                            XmlNodeList jobNodes = doc.SelectNodes("/Heartbeat/Jobs/Job");
                            if (jobNodes != null)
                            {
                                _core.Jobs.Synchronize(jobNodes);
                            }

                            // SECTION - Unit Config Settings
                            XmlNode settingsNode = doc.SelectSingleNode("/Heartbeat/Settings");
                            if (settingsNode != null)
                            {
                                try
                                {
                                    //to speed it up check the flag
                                    //this is not nessesarily same behaviour as unit business logic
                                    DateTime? WhenChangedOnServer = _core.Settings.WhenChanged;

                                    object objWhenChangedOnServer = Telririx.Unit.Library.Xml.GetAttributeFromXmlNode(settingsNode, "WhenChanged", typeof(DateTime));
                                    if (objWhenChangedOnServer is DateTime) WhenChangedOnServer = (DateTime)objWhenChangedOnServer;

                                    // With no WhenChanged attribute and no local change time,
                                    // nothing can be compared. The settings are sent and the next
                                    // beat is made short.
                                    if (WhenChangedOnServer == null)
                                    {
                                        _core.Settings.SendData = true;
                                        forceShortHeartbeatInterval = true;
                                    }
                                    else
                                    {
                                        TimeSpan? ts = WhenChangedOnServer - _core.Settings.WhenChanged;
                                        // Stamps less than one second apart count as the same
                                        // version. This absorbs the sub-second precision lost when
                                        // the time is written to text and parsed back.
                                        if (Math.Abs(ts.Value.TotalSeconds) < 1)
                                        {
                                            _core.Settings.SendData = false;
                                        }
                                        else
                                        {
                                            // A differing stamp makes the next request carry the
                                            // full settings, and the short interval makes that
                                            // happen after 30 s.
                                            _core.Settings.SendData = true;
                                            forceShortHeartbeatInterval = true;
                                        }
                                    }
                                }
                                catch (Exception)
                                {
                                }
                            }

                            // SECTION - Unit Content Settings
                            XmlNode contentSettingsNode = doc.SelectSingleNode("/Heartbeat/ContentSettings");
                            // Content settings follow the same rule as unit settings, but only
                            // when content is loaded.
                            if (contentSettingsNode != null && _core.Content != null)
                            {
                                try
                                {
                                    //to speed it up check the flag
                                    //this is not nessesarily same behaviour as unit business logic
                                    DateTime? WhenChangedOnServer = _core.Content.WhenChanged;

                                    object objWhenChangedOnServer = Telririx.Unit.Library.Xml.GetAttributeFromXmlNode(contentSettingsNode, "WhenChanged", typeof(DateTime));
                                    if (objWhenChangedOnServer is DateTime) WhenChangedOnServer = (DateTime)objWhenChangedOnServer;

                                    if (WhenChangedOnServer == null)
                                    {
                                        _core.Content.SendData = true;
                                        forceShortHeartbeatInterval = true;
                                    }
                                    else
                                    {
                                        TimeSpan? ts = WhenChangedOnServer - _core.Content.WhenChanged;
                                        if (Math.Abs(ts.Value.TotalSeconds) < 1)
                                        {
                                            _core.Content.SendData = false;
                                        }
                                        else
                                        {
                                            _core.Content.SendData = true;
                                            forceShortHeartbeatInterval = true;
                                        }
                                    }
                                }
                                catch (Exception)
                                {
                                }
                            }


                            // SECTION - Unit Menu
                            XmlNode menuNode = doc.SelectSingleNode("/Heartbeat/Menu");
                            if (menuNode != null)
                            {
                                if (_core.MenuManager?.CurrentMenu != null)
                                {
                                    try
                                    {
                                        DateTime? WhenChangedOnServer = _core.MenuManager.CurrentMenu.WhenChanged;

                                        object objWhenChangedOnServer = Telririx.Unit.Library.Xml.GetAttributeFromXmlNode(menuNode, "WhenChanged", typeof(DateTime));
                                        if (objWhenChangedOnServer is DateTime) WhenChangedOnServer = (DateTime)objWhenChangedOnServer;

                                        if (WhenChangedOnServer == null)
                                        {
                                            _core.MenuManager.SendData = true;
                                            forceShortHeartbeatInterval = true;
                                        }
                                        else
                                        {
                                            // When the local menu stamp is UTC, the server value
                                            // is turned to UTC first. Otherwise the subtraction
                                            // would compare times of different kinds and report a
                                            // false difference of the zone offset.
                                            if (_core.MenuManager.CurrentMenu.WhenChanged.Kind == DateTimeKind.Utc)
                                            {
                                                DateTime dt = WhenChangedOnServer.Value;
                                                WhenChangedOnServer = dt.ToUniversalTime();
                                            }
                                            TimeSpan? ts = WhenChangedOnServer - _core.MenuManager.CurrentMenu.WhenChanged;
                                            if (Math.Abs(ts.Value.TotalSeconds) < 1)
                                            {
                                                _core.MenuManager.SendData = false;
                                            }
                                            else
                                            {
                                                _core.MenuManager.SendData = true;
                                                forceShortHeartbeatInterval = true;
                                            }
                                        }
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                            }
                        }
                        else
                        {
                            Status = "Error";
                            Reason = methodResult.InnerText + " - " + methodPayload.InnerText;
                        }
                    }
                }

                if (Status == "Error")
                {
                    // The count is capped at 1000 so it cannot overflow during a long outage. The
                    // unit is only marked offline from the second error in a row, so one failed
                    // beat is tolerated.
                    if (heartbeatErrors < 1000) heartbeatErrors++;
                    if (heartbeatErrors >= 2) OOOUpdateOnline(false, Reason);
                }
                else
                {
                    heartbeatErrors = 0;
                    // Every good reply extends the current online span; see OOOUpdateOnline.
                    OOOUpdateOnline(true, string.Empty);
                }
                
                if (HeartbeatReceived != null) HeartbeatReceived(this, new EventArgs() );
            }
            catch (Exception ex)
            {
                this._core.CreateCoreException("HeartbeatCompleted", ex);
            }
            // A heartbeat counts as processed only once the server has answered it, so the clock
            // is set from the first good one. The completion flag below is set after the try
            // block, so it is set even when handling throws. Otherwise the heartbeat thread would
            // wait forever and no further heartbeats would be sent.
            if (Status == "OK") this.anyHeartbeatProcessed = true;

            // finished must be set before the event is signalled. The waiting loop checks finished
            // when it wakes.
            finished = true;
            autoEvent.Set();
        }
        /// <summary>
        /// Determines whether the heartbeat fails.
        /// </summary>
        /// <value>
        /// <c>true</c> if [is heartbeat failure]; otherwise, <c>false</c>.
        /// </value>
        public bool IsHeartbeatFailure()
        {
            // This uses the same threshold of two errors in a row that marks the unit offline.
            return heartbeatErrors >= 2;
        }

        #region Utility for data type conversion

        /// <summary>
        /// Helper routine for Heartbeat and JobUpdate response processolng
        /// </summary>
        /// <param name="root"></param>
        /// <param name="columnId"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public static Object GetObjectFromXmlNode(XmlNode root, string columnId, System.Type type)
        {
            return Telririx.Unit.Library.Xml.GetObjectFromXmlNode(root, columnId, type);
        }

        /// <summary>
        /// Converts XMLNode to formatted string
        /// </summary>
        /// <param name="node">XML Fragment double referenced</param>
        /// <returns>Formatted XML document</returns>
        private string FormattedXml(ref XmlNode node)
        {
            if (node == null) return null;

            using (StringWriter sw = new StringWriter())
            {
                XmlTextWriter tx = new XmlTextWriter(sw);
                tx.Formatting = System.Xml.Formatting.Indented;
                node.WriteTo(tx);
                return sw.ToString();
            }
        }
        #endregion


        /// <summary>
        /// Gets the formatted heartbeat request as an XML document
        /// </summary>
        /// <value>The heartbeat request.</value>
        public string HeartbeatRequest { get { return _HeartbeatRequest; } }

        /// <summary>
        /// Gets the when the hearbeat request was sent.
        /// </summary>
        /// <value>The when heartbeat sent.</value>
        public DateTime WhenHeartbeatSent { get { return _WhenHeartbeatSent; } }

        /// <summary>
        /// Gets the formatted hearbeat response as an XML document
        /// </summary>
        /// <value>The heartbeat response.</value>
        public string HeartbeatResponse { get { return FormattedXml(ref this._XmlNodeHeartbeatResponse); } }

        /// <summary>
        /// Gets the when heartbeat response was received.
        /// </summary>
        /// <value>The when the hearbeat response was received</value>
        public DateTime WhenHeartbeatReceived { get { return _WhenHeartbeatReceived; } }
        #endregion

        #region Job Update generation
        /// <summary>
        /// Function to perform a job update
        /// </summary>
        /// <param name="unitId"></param>
        /// <param name="jobId"></param>
        /// <param name="jobState"></param>
        /// <param name="jobStatusCode"></param>
        /// <param name="jobStatusInfo"></param>
        public void JobUpdateAsync(string unitId, int jobId, JobState jobState, int jobStatusCode, string jobStatusInfo)
        {
            this._WS.JobUpdateAsync(_AuthKey, _core.UnitId, jobId, jobState, jobStatusCode, jobStatusInfo);
        }

        /// <summary>
        /// Handles the JobUpdateCompleted event of the _WS control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="Telririx.Unit.Shell.WS_UIF.JobUpdateCompletedEventArgs" /> instance containing the event data.</param>
        private void _WS_JobUpdateCompleted(object sender, JobUpdateCompletedEventArgs e)
        {
        }

        #endregion

        #region ExtendedWebserviceMethods

        /// <summary>
        /// Performs an extended API Call.
        /// </summary>
        /// <param name="uifRequest">UIF request object.</param>
        /// <returns>The API response object.</returns>
        public UifResponse XmlMethod(UifRequest uifRequest)
        {
            UifResponse response = null;
            try
            {
                // A fresh proxy is built per call, so this synchronous call does not share the
                // heartbeat proxy. Any failure returns null.
                Telririx.Unit.Shell.WS_UIF.UIF m_WS = new Telririx.Unit.Shell.WS_UIF.UIF();
                m_WS.Url = _uifUrl;
                var uifRequestString = XmlHelper.SerializeObject(uifRequest);
                response = XmlHelper.DeserializeObject<UifResponse>(m_WS.XmlMethod(_AuthKey, _core.UnitId, uifRequestString));
            }
            catch (Exception)
            {
                response = null;
            }

            return response;
        }

        /// <summary>
        /// Performs a synchronous Sign-In operation
        /// </summary>
        /// <returns>status information</returns>
        public XmlNode SignIn()
        {
            return this._WS.SignIn(this._AuthKey, _core.UnitId);
        }

        /// <summary>
        /// Performs a synchronous Registration operation
        /// </summary>
        /// <param name="unitId">The unit id.</param>
        /// <param name="username">The username.</param>
        /// <param name="password">The password.</param>
        /// <param name="platformID">The platform ID.</param>
        /// <param name="terminalReference">The terminal reference.</param>
        /// <returns>Returns a registration xml document.</returns>
        public XmlNode Register(string unitId, string username, string password, string platformID, string terminalReference)
        {
            return this._WS.Register(this._AuthKey, unitId, username, password, platformID, terminalReference);
        }

        /// <summary>
        /// Performs a synchronous Registration operation
        /// </summary>
        /// <param name="unitId">The unit id.</param>
        /// <param name="username">The username.</param>
        /// <param name="password">The password.</param>
        /// <param name="platformID">The platform ID.</param>
        /// <param name="terminalReference">The terminal reference.</param>
        /// <param name="companyID">The company ID.</param>
        /// <returns>Returns a registration xml document.</returns>
        public XmlNode Register(string unitId, string username, string password, string platformID, string terminalReference, int? companyID)
        {
            return this._WS.Register2(this._AuthKey, unitId, username, password, platformID, terminalReference, companyID);
        }

        #endregion

        #region OOOTimer
        /// <summary>
        /// Sets up the out-of-order timer
        /// </summary>
        private void OOOInit()
        {
            // Setup the OOO Timer (which fires periodically to 'update' the aming the ooo reports)
            this.OOOTimer = new System.Timers.Timer();
            // AutoReset is off and the handler restarts the timer itself, so one tick never
            // overlaps the next.
            this.OOOTimer.AutoReset = false;
            this.OOOTimer.Elapsed += new ElapsedEventHandler(this.OOOTimer_Elapsed);
        }

        /// <summary>
        /// Starts the out-of-order timer
        /// </summary>
        private void OOOStart()
        {
            this.OOOTimer.Interval = OOOTimerInterval;
            this.OOOIntervalCount = 0;
            this.OOOTimer.Start();
        }

        int OOOIntervalCount = 0;
        /// <summary>
        /// Responds to the expiry of the out-of-order timer interval
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OOOTimer_Elapsed(Object sender, ElapsedEventArgs e)
        {
            try
            {
                // Periodically file a report
                if (++this.OOOIntervalCount >= OOOReportFrequency)
                {
                    this.OOOReport();
                    this.OOOIntervalCount = 0;
                }
                // Update the unit's ooo period
                else
                {
                    bool operable = _core.CurrentMode == ModeSetting.LIVE;
                    this.OOOUpdateOperable(operable);
                }
            }
            catch (Exception)
            {
            }

            // Restart the timer running @@@ Restatement of the timer interval is a bodge since changing the Interval property has no effect if it is done while the Enabled property is true.
            if (!_core.Exiting)
            {
                // The interval is assigned again before each restart, so a changed
                // OOOTimerInterval takes effect on the next tick. No restart happens once the core
                // is exiting.
                this.OOOTimer.Interval = OOOTimerInterval;
                this.OOOTimer.Start();
            }
        }

        /// <summary>
        /// File an out-of-order report on the Unit
        /// </summary>
        private void OOOReport()
        {
            try
            {
                string eec = "TBA";

                StringBuilder reportBuilder = new StringBuilder();
                // Field order is: marker, start of OOO reporting, now, online since, online until,
                // operable since, operable until, the eec placeholder, then connection status.
                // MinValue times are written as empty fields.
                reportBuilder.AppendFormat("OOO|{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}",
                    OOOOnSince.ToString(),
                    DateTime.UtcNow.ToString(),
                    (this.OOOOnlineSince != DateTime.MinValue) ? this.OOOOnlineSince.ToString() : string.Empty,
                    (this.OOOOnlineUntil != DateTime.MinValue) ? this.OOOOnlineUntil.ToString() : string.Empty,
                    (this.OOOOperableSince != DateTime.MinValue) ? this.OOOOperableSince.ToString() : string.Empty,
                    (this.OOOOperableUntil != DateTime.MinValue) ? this.OOOOperableUntil.ToString() : string.Empty,
                    eec,
                    this.OOOConnectionStatus
                    );

                Telririx.Unit.Shell.Interfaces.CoreEvent oooevent = new Telririx.Unit.Shell.Interfaces.CoreEvent();
                oooevent.Category = Telririx.Unit.Shell.Interfaces.CoreCategory.OTM;
                oooevent.Source = Telririx.Unit.Shell.Interfaces.CoreSource.CORE;
                oooevent.Message = reportBuilder.ToString();
                _core.CreateCoreEvent(oooevent);
            }
            catch (Exception ex)
            {
                _core.CreateCoreException("OOOReport", ex);
            }
        }

        /// <summary>
        /// Update the embodiement of online ooo indicator in the Unit's report
        /// </summary>
        /// <param name="connectedOK"></param>
        /// <param name="connectionStatus"></param>
        private void OOOUpdateOnline(bool connectedOK, string connectionStatus)
        {
            this.OOOConnectionStatus = connectionStatus;
            if (connectedOK) {
                    // The first success opens a span with since and until both set to now; later
                    // successes move only until.
                    if (this.OOOOnlineSince == DateTime.MinValue) {
                            this.OOOOnlineSince = DateTime.UtcNow;
                this.OOOOnlineUntil = DateTime.UtcNow;
                } else {
                    this.OOOOnlineUntil = DateTime.UtcNow;
                }
            } else {
                // Going offline files a report for the span just ended, but only if one was open,
                // and then clears the span and status.
                if (this.OOOOnlineUntil != DateTime.MinValue) {
                    this.OOOReport();
                }
                this.OOOOnlineSince = DateTime.MinValue;
                this.OOOOnlineUntil = DateTime.MinValue;
                this.OOOConnectionStatus = string.Empty;
            }
        }

        /// <summary>
        /// Update the embodiement of operable ooo indicator in the Unit's report
        /// </summary>
        /// <param name="operable"></param>
        private void OOOUpdateOperable(bool operable)
        {
            if (operable)
            {
                // The operable span follows the same open, extend and close rules as the online
                // span.
                if (this.OOOOperableSince == DateTime.MinValue)
                {
                        this.OOOOperableSince = DateTime.UtcNow;
                        this.OOOOperableUntil = DateTime.UtcNow;
                    }
                else
                {
                    this.OOOOperableUntil = DateTime.UtcNow;
                }
            } else {
                // Leaving LIVE mode files a report for the closed span before it is cleared.
                if (this.OOOOperableUntil != DateTime.MinValue) {
                    this.OOOReport();
                }
                this.OOOOperableSince = DateTime.MinValue;
                this.OOOOperableUntil = DateTime.MinValue;
            }
        }
        #endregion

        #region GetLast...
        /// <summary>
        /// Gets last 10 plays from event log
        /// </summary>
        /// <returns></returns>
        private string GetLastPlaysAsXml()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("<Plays>", new object[0]);

            foreach (CoreEventLogItem logItem in _core.CoreEventLog.GetEventsForLastPlays(maxEventsToSendPerHeartbeat))
            {
                // An entry is used only when its data splits into exactly two comma parts. The
                // second part has at least four pipe fields: app name in field 1, stake in 2 and
                // win in 3. Entries that don't match are skipped.
                string[] arr1 = logItem.data.Split(",".ToCharArray());
                if (arr1.Length == 2)
                {
                    string[] arr2 = arr1[1].Split("|".ToCharArray());
                    if (arr2.Length >= 4)
                    {
                        int stake = 0;
                        int win = 0;
                        if (Int32.TryParse(arr2[2], out stake) && Int32.TryParse(arr2[3], out win))
                        {
                            sb.Append(string.Format("<Play Timestamp=\"{0}\" AppName=\"{1}\" Stake=\"{2}\" Win =\"{3}\" />", new object[] { logItem.timestamp, arr2[1], stake, win }));
                        }
                    }
                }
            }
            sb.AppendFormat("</Plays>", new object[0]);
            return sb.ToString();
        }

        /// <summary>
        /// Gets last 10 payouts from event log
        /// </summary>
        /// <returns></returns>
        private string GetLastPayoutsAsXml()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("<Payouts>", new object[0]);

            foreach (CoreEventLogItem logItem in _core.CoreEventLog.GetEventsForLastPayouts(maxEventsToSendPerHeartbeat))
            {
                string[] arr1 = logItem.data.Split(",".ToCharArray());
                if (arr1.Length == 2)
                {
                    string[] arr2 = arr1[1].Split("|".ToCharArray());
                    // A payout entry needs exactly two pipe fields, requested then actual amount,
                    // both whole numbers; anything else is skipped.
                    if (arr2.Length == 2)
                    {
                        int r = 0;
                        int a = 0;
                        if (Int32.TryParse(arr2[0], out r) && Int32.TryParse(arr2[1], out a))
                        {
                            sb.Append(string.Format("<Payout Timestamp=\"{0}\" RequestedAmount=\"{1}\" ActualAmount=\"{2}\" />", new object[] { logItem.timestamp, r, a }));
                        }
                    }
                }
            }
            sb.AppendFormat("</Payouts>", new object[0]);

            return sb.ToString();
        }
        #endregion
        #endregion
    }
}
