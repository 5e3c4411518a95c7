/*
 * Shows a named colour on the cabinet's Lamp1 red, green and blue outputs. The colour is
 * configured separately for the play and attract states, and "Cycle" steps through six colours on
 * a one-shot timer. Start reads the four settings once, switches the lighting ranks on when either
 * state has lighting, and applies the play scheme. SetInPlay and SetInAttract switch between the
 * cached schemes, and Stop turns everything off. Called before Start, the setters see null colours
 * and turn the lamp off.
 */
using System.Timers;

using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Shell
{
    public class LightingController : ILightingController
    {
        private readonly IShell shell;

        private bool running = false;

        /// <summary>
        /// Cycle order. The index is shared by both states, so switching state carries on from the
        /// current colour.
        /// </summary>
        string[] cycleColours = { "Red", "Yellow", "Green", "Turquoise", "Blue", "Violet" };
        int cycleColoursIndex = 0;

        private Timer tickTimer;

        string inPlayCabinetColour;
        string inAttractCabinetColour;

        /// <summary>
        /// Used as the timer interval in milliseconds when that state's colour is "Cycle".
        /// </summary>
        int inPlayCycleSpeed;
        int inAttractCycleSpeed;


        public LightingController(IShell shell)
        {
            this.shell = shell;

            tickTimer = new Timer();
            tickTimer.AutoReset = false;
            tickTimer.Elapsed += new ElapsedEventHandler(tickTimer_Elapsed);
        }

        public bool Running
        {
            get { return running; }
        }

        /// <summary>
        /// Returns at once if already running, so changed settings take effect only after Stop and
        /// then Start.
        /// </summary>
        public void Start()
        {
            if (running) return;


            running = true;

            inPlayCabinetColour = shell.Settings.Get("InPlayLighting", "None");
            inAttractCabinetColour = shell.Settings.Get("InAttractLighting", "None");
            inPlayCycleSpeed = shell.Settings.Get("InPlayCycleSpeed", 0);
            inAttractCycleSpeed = shell.Settings.Get("InAttractCycleSpeed", 0);

            // Example: InPlayLighting "None" with InAttractLighting "Cycle" switches the ranks on,
            // yet the lamp stays off until SetInAttract, because "None" falls to the off branch.
            if (inPlayCabinetColour != "None" || inAttractCabinetColour != "None")
            {
                shell.IO.SetOutputState(LightingRank.LightingRanks, 0x07);

                SetInPlayLighting();
            }
            else
            {
                shell.IO.SetOutputState(LightingRank.LightingRanks, 0x00);

                shell.IO.SetOutputState(CabinetConfigurationEnumeration.CabinetOutputsEnum.Lamp1Red, 0x00);
                shell.IO.SetOutputState(CabinetConfigurationEnumeration.CabinetOutputsEnum.Lamp1Green, 0x00);
                shell.IO.SetOutputState(CabinetConfigurationEnumeration.CabinetOutputsEnum.Lamp1Blue, 0x00);
            }
        }

        /// <summary>
        /// Always turns the outputs off and stops the timer, even when not running.
        /// </summary>
        public void Stop()
        {
            tickTimer.Stop();

            shell.IO.SetOutputState(LightingRank.LightingRanks, 0x00);

            shell.IO.SetOutputState(CabinetConfigurationEnumeration.CabinetOutputsEnum.Lamp1Red, 0x00);
            shell.IO.SetOutputState(CabinetConfigurationEnumeration.CabinetOutputsEnum.Lamp1Green, 0x00);
            shell.IO.SetOutputState(CabinetConfigurationEnumeration.CabinetOutputsEnum.Lamp1Blue, 0x00);

            if (running)
            {
                running = false;            }
        }

        public void SetInPlay()
        {
            SetInPlayLighting();
        }

        public void SetInAttract()
        {
            SetInAttractLighting();
        }

        /// <summary>
        /// The timer is stopped first so that a cycle from the other state does not keep changing
        /// the colour.
        /// </summary>
        private void SetInPlayLighting()
        {
            tickTimer.Stop();

            if (inPlayCabinetColour == "Cycle")
            {
                SetLightingColour(cycleColours[cycleColoursIndex]);

                tickTimer.Interval = inPlayCycleSpeed;
                tickTimer.Start();
            }
            else
            {
                SetLightingColour(inPlayCabinetColour);
            }
        }

        private void SetInAttractLighting()
        {

            tickTimer.Stop();

            if (inAttractCabinetColour == "Cycle")
            {
                SetLightingColour(cycleColours[cycleColoursIndex]);

                tickTimer.Interval = inAttractCycleSpeed;
                tickTimer.Start();
            }
            else
            {
                SetLightingColour(inAttractCabinetColour);
            } 
        }

        /// <summary>
        /// Each colour is a mix of the three channels, where 0x07 is on and 0x00 is off. Any
        /// unknown name, including "None", turns all three off.
        /// </summary>
        private void SetLightingColour(string colour)
        {
            switch (colour)
            {
                case "Red":
                    shell.IO.SetOutputState(CabinetConfigurationEnumeration.CabinetOutputsEnum.Lamp1Red, 0x07);
                    shell.IO.SetOutputState(CabinetConfigurationEnumeration.CabinetOutputsEnum.Lamp1Green, 0x00);
                    shell.IO.SetOutputState(CabinetConfigurationEnumeration.CabinetOutputsEnum.Lamp1Blue, 0x00);
                    break;
                case "Yellow":
                    shell.IO.SetOutputState(CabinetConfigurationEnumeration.CabinetOutputsEnum.Lamp1Red, 0x07);
                    shell.IO.SetOutputState(CabinetConfigurationEnumeration.CabinetOutputsEnum.Lamp1Green, 0x07);
                    shell.IO.SetOutputState(CabinetConfigurationEnumeration.CabinetOutputsEnum.Lamp1Blue, 0x00);
                    break;
                case "Green":
                    shell.IO.SetOutputState(CabinetConfigurationEnumeration.CabinetOutputsEnum.Lamp1Red, 0x00);
                    shell.IO.SetOutputState(CabinetConfigurationEnumeration.CabinetOutputsEnum.Lamp1Green, 0x07);
                    shell.IO.SetOutputState(CabinetConfigurationEnumeration.CabinetOutputsEnum.Lamp1Blue, 0x00);
                    break;
                case "Turquoise":
                    shell.IO.SetOutputState(CabinetConfigurationEnumeration.CabinetOutputsEnum.Lamp1Red, 0x00);
                    shell.IO.SetOutputState(CabinetConfigurationEnumeration.CabinetOutputsEnum.Lamp1Green, 0x07);
                    shell.IO.SetOutputState(CabinetConfigurationEnumeration.CabinetOutputsEnum.Lamp1Blue, 0x07);
                    break;
                case "Blue":
                    shell.IO.SetOutputState(CabinetConfigurationEnumeration.CabinetOutputsEnum.Lamp1Red, 0x00);
                    shell.IO.SetOutputState(CabinetConfigurationEnumeration.CabinetOutputsEnum.Lamp1Green, 0x00);
                    shell.IO.SetOutputState(CabinetConfigurationEnumeration.CabinetOutputsEnum.Lamp1Blue, 0x07);
                    break;
                case "Violet":
                    shell.IO.SetOutputState(CabinetConfigurationEnumeration.CabinetOutputsEnum.Lamp1Red, 0x07);
                    shell.IO.SetOutputState(CabinetConfigurationEnumeration.CabinetOutputsEnum.Lamp1Green, 0x00);
                    shell.IO.SetOutputState(CabinetConfigurationEnumeration.CabinetOutputsEnum.Lamp1Blue, 0x07);
                    break;
                case "White":
                    shell.IO.SetOutputState(CabinetConfigurationEnumeration.CabinetOutputsEnum.Lamp1Red, 0x07);
                    shell.IO.SetOutputState(CabinetConfigurationEnumeration.CabinetOutputsEnum.Lamp1Green, 0x07);
                    shell.IO.SetOutputState(CabinetConfigurationEnumeration.CabinetOutputsEnum.Lamp1Blue, 0x07);
                    break;
                default: // return to normal
                    shell.IO.SetOutputState(CabinetConfigurationEnumeration.CabinetOutputsEnum.Lamp1Red, 0x00);
                    shell.IO.SetOutputState(CabinetConfigurationEnumeration.CabinetOutputsEnum.Lamp1Green, 0x00);
                    shell.IO.SetOutputState(CabinetConfigurationEnumeration.CabinetOutputsEnum.Lamp1Blue, 0x00);
                    break;
            }
        }

        /// <summary>
        /// Advances and wraps the shared index, so after Violet (5) comes Red (0). The timer is
        /// re-armed with the interval last set by the active state.
        /// </summary>
        void tickTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (++cycleColoursIndex >= cycleColours.Length) cycleColoursIndex = 0; 

            SetLightingColour(cycleColours[cycleColoursIndex]);

            tickTimer.Start();
        }

    }
}
