/*
 * Static helpers that read and write named values under subkeys of a root registry key,
 * HKEY_LOCAL_MACHINE unless RegKey is set to another key. Reads return values as strings; the
 * overloads taking a default write that default back when the value is absent, so a first read
 * also seeds the configuration. Writes store ints as DWORD and strings and bools as REG_SZ, and
 * each helper opens its own subkey handle per call.
 */
using System;
using System.Linq;
using Microsoft.Win32;

namespace EventToSyslogService
{
    class RegistryOperation
    {
        private static RegistryKey _regKey;
        public static RegistryKey RegKey
        {
            get
            {
                // Falls back to HKEY_LOCAL_MACHINE on first use; assigning RegKey beforehand
                // points every helper at another root.
                if (_regKey == null)
                {
                    RegKey = Registry.LocalMachine;
                }
                return _regKey;
            }
            set { _regKey = value; }
        }

        //Read from registry
        public static string RetrivedFromRegistry(string baseKey, string key)
        {
            // Opened read-only; there is no default here, so a missing value makes GetValue return
            // null and the ToString call throws to the caller.
            RegistryKey rkey = RegKey.OpenSubKey(baseKey, false);
            string val = rkey.GetValue(key, null).ToString();
            rkey.Close();
            return val;
        }

        //Read from registry, write and return the default value when the value is missing
        public static string RetrivedFromRegistry(string baseKey, string key, string defaultValue)
        {
            // Opened writable because the catch may need to store the default.
            RegistryKey rkey = RegKey.OpenSubKey(baseKey, true);
            try
            {
                String val = rkey.GetValue(key, null).ToString();
                rkey.Close();
                return val;
            }
            catch
            {
                // Reached when the value is absent, since GetValue gives null and ToString throws;
                // the default is stored as REG_SZ and returned unchanged.
                rkey.SetValue(key, defaultValue, RegistryValueKind.String);
                rkey.Close();
                return defaultValue;
            }
        }
        //Read from registry, write and return the default value when the value is missing
        public static string RetrivedFromRegistry(string baseKey, string key, int defaultValue)
        {
            RegistryKey rkey = RegKey.OpenSubKey(baseKey, true);
            try
            {
                // A DWORD value comes back as an int, so the result is its decimal text, such as
                // "514".
                String val = rkey.GetValue(key, null).ToString();
                rkey.Close();
                return val;
            }
            catch
            {
                rkey.SetValue(key, defaultValue, RegistryValueKind.DWord);
                rkey.Close();
                return defaultValue.ToString();
            }
        }

        //Read from registry, write and return the default value when the value is missing
        public static string RetrivedFromRegistry(string baseKey, string key, bool defaultValue)
        {
            RegistryKey rkey = RegKey.OpenSubKey(baseKey, true);
            try
            {
                String val = rkey.GetValue(key, null).ToString();
                rkey.Close();
                return val;
            }
            catch
            {
                // Stored as the text True or False, the same form SendToRegistryKey writes for
                // bools, so both paths read back the same string.
                rkey.SetValue(key, defaultValue.ToString(), RegistryValueKind.String);
                rkey.Close();
                return defaultValue.ToString();
            }
        }

        //Send to registry
        public static void SendToRegistryKey(string baseKey, string key, string val)
        {
            RegistryKey rkey = RegKey.OpenSubKey(baseKey, true);
            rkey.SetValue(key, val, RegistryValueKind.String);
            rkey.Close();
        }

        public static void SendToRegistryKey(string baseKey, string key, int val)
        {
            RegistryKey rkey = RegKey.OpenSubKey(baseKey, true);
            rkey.SetValue(key, val, RegistryValueKind.DWord);
            rkey.Close();
        }

        public static void SendToRegistryKey(string baseKey, string key, bool val)
        {
            RegistryKey rkey = RegKey.OpenSubKey(baseKey, true);
            rkey.SetValue(key, val.ToString(), RegistryValueKind.String);
            rkey.Close();
        }

        public static bool testIfKeyExists(string baseKey, string key)
        {
            RegistryKey rkey = RegKey;

            //Test if registry entry exists
            rkey = rkey.OpenSubKey(baseKey + '\\' + key, false);
            if (rkey != null)
            {
                return true;
            }

            return false;

        }

        public static bool testIfKeyExistsAndCreate(string baseKey, string key)
        {
            RegistryKey rkey = RegKey;

            //Test if registry entry exists
            rkey = rkey.OpenSubKey(baseKey, true);
            if (rkey != null)
            {
                try
                {
                    // CreateSubKey opens the subkey if it already exists, so true means the subkey
                    // is present afterwards whether or not it was created now; false means baseKey
                    // is missing or creation threw.
                    rkey.CreateSubKey(key).Close();
                    rkey.Close();
                    return true;
                }
                catch { }
            }

            return false;

        }
    }
}
