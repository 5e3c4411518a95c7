/*
 * Abstract base for the devices: Initialize stores identity, parent and configuration and resets
 * status, and subclasses then drive their lifecycle through repeated Pump calls. UpdateStatus is
 * the shared way to change Status, and it raises DeviceStatusChanged only on a real transition.
 */
using System;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Devices
{
	public abstract class Device : IDevice
	{
		//
		// Interface methods
		//
		public abstract bool IsFunctional();
		public abstract bool IsUsable();
		public abstract void Dispose();
		public virtual void Initialize(int id, DeviceType type, DeviceModel model, string name, IDevice parentDevice, object configuration)
		{
			Id = id;
			Name = name;
			Type = type;
			Model = model;
			// Starting from Unknown means a subclass's first UpdateStatus call, for example to
			// Stopped, always counts as a change and raises the event.
			Status = DeviceStatus.Unknown;
			State = string.Empty;
			ParentDevice = parentDevice;
			Configuration = configuration;
		}
		public abstract void Start();
		public abstract void Stop();
		public abstract void Pump();
		public abstract void Enable();
		/// <summary>
		/// State is overwritten on every call, even when Status is unchanged, so omitting the
		/// argument sets it to null; both are set before handlers run.
		/// </summary>
		public virtual void UpdateStatus(DeviceStatus status, string state = null)
		{
			State = state;
			if (Status != status)
			{
				Status = status;
				if (DeviceStatusChanged != null)
				{
					DeviceStatusChanged(this);
				}
			}
		}
		public event DeviceStatusChangedHandler DeviceStatusChanged;
		/// <summary>
		/// Fatal, Stopping or Stopped: no pump will end a payout that a caller waits for.
		/// </summary>
		protected bool IsStoppedOrFatal()
		{
			return Status == DeviceStatus.Fatal || Status == DeviceStatus.Stopping || Status == DeviceStatus.Stopped;
		}

		//
		// Properties
		//
		public int Id { get; protected set; }
		public string Name { get; protected set; }
		public DeviceType Type { get; protected set; }
		public DeviceModel Model { get; protected set; }
		public IDevice ParentDevice { get; set; }

		public string Version { get; set; }
		public DeviceStatus Status { get; set; }
		public string State { get; set; }
		public object Configuration { get; set; }
	} // Device
}
