/*
 * Service wizard that finds an update package on removable media and runs its updater. One stage
 * field drives it: DoStage shows the current stage on the UI thread, the Next button calls
 * NextStage to move on, and some stages move on by themselves. The drive scan runs on the UI
 * thread, while matching packages to the installed edition runs on a worker thread that sets the
 * stage and then calls DoStage. Install starts the updater and blocks on signalEvent until the
 * process's Exited handler sets it. It then always ends in InstallFailed, where Next raises
 * Finished.
 */
using System;
using System.Windows.Forms;
using Telririx.Unit.Library;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Mode.Service
{
    public partial class SoftwareUpdate : UserControl, IModule
    {
        #region Properties
        private IController controller;
        private IShell shell;

        /// <summary>
        /// The current wizard step. DoStage and NextStage read it; NextStage, LookForUpdates,
        /// MainThread and Install write it.
        /// </summary>
        private Stage stage;

		/// <summary>
		/// Root directory of the drive on which an update file was found. It is null until
		/// LookForUpdates finds one and is reset on every Start and every scan.
		/// </summary>
		private string UpdateRoot;

        /// <summary>
        /// Set by proc_Exited so Install can stop waiting for the updater. Start creates it only
        /// when it is absent; End closes it and sets it to null.
        /// </summary>
        private System.Threading.ManualResetEvent signalEvent;

        private const string TelririxUpdateFileName = "telririx.hwu";

        /// <summary>
        /// Non-null while the processing thread runs; Process will not start a second thread
        /// meanwhile.
        /// </summary>
        private System.Threading.Thread _threadMain;
        /// <summary>
        /// Path of the chosen package, passed to the updater as -hwu.
        /// </summary>
        private string _telririxUpdatePathName;
        /// <summary>
        /// Parent of the current working directory, passed as -destinationDirectory; for example
        /// C:\App\bin gives C:\App.
        /// </summary>
        private string _destinationDirectory;
        /// <summary>
        /// Updater executable beside the chosen package; it stays null when the file the package
        /// names is not there.
        /// </summary>
        private string _piecesExe;
        #endregion

        #region Constructor

        public SoftwareUpdate(IController controller)
        {
            InitializeComponent();

            this.Dock = DockStyle.Fill;

            this.controller = controller;
            this.shell = controller.Shell;
        }

        #endregion 


        /// <summary>
        /// Shell instructs the module to start with optional target object
        /// </summary>
        /// <param name="target"></param>
        #region IModule
		public void Start(object target)
		{
			this.labelTitle.Text = "Software Update";

            // Clearing the root means a restarted wizard cannot process a drive found in an
            // earlier session.
            this.UpdateRoot = null;

            if (this.signalEvent == null)
            {
                this.signalEvent = new System.Threading.ManualResetEvent(false);
            }

            this.stage = Stage.InsertDevice;
            this.DoStage();
		}

        /// <summary>
        /// Shell instructs the module to end
        /// </summary>
        public void End()
        {
            // Setting the field to null after closing lets the next Start create a fresh event.
            this.signalEvent.Close();
            this.signalEvent = null;
        }

        public event EventHandler Finished;
        private void RaiseFinished()
        {
            if (Finished != null)
                Finished(this, EventArgs.Empty);
        }
        #endregion

        #region Core

        /// <summary>
        /// Stages with no case in NextStage (None, Processing, DownloadFailed, Install) make the
        /// Next button do nothing.
        /// </summary>
        private enum Stage
        {
            None,
            InsertDevice,
            LookingForUpdates,
            NoUpdatesFound,
            NoAppropriateUpdatesFound,
            Processing,
            DownloadedOk,
            DownloadFailed,
            Install,
            InstallFailed,
        }

        private delegate void DoStageDelegate();

        private delegate void UpdateProgressDelegate(string prompt, string progress);

		private void DoStage()
		{
			// Calls from the worker thread are marshalled so the stage method runs on the UI
			// thread; Invoke waits for it to finish.
			if (this.InvokeRequired)
			{
				this.Invoke(new DoStageDelegate(this.DoStage));
				return;
			}

			switch (stage)
			{
				case Stage.InsertDevice:
					InsertDevice();
					return;

				case Stage.LookingForUpdates:
					LookForUpdates();
					return;

				case Stage.NoUpdatesFound:
					NoUpdatesFound();
					return;

				case Stage.NoAppropriateUpdatesFound:
					NoAppropriateUpdatesFound();
					return;

				case Stage.Processing:
					Process();
					return;

				case Stage.DownloadedOk:
					DownloadedOK();
					return;

				case Stage.DownloadFailed:
					DownloadFailed();
					return;
					
				case Stage.Install:
					Install();
					return;

				case Stage.InstallFailed:
					InstallFailed();
					return;
			}
		}

		private void NextStage()
		{
			// For example, on InsertDevice Next sets LookingForUpdates, and DoStage scans the
			// drives at once; on NoUpdatesFound Next scans again.
			switch (stage)
			{
				case Stage.InsertDevice:
					stage = Stage.LookingForUpdates;
					DoStage();
					return;

				case Stage.LookingForUpdates:
					stage = Stage.InsertDevice;
					DoStage();
					return;

				case Stage.NoUpdatesFound:
				case Stage.NoAppropriateUpdatesFound:
					stage = Stage.LookingForUpdates;
					DoStage();
					return;

				case Stage.DownloadedOk:
					stage = Stage.Install;
					DoStage();
					return;

				case Stage.InstallFailed:
					this.RaiseFinished();
					return;
			}
		}

        private void buttonNext_Click(object sender, EventArgs e)
        {
			NextStage();
        }

        private void InsertDevice()
        {
            UpdateProgress("Please insert your USB device into a spare USB port and press Next", string.Empty);
            buttonNext.Enabled = true;
        }

        private void LookForUpdates()
        {
            UpdateProgress("Looking for updates",string.Empty);
            buttonNext.Enabled = false;
            // Forces a repaint so the prompt is visible before the scan, which blocks the UI
            // thread.
            this.Update();

            this.UpdateRoot = null;
            foreach (System.IO.DriveInfo di in System.IO.DriveInfo.GetDrives())
            {
                // if
                //      the drive is ready for use and
                //      it's a removable or CD drive type (Mono reports every drive on Linux as
                //      fixed, CDs aside: there a removable drive is one mounted under /media) and
                //      one of its sub directories holds the update file then use the drive as the update source
                //
                if (di.IsReady && (di.DriveType == System.IO.DriveType.Removable || di.DriveType == System.IO.DriveType.CDRom || (!Utils.IsWindows && (di.Name.StartsWith("/media/") || di.Name.StartsWith("/run/media/")))))
                {
                    System.IO.DirectoryInfo rootInfo = di.RootDirectory;
                    // Every qualifying drive is checked with no early exit, so when several hold
                    // the file the last one enumerated becomes UpdateRoot. Only direct
                    // subdirectories of each root are searched.
                    foreach (System.IO.DirectoryInfo dir in di.RootDirectory.GetDirectories())
                    {
                        string dirpath = dir.FullName;
                        string updatefilepath = System.IO.Path.Combine(dirpath, SoftwareUpdate.TelririxUpdateFileName);
                        if (System.IO.File.Exists(updatefilepath))
                        {
                            UpdateRoot = rootInfo.FullName;
                        }
                    }
                }
            }

            if (UpdateRoot == null)
            {
                stage = Stage.NoUpdatesFound;
            }
            else
            {
                stage = Stage.Processing;
            }

            // Calling DoStage again runs NoUpdatesFound or Process straight away, without waiting
            // for Next.
            this.DoStage();
        }

		private void NoUpdatesFound()
		{
			// A null progress leaves the progress label as it was, so the last detail stays
			// visible; string.Empty would clear it instead.
			UpdateProgress("No updates found - please ensure the USB device is fitted and press Next to search again", null);
			buttonNext.Enabled = true;
		}

        private void NoAppropriateUpdatesFound()
        {            
            UpdateProgress("Update failed - update files were found but none that match the currently installed software edition", null);
            buttonNext.Enabled = true;            
        }

        /// <summary>
        /// Releases the WaitOne in Install once the updater process has exited.
        /// </summary>
        private void proc_Exited(object sender, EventArgs e)
        {
            this.signalEvent.Set();
        }
        private string GetEditionID()
        {
            // Returns the text before the first dot; for example "4.2.1" gives "4".
            string[] tokens = shell.SoftwareEdition.Split(".".ToCharArray());

            if (tokens.Length > 0)
            {
                return tokens[0];
            }

            return null;
        }

        private void Process()
        {
            UpdateProgress("Processing ... please wait", string.Empty);
            this.buttonNext.Enabled = false;

            // A running worker is left alone and only a message is shown; the stage stays
            // Processing.
            if (this._threadMain != null)
            {
                UpdateProgress("Thread already running", null);
            }
            else
            {
                this._threadMain = new System.Threading.Thread(this.ProcessThread);
                this._threadMain.Start();
            }
        }

        private void UpdateProgress(string prompt, string progress)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new UpdateProgressDelegate(this.UpdateProgress), new object[] { prompt, progress });
                return;
            }

            if (prompt != null)
            {
                this.labelPrompt.Text = prompt;
            }

            if (progress != null)
            {
                this.labelProgress.Text = progress;
            }
        }

        /// <summary>
        /// Exceptions from MainThread or the stage handler are swallowed. Once MainThread has set
        /// the stage, DoStage shows it on the UI thread. Clearing _threadMain at the end lets a
        /// later Process start a new worker.
        /// </summary>
        private void ProcessThread()
        {
        	try
        	{
				this.MainThread();
				this.DoStage();
        	}
        	catch (Exception)
        	{
        	}

			this.DoStage();
        	this._threadMain = null;
        }

        private void MainThread()
        {
            string updateFile = null;
            this._piecesExe = null;

            try
            {
                UpdateProgress("Processing ... please wait", null);

                // Any failure in this outer block, such as an invalid installed edition or no
                // matching package, ends in NoAppropriateUpdatesFound with the message in the
                // progress label.
                EditionID installedEdition = new EditionID(shell.SoftwareEdition);
                if (!installedEdition.IsValid)
                {
                    throw new Exception("Unknown format for currently installed software edition");
                }

                // This walks the chosen root again and stops at the first directory whose package
                // lists the installed edition ID among its patchable editions.
                foreach (string dirpath in System.IO.Directory.GetDirectories(this.UpdateRoot))
                {
                    string updatefilepath = System.IO.Path.Combine(dirpath, SoftwareUpdate.TelririxUpdateFileName);
                    if (System.IO.File.Exists(updatefilepath))
                    {
                        try
                        {
                            UpdateProgress(null, "Checking " + updatefilepath);

                            Hwu hwu = new Hwu();
                            hwu.LoadFromFile(updatefilepath);

                            EditionID updateEdition = new EditionID(hwu.EditionID);
                            if (!updateEdition.IsValid)
                            {
                                throw new Exception("Update contains a badly formatted editionID");
                            }

                            if (hwu.PatchableEditions != null && hwu.PatchableEditions.Contains(installedEdition.ID))
                            {
                                updateFile = updatefilepath;

                                string updaterpath = System.IO.Path.Combine(dirpath, hwu.UpdaterFileName);
                                if (System.IO.File.Exists(updaterpath))
                                {
                                    this._piecesExe = updaterpath;
                                }
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            // A bad package only puts its error in the prompt; the loop moves on
                            // to the next directory.
                            UpdateProgress(ex.Message, null);
                        }
                    }
                }

                if (string.IsNullOrEmpty(updateFile))
                {
                    throw new Exception("No appropriate updates found");
                }

                this._telririxUpdatePathName = updateFile;
                this._destinationDirectory = System.IO.Directory.GetParent(Environment.CurrentDirectory).FullName;
            }
            catch (Exception ex)
            {
                UpdateProgress(null, ex.Message);
                this.stage = Stage.NoAppropriateUpdatesFound;
                return;
            }

            // Reached only when a match was found; the DoStage in ProcessThread then shows
            // DownloadedOK.
            this.stage = Stage.DownloadedOk;
        }

        private void ZipUtil_UnZipProgress(object sender, EventArgs e)
        {
            // Produces text such as "3 Files Remaining - Processing File: a.dll - Bytes Read:
            // 2048".
            string status = string.Format("{0} Files Remaining - Processing File: {1} - Bytes Read: {2}", ZipUtil.UnZipCount, ZipUtil.UnZipFileName, ZipUtil.UnZipLength);
            UpdateProgress(null, status);
        }

        private void DownloadedOK()
        {
            UpdateProgress("Downloaded Ok ... Press Next to Install", string.Empty);
            this.buttonNext.Enabled = true;
        }

        private void DownloadFailed()
        {
            UpdateProgress("Download failed ... Press Next to try again", null);
            this.buttonNext.Enabled = true;
        }

        private void Install()
        {
            UpdateProgress("Installing ... please wait", string.Empty);
            this.buttonNext.Enabled = false;
            this.Update();

            try
            {
                // Reset before the start so a Set left over from an earlier run cannot release
                // WaitOne early.
                this.signalEvent.Reset();
    
                using (System.Diagnostics.Process proc = new System.Diagnostics.Process())
                {
                    proc.StartInfo.FileName = this._piecesExe;
                    proc.StartInfo.Arguments = "-hwu=\"" + this._telririxUpdatePathName + "\" -destinationDirectory=\"" + this._destinationDirectory + "\"";
                    proc.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Maximized;

                    proc.EnableRaisingEvents = true;
                    proc.Exited += new EventHandler(proc_Exited);

                    proc.Start();

                    // Install runs on the UI thread through DoStage, so the screen does not
                    // respond until the updater exits.
                    this.signalEvent.WaitOne();

                    proc.Exited -= new EventHandler(proc_Exited);
                }
            }
            catch (Exception ex)
            {
                UpdateProgress("Install Failed", ex.Message);
            }

            // The stage becomes InstallFailed both after a normal exit and after an exception, and
            // Next from there raises Finished.
            stage = Stage.InstallFailed;
            this.DoStage();
        }

        private void InstallFailed()
        {
            UpdateProgress("Install failed ... Press Next to finish", null);
            this.buttonNext.Enabled = true;
        }
        #endregion Core

        private void buttonReturn_Click(object sender, EventArgs e)
        {
            controller.ChangeView("Menu", null);
        }
    }
}
