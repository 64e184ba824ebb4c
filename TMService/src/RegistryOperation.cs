/*
 * Reads and writes registry values under subkeys of RegKey, which is HKEY_LOCAL_MACHINE unless
 * another key has been assigned.
 */
using System;
using System.Data;
using Microsoft.Win32;

namespace TMService
{
    public static class RegistryOperation
    {
        private static RegistryKey _regKey;

        public static RegistryKey RegKey
        {
            get
            {
                if (_regKey == null)
                {
                    RegKey = Registry.LocalMachine;
                }

                return _regKey;
            }
            set { _regKey = value; }
        }

        /// <summary>
        /// Returns the value as text. If the subkey or value is missing, OpenSubKey or GetValue
        /// returns null, and the call then throws NullReferenceException.
        /// </summary>
        static public string RetrivedFromRegistry(String baseKey, String key)
        {
            RegistryKey registryKey = RegKey.OpenSubKey(baseKey, false);
            return registryKey.GetValue(key, null).ToString();
        }

        /// <summary>
        /// Opens the subkey writable and stores a string value; a missing subkey throws
        /// NullReferenceException.
        /// </summary>
        static public void SendToRegistryKey(String baseKey, String key, String val)
        {
            RegistryKey registryKey = RegKey.OpenSubKey(baseKey, true);
            registryKey.SetValue(key, val, RegistryValueKind.String);
        }

        /// <summary>
        /// Same as the string overload, but stores the number as a DWORD value.
        /// </summary>
        static public void SendToRegistryKey(String baseKey, String key, int val)
        {
            RegistryKey registryKey = RegKey.OpenSubKey(baseKey, true);
            registryKey.SetValue(key, val, RegistryValueKind.DWord);
        }

        /// <summary>
        /// Creates key under baseKey, or opens it if it already exists. It also returns true when
        /// baseKey itself is missing and nothing is created; only an exception from CreateSubKey
        /// gives false.
        /// </summary>
        static public bool testIfKeyExistsAndCreate(String baseKey, String key)
        {
            RegistryKey registryKey = RegKey;
            registryKey = registryKey.OpenSubKey(baseKey, true);
            if (registryKey != null)
            {
                try
                {
                    registryKey.CreateSubKey(key);
                    registryKey.Close();
                }
                catch
                {
                    Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TMModuleNames.RegistryOperation, "Error creating registry key " + baseKey + " " + key);
                    return false;
                }
            }
            return true;
        }
    }
}
