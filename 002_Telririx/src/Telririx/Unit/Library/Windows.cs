using System;
using System.Runtime.InteropServices;

namespace Telririx.Unit.Library
{
    /// <summary>
    /// Display and clock settings through the Windows API. On any other system each call does
    /// nothing and returns false.
    /// </summary>
    public static class Windows
    {
        private const int ENUM_CURRENT_SETTINGS = -1;
        private const int CDS_UPDATEREGISTRY = 0x01;
        private const int DISP_CHANGE_SUCCESSFUL = 0;
        private const int DM_PELSWIDTH = 0x80000;
        private const int DM_PELSHEIGHT = 0x100000;
        private const int DM_DISPLAYFREQUENCY = 0x400000;

        /// <summary>
        /// The Windows SYSTEMTIME structure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SYSTEMTIME
        {
            public ushort wYear;
            public ushort wMonth;
            public ushort wDayOfWeek;
            public ushort wDay;
            public ushort wHour;
            public ushort wMinute;
            public ushort wSecond;
            public ushort wMilliseconds;

            /// <summary>
            /// Takes the fields of time as they stand; no time zone is applied.
            /// </summary>
            public void FromDateTime(DateTime time)
            {
                this.wYear = (ushort)time.Year;
                this.wMonth = (ushort)time.Month;
                this.wDayOfWeek = (ushort)time.DayOfWeek;
                this.wDay = (ushort)time.Day;
                this.wHour = (ushort)time.Hour;
                this.wMinute = (ushort)time.Minute;
                this.wSecond = (ushort)time.Second;
                this.wMilliseconds = (ushort)time.Millisecond;
            }
        }

        /// <summary>
        /// The display part of the Windows DEVMODE structure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DEVMODE
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string dmDeviceName;
            public short dmSpecVersion;
            public short dmDriverVersion;
            public short dmSize;
            public short dmDriverExtra;
            public int dmFields;
            public int dmPositionX;
            public int dmPositionY;
            public int dmDisplayOrientation;
            public int dmDisplayFixedOutput;
            public short dmColor;
            public short dmDuplex;
            public short dmYResolution;
            public short dmTTOption;
            public short dmCollate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string dmFormName;
            public short dmLogPixels;
            public int dmBitsPerPel;
            public int dmPelsWidth;
            public int dmPelsHeight;
            public int dmDisplayFlags;
            public int dmDisplayFrequency;
            public int dmICMMethod;
            public int dmICMIntent;
            public int dmMediaType;
            public int dmDitherType;
            public int dmReserved1;
            public int dmReserved2;
            public int dmPanningWidth;
            public int dmPanningHeight;
        }

        [DllImport("kernel32.dll", EntryPoint = "SetLocalTime", SetLastError = true)]
        private static extern bool NativeSetLocalTime(ref SYSTEMTIME time);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool EnumDisplaySettings(string deviceName, int modeNum, ref DEVMODE devMode);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int ChangeDisplaySettingsEx(string deviceName, ref DEVMODE devMode, IntPtr hwnd, int flags, IntPtr param);

        /// <summary>
        /// Sets the clock to a local time (it needs the right to change the system time). True
        /// when the clock was set.
        /// </summary>
        public static bool SetLocalTime(ref SYSTEMTIME time)
        {
            if (!Utils.IsWindows)
            {
                return false;
            }

            return NativeSetLocalTime(ref time);
        }

        /// <summary>
        /// Sets the display deviceName (a Screen.DeviceName) to width x height, and to frequency
        /// Hz unless it is 0, which keeps the current rate; the change is kept across restarts.
        /// True when the display took the mode.
        /// </summary>
        public static bool SetDisplayResolution(string deviceName, int width, int height, int frequency)
        {
            if (!Utils.IsWindows)
            {
                return false;
            }

            DEVMODE mode = new DEVMODE();
            mode.dmSize = (short)Marshal.SizeOf(typeof(DEVMODE));
            if (!EnumDisplaySettings(deviceName, ENUM_CURRENT_SETTINGS, ref mode))
            {
                return false;
            }

            mode.dmPelsWidth = width;
            mode.dmPelsHeight = height;
            mode.dmFields = DM_PELSWIDTH | DM_PELSHEIGHT;
            if (frequency != 0)
            {
                mode.dmDisplayFrequency = frequency;
                mode.dmFields |= DM_DISPLAYFREQUENCY;
            }

            return ChangeDisplaySettingsEx(deviceName, ref mode, IntPtr.Zero, CDS_UPDATEREGISTRY, IntPtr.Zero) == DISP_CHANGE_SUCCESSFUL;
        }
    }
}
