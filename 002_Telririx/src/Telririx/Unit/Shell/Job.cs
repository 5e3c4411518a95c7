using System;
using System.Diagnostics;

namespace Telririx.Unit.Shell
{
    /// <summary>
    /// A job the server gave the unit: its Action is the program to run, its Script the program's
    /// arguments. Once started it is reported Running, with the program's exit code and a line of
    /// information, until the server completes it.
    /// </summary>
    public class Job
    {
        private Process process;

        public int JobId { get; private set; }

        public int State { get; private set; }

        public int StatusCode { get; private set; }

        public string StatusInfo { get; private set; }

        public string Action { get; set; }

        public string Script { get; set; }

        public Job(int jobId, int state, int statusCode, string statusInfo, string action, string script)
        {
            JobId = jobId;
            State = state;
            StatusCode = statusCode;
            StatusInfo = statusInfo;
            Action = action;
            Script = script;
        }

        /// <summary>
        /// True while the job's program runs.
        /// </summary>
        public bool IsRunning
        {
            get { return process != null; }
        }

        public bool IsRunnable
        {
            get { return State == (int)JobState.Pending && process == null; }
        }

        public void Start()
        {
            State = (int)JobState.Running;
            try
            {
                process = new Process();
                process.StartInfo.FileName = Action;
                process.StartInfo.Arguments = Script ?? string.Empty;
                process.StartInfo.UseShellExecute = false;
                process.EnableRaisingEvents = true;
                process.Exited += new EventHandler(process_Exited);
                process.Start();
                StatusInfo = "Running";
            }
            catch (Exception ex)
            {
                process = null;
                StatusCode = -1;
                StatusInfo = ex.Message;
            }
        }

        private void process_Exited(object sender, EventArgs e)
        {
            Process exited = (Process)sender;
            StatusCode = exited.ExitCode;
            StatusInfo = exited.ExitCode == 0 ? "Completed" : "Failed";
            exited.Dispose();
            process = null;
        }

        public void Abort()
        {
            Process running = process;
            if (running != null)
            {
                try
                {
                    running.Kill();
                }
                catch (InvalidOperationException)
                {
                    // It has just ended.
                }
                StatusCode = -1;
                StatusInfo = "Aborted";
            }
        }

        /// <summary>
        /// The server gave the job again: it runs again from the start.
        /// </summary>
        public void SetPending()
        {
            State = (int)JobState.Pending;
            StatusCode = 0;
            StatusInfo = null;
        }

        public void SetCompletedAtServer()
        {
            State = (int)JobState.Completed;
        }
    }
}
