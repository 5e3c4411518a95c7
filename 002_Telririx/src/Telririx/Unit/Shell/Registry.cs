/*
 * Wraps the application's key under the current user's hive, opened or created by Init and kept in
 * a static field shared by all instances. Typed get and set helpers flush after each write. Init
 * must run before any setting is read or written, and DeleteAppTree leaves the key null until Init
 * runs again. Two static helpers write per-user Windows policy and logon values.
 */
using System;
using Microsoft.Win32;

namespace Telririx.Unit.Shell
{
    public class Registry
    {
        public static RegistryKey AppRegistryKey = null;


        public void Init()
        {
            RegistryKey regKey = Microsoft.Win32.Registry.CurrentUser;

            // Opened writable so SetValue and DeleteValue work; created when absent.
            AppRegistryKey = regKey.OpenSubKey(@"Software\TorleTro\Telririx", true);
            if (AppRegistryKey == null)
                AppRegistryKey = regKey.CreateSubKey(@"Software\TorleTro\Telririx");

            // Closing the hive root does not close the subkey handle opened from it.
            regKey.Close();
        }

        public void DeleteAppTree()
        {
            RegistryKey regKey = Microsoft.Win32.Registry.CurrentUser;
            regKey.DeleteSubKeyTree(@"Software\TorleTro\Telririx");
            regKey.Close();

            AppRegistryKey = null;
        }

        public string GetAppSetting(string key)
        {
            return (string)AppRegistryKey.GetValue(key);
        }

        public string GetAppSetting(string key, string def)
        {
            // The cast throws InvalidCastException if the value is stored as a number.
            string val = (string)AppRegistryKey.GetValue(key);

            if (val == null)
                val = def;

            return val;
        }

        public int GetAppSetting(string key, int def)
        {
            // A missing value gives null and so the default; for example, no saved Volume returns
            // def. A value stored as a string makes this cast throw.
            int? val = (int?)AppRegistryKey.GetValue(key);

            if (val is int)
            {
                return (int)val;
            }

            return def;
        }


        public void SetAppSetting(string key, string val)
        {
            // A null value deletes the setting; the false argument means no error if it is already
            // absent.
            if (val != null)
                AppRegistryKey.SetValue(key, val);
            else
                AppRegistryKey.DeleteValue(key, false);
            AppRegistryKey.Flush();
        }

        public void SetAppSetting(string key, int val)
        {
            AppRegistryKey.SetValue(key, val);
            AppRegistryKey.Flush();
        }

        public void DeleteAppSetting(string key)
        {
            AppRegistryKey.DeleteValue(key, false);
            AppRegistryKey.Flush();
        }

        /// <summary>
        /// Sets the current user's policy that disables the Task Manager, or clears it when
        /// disable is false. Windows only: elsewhere it does nothing and returns false.
        /// </summary>
        public static bool DisableTaskManager(bool disable)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return false;

            using (RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Policies\System"))
            {
                // Stored as a DWORD: 1 disables Task Manager and 0 allows it.
                key.SetValue("DisableTaskMgr", disable ? 1 : 0, RegistryValueKind.DWord);
            }
            return true;
        }

        /// <summary>
        /// Sets the program that Windows starts as the current user's shell at logon, e.g.
        /// "Explorer.exe" for the desktop. Windows only: elsewhere it does nothing and returns
        /// false.
        /// </summary>
        public static bool SetWinlogon(string shell)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return false;

            using (RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\Winlogon"))
            {
                // Written in the current user's Winlogon key, so it affects only this user's
                // logons.
                key.SetValue("Shell", shell, RegistryValueKind.String);
            }
            return true;
        }

    }
}
