/*
 * A minimal Interfacer that reports itself functional and usable in every status. Start moves
 * Stopped to Starting, while Stop, Enable, Pump and Dispose have empty bodies, so no member here
 * moves the status further.
 */
using System;

namespace Telririx.Unit.Devices
{
    public class ComInterfacer : Interfacer, Telririx.Unit.Shell.Interfaces.IComInterfacer
    {
        public override void Initialize(int id, Telririx.Unit.Shell.Interfaces.DeviceType type, Telririx.Unit.Shell.Interfaces.DeviceModel model, string name, Telririx.Unit.Shell.Interfaces.IDevice parentDevice, object configuration)
        {
            base.Initialize(id, type, model, name, parentDevice, configuration);
        }

        public override void Dispose()
        {

        }

        /// <summary>
        /// Returns true whatever the status, so a child that checks ParentDevice.IsFunctional, as
        /// CctalkInterfacer does, proceeds at once.
        /// </summary>
        public override bool IsFunctional()
        {
            return true;
        }

        public override bool IsUsable()
        {
            return true;
        }

        public override void Start()
        {
            if (Status == Telririx.Unit.Shell.Interfaces.DeviceStatus.Stopped)
            {
                UpdateStatus(Telririx.Unit.Shell.Interfaces.DeviceStatus.Starting, String.Empty);
            }
        }

        public override void Stop()
        {

        }

        public override void Enable()
        {

        }

        public override void Pump()
        {

        }

    }
}
