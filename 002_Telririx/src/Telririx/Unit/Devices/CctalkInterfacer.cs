/*
 * Wraps a native ccTalk bus handle as an Interfacer device, driven by repeated Pump calls.
 * Initialize takes the bus address from the configuration object and sets Stopped, and Start moves
 * to Starting. Pump then runs a timed state machine. In Starting it waits for any parent to become
 * functional, calls cctalk_setup with fixed serial settings and retries failures every 2 s until
 * the tenth, which is Fatal. On success it steps through Opened, Initializing and Initialized on
 * later pumps, and reaches Idle only after Enable. GetBus hands out the handle that setup filled
 * in.
 */
using System;
using System.Runtime.InteropServices;

namespace Telririx.Unit.Devices
{    
    public class CctalkInterfacer : Interfacer, Telririx.Unit.Shell.Interfaces.ICctalkInterfacer
    {
        #region imported Cctalk.dll functions
        /// <summary>
        /// The native call writes the opened handle into bus through the ref argument; a nonzero
        /// return is treated as an error code.
        /// </summary>
        [DllImport("cctalk.dll")]
        private static extern int cctalk_setup(ref IntPtr bus, string cctalk_dev, int port, int databits
            , int parity, int stopbits, uint timeout, uint retries);
        #endregion

        string address;
        /// <summary>
        /// Stays IntPtr.Zero until cctalk_setup succeeds, so GetBus returns zero before then.
        /// </summary>
        IntPtr bus = IntPtr.Zero;
        bool enabled;
        /// <summary>
        /// Environment.TickCount deadline; Pump does no work until the current tick reaches it.
        /// </summary>
        int nextTick;
        /// <summary>
        /// Counts failed cctalk_setup calls since the last Start.
        /// </summary>
        int tries;

        public IntPtr GetBus()
        {
            return bus;
        }

        public override void Initialize(int id, Telririx.Unit.Shell.Interfaces.DeviceType type, Telririx.Unit.Shell.Interfaces.DeviceModel model, string name, Telririx.Unit.Shell.Interfaces.IDevice parentDevice, object configuration)
        {
            base.Initialize(id, type, model, name, parentDevice, configuration);
            // A configuration that is not a string makes this cast throw; a null configuration
            // leaves address null.
            this.address = (string)configuration;
            UpdateStatus(Telririx.Unit.Shell.Interfaces.DeviceStatus.Stopped, String.Empty);
        }
        
        public override void Dispose()
        {
            
        }

        /// <summary>
        /// Functional in Idle or Active, while IsUsable below accepts only Idle.
        /// </summary>
        public override bool IsFunctional()
        {
            switch (Status)
            {
                case Telririx.Unit.Shell.Interfaces.DeviceStatus.Idle:
                case Telririx.Unit.Shell.Interfaces.DeviceStatus.Active:
                    return true;
                default:
                    return false;
            }
        }

        public override bool IsUsable()
        {
            return Status == Telririx.Unit.Shell.Interfaces.DeviceStatus.Idle;
        }

        /// <summary>
        /// Acts only from Stopped. It resets the retry count and sets nextTick to now, so the next
        /// Pump attempts setup at once.
        /// </summary>
        public override void Start()
        {
            if (Status == Telririx.Unit.Shell.Interfaces.DeviceStatus.Stopped)
            {
                tries = 0;
                nextTick = Environment.TickCount;
                UpdateStatus(Telririx.Unit.Shell.Interfaces.DeviceStatus.Starting, String.Empty);
            }
        }

        public override void Stop()
        {
            if (Status != Telririx.Unit.Shell.Interfaces.DeviceStatus.Stopped)
            {
                UpdateStatus(Telririx.Unit.Shell.Interfaces.DeviceStatus.Stopping, String.Empty);
            }
        }

        /// <summary>
        /// The flag is never cleared here; it only lets Initialized advance to Idle.
        /// </summary>
        public override void Enable()
        {
            enabled = true;
        }
       
        public override void Pump()
        {
            // TickCount wraps about every 24.9 days, so the difference is compared rather than the
            // raw values.
            if (unchecked(Environment.TickCount - nextTick) >= 0)
            {
                // Default wait of 10 s before the next pass; cases that must progress sooner
                // overwrite nextTick below.
                nextTick = Environment.TickCount + 10000;
                switch (Status)
                {
                    case Telririx.Unit.Shell.Interfaces.DeviceStatus.Idle:                       
                        break;
                    // While Stopped, the state is rechecked every second.
                    case Telririx.Unit.Shell.Interfaces.DeviceStatus.Stopped:
                        nextTick = Environment.TickCount + 1000;
                        break;
                    case Telririx.Unit.Shell.Interfaces.DeviceStatus.Starting:
                        // A device with no parent counts as ready to open.
                        if (ParentDevice == null || ParentDevice.IsFunctional())
                        {
                            try
                            {
                                int status = 0;
                                // Fixed settings: 9600 baud, 8 data bits, parity value 0, one stop
                                // bit, timeout 25 and 3 retries.
                                if ((status = cctalk_setup(ref bus, address, 9600, 8, 0, 1, 25, 3)) != 0)
                                {
                                    // Failures 1 to 9 each schedule a retry 2 s later; the tenth
                                    // goes Fatal with the code in hex, for example status 255
                                    // gives "Error 0xFF".
                                    if (++tries >= 10)
                                    {
                                        UpdateStatus(Telririx.Unit.Shell.Interfaces.DeviceStatus.Fatal, String.Format("Error 0x{0:X}", status));
                                    }
                                    else
                                    {
                                        nextTick = Environment.TickCount + 2000;
                                    }
                                }
                                else
                                {
                                    // On success the version is set to "1.0", and nextTick is set
                                    // to now so that Opened is handled on the very next pump.
                                    this.Version = "1.0";
                                    UpdateStatus(Telririx.Unit.Shell.Interfaces.DeviceStatus.Opened, String.Empty);
                                    nextTick = Environment.TickCount;
                                }
                            }
                            catch (Exception ex)
                            {
                                // Exceptions also go Fatal, for example a DllNotFoundException
                                // when cctalk.dll cannot be loaded.
                                UpdateStatus(Telririx.Unit.Shell.Interfaces.DeviceStatus.Fatal, ex.Message);
                            }
                        }
                        else
                        {
                            // Waiting on the parent is rechecked every 500 ms and does not count
                            // as a failed try.
                            nextTick = Environment.TickCount + 500;
                        }
                        break;
                    case Telririx.Unit.Shell.Interfaces.DeviceStatus.Opened:
                        // Opened and Initializing each advance on the next pump because nextTick
                        // is reset to now.
                        UpdateStatus(Telririx.Unit.Shell.Interfaces.DeviceStatus.Initializing, String.Empty);
                        nextTick = Environment.TickCount;
                        break;
                    case Telririx.Unit.Shell.Interfaces.DeviceStatus.Initializing:
                        UpdateStatus(Telririx.Unit.Shell.Interfaces.DeviceStatus.Initialized, String.Empty);
                        nextTick = Environment.TickCount;
                        break;
                    // nextTick keeps the 10 s default here, so Idle can follow a call to Enable by
                    // up to 10 s.
                    case Telririx.Unit.Shell.Interfaces.DeviceStatus.Initialized:
                        // The bus stays Initialized until Enable has been called.
                        if (enabled)
                        {
                            UpdateStatus(Telririx.Unit.Shell.Interfaces.DeviceStatus.Idle, String.Empty);
                        }
                        break;
                    default:
                        break;
                }
            }           
        }

    }
}
