using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;

namespace Telririx.Unit.Library
{
    /// <summary>
    /// Identifies this machine and its drives, without WMI (which Mono lacks). On Windows the
    /// volumes are read through GetVolumeInformation; elsewhere from the mount table and
    /// udev's record of the device (/proc/self/mountinfo, /run/udev/data). A value that cannot
    /// be found is the empty string.
    /// </summary>
    public class Computer
    {
        private const string BoardSerialFile = "/sys/class/dmi/id/board_serial";

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumeInformation(string rootPathName, StringBuilder volumeName, int volumeNameSize, out uint volumeSerialNumber, out uint maximumComponentLength, out uint fileSystemFlags, StringBuilder fileSystemName, int fileSystemNameSize);

        public Computer()
        {
            this.MacAddress = ReadMacAddress();
            this.HardwareSerialNumber = ReadBoardSerial();
            if (this.HardwareSerialNumber.Length == 0)
            {
                // Without a readable board serial the serial is made from the MAC address, e.g.
                // "00:1A:2B:3C:4D:5E" gives "01-001A2B3C4D5E".
                this.HardwareSerialNumber = "01-" + this.MacAddress.Replace(":", "");
            }

            string serial;
            string label;
            ReadVolume(SystemRoot(), out serial, out label);
            this.HDVolumeName = label;
        }

        /// <summary>
        /// The label of the system volume.
        /// </summary>
        public string HDVolumeName { get; private set; }

        /// <summary>
        /// The mainboard's serial number where the system lets it be read (Linux, as root),
        /// otherwise one made from the MAC address.
        /// </summary>
        public string HardwareSerialNumber { get; private set; }

        /// <summary>
        /// The first working network adapter's address, as "00:1A:2B:3C:4D:5E".
        /// </summary>
        public string MacAddress { get; private set; }

        /// <summary>
        /// The serial number of the system volume.
        /// </summary>
        public string GetDiskId()
        {
            return this.GetVolumeSerialNumber(SystemRoot());
        }

        /// <summary>
        /// The serial number of the volume that holds path (which need not exist yet): eight hex
        /// digits on Windows, the file system's UUID elsewhere.
        /// </summary>
        public string GetVolumeSerialNumber(string path)
        {
            string serial;
            string label;
            ReadVolume(path, out serial, out label);
            return serial;
        }

        private static string SystemRoot()
        {
            return Utils.IsWindows ? Path.GetPathRoot(Environment.SystemDirectory) : "/";
        }

        private static void ReadVolume(string path, out string serial, out string label)
        {
            serial = string.Empty;
            label = string.Empty;

            try
            {
                string fullPath = Path.GetFullPath(path);

                if (Utils.IsWindows)
                {
                    StringBuilder volumeName = new StringBuilder(261);
                    StringBuilder fileSystemName = new StringBuilder(261);
                    uint serialNumber, maximumComponentLength, fileSystemFlags;
                    if (GetVolumeInformation(Path.GetPathRoot(fullPath), volumeName, volumeName.Capacity, out serialNumber, out maximumComponentLength, out fileSystemFlags, fileSystemName, fileSystemName.Capacity))
                    {
                        serial = serialNumber.ToString("X8");
                        label = volumeName.ToString();
                    }
                    return;
                }

                string udevRecord = "/run/udev/data/b" + MountDevice(fullPath);
                if (!File.Exists(udevRecord))
                {
                    return;
                }

                foreach (string line in File.ReadAllLines(udevRecord))
                {
                    if (line.StartsWith("E:ID_FS_UUID=", StringComparison.Ordinal))
                        serial = line.Substring("E:ID_FS_UUID=".Length);
                    else if (line.StartsWith("E:ID_FS_LABEL=", StringComparison.Ordinal))
                        label = line.Substring("E:ID_FS_LABEL=".Length);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The "major:minor" device number of the mount that holds fullPath: the mount whose
        /// mount point is the longest leading part of the path.
        /// </summary>
        private static string MountDevice(string fullPath)
        {
            string device = string.Empty;
            int longest = -1;

            foreach (string line in File.ReadAllLines("/proc/self/mountinfo"))
            {
                // Fields: id, parent id, major:minor, root, mount point, ...
                string[] fields = line.Split(' ');
                if (fields.Length < 5)
                    continue;

                string mountPoint = fields[4].Replace("\\040", " ");
                bool holds = fullPath == mountPoint || mountPoint == "/" || fullPath.StartsWith(mountPoint + "/", StringComparison.Ordinal);
                if (holds && mountPoint.Length > longest)
                {
                    longest = mountPoint.Length;
                    device = fields[2];
                }
            }

            return device;
        }

        private static string ReadBoardSerial()
        {
            try
            {
                if (!Utils.IsWindows && File.Exists(BoardSerialFile))
                {
                    // Boards without a serial report filler text such as "Default string";
                    // a real serial has a digit in it.
                    string serial = File.ReadAllText(BoardSerialFile).Trim();
                    if (serial.IndexOfAny("0123456789".ToCharArray()) >= 0)
                        return serial;
                }
            }
            catch (Exception)
            {
            }

            return string.Empty;
        }

        private static string ReadMacAddress()
        {
            try
            {
                foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (adapter.OperationalStatus != OperationalStatus.Up || adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                        continue;

                    byte[] address = adapter.GetPhysicalAddress().GetAddressBytes();
                    if (address.Length == 0)
                        continue;

                    return BitConverter.ToString(address).Replace('-', ':');
                }
            }
            catch (Exception)
            {
            }

            return string.Empty;
        }
    }
}
