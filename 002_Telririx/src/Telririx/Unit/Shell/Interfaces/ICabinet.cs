using System.Collections.Generic;

namespace Telririx.Unit.Shell.Interfaces
{
    /// <summary>
    /// A cabinet: its switches, outputs and touchscreen programs, and the rules that read its
    /// doors and keys from the input word. Load needs Host.
    /// </summary>
    public interface ICabinet
    {
        ICabinetHost Host { get; set; }

        List<CabinetSwitch> CabinetSwitches { get; }

        List<CabinetOutput> CabinetOutputs { get; }

        List<OutputMapping> OutputMappings { get; }

        TouchscreenParameters TouchscreenConfigurationParameters { get; set; }

        TouchscreenParameters BasicTouchscreenCalibrationParameters { get; set; }

        TouchscreenParameters AdvancedTouchscreenCalibrationParameters { get; set; }

        /// <summary>
        /// The input bits of the doors, keys and system switches.
        /// </summary>
        uint SystemSwitchMask { get; set; }

        void Initialize();

        void Load();

        void Dispose();

        bool ServiceDoorClosed(uint ips);

        bool CashDoorClosed(uint ips);

        bool ServiceSWClosed(uint ips);

        bool ManagersKeyClosed(uint ips);

        bool CalibrateSWClosed(uint ips);

        bool FactorySWClosed(uint ips);

        bool TopboxSWClosed(uint ips);
    }
}
