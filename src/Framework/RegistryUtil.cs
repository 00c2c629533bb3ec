/*
 * Reads and writes string values and keys under HKEY_LOCAL_MACHINE with Microsoft.Win32. Each
 * method opens a fresh base key in a chosen registry view and disposes it before returning. Only
 * ReadRegKey and ReadRegKey64 fix their view; the other methods take the view from the OS bitness.
 */
using System;
using Microsoft.Win32;

namespace com.branovik.agent.helper
{
    /// <summary>
    /// Reads and writes the local registry; writes go to the view that RegistryHelper reads back,
    /// 64-bit unless the OS is 32-bit. Absent keys and values give false or null.
    /// </summary>
    public static class RegistryUtil
    {
        public enum Hive
        {
            /// <summary>
            /// Values equal RegistryHive's, so the cast in OpenBase maps them directly;
            /// LocalMachine is the only hive offered.
            /// </summary>
            LocalMachine = RegistryHive.LocalMachine
        }

        public static bool Is32Bit
        {
            get { return !Environment.Is64BitOperatingSystem; }
        }

        private static RegistryKey OpenBase(Hive hive, RegistryView view)
        {
            return RegistryKey.OpenBaseKey((RegistryHive)hive, view);
        }

        private static RegistryKey OpenBase(Hive hive)
        {
            // On a 64-bit OS, writes and existence checks use the 64-bit view, not the redirected
            // 32-bit one.
            return OpenBase(hive, Is32Bit ? RegistryView.Registry32 : RegistryView.Registry64);
        }

        private static string ReadValue(RegistryKey baseKey, string subkey, string name)
        {
            // ReadValue disposes the base key it is handed, so callers pass a newly opened one.
            using (baseKey)
            using (RegistryKey key = baseKey.OpenSubKey(subkey))
            {
                // A value that is not a string, such as a DWORD, gives null through the "as" cast.
                return key == null ? null : key.GetValue(name) as string;
            }
        }

        public static string ReadRegKey(string subkey, string name)
        {
            // Always the 32-bit view: on a 64-bit OS, keys that the 32-bit view redirects are not
            // the ones SetRegistryValue writes.
            return ReadValue(OpenBase(Hive.LocalMachine, RegistryView.Registry32), subkey, name);
        }

        public static string ReadRegKey64(Hive hive, string subkey, string name)
        {
            return ReadValue(OpenBase(hive, RegistryView.Registry64), subkey, name);
        }

        public static bool RegistryKeyExists(Hive hive, string subkey)
        {
            using (RegistryKey baseKey = OpenBase(hive))
            using (RegistryKey key = baseKey.OpenSubKey(subkey))
            {
                return key != null;
            }
        }

        public static bool CreateRegistryKey(Hive hive, string subkey)
        {
            using (RegistryKey baseKey = OpenBase(hive))
            using (RegistryKey key = baseKey.CreateSubKey(subkey))
            {
                // CreateSubKey also opens a key that already exists, so an existing key gives
                // true.
                return key != null;
            }
        }

        public static bool SetRegistryValue(Hive hive, string subkey, string name, string value)
        {
            using (RegistryKey baseKey = OpenBase(hive))
            using (RegistryKey key = baseKey.OpenSubKey(subkey, true))
            {
                if (key == null)
                {
                    return false;
                }
                // A string argument is stored as a REG_SZ value, replacing any value of that name.
                key.SetValue(name, value);
                return true;
            }
        }

        /// <summary>
        /// Deletes the key with all under it.
        /// </summary>
        public static bool DeleteRegistryKey(Hive hive, string subkey)
        {
            // The existence check turns a missing key into false instead of an exception from
            // DeleteSubKeyTree.
            if (!RegistryKeyExists(hive, subkey))
            {
                return false;
            }
            using (RegistryKey baseKey = OpenBase(hive))
            {
                baseKey.DeleteSubKeyTree(subkey);
            }
            return true;
        }
    }
}
