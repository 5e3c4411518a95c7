/*
 * Exposes the counters of a parent Paylink device as a meter and runs the same Pump-driven
 * start-up state machine as the other devices, with no call to the Paylink in any state step.
 * CounterAdd and GetCounterValue pass straight through to the Paylink stored by Initialize. Pump
 * moves the meter from Starting through Opened, Initializing and Initialized to Idle once the
 * parent is functional and Enable has been called. A Missing meter is sent back to Initializing
 * while enabled.
 */
namespace Telririx.Unit.Devices
{
    using System;
    using Telririx.Unit.Shell.Interfaces;


    public class PaylinkMeter : Device, IMeter
    {
        Paylink paylink;

        int lastTick = 0;
        bool enabled;

        /// <summary>
        /// Tick count of next eg. poll
        /// </summary>
        int nextTick;
        /// <summary>
        /// Idle poll delay; 0 until the Initializing step sets it to 500.
        /// </summary>
        int pollInterval;

        /// <summary>
        /// Last status in Pump
        /// </summary>
        DeviceStatus lastStatus;

        public PaylinkMeter()
        {
        }

        /// <summary>
        /// Initialize
        /// </summary>
        /// <param name="id">unique id of the device</param>
        /// <param name="type">internal type of device</param>
        /// <param name="model">internal model of the device</param>
        /// <param name="name">name of device</param>
        /// <param name="parentDevice">parent device of this device</param>
        /// <param name="configuration">configuration info for the device</param>
        public override void Initialize(int id, DeviceType type, DeviceModel model, string name,
            IDevice parentDevice, object configuration)
        {
            base.Initialize(id, type, model, name, parentDevice, configuration);
            // The cast throws if the parent is not a Paylink; a null parent leaves paylink null,
            // which the counter methods check.
            this.paylink = (Paylink)(parentDevice);

            // These settings are just constants and always valid
            //
            this.UpdateStatus(DeviceStatus.Stopped, string.Empty);
        }

        public override void Dispose()
        {
        }

        /// <summary>
        /// Busy and Dispense count as functional alongside Idle, while only Idle is usable.
        /// </summary>
        public override bool IsFunctional()
        {
            switch (this.Status)
            {
                case DeviceStatus.Idle:
                case DeviceStatus.Dispense:
                case DeviceStatus.Busy:
                    return true;
            }

            return false;
        }

        public override bool IsUsable()
        {
            if (this.Status == DeviceStatus.Idle)
            {
                return true;
            }

            return false;
        }

        void printf(string format, params object[] args)
        {
        }

        public void CounterAdd(byte index, int amount)
        {
            // Does nothing when no Paylink parent was stored.
            if (this.paylink != null)
            {
                this.paylink.CounterAdd(index, amount);
            }
        }

        public int GetCounterValue(byte index)
        {
            int result = 0;
            // Gives -1 when there is no Paylink parent, otherwise the counter value cast to int.
            if (this.paylink != null)
            {
                result = (int)this.paylink.CounterValue(index);
            }
            else
            {
                result = -1;
            }

            return result;
        }


        /// <summary>
        /// Start devices
        /// </summary>
        public override void Start()
        {
            if (this.Status == DeviceStatus.Stopped)
            {
                this.nextTick = Environment.TickCount;
                this.UpdateStatus(DeviceStatus.Starting, string.Empty);
            }
        }

        /// <summary>
        /// Stop devices
        /// </summary>
        public override void Stop()
        {
            if (this.Status != DeviceStatus.Stopped)
            {
                this.UpdateStatus(DeviceStatus.Stopping, string.Empty);
            }
        }

        /// <summary>
        /// Enable the meter
        /// </summary>
        public override void Enable()
        {
            this.enabled = true;
        }

        public override void Pump()
        {
            this.PumpOne();
        }

        void PumpOne()
        {
            int startingTick = Environment.TickCount;

            if (this.lastTick != 0)
            {
                int processTime = this.lastTick;
            }

            this.lastTick = Environment.TickCount;

            try
            {
                if (this.Status != this.lastStatus)
                {
                    this.lastStatus = this.Status;
                }

                // Unchecked subtraction keeps the due check valid across the Environment.TickCount
                // wrap; each due step defaults the next one to 5000 ms later.
                if (unchecked(Environment.TickCount - this.nextTick) >= 0)
                {
                    this.nextTick = Environment.TickCount + 5000;

                    switch (this.Status)
                    {
                        // These states trigger no step here and are rechecked after the default
                        // 5000 ms.
                        case DeviceStatus.Accepting:
                        case DeviceStatus.Escrowed:
                        case DeviceStatus.Stacking:
                        case DeviceStatus.Returning:
                        case DeviceStatus.Stacked:
                        case DeviceStatus.Returned:
                            break;

                        case DeviceStatus.Starting:
                            // Waits for the parent, rechecking every 500 ms.
                            if (this.ParentDevice.IsFunctional())
                            {
                                this.UpdateStatus(DeviceStatus.Opened, string.Empty);
                                this.nextTick = Environment.TickCount;
                            }
                            else
                            {
                                this.nextTick = Environment.TickCount + 500;
                            }
                            break;

                        case DeviceStatus.Opened:
                            this.UpdateStatus(DeviceStatus.Initializing, string.Empty);
                            this.nextTick = Environment.TickCount;
                            break;

                        case DeviceStatus.Initializing:
                            this.pollInterval = 500;

                            Paylink paylink = (Paylink)(this.ParentDevice);
                            // The move to Initialized is not acted on for 500 ms.
                            this.nextTick = Environment.TickCount + 500;

                            this.UpdateStatus(DeviceStatus.Initialized, string.Empty);
                            break;

                        case DeviceStatus.Initialized:
                            // Only once enabled do we become idle
                            if (this.enabled)
                            {
                                this.UpdateStatus(DeviceStatus.Idle, string.Empty);
                            }
                            // nextTick is reset to now whether or not the meter is enabled, so a
                            // meter waiting for Enable is checked on every Pump.
                            this.nextTick = Environment.TickCount;
                            break;

                        case DeviceStatus.Idle:
                            //device active
                            this.nextTick = Environment.TickCount + this.pollInterval;
                            break;

                        case DeviceStatus.Stopping:
                            this.nextTick = Environment.TickCount + 100;
                            this.UpdateStatus(DeviceStatus.Stopped, string.Empty);
                            break;

                        // Fatal has no exit here; checks just slow to every 10 s.
                        case DeviceStatus.Fatal:
                            this.nextTick = Environment.TickCount + 10000;
                            break;

                        // Missing is retried through Initializing only while enabled, and either
                        // way the next check waits the default 5000 ms.
                        case DeviceStatus.Missing:
                            if (enabled)
                            {
                                this.UpdateStatus(DeviceStatus.Initializing, "Initialize after missing");
                            }
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                this.UpdateStatus(DeviceStatus.Fatal, ex.Message);
            }
        }
    }
}
