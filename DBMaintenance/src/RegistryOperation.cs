/*
 * Reads and writes string and DWORD values below a root registry key, which defaults to
 * HKEY_LOCAL_MACHINE unless RegKey is assigned another root.
 */
using System;
using Microsoft.Win32;

namespace DBMaintenance
{
    class RegistryOperation
    {
        private static RegistryKey _regKey;
        /// <summary>
        /// Setting this swaps the root used by every method here. Setting it to null restores the
        /// default, because the getter falls back to LocalMachine.
        /// </summary>
        public static RegistryKey RegKey
        {
            set
            {
                _regKey = value;
            }
            get
            {
                if (_regKey == null)
                {
                    RegKey = Registry.LocalMachine;
                }
                return _regKey;
            }
        }

        /// <summary>
        /// Opens baseKey read-only and returns the value's string form through ToString, so a DWORD
        /// comes back as its decimal text.
        /// </summary>
        public static string RetrivedFromRegistry(string baseKey, string key)
        {
            RegistryKey rsubKey = RegKey.OpenSubKey(baseKey, false);
            // null when the key or the value does not exist
            object value = (rsubKey == null) ? null : rsubKey.GetValue(key, null);
            return (value == null) ? null : value.ToString();
        }

        /// <summary>
        /// Opens baseKey for writing and stores val as REG_SZ under the name key.
        /// </summary>
        public static void SendToRegistryKey(string baseKey, string key, string val)
        {
            RegistryKey rsubKey = RegKey.OpenSubKey(baseKey, true);
            rsubKey.SetValue(key, val, RegistryValueKind.String);
        }

        /// <summary>
        /// Same as the string overload, but stores val as REG_DWORD.
        /// </summary>
        public static void SendToRegistryKey(string baseKey, string key, int val)
        {
            RegistryKey rsubKey = RegKey.OpenSubKey(baseKey, true);
            rsubKey.SetValue(key, val, RegistryValueKind.DWord);
        }

        /// <summary>
        /// CreateSubKey opens the child if it exists and creates it otherwise. The method returns
        /// false only when that call or Close throws. When baseKey itself cannot be opened, nothing
        /// is created and the result is still true.
        /// </summary>
        public static bool testIfKeyExistsAndCreate(string baseKey, string key)
        {
            RegistryKey rsubKey; 

            rsubKey = RegKey;
            rsubKey = rsubKey.OpenSubKey(baseKey, true);
            if (rsubKey != null)
            {
                try
                {
                    rsubKey.CreateSubKey(key);
                    rsubKey.Close();
                }
                catch
                {
                    Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.DBMModuleNames.RegistryOperation, "Error creating registry key " + baseKey + " " + key);
                    return false; 
                }
            }

            return true;
        }

    }
}
