/*
 * Runs attract mode on a 0.3 second one-shot tick. While no attract player process is held, each
 * tick adds up elapsed time, and once the current menu's configured gap has passed it launches, or
 * attaches to, an external player for the next attract item, cycling through the items. Every tick
 * also sweeps a single lit lamp back and forth across the cabinet's mapped outputs. Start caches
 * the item and lamp counts and arms the timer, so it must come first. Stop asks the player to
 * close and raises AttractModeStopped, and the player's Exited handler clears the process so a
 * later tick can launch the next one.
 */
using System;
using System.Diagnostics;
using System.IO;

using System.Timers;

using CabinetConfigurationEnumeration;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Shell
{
    public class AttractMode : IAttractMode 
    {
        #region -- Declarations ---------------------------------------------------------

        private readonly IShell shell;

        /// <summary>
        /// The attached or launched player process. While it is non-null, no new launch happens and
        /// the gap between attracts is not counted.
        /// </summary>
        private Process process;
        private string processName;
        private ProcessWindowStyle windowStyle;

        private bool running = false;

        /// <summary>
        /// A one-shot timer that the tick handler re-arms only after it finishes, so ticks never
        /// overlap each other.
        /// </summary>
        private Timer tickTimer;

        /// <summary>
        /// Counted in timer intervals. Start sets it to Int32.MaxValue so the first tick launches
        /// at once, and it goes back to 0 after each launch and when the player exits.
        /// </summary>
        private double millisecondsElapsedSinceLastAttract;

        private int numOfAttractItems;
        /// <summary>
        /// Wraps to 0 when it reaches the item count. Start does not reset it, so the rotation
        /// resumes where it left off.
        /// </summary>
        private int currentAttractItemIndex;

        private int numOfLamps;
        /// <summary>
        /// Index into OutputMappings, meaning a list position, not an output number. It bounces
        /// between 0 and numOfLamps - 1.
        /// </summary>
        private int currentLampIndex;
        /// <summary>
        /// +1 sweeps up the list and -1 sweeps down it. It flips at each end.
        /// </summary>
        private int lampDirection;

        #endregion

        #region -- Events ---------------------------------------------------------------

        /// <summary>
        /// Raised by Stop only when the mode changes from running to stopped.
        /// </summary>
        public event EventHandler AttractModeStopped;

        #endregion

        #region -- Constructors ---------------------------------------------------------

        public AttractMode(IShell shell)
        {
            this.shell = shell;

            // Used both to find an existing process by name (without its extension) and as the
            // file to start.
            processName = "Telririx.Unit.Attract.exe";

            windowStyle = ProcessWindowStyle.Normal;

            tickTimer = new Timer();
            tickTimer.AutoReset = false;
            tickTimer.Interval = 300; // 0.3sec
            tickTimer.Elapsed += new ElapsedEventHandler(tickTimer_Elapsed);

            lampDirection = +1;
        }

        #endregion

        #region -- Public Methods -------------------------------------------------------

        public bool Running
        {
            get { return running; }
        }

        /// <summary>
        /// Does nothing if already running or if the current menu has no attract configuration.
        /// Counts are read once here, so menu or cabinet changes take effect only on the next
        /// Start.
        /// </summary>
        public void Start()
        {
            System.Diagnostics.Trace.WriteLine("Start", "AttractMode");

            if (running) {
                System.Diagnostics.Trace.WriteLine("attract already running");
                return;
            }

            if (shell.MenuManager.CurrentMenu.AttractConfiguration == null) {
                System.Diagnostics.Trace.WriteLine("no attract configuration found");
                return;
            }

            // cache values
            numOfAttractItems = shell.MenuManager.CurrentMenu.AttractConfiguration.AttractItems.Count;
            numOfLamps = shell.Cabinet.OutputMappings != null ? shell.Cabinet.OutputMappings.Count : 0;

            running = true;
            // Guarantees the first tick passes the threshold, provided SecondsBetweenAttracts *
            // 1000 does not exceed Int32.MaxValue.
            millisecondsElapsedSinceLastAttract = Int32.MaxValue;
            tickTimer.Start();
        }

        /// <summary>
        /// The timer is always stopped, but the event fires only if the mode was running.
        /// CloseMainWindow only asks the player to exit, and the process field is cleared later by
        /// process_Exited.
        /// </summary>
        public void Stop()
        {
            tickTimer.Stop();

            if (process != null)
            {
                /* Close the main window of the associated process. This allows the
                   process to terminate normally. The system sends a WM_CLOSE message
                   to the main window of the associated process. */
                   
                    process.CloseMainWindow();
                   
                    /* the exited event will be fired when  the process terminates; remove the process
                     * to allow other attracts to launch */

            }

            if (running) {
                running = false;
                if (AttractModeStopped != null) AttractModeStopped(this, EventArgs.Empty);
            }
        }

        #endregion

        #region -- Launching ------------------------------------------------------------

        /// <summary>
        /// Returns false when a process is already held. An already-running player is attached in
        /// preference to starting a new one, in which case the new arguments are not applied.
        /// </summary>
        private bool Launch(string fileName, string workingDirectory, string args)
        {
            bool ret = false;

            if (process == null)
            {
                if (AttachProcess(processName))
                {
                    ret = true;
                }
                else if (workingDirectory !=null && fileName != null)
                {
                    // try to launch
                    if (LaunchProcess(fileName, workingDirectory, args) >= 0)
                    {
                        ret = true;
                    }                    
                }
            }

            return (ret);
        }

        /// <summary>
        /// Reads ExitCode before Close because Close releases the process handle. Resetting the
        /// counter to 0 makes the next attract wait a full gap after the player ends. A positive
        /// exit code stops attract mode, while zero or a negative code lets it carry on.
        /// </summary>
        private void process_Exited(object sender, EventArgs e)
        {
            int exitCode = process.ExitCode;
            process.Close();
            process = null;
            millisecondsElapsedSinceLastAttract = 0;

            if (exitCode > 0) Stop();
        }

        /// <summary>
        /// Takes the first process with a matching name. Any exception is treated as no match.
        /// </summary>
        private bool AttachProcess(string processName)
        {
            bool ret = false;
            try
            {
                Process[] processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(processName));
                if (processes.Length > 0)
                {
                    process = processes[0];
                    process.EnableRaisingEvents = true;
                    process.Exited += new EventHandler(process_Exited);
                    ret = true;
                }
            }
            catch (Exception)
            {
                // ignore failures
            }

            return (ret);
        }

        /// <summary>
        /// Returns 0 when the process starts and -1 on any failure. On failure the process field is
        /// cleared so a later tick can try again.
        /// </summary>
        private int LaunchProcess(string fileName, string workingDirectory, string args)
        {
            int ret = -1;

            try
            {
                process = new Process();
                process.StartInfo.FileName = fileName;
                process.StartInfo.WorkingDirectory = workingDirectory;
                process.StartInfo.Arguments = args;
                process.StartInfo.WindowStyle = windowStyle;
                process.EnableRaisingEvents = true;
                process.Exited += new EventHandler(process_Exited);
                process.OutputDataReceived += new DataReceivedEventHandler(process_OutputDataReceived);

                process.Start();
                ret = 0;
            }
            catch (Exception)
            {
                // ignore failure
                process.Close();
                process = null;
            }

            return (ret);
        }

        /// <summary>
        /// Terminates the player at once. The Exited handler then clears the process field and
        /// resets the gap.
        /// </summary>
        public void Kill()
        {
            if (process != null)
            {
                process.Kill();
            }
        }

        private void process_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
        }


        #endregion

        #region -- Event Handlers -------------------------------------------------------

        /// <summary>
        /// Example: with SecondsBetweenAttracts = 30 the threshold is 30000 ms, reached after 100
        /// ticks of 300 ms. The lamp sweep runs every tick, even while a player is running.
        /// </summary>
        void tickTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (process == null) {
                millisecondsElapsedSinceLastAttract += tickTimer.Interval;
                if (millisecondsElapsedSinceLastAttract >= shell.MenuManager.CurrentMenu.AttractConfiguration.SecondsBetweenAttracts * 1000) {
                    StartNextAttract();
                    millisecondsElapsedSinceLastAttract = 0;
                }
            }

            ShowNextLamp();

            tickTimer.Start();
        }

        /// <summary>
        /// Any exception is swallowed so the tick loop keeps running.
        /// </summary>
        private void StartNextAttract()
        {
            try
            {
                if (numOfAttractItems <= 0)
                {
                    System.Diagnostics.Trace.WriteLine("no attract items found");
                    return;
                }

                if (currentAttractItemIndex >= numOfAttractItems) currentAttractItemIndex = 0;

                // The index advances before the URL and file are checked, so a missing or invalid
                // item is skipped and the next tick that launches tries the following item.
                string url = shell.MenuManager.CurrentMenu.AttractConfiguration.AttractItems[currentAttractItemIndex++].Url;
                if (url == null) {
                    System.Diagnostics.Trace.WriteLine("No attract found");
                    return;
                }

                // The item URL is resolved against the current resource root, and GetFullPath
                // normalises any relative parts.
                string fileName = Path.GetFullPath(Path.Combine(shell.MenuManager.CurrentResourceRoot, url));
                if (fileName == null) {
                    System.Diagnostics.Trace.WriteLine("No attract found");
                    return;
                }
                if (!File.Exists(fileName)) {
                    System.Diagnostics.Trace.WriteLine("attract not found - " + fileName);
                    return;
                }

                System.Diagnostics.Trace.WriteLine("attract starting - " + fileName);

                string options = "-mode=top -loop=false";
                // The file path is quoted so paths with spaces arrive as one argument.
                string args = string.Format("-filename=\"{0}\" {1}", fileName, options);

                Launch(processName, Environment.CurrentDirectory, args);
            }
            catch(Exception)
            {

            }
        }

        /// <summary>
        /// Lights exactly the lamp at currentLampIndex and turns every other mapped lamp off.
        /// Example with 3 lamps: the lit positions over successive ticks are 0, 1, 2, 2, 1, 0, 0,
        /// 1, because the end lamp is shown again on the tick after the bounce.
        /// </summary>
        private void ShowNextLamp()
        {
            // Full description of lights in cabinet: LightingRanks
            //  * 4 lights on coin door (8 - 15)
            //  * 8 lights on take note panel (16 - 23)
            //  * 1 large lamp (24 - 26 colour control)

            if (numOfLamps <= 0)
            {
                return;
            }

            for (int i = 0; i < numOfLamps; i++)
            {
                short lightIndex = (short)(shell.Cabinet.OutputMappings[i].MappedOutputNumber);

                // Outputs numbered 16 or above are left untouched, but they still take a step in
                // the sweep. On that tick no lamp in the range is lit.
                if (lightIndex >= 16){ // not a valid mapping for InputState class
                    // these lights are skipped
                }
                else
                {
                    // on the coin door
                    if (i == currentLampIndex)
                    {
                        shell.IO.SetOutputState(lightIndex, (byte)OutputStates.OutputState.On2);
                    }
                    else
                    {
                        shell.IO.SetOutputState(lightIndex, (byte)OutputStates.OutputState.Off);
                    }
                }                   
            }

            if (lampDirection > 0)
            {
                currentLampIndex += 1;
                // Overshooting the end reverses direction and steps back, so the index stays in
                // range.
                if (currentLampIndex >= numOfLamps)
                {
                    lampDirection = -1;
                    currentLampIndex -= 1;
                }
            }
            else
            {
                currentLampIndex -= 1;
                if (currentLampIndex < 0)
                {
                    lampDirection = +1;
                    currentLampIndex += 1;
                }
            }
        }


        #endregion

    }
}
