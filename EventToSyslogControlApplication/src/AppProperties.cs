/*
 * Reads and writes settings under the local machine registry hive, and holds the program's shared
 * settings and event-log state in static properties. Each registry method opens the named subkey
 * relative to RegKey, which falls back to HKEY_LOCAL_MACHINE the first time it is read while
 * unset. The read overloads that take a default write that default back when the read fails, so a
 * missing value becomes stored text on first use. AppProperties keeps the syslog receiver,
 * protocol, port, RFC 5424 options and per-entry-kind defaults, plus event-log arrays and an event
 * buffer that are created lazily on first access.
 */
using System;
using Microsoft.Win32;

namespace EventToSyslogControlApplication
{

	public static class RegistryOperation
	{

		private static RegistryKey _regKey;
		/// <summary>
		/// Assigning another RegistryKey sends every later operation to that root; assigning null
		/// makes the next read fall back to LocalMachine again.
		/// </summary>
		public static RegistryKey RegKey
		{
			get {
				if (_regKey == null) {
					RegKey = Registry.LocalMachine;
				}
				return _regKey;
			}
			set { _regKey = value; }
		}

		//Lesen von EinzelWerten 
		public static string RetrivedFromRegistry(string baseKey, string key)
		{
			// Opens read-only, and OpenSubKey returns null when baseKey does not exist, so a
			// missing subkey surfaces as a NullReferenceException from the next line.
			RegistryKey regBaseKey = RegKey.OpenSubKey(baseKey, false);
			// GetValue returns null for a missing value, and calling ToString on it throws, so
			// this overload has no fallback and callers see the exception.
			return regBaseKey.GetValue(key, null).ToString();
		}

		//Lesen von EinzelWerten, falls der Key nicht vorhanden ist, wird dieser mit dem defaultValue erstellt
		public static string RetrivedFromRegistry(string baseKey, string key, string defaultValue)
		{
			// Opened writable because the catch block may need to store the default in this key.
			RegistryKey regBaseKey = RegKey.OpenSubKey(baseKey, true);

			// Any exception from the read, including a missing value, lands in the catch, which
			// stores defaultValue as REG_SZ and returns it. If baseKey itself is missing,
			// regBaseKey is null and the SetValue in the catch throws out of the method.
			try {
				return regBaseKey.GetValue(key, null).ToString();
			} catch {
				regBaseKey.SetValue(key, defaultValue, RegistryValueKind.String);
				regBaseKey.Close();
				return defaultValue;
			}
		}

		/// <summary>
		/// The default is stored as a DWORD but still returned as text, e.g. a default of 514
		/// returns "514"; an existing DWORD value is also returned as its decimal text.
		/// </summary>
		public static string RetrivedFromRegistry(string baseKey, string key, int defaultValue)
		{
			RegistryKey regBaseKey = RegKey.OpenSubKey(baseKey, true);

			try {
				return regBaseKey.GetValue(key, null).ToString();
			} catch {
				regBaseKey.SetValue(key, defaultValue, RegistryValueKind.DWord);
				regBaseKey.Close();
				return defaultValue.ToString();
			}
		}


		/// <summary>
		/// The default is stored as the text "True" or "False" from bool.ToString, so it reads back
		/// as that same string and callers must parse it.
		/// </summary>
		public static string RetrivedFromRegistry(string baseKey, string key, bool defaultValue)
		{
			RegistryKey regBaseKey = RegKey.OpenSubKey(baseKey, true);

			try {
				return regBaseKey.GetValue(key, null).ToString();
			} catch {
				regBaseKey.SetValue(key, defaultValue.ToString(), RegistryValueKind.String);
				regBaseKey.Close();
				return defaultValue.ToString();
			}
		}


		/// <summary>
		/// SetValue creates the value or overwrites an existing one, but the subkey must already
		/// exist or regBaseKey is null and the call throws.
		/// </summary>
		public static void SendToRegistryKey(string baseKey, string key, string val)
		{
			RegistryKey regBaseKey = RegKey.OpenSubKey(baseKey, true);
			regBaseKey.SetValue(key, val, RegistryValueKind.String);
			regBaseKey.Close();
		}

		/// <summary>
		/// Writes the integer as a DWORD, matching the type the int read overload creates.
		/// </summary>
		public static void SendToRegistryKey(string baseKey, string key, int val)
		{
			RegistryKey regBaseKey = RegKey.OpenSubKey(baseKey, true);
			regBaseKey.SetValue(key, val, RegistryValueKind.DWord);
			regBaseKey.Close();
		}
		/// <summary>
		/// Writes "True" or "False" as REG_SZ, matching the format the bool read overload stores,
		/// so both paths can be parsed the same way.
		/// </summary>
		public static void SendToRegistryKey(string baseKey, string key, bool val)
		{
			RegistryKey regBaseKey = RegKey.OpenSubKey(baseKey, true);
			regBaseKey.SetValue(key, val.ToString(), RegistryValueKind.String);
			regBaseKey.Close();
		}


		/// <summary>
		/// Tests for a subkey, not a value: baseKey "Software\A" with key "B" opens "Software\A\B".
		/// A missing path makes OpenSubKey return null, which yields false.
		/// </summary>
		public static bool testIfKeyExists(string baseKey, string key)
		{
			RegistryKey regBaseKey = RegKey;

			regBaseKey = regBaseKey.OpenSubKey(baseKey + "\\" + key, false);

			if (regBaseKey != null) {
				return true;
			} else {
				return false;
			}

		}

		/// <summary>
		/// CreateSubKey also opens an existing key, so this returns true whether the subkey was new
		/// or already there. A missing baseKey, or any exception such as denied write access, is
		/// swallowed and the method returns false.
		/// </summary>
		public static bool testIfKeyExistsAndCreate(string baseKey, string key)
		{
			RegistryKey regBaseKey = RegKey;

			try {
				regBaseKey = regBaseKey.OpenSubKey(baseKey, true);

				if (regBaseKey != null) {
					try {
						regBaseKey.CreateSubKey(key);
						regBaseKey.Close();
						return true;
					} catch {
					}
				}
			} catch {
			}

			return false;

		}
	}







	public static class AppProperties
	{

		/// <summary>
		/// Syslog severity codes from 0 to 7, where a lower number is more severe.
		/// </summary>
		internal enum SeverityTypes
		{
			/// <summary>
			/// Emergency: system is unusable
			/// </summary>
			Emergency = 0,
			/// <summary>
			/// Alert: action must be taken immediately
			/// </summary>
			Alert = 1,
			/// <summary>
			/// Critical: critical conditions
			/// </summary>
			Critical = 2,
			/// <summary>
			/// Error: error conditions
			/// </summary>
			Error = 3,
			/// <summary>
			/// Warning: warning conditions
			/// </summary>
			Warning = 4,
			/// <summary>
			/// Notice: normal but significant condition
			/// </summary>
			Notice = 5,
			/// <summary>
			/// Informational: informational messages
			/// </summary>
			Info = 6,
			/// <summary>
			/// Debug: debug-level messages
			/// </summary>
			Debug = 7
		}

		/// <summary>
		/// Syslog facility codes from 0 to 23; the eight local-use codes fill 16 to 23.
		/// </summary>
		internal enum FacilityTypes
		{
			/// <summary>
			/// kernel messages
			/// </summary>
			Kernel = 0,
			/// <summary>
			/// user-level messages
			/// </summary>
			User = 1,
			/// <summary>
			/// mail system
			/// </summary>
			Mail = 2,
			/// <summary>
			/// system daemons
			/// </summary>
			SysDaemon = 3,
			/// <summary>
			/// security/authorization messages
			/// </summary>
			Auth = 4,
			/// <summary>
			/// messages generated internally by syslogd
			/// </summary>
			Syslog = 5,
			/// <summary>
			/// line printer subsystem
			/// </summary>
			Lpr = 6,
			/// <summary>
			/// network news subsystem
			/// </summary>
			News = 7,
			/// <summary>
			/// UUCP subsystem
			/// </summary>
			UUCP = 8,
			/// <summary>
			/// clock daemon
			/// </summary>
			Clock = 9,
			/// <summary>
			/// security/authorization messages
			/// </summary>
			SecAuth = 10,
			/// <summary>
			/// FTP daemon
			/// </summary>
			FTP = 11,
			/// <summary>
			/// NTP subsystem
			/// </summary>
			NTP = 12,
			/// <summary>
			/// log audit
			/// </summary>
			LogAudit = 13,
			/// <summary>
			/// log alert
			/// </summary>
			LogAlert = 14,
			/// <summary>
			/// clock daemon
			/// </summary>
			clock = 15,
			/// <summary>
			/// local use 0  (local0)
			/// </summary>
			Local0 = 16,
			/// <summary>
			/// local use 1  (local1)
			/// </summary>
			Local1 = 17,
			/// <summary>
			/// local use 2  (local2)
			/// </summary>
			Local2 = 18,
			/// <summary>
			/// local use 3  (local3)
			/// </summary>
			Local3 = 19,
			/// <summary>
			/// local use 4  (local4)
			/// </summary>
			Local4 = 20,
			/// <summary>
			/// local use 5  (local5)
			/// </summary>
			Local5 = 21,
			/// <summary>
			/// local use 6  (local6)
			/// </summary>
			Local6 = 22,
			/// <summary>
			/// local use 7  (local7)
			/// </summary>
			Local7 = 23
		}


		/// <summary>
		/// Created empty on first read; assigning null makes the next read start a fresh empty
		/// list.
		/// </summary>
		private static DefinitionEventRFC5424.EventRFC5424List _EventBuffer;
		internal static DefinitionEventRFC5424.EventRFC5424List EventBuffer {
			get {
				if (_EventBuffer == null) {
					EventBuffer = new DefinitionEventRFC5424.EventRFC5424List();
				}
				return _EventBuffer;
			}
			set { _EventBuffer = value; }
		}


		/// <summary>
		/// Both this array and EventLogsActive are created with 32 entries on first read. Their
		/// setters accept arrays of any length, so the two lengths match only if callers keep them
		/// equal.
		/// </summary>
		private static string[] _EventLogs;
		internal static string[] EventLogs {
			get {
				if (_EventLogs == null) {
					EventLogs = new string[32];
				}
				return _EventLogs;
			}
			set { _EventLogs = value; }
		}

		private static bool[] _EventLogsActive;
		internal static bool[] EventLogsActive {
			get {
				if (_EventLogsActive == null) {
					EventLogsActive = new bool[32];
				}
				return _EventLogsActive;
			}
			set { _EventLogsActive = value; }
		}


		/// <summary>
		/// Stays null until assigned, since this property has no lazy default.
		/// </summary>
		private static string _regkeyForForm2;
		internal static string regkeyForForm2 {
			get { return _regkeyForForm2; }
			set { _regkeyForForm2 = value; }
		}




		/// <summary>
		/// Reads as DateTime.MinValue until it is first assigned.
		/// </summary>
		private static DateTime _DateTimeLastChange;
		internal static DateTime DateTimeLastChange {
			get { return _DateTimeLastChange; }
			set { _DateTimeLastChange = value; }
		}


		/// <summary>
		/// Null until assigned, unlike the lazily created members above.
		/// </summary>
		private static string _SyslogReceiver;
		internal static string SyslogReceiver {
			get { return _SyslogReceiver; }
			set { _SyslogReceiver = value; }
		}

		private static int _SyslogProtocol;
		internal static int SyslogProtocol {
			get { return _SyslogProtocol; }
			set { _SyslogProtocol = value; }
		}

		private static int _SyslogPort;
		internal static int SyslogPort {
			get { return _SyslogPort; }
			set { _SyslogPort = value; }
		}

		/// <summary>
		/// This flag and the RFC5424Option flags below all read false until assigned.
		/// </summary>
		private static bool _SyslogRFC5424;
		internal static bool SyslogRFC5424 {
			get { return _SyslogRFC5424; }
			set { _SyslogRFC5424 = value; }
		}

		private static bool _RFC5424OptionIgnorSSLErrors;
		internal static bool RFC5424OptionIgnorSSLErrors {
			get { return _RFC5424OptionIgnorSSLErrors; }
			set { _RFC5424OptionIgnorSSLErrors = value; }
		}

		private static bool _RFC5424OptionInUTC;
		internal static bool RFC5424OptionInUTC {
			get { return _RFC5424OptionInUTC; }
			set { _RFC5424OptionInUTC = value; }
		}

		private static bool _RFC5424OptionTimestampMS;
		internal static bool RFC5424OptionTimestampMS {
			get { return _RFC5424OptionTimestampMS; }
			set { _RFC5424OptionTimestampMS = value; }
		}

		private static bool _RFC5424OptionUnicode;
		internal static bool RFC5424OptionUnicode {
			get { return _RFC5424OptionUnicode; }
			set { _RFC5424OptionUnicode = value; }
		}

		/// <summary>
		/// Reads 0 until assigned, as does every int setting in this class.
		/// </summary>
		private static int _defaultFacility;
		internal static int defaultFacility {
			get { return _defaultFacility; }
			set { _defaultFacility = value; }
		}

		/// <summary>
		/// From here the defaults come in pairs, an active flag and a severity int for each entry
		/// kind: info, warning, error, audit success and audit failure. An unset pair reads as
		/// false and 0.
		/// </summary>
		private static bool _defaultInfoActive;
		internal static bool defaultInfoActive {
			get { return _defaultInfoActive; }
			set { _defaultInfoActive = value; }
		}

		private static int _defaultInfoSeverity;
		internal static int defaultInfoSeverity {
			get { return _defaultInfoSeverity; }
			set { _defaultInfoSeverity = value; }
		}

		private static bool _defaultWarningActive;
		internal static bool defaultWarningActive {
			get { return _defaultWarningActive; }
			set { _defaultWarningActive = value; }
		}

		private static int _defaultWarningSeverity;
		internal static int defaultWarningSeverity {
			get { return _defaultWarningSeverity; }
			set { _defaultWarningSeverity = value; }
		}

		private static bool _defaultErrorActive;
		internal static bool defaultErrorActive {
			get { return _defaultErrorActive; }
			set { _defaultErrorActive = value; }
		}

		private static int _defaultErrorSeverity;
		internal static int defaultErrorSeverity {
			get { return _defaultErrorSeverity; }
			set { _defaultErrorSeverity = value; }
		}


		private static bool _defaultAuditSuccActive;
		internal static bool defaultAuditSuccActive {
			get { return _defaultAuditSuccActive; }
			set { _defaultAuditSuccActive = value; }
		}

		private static int _defaultAuditSuccSeverity;
		internal static int defaultAuditSuccSeverity {
			get { return _defaultAuditSuccSeverity; }
			set { _defaultAuditSuccSeverity = value; }
		}

		private static bool _defaultAuditFailActive;
		internal static bool defaultAuditFailActive {
			get { return _defaultAuditFailActive; }
			set { _defaultAuditFailActive = value; }
		}

		private static int _defaultAuditFailSeverity;
		internal static int defaultAuditFailSeverity {
			get { return _defaultAuditFailSeverity; }
			set { _defaultAuditFailSeverity = value; }
		}

	}
}
