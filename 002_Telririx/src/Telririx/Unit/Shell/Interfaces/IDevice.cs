/*
 * Declares what every polled device offers: its identity, parent device, version, status, state
 * text and configuration, an event for status changes, and its lifecycle calls.
 */
namespace Telririx.Unit.Shell.Interfaces
{
    /// <summary>
    /// A polled device: Start, then Pump until it is functional, then Enable.
    /// </summary>
    public interface IDevice
    {
        int Id { get; }

        string Name { get; }

        DeviceType Type { get; }

        DeviceModel Model { get; }

        IDevice ParentDevice { get; set; }

        string Version { get; set; }

        DeviceStatus Status { get; set; }

        string State { get; set; }

        object Configuration { get; set; }

        event DeviceStatusChangedHandler DeviceStatusChanged;

        /// <summary>
        /// Id, Type, Model and Name have no setter, so Initialize is the only member here that
        /// takes their values.
        /// </summary>
        void Initialize(int id, DeviceType type, DeviceModel model, string name, IDevice parentDevice, object configuration);

        void Start();

        void Stop();

        void Pump();

        void Enable();

        bool IsFunctional();

        bool IsUsable();

        void Dispose();
    }
}
