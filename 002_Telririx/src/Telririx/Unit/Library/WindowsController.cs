/*
 * Ends the Windows session in two steps. EnableShutdownPrivilege first switches on the shutdown
 * privilege in this process's token, then ExitWindowsEx is asked to end the session. The privilege
 * step reports nothing back, so the result of ExitWindowsEx is the only answer the caller gets.
 */
using System;
using System.Runtime.InteropServices;

namespace Telririx.Unit.Library
{
    /// <summary>
    /// Ends the Windows session. On any other system it does nothing and returns false.
    /// </summary>
    public static class WindowsController
    {
        private const uint EWX_FORCE = 0x04;
        private const uint SHTDN_REASON_MAJOR_APPLICATION = 0x00040000;
        private const uint SHTDN_REASON_FLAG_PLANNED = 0x80000000;
        private const uint TOKEN_ADJUST_PRIVILEGES = 0x20;
        private const uint TOKEN_QUERY = 0x08;
        private const uint SE_PRIVILEGE_ENABLED = 0x02;
        private const string SE_SHUTDOWN_NAME = "SeShutdownPrivilege";

        /// <summary>
        /// Pack = 4 puts the 64-bit Luid at offset 4, straight after PrivilegeCount, as in the
        /// native layout. Default packing would move it to offset 8 and make the structure 24 bytes
        /// instead of 16.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct TOKEN_PRIVILEGES
        {
            public uint PrivilegeCount;
            public long Luid;
            public uint Attributes;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool ExitWindowsEx(uint flags, uint reason);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool LookupPrivilegeValue(string systemName, string name, out long luid);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(IntPtr tokenHandle, bool disableAllPrivileges, ref TOKEN_PRIVILEGES newState, int bufferLength, IntPtr previousState, IntPtr returnLength);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Takes the shutdown right for this process, then ends the session as how says; force
        /// closes programs without asking them. True when Windows accepted the request.
        /// </summary>
        public static bool ExitWindows(RestartOptions how, bool force)
        {
            if (!Utils.IsWindows)
            {
                return false;
            }

            EnableShutdownPrivilege();

            // The numeric value of how goes into the flags unchanged and force adds 0x04, so a how
            // worth 0x02 gives 0x06.
            uint flags = (uint)how | (force ? EWX_FORCE : 0);
            return ExitWindowsEx(flags, SHTDN_REASON_MAJOR_APPLICATION | SHTDN_REASON_FLAG_PLANNED);
        }

        private static void EnableShutdownPrivilege()
        {
            IntPtr token;
            // If the token cannot be opened, the method returns quietly and ExitWindows still
            // makes its request.
            if (!OpenProcessToken(GetCurrentProcess(), TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out token))
            {
                return;
            }

            try
            {
                TOKEN_PRIVILEGES privileges = new TOKEN_PRIVILEGES();
                privileges.PrivilegeCount = 1;
                privileges.Attributes = SE_PRIVILEGE_ENABLED;
                if (LookupPrivilegeValue(null, SE_SHUTDOWN_NAME, out privileges.Luid))
                {
                    // Enables only this one privilege, because disableAllPrivileges false leaves
                    // the others as they are. The zero length and null pointers ask for no copy of
                    // the previous state.
                    AdjustTokenPrivileges(token, false, ref privileges, 0, IntPtr.Zero, IntPtr.Zero);
                }
            }
            finally
            {
                // Once the token is open, it is closed in every case, even when a call above
                // throws.
                CloseHandle(token);
            }
        }
    }
}
