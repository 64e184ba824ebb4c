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

        static public string RetrivedFromRegistry(String baseKey, String key)
        {
            RegistryKey blah = RegKey.OpenSubKey(baseKey, false);
            return blah.GetValue(key, null).ToString();
        }

        static public void SendToRegistryKey(String baseKey, String key, String val)
        {
            RegistryKey blah = RegKey.OpenSubKey(baseKey, true);
            blah.SetValue(key, val, RegistryValueKind.String);
        }

        static public void SendToRegistryKey(String baseKey, String key, int val)
        {
            RegistryKey blah = RegKey.OpenSubKey(baseKey, true);
            blah.SetValue(key, val, RegistryValueKind.DWord);
        }

        static public bool testIfKeyExistsAndCreate(String baseKey, String key)
        {
            RegistryKey blah = RegKey;
            blah = blah.OpenSubKey(baseKey, true);
            if (blah != null)
            {
                try
                {
                    blah.CreateSubKey(key);
                    blah.Close();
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
