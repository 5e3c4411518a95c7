/*
 * Finds update archives on removable or CD drives, picks the first one whose manifest lists the
 * installed edition as patchable, unpacks it and runs two external programs in turn. A private
 * Stage value drives the wizard: DoStage shows the screen for the current stage, and NextStage,
 * called from the Next button, picks the following one. Scanning the archives and the first
 * external run happen on a worker thread, which sets stage and then calls DoStage. DoStage and
 * UpdateProgress move themselves onto the UI thread with Invoke. Both external runs block on the
 * shared signalEvent, which proc_Exited sets, so Start must have created it first.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Threading;

using Telririx.Unit.Shell.Interfaces;
using Telririx.Unit.Library;

namespace Telririx.Unit.Mode.Service
{
    /// <summary>
    /// Hosted by the shell through IModule: the host calls Start to begin the wizard and listens
    /// for Finished, which is raised only when Next is pressed on the install-failed screen.
    /// </summary>
    public class SoftwareUpdateOld : UserControl, IModule
    {
        /// <summary>
        /// Used only to switch back to the "Menu" view when Return is pressed.
        /// </summary>
        private IController controller;
        /// <summary>
        /// Supplies SoftwareEdition, the installed edition compared against each update manifest.
        /// </summary>
        private IShell shell;

        private delegate void DoStageDelegate();
        /// <summary>
        /// Current wizard step, read by DoStage and NextStage and written both on the UI thread and
        /// by the worker thread in MainThread.
        /// </summary>
        private Stage stage;

        /// <summary>
        /// Root of the drive chosen by LookForUpdates; null means no drive held an update archive.
        /// </summary>
        private string UpdateRoot = null;
        /// <summary>
        /// Created in Start if absent and reused across runs; it is reset before each external
        /// process starts and set by proc_Exited.
        /// </summary>
        private ManualResetEvent signalEvent = null;
        /// <summary>
        /// Folder the chosen archive was unpacked into; Install combines it with _piecesExe to find
        /// the installer.
        /// </summary>
        private string archiveDirectory;

        private const string TelririxUpdateFileExtension = ".hwz";
        private const string HwzPassword = @"<update-archive-password>";
        /// <summary>
        /// Non-null while ProcessThread runs; Process checks it to refuse a second worker.
        /// </summary>
        private Thread _threadMain;
        private string _destinationFolder;
        /// <summary>
        /// Temp file holding the matching archive's manifest; it survives the scan so Install can
        /// pass it to the installer, then deletes it.
        /// </summary>
        private string _patchFileName;
        /// <summary>
        /// Installer name taken from the manifest's RemotePieces, relative to archiveDirectory.
        /// </summary>
        private string _piecesExe;

        public SoftwareUpdateOld (IController controller)
        {
            // Must run first, because the label and button fields used by every stage are created
            // here.
            InitializeComponent();
            this.Dock = DockStyle.Fill;
            this.controller = controller;
            this.shell = controller.Shell;
        }

        /// <summary>
        /// The target argument is not used; each call clears the chosen drive and restarts at the
        /// insert-device prompt.
        /// </summary>
        public void Start (object target)
        {
            // Setup GUI display options
            this.labelTitle.Text = "Software Update";

            UpdateRoot = null;

            // Reset control variables
            if (signalEvent == null) 
            {
                signalEvent = new ManualResetEvent(false);
            }
            this.stage = Stage.InsertDevice;
            this.DoStage();
        }

        /// <summary>
        /// After this, signalEvent is null, so Start must run again before any stage that launches
        /// a process, since those call Reset on it.
        /// </summary>
        public void End()
        {
            this.signalEvent.Close();
            this.signalEvent = null;
        }

        public event EventHandler Finished;

        private void RaiseFinished()
        {
            if (this.Finished != null)
            {
                this.Finished(this, EventArgs.Empty);
            }
        }


        /// <summary>
        /// Invoke is synchronous, so a worker-thread caller waits here until the stage's screen
        /// handler has finished on the UI thread.
        /// </summary>
        private void DoStage()
        {
            if (InvokeRequired)
            {
                Invoke(new DoStageDelegate(DoStage));
                return;
            }

            switch (this.stage)
            {
                case Stage.InsertDevice:
                    InsertDevice();
                    break;

                case Stage.LookingForUpdates:
                    LookForUpdates();
                    break;

                case Stage.NoUpdatesFound:
                    NoUpdatesFound();
                    break;

                case Stage.NoAppropriateUpdatesFound:
                    NoAppropriateUpdatesFound();
                    break;

                case Stage.Processing:
                    Process();
                    break;

                case Stage.DownloadedOk:
                    DownloadedOK();
                    break;

                case Stage.DownloadFailed:
                    DownloadFailed();
                    break;

                case Stage.Install:
                    Install();
                    break;

                case Stage.InstallFailed:
                    InstallFailed();
                    break;
            }
        }

        /// <summary>
        /// Next from a result screen restarts the search; Next after a good unpack goes to Install.
        /// During Processing and Install the button is disabled, and those cases do nothing.
        /// </summary>
        private void NextStage()
        {
            switch (this.stage)
            {
                case Stage.InsertDevice:
                    this.stage = Stage.LookingForUpdates;
                    this.DoStage();
                    break;

                case Stage.LookingForUpdates:
                    this.stage = Stage.InsertDevice;
                    this.DoStage();
                    break;

                case Stage.NoUpdatesFound:
                case Stage.NoAppropriateUpdatesFound:
                case Stage.DownloadFailed:
                    this.stage = Stage.LookingForUpdates;
                    this.DoStage();
                    break;

                case Stage.DownloadedOk:
                    this.stage = Stage.Install;
                    this.DoStage();
                    break;

                case Stage.InstallFailed:
                    RaiseFinished();
                    break;

                case Stage.Processing:
                case Stage.Install:
                    break;
            }
        }

        private void buttonNext_Click(object sender, EventArgs e)
        {
            this.NextStage();
        }

        private void InsertDevice()
        {
            this.UpdateProgress("Please insert your USB device into a spare USB port and press Next", string.Empty);
            buttonNext.Enabled = true;
        }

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
            InstallFailed
        };

        /// <summary>
        /// Runs on the UI thread. Update() repaints the prompt before the drive scan blocks. Every
        /// qualifying drive is checked and a later match overwrites an earlier one; with .hwz files
        /// on both E: and F:, F: is used.
        /// </summary>
        private void LookForUpdates()
        {
            this.UpdateProgress("Looking for updates", string.Empty);
            buttonNext.Enabled = false;
            this.Update();

            this.UpdateRoot = null;
            _patchFileName = null;

            // look through our drives for removable disks or cdroms 
            // which contain .hwz files
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                if (drive.IsReady)
                {
                    string label = string.Format(" - {0}", drive.VolumeLabel);
                }

                // Fixed and network drives are skipped; the IsReady test keeps empty card readers
                // and CD trays out of the file listing.
                if ((drive.DriveType == DriveType.Removable) || (drive.DriveType == DriveType.CDRom))
                {
                    if (drive.IsReady)
                    {
                        DirectoryInfo rootDir = drive.RootDirectory;
                        if (Directory.GetFiles(rootDir.FullName, "*" + TelririxUpdateFileExtension).Length >= 1)
                        {
                            this.UpdateRoot = rootDir.FullName;
                        }
                    }
                }
            }

            // The scan itself chooses the next stage, so Next is not needed after a search.
            if (this.UpdateRoot == null)
            {
                this.stage = Stage.NoUpdatesFound;
            }
            else
            {
                this.stage = Stage.Processing;
            }
            this.DoStage();
        }

        private void NoUpdatesFound()
        {
            this.UpdateProgress("No updates found - please ensure the USB device is fitted and press Next to search again", null);
            buttonNext.Enabled = true;
        }

        private void NoAppropriateUpdatesFound()
        {
            this.UpdateProgress("Update failed - update files were found but none that match the currently installed software edition", null);
            buttonNext.Enabled = true;
        }

        /// <summary>
        /// Raised when an external process exits; setting the event releases the WaitOne in
        /// MainThread or Install.
        /// </summary>
        private void proc_Exited(object sender, EventArgs e)
        {
            this.signalEvent.Set();
        }

        // returns the prefix of the editionId attribute of the shell
        // i.e. returns the prefix in '12345.5'
        private string GetEditionID()
        {
            string[] tokens = shell.SoftwareEdition.Split(@".".ToCharArray());

            // Splitting on '.' keeps the part before the first dot: "12345.5" gives "12345" and
            // "12345" gives itself.
            if (tokens.Length >= 1) 
            {
                return tokens[0];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Only starts the worker; the stage change and screen update come later from
        /// ProcessThread.
        /// </summary>
        private void Process()
        {
            this.UpdateProgress("Processing ... please wait", string.Empty);
            buttonNext.Enabled = false;

            if (_threadMain != null)
            {
                UpdateProgress("Thread already running", null);
                return;
            }

            _threadMain = new Thread(ProcessThread);
            _threadMain.Start();
        }

        // a delegate used to ensure thread safty when updatin the GUI
        private delegate void UpdateProgressDelegate (string prompt, string progress);

        /// <summary>
        /// A null argument leaves that label as it is, while string.Empty clears it. For example,
        /// UpdateProgress(null, "Checking x") changes only the progress line.
        /// </summary>
        private void UpdateProgress (string prompt, string progress)
        {
            if (InvokeRequired)
            {
                Invoke(new UpdateProgressDelegate(UpdateProgress), new object[] { prompt, progress });
                return;
            }

            if (prompt != null)
            {
                labelPrompt.Text = prompt;
            }
            if (progress != null)
            {
                labelProgress.Text = progress;
            }
        }

        /// <summary>
        /// MainThread leaves its outcome in stage, and DoStage shows that outcome on the UI thread.
        /// Clearing _threadMain at the end lets Process start a new worker later.
        /// </summary>
        private void ProcessThread ()
        {
            try
            {
                MainThread();
                this.DoStage();
            }
            catch (Exception)
            {
            }

            this.DoStage();

            _threadMain = null;
        }

        /// <summary>
        /// Works in two phases. The first selects an archive, and any failure in it ends at
        /// NoAppropriateUpdatesFound. The second unpacks the archive and runs RemoteBits, ending at
        /// DownloadedOk or DownloadFailed.
        /// </summary>
        private void MainThread()
        {
            string updateArchive = null;
            string updateRBS = null;
            _piecesExe = null;

            try
            {
                this.UpdateProgress("Processing ... please wait", null);

                // namespace conflicts
                Telririx.Unit.Library.EditionID currentEditionID = new Telririx.Unit.Library.EditionID(this.shell.SoftwareEdition);

                // An unparseable installed edition makes every manifest unmatchable, so the search
                // is abandoned before any archive is opened.
                if (!currentEditionID.IsValid)
                {
                    throw new Exception("Unknown format for currently installed software edition");
                }

                string[] files = Directory.GetFiles(UpdateRoot, "*" + TelririxUpdateFileExtension);
                if (files.Length < 1)
                {
                    this.stage = Stage.NoUpdatesFound;
                    throw new Exception("No updates found");
                }

                // Work out where to extract 
                _destinationFolder = Path.Combine(Environment.CurrentDirectory, "downloads");

                // A failure in one archive is shown as the prompt, and the loop moves on to the
                // next file.
                foreach (string filename in files)
                {
                    try
                    {
                        this.UpdateProgress(null, "Checking " + filename);

                        // The manifest sits in a folder named after the archive: "D:\abc.hwz"
                        // gives "abc\patch.edd".
                        string patchFilename = Path.Combine(Path.GetFileNameWithoutExtension(filename), "patch.edd");
                        // GetTempFileName creates an empty file; deleting it leaves a unique,
                        // unused path for the extraction to write to.
                        _patchFileName = Path.GetTempFileName();
                        File.Delete(_patchFileName);
                        ZipUtil.UnzipFile(filename, HwzPassword, patchFilename, _patchFileName);
                        
                        Telririx.Unit.Library.Edd updateEdd = new Telririx.Unit.Library.Edd();
                        updateEdd.LoadFromFile(_patchFileName);

                        Telririx.Unit.Library.EditionID editionID = new Telririx.Unit.Library.EditionID(updateEdd.EditionID);

                        if (!editionID.IsValid)
                        {
                            throw new Exception("Update contains a badly formatted editionID");
                        }

                        // The first archive whose manifest lists the current edition ID wins, and
                        // the loop stops there.
                        if ((updateEdd.PatchableEditions != null)
                            && (updateEdd.PatchableEditions.Contains(currentEditionID.ID)))
                        {
                            // we have an appropriate update
                            updateArchive = filename;
                            updateRBS = updateEdd.RemoteBits;
                            _piecesExe = updateEdd.RemotePieces;
                            // The patch file is kept for the installer, which Install hands it to.
                            break;
                        }
                        // Manifests that do not match are removed so no temp files are left
                        // behind.
                        File.Delete(_patchFileName);

                    }
                    catch (Exception ex)
                    {
                        this.UpdateProgress(ex.Message, null);
                    }
                }

                // Reached when every archive failed or none matched.
                if (string.IsNullOrEmpty(updateArchive))
                {
                    throw new Exception("No appropriate updates found");
                }
            }
            catch (Exception ex)
            {
                this.UpdateProgress(null, ex.Message);
                this.stage = Stage.NoAppropriateUpdatesFound;
                return;
            }

            // ok, we have a good update archive - hook on the notifications
            Telririx.Unit.Library.ZipUtil.UnZipProgress += new EventHandler(ZipUtil_UnZipProgress);

            try
            {
                // The whole archive is unpacked into the downloads folder under the current
                // directory.
                this.UpdateProgress("Processing " + updateArchive + " ... Please wait", null);

                // Unzip the file
                ZipUtil.UnZipFiles(updateArchive, _destinationFolder, HwzPassword, false);

                // For "D:\abc.hwz" this gives "<current dir>\downloads\abc", the working directory
                // for RemoteBits.
                archiveDirectory = Path.Combine(_destinationFolder, Path.GetFileNameWithoutExtension(updateArchive));

                // Install it
                int resultCode = 0;
                            
                // Clears any Set left over from an earlier run, so WaitOne below waits for this
                // process.
                signalEvent.Reset();

                // Main Install part
                using (Process proc = new Process())
                {
                    proc.StartInfo.FileName = updateRBS;
                    proc.StartInfo.WorkingDirectory = archiveDirectory;
                    proc.StartInfo.Arguments = @"-mode=local -show=yes";

                    // Tell it to launch maximised
                    proc.StartInfo.WindowStyle = ProcessWindowStyle.Maximized;

                    // Without this, Exited never fires and WaitOne would block the worker for
                    // good.
                    proc.EnableRaisingEvents = true;
                    proc.Exited += proc_Exited;

                    // Start it off
                    proc.Start();

                    // wait for it to come back
                    this.signalEvent.WaitOne();

                    // remove the event handler - don't need to know now we've got control back
                    proc.Exited -= proc_Exited;

                    // Read inside the using block, while the Process object is still valid.
                    resultCode = proc.ExitCode;
                }

                // A positive exit code counts as success: 1 gives DownloadedOk, while 0 or a
                // negative code gives DownloadFailed.
                if (resultCode > 0)
                {
                    this.stage = Stage.DownloadedOk;
                }
                else
                {
                    this.stage = Stage.DownloadFailed;
                }
            }
            catch (Exception ex)
            {
                // Covers failures to unpack or to start the process; Next then restarts the
                // search.
                this.stage = Stage.DownloadFailed;
                this.UpdateProgress(ex.Message, null);
            }


            // remove the update event handler
            Telririx.Unit.Library.ZipUtil.UnZipProgress -= new EventHandler(ZipUtil_UnZipProgress);
        }

        /// <summary>
        /// Raised by the static ZipUtil while it unpacks on the worker thread; UpdateProgress moves
        /// the text onto the UI thread.
        /// </summary>
        void ZipUtil_UnZipProgress(object sender, EventArgs e)
        {
            string progressMessage = string.Format("{0} Files Remaining - Processing File: {1} - Bytes Read: {2}", 
                ZipUtil.UnZipCount,
                ZipUtil.UnZipFileName,
                ZipUtil.UnZipLength
            );

            this.UpdateProgress (null, progressMessage);
        }

        /// <summary>
        /// Next from here moves to Install.
        /// </summary>
        private void DownloadedOK()
        {
            this.UpdateProgress("Downloaded Ok ... Press Next to Install", string.Empty);
            buttonNext.Enabled = true;
        }

        /// <summary>
        /// Next from here returns to LookingForUpdates and scans the drives again.
        /// </summary>
        private void DownloadFailed()
        {
            this.UpdateProgress("Download failed ... Press Next to try again", null);
            buttonNext.Enabled = true;
        }

        // Install the update
        private void Install()
        {
            // Runs on the UI thread, so the form stays unresponsive while the installer runs;
            // Update() paints this prompt first.
            this.UpdateProgress("Installing ... please wait", string.Empty);
            buttonNext.Enabled = false;
            this.Update();

            try
            {
                int resultCode = 0;

                signalEvent.Reset();

                // Main Install part
                using (Process proc = new Process())
                {
                    string path = Environment.CurrentDirectory;
                    // Cuts the current directory at its last backslash: "C:\App\bin" gives
                    // "C:\App". A path with no backslash makes Substring throw, which the catch
                    // below reports.
                    string parent = path.Substring(0, path.LastIndexOf('\\'));

                    proc.StartInfo.FileName = Path.Combine(archiveDirectory,_piecesExe);
                    proc.StartInfo.WorkingDirectory = parent;

                    // Passes the manifest kept from the scan to the installer.
                    proc.StartInfo.Arguments = @"-localConfig="+_patchFileName;

                    // Tell it to launch maximised
                    proc.StartInfo.WindowStyle = ProcessWindowStyle.Maximized;

                    proc.EnableRaisingEvents = true;
                    proc.Exited += proc_Exited;

                    // Start it off
                    proc.Start();

                    // wait for it to come back
                    this.signalEvent.WaitOne();

                    // remove the event handler - don't need to know now we've got control back
                    proc.Exited -= proc_Exited;

                    // delete the patch file - we won't need it again!
                    File.Delete(_patchFileName);

                    resultCode = proc.ExitCode;
                }
            }
            catch (Exception ex)
            {
                // The failure reason goes on the progress line, under the "Install Failed" prompt.
                this.UpdateProgress("Install Failed", ex.Message);
            }

            this.stage = Stage.InstallFailed;
            this.DoStage();
        }

        /// <summary>
        /// Next from here raises Finished instead of restarting.
        /// </summary>
        private void InstallFailed()
        {
            this.UpdateProgress("Install failed ... Press Next to finish", null);
            buttonNext.Enabled = true;
        }

        /// <summary>
        /// Available at any stage, including while the worker or an external process is running.
        /// </summary>
        private void buttonReturn_Click(object sender, EventArgs e)
        {
            this.controller.ChangeView("Menu", null);
        }

        private IContainer components = null;

        /// <summary>
        /// Disposes designer-created components along with the control.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// The bottom header panel holds the title and Return; the main panel above it holds the
        /// prompt and progress labels and Next.
        /// </summary>
        private void InitializeComponent()
        {
            this.panelHeader = new System.Windows.Forms.Panel();
            this.buttonReturn = new System.Windows.Forms.Button();
            this.labelTitle = new System.Windows.Forms.Label();
            this.panelMain = new System.Windows.Forms.Panel();
            this.buttonNext = new System.Windows.Forms.Button();
            this.labelProgress = new System.Windows.Forms.Label();
            this.labelPrompt = new System.Windows.Forms.Label();
            this.panelHeader.SuspendLayout();
            this.panelMain.SuspendLayout();
            this.SuspendLayout();
            // 
            // panelHeader
            // 
            this.panelHeader.BackColor = System.Drawing.Color.SlateGray;
            this.panelHeader.Controls.Add(this.buttonReturn);
            this.panelHeader.Controls.Add(this.labelTitle);
            this.panelHeader.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panelHeader.Location = new System.Drawing.Point(0, 489);
            this.panelHeader.Name = "panelHeader";
            this.panelHeader.Size = new System.Drawing.Size(700, 110);
            this.panelHeader.TabIndex = 38;
            // 
            // buttonReturn
            // 
            this.buttonReturn.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonReturn.BackColor = System.Drawing.SystemColors.Control;
            this.buttonReturn.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.buttonReturn.Location = new System.Drawing.Point(530, 15);
            this.buttonReturn.Name = "buttonReturn";
            this.buttonReturn.Size = new System.Drawing.Size(150, 80);
            this.buttonReturn.TabIndex = 14;
            this.buttonReturn.Text = "Return";
            this.buttonReturn.UseVisualStyleBackColor = false;
            this.buttonReturn.Click += new System.EventHandler(this.buttonReturn_Click);
            // 
            // labelTitle
            // 
            this.labelTitle.AutoSize = true;
            this.labelTitle.Font = new System.Drawing.Font("Tahoma", 14.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelTitle.ForeColor = System.Drawing.Color.White;
            this.labelTitle.Location = new System.Drawing.Point(20, 41);
            this.labelTitle.Name = "labelTitle";
            this.labelTitle.Size = new System.Drawing.Size(77, 23);
            this.labelTitle.TabIndex = 2;
            this.labelTitle.Text = "{Title}";
            this.labelTitle.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // panelMain
            // 
            this.panelMain.Controls.Add(this.buttonNext);
            this.panelMain.Controls.Add(this.labelProgress);
            this.panelMain.Controls.Add(this.labelPrompt);
            this.panelMain.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panelMain.Location = new System.Drawing.Point(0, 49);
            this.panelMain.Name = "panelMain";
            this.panelMain.Size = new System.Drawing.Size(700, 440);
            this.panelMain.TabIndex = 39;
            // 
            // buttonNext
            // 
            this.buttonNext.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonNext.Location = new System.Drawing.Point(530, 343);
            this.buttonNext.Name = "buttonNext";
            this.buttonNext.Size = new System.Drawing.Size(150, 80);
            this.buttonNext.TabIndex = 38;
            this.buttonNext.Text = "Next";
            this.buttonNext.UseVisualStyleBackColor = true;
            this.buttonNext.Click += new System.EventHandler(this.buttonNext_Click);
            // 
            // labelProgress
            // 
            this.labelProgress.AutoSize = true;
            this.labelProgress.Font = new System.Drawing.Font("Tahoma", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelProgress.Location = new System.Drawing.Point(21, 66);
            this.labelProgress.Name = "labelProgress";
            this.labelProgress.Size = new System.Drawing.Size(110, 16);
            this.labelProgress.TabIndex = 37;
            this.labelProgress.Text = "{labelProgress}";
            // 
            // labelPrompt
            // 
            this.labelPrompt.AutoSize = true;
            this.labelPrompt.Font = new System.Drawing.Font("Tahoma", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelPrompt.Location = new System.Drawing.Point(21, 17);
            this.labelPrompt.Name = "labelPrompt";
            this.labelPrompt.Size = new System.Drawing.Size(99, 16);
            this.labelPrompt.TabIndex = 35;
            this.labelPrompt.Text = "{labelPrompt}";
            // 
            // SoftwareUpdateOld
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.panelMain);
            this.Controls.Add(this.panelHeader);
            this.Name = "UCSoftwareUpdate";
            this.Size = new System.Drawing.Size(700, 599);
            this.panelHeader.ResumeLayout(false);
            this.panelHeader.PerformLayout();
            this.panelMain.ResumeLayout(false);
            this.panelMain.PerformLayout();
            this.ResumeLayout(false);
        }

        #endregion

        /// <summary>
        /// Created in InitializeComponent and used throughout the stage handlers.
        /// </summary>
        private System.Windows.Forms.Panel panelHeader;
        private System.Windows.Forms.Button buttonReturn;
        private System.Windows.Forms.Label labelTitle;
        private System.Windows.Forms.Panel panelMain;
        private System.Windows.Forms.Button buttonNext;
        private System.Windows.Forms.Label labelProgress;
        private System.Windows.Forms.Label labelPrompt;
    }
}
