/*
 * Keeps jobs in a table keyed by job id, upserts them from the server's job list in Synchronize,
 * and runs at most one job at a time. After Start, a one-shot timer calls Process one second
 * later. Process starts the first runnable job only when none is running and then raises
 * JobsRefreshed, and the timer handler rearms the timer. GetNonPendingJobsAsXml reports jobs back
 * as XML. The timer thread and the callers share the table through a Hashtable.Synchronized
 * wrapper.
 */
using System;
using System.Collections;
using System.Linq;
using System.Xml;

namespace Telririx.Unit.Shell
{
    public class Jobs
    {
        public event EventHandler JobsRefreshed;

        private Hashtable _jobTableUnsynced;
        private Hashtable _jobTable;
        /// <summary>
        /// With AutoReset false each tick fires once, so Process never overlaps itself: the handler
        /// arms the next tick only after the current Process call returns.
        /// </summary>
        private System.Timers.Timer _processTimer;

        public Jobs()
        {
            _jobTableUnsynced = new Hashtable();
            _jobTable = Hashtable.Synchronized(_jobTableUnsynced);
            _processTimer = new System.Timers.Timer();
            _processTimer.Interval = 1000;
            _processTimer.AutoReset = false;
            _processTimer.Elapsed += new System.Timers.ElapsedEventHandler(_processTimer_Elapsed);
        }

        /// <summary>
        /// Builds a fresh, empty table and timer exactly as the constructor does, so an object shut
        /// by Close can be used again; jobs held before are not carried over.
        /// </summary>
        public void Open()
        {
            _jobTableUnsynced = new Hashtable();
            _jobTable = Hashtable.Synchronized(_jobTableUnsynced);
            _processTimer = new System.Timers.Timer();
            _processTimer.Interval = 1000;
            _processTimer.AutoReset = false;
            _processTimer.Elapsed += new System.Timers.ElapsedEventHandler(_processTimer_Elapsed);
        }

        public void Close()
        {
            // The timer is stopped first so that no Process run begins while the running jobs
            // below are being aborted.
            _processTimer.Stop();
            _processTimer.Elapsed -= new System.Timers.ElapsedEventHandler(_processTimer_Elapsed);

            // Abort any running jobs...
            foreach (Job job in _jobTable.Values)
            {
                if (job.IsRunning)
                {
                    job.Abort();
                }
            }

            _processTimer.Dispose();
            // From here on, every member that touches the table throws a NullReferenceException
            // until Open is called.
            _jobTable = null;
            _jobTableUnsynced = null;
        }

        private void _processTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            Process();

            _processTimer.Start();
        }

        public void Start()
        {
            _processTimer.Start();
        }

        public void Stop()
        {
            _processTimer.Stop();
        }

        private void RaiseJobsRefreshed()
        {
            if (JobsRefreshed != null)
                JobsRefreshed(this, new EventArgs());
        }

        /// <summary>
        /// Hashtable.Add throws ArgumentException for an id that is already present, so this
        /// overload is only for new ids; the overload below checks first.
        /// </summary>
        public void Add(Job job)
        {
            _jobTable.Add(job.JobId, job);
        }

        /// <summary>
        /// Inserts or re-queues. An unknown id gets a new Job built from all the arguments. A known
        /// id keeps its state, status and status info, takes only the new action and script, and is
        /// set pending so that Process can run it again.
        /// </summary>
        public void Add(int jobId, int state, int status, string statusInfo, string action, string script)
        {
            if (!_jobTable.ContainsKey(jobId))
            {
                Add(new Job(jobId, state, status, statusInfo, action, script));
            }
            else
            {
                Job job = (Job)_jobTable[jobId];
                job.Action = action;
                job.Script = script;
                job.SetPending();
            }
        }

        /// <summary>
        /// Makes two passes over the table: the first counts running jobs, and the second starts
        /// the first runnable job, only when that count is zero. Example: with job 5 running and
        /// job 7 runnable, nothing starts; on a later tick, after 5 stops running, 7 is started.
        /// Hashtable enumeration order follows neither id nor insertion order, so which of several
        /// runnable jobs starts first is not defined.
        /// </summary>
        public void Process()
        {
            // Find current jobs in progress
            int jobsInProgress = 0;

            foreach (Job job in _jobTable.Values)
            {
                if (job.IsRunning)
                    jobsInProgress++;
            }

            if (jobsInProgress == 0)
            {
                foreach (Job job in _jobTable.Values)
                {
                    if (job.IsRunnable)
                    {
                        job.Start();
                        break;
                    }
                }
            }

            // Raised on every call, whether or not a job was started.
            RaiseJobsRefreshed();
        }

        public void Synchronize(XmlNodeList serversJobList)
        {
            ArrayList remoteJobs = new ArrayList();

            // Add missing jobs and update existing jobs
            foreach (XmlNode serverJobNode in serversJobList)
            {
                try
                {
                    int serverJobId;
                    if (int.TryParse(serverJobNode.SelectSingleNode("JobID").InnerText, out serverJobId))
                    {
                        // The id is recorded before the other fields are parsed, so a node with a
                        // good JobID but a bad State still counts as listed by the server, and its
                        // local job is not marked completed.
                        remoteJobs.Add(serverJobId);

                        int serverState = int.Parse(serverJobNode.SelectSingleNode("State").InnerText);
                        int serverStatus = int.Parse(serverJobNode.SelectSingleNode("StatusCode").InnerText);
                        string serverStatusInfo = (string)Library.Xml.GetObjectFromXmlNode(serverJobNode, "StatusInfo", typeof(string));
                        string serverAction = (string)Library.Xml.GetObjectFromXmlNode(serverJobNode, "Action", typeof(string));
                        string serverData = (string)Library.Xml.GetObjectFromXmlNode(serverJobNode, "Data", typeof(string));

                        // Only jobs in pending state on the server are added or updated locally.
                        if (serverState==(int)JobState.Pending)
                            Add(serverJobId, serverState, serverStatus, serverStatusInfo, serverAction, serverData);
                    }
                }
                catch (Exception) { /* Ignore invalid job nodes */ }
            }

            // Any job that is not in remote list is completed at the server

            foreach (Job localJob in _jobTable.Values)
            {
                // ArrayList.Contains compares the boxed ids by value. Only jobs that are locally
                // Running are changed here; other jobs missing from the server list stay as they
                // are.
                if (!remoteJobs.Contains(localJob.JobId) && localJob.State==(int)JobState.Running)
                {
                    localJob.SetCompletedAtServer();
                }
            }
        }

        public Job[] JobArray
        {
            get
            {
                // The array is sized from Count and filled by one enumeration, giving the caller a
                // snapshot array to keep.
                Job[] jobArray = new Job[_jobTable.Count];
                int count = 0;
                foreach (Job job in _jobTable.Values)
                {
                    jobArray[count++] = job;
                }
                return jobArray;
            }
        }

        /// <summary>
        /// Builds a Jobs element with one Job per job that is neither runnable nor completed. Each
        /// Job holds JobID and State, plus StatusCode and StatusInfo except for BITS jobs. No XML
        /// declaration is written.
        /// </summary>
        public string GetNonPendingJobsAsXml()
        {
            System.IO.StringWriter stringWriter = new System.IO.StringWriter();
            System.Xml.XmlTextWriter writer = new System.Xml.XmlTextWriter(stringWriter);

            writer.WriteStartElement("Jobs");

            foreach (Job job in _jobTable.Values)
            {
                if (!job.IsRunnable && job.State != (int)JobState.Completed)
                {
                    writer.WriteStartElement("Job");

                    writer.WriteElementString("JobID", job.JobId.ToString());
                    writer.WriteElementString("State", job.State.ToString());

                    // Jobs whose action ends in ".BITS" send only their id and state; a job the
                    // server gave without an action is no BITS job.
                    if (!(job.Action ?? string.Empty).EndsWith(".BITS")) // BITS jobs have no status
                    {
                        writer.WriteElementString("StatusCode", job.StatusCode.ToString());
                        writer.WriteElementString("StatusInfo", job.StatusInfo);
                    }

                    writer.WriteEndElement();
                }
            }

            writer.WriteEndElement();

            return stringWriter.ToString();
        }
    }
}
