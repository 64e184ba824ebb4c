/*
 * Holds the service's settings and runtime state as static members, which every thread in the
 * process reads and writes without locking. The worker loop in EventToSyslogService fills the
 * settings from the registry before it starts the collector, sender and timer threads, and fills
 * them again only after stopping those threads. Within one pass, the workers therefore see a fixed
 * configuration. The collector adds new entries to EventBuffer.
 */
using System;

namespace EventToSyslogService
{
    static class AppProperties
    {
        // Restart control, set by OneMinuteTimer when the registry holds a newer configuration
        private static DateTime _DateTimeLastChange;
        /// <summary>
        /// Time of the configuration in use, read from the DateTimeLastChange registry value by
        /// readProperiesFromRegistry.
        /// </summary>
        internal static DateTime DateTimeLastChange { get { return _DateTimeLastChange; } set { _DateTimeLastChange = value; } }

        private static bool _initiateRestart;
        /// <summary>
        /// The worker loop sets this to false at the start of each pass. When it is true, the loop
        /// stops the worker threads, reads the registry again and starts new workers.
        /// </summary>
        internal static bool initiateRestart { get { return _initiateRestart; } set { _initiateRestart = value; } }

        // Events collected from the event logs, waiting for the syslog sender
        private static DefinitionEventRFC5424.EventRFC5424List _EventBuffer = new DefinitionEventRFC5424.EventRFC5424List();
        internal static DefinitionEventRFC5424.EventRFC5424List EventBuffer
        {
            get
            {
                // After EventBuffer is set to null, the next read assigns a new empty list through
                // the setter and returns that list.
                if (_EventBuffer == null)
                {
                    EventBuffer = new DefinitionEventRFC5424.EventRFC5424List();
                }
                return _EventBuffer;
            }
            set { _EventBuffer = value; }
        }

        // Settings read from HKLM\SOFTWARE\DalleTra\EventToSyslog, written by the EventToSyslogControlApplication
        private static string[] _EventLogs = new string[32];
        /// <summary>
        /// Has 32 slots, and slot i holds the log name from registry value EventLogs plus i; an
        /// empty string marks an unused slot. The reading loops take their bound from this length,
        /// and EventLogsActive is indexed with the same i, so the two arrays must stay the same
        /// length.
        /// </summary>
        internal static string[] EventLogs { get { return _EventLogs; } set { _EventLogs = value; } }

        private static bool[] _EventLogsActive = new bool[32];
        /// <summary>
        /// Parallel to EventLogs: EventLogsActive[i] says whether the log in slot i is watched.
        /// </summary>
        internal static bool[] EventLogsActive { get { return _EventLogsActive; } set { _EventLogsActive = value; } }

        private static string _SyslogReceiver;
        internal static string SyslogReceiver { get { return _SyslogReceiver; } set { _SyslogReceiver = value; } }

        private static int _SyslogProtocol;
        /// <summary>
        /// The index as the control application stores it: 0 UDP, 1 TCP, 2 TCP with TLS.
        /// </summary>
        internal static int SyslogProtocol { get { return _SyslogProtocol; } set { _SyslogProtocol = value; } }

        private static int _SyslogPort;
        /// <summary>
        /// 514 when the registry has no value.
        /// </summary>
        internal static int SyslogPort { get { return _SyslogPort; } set { _SyslogPort = value; } }

        private static bool _SyslogRFC5424;
        internal static bool SyslogRFC5424 { get { return _SyslogRFC5424; } set { _SyslogRFC5424 = value; } }

        private static bool _RFC5424OptionIgnorSSLErrors;
        internal static bool RFC5424OptionIgnorSSLErrors { get { return _RFC5424OptionIgnorSSLErrors; } set { _RFC5424OptionIgnorSSLErrors = value; } }

        private static bool _RFC5424OptionInUTC;
        internal static bool RFC5424OptionInUTC { get { return _RFC5424OptionInUTC; } set { _RFC5424OptionInUTC = value; } }

        private static bool _RFC5424OptionTimestampMS;
        internal static bool RFC5424OptionTimestampMS { get { return _RFC5424OptionTimestampMS; } set { _RFC5424OptionTimestampMS = value; } }

        private static bool _RFC5424OptionUnicode;
        internal static bool RFC5424OptionUnicode { get { return _RFC5424OptionUnicode; } set { _RFC5424OptionUnicode = value; } }

        private static int _defaultFacility;
        /// <summary>
        /// Stored as an int and cast to byte when an entry is buffered. The default is 1.
        /// </summary>
        internal static int defaultFacility { get { return _defaultFacility; } set { _defaultFacility = value; } }

        private static bool _defaultInfoActive;
        internal static bool defaultInfoActive { get { return _defaultInfoActive; } set { _defaultInfoActive = value; } }

        private static int _defaultInfoSeverity;
        /// <summary>
        /// Cast to byte in collectEntry. The default is 6. The other entry types follow the same
        /// pattern, with defaults of 4, 3, 5 and 4.
        /// </summary>
        internal static int defaultInfoSeverity { get { return _defaultInfoSeverity; } set { _defaultInfoSeverity = value; } }

        private static bool _defaultWarningActive;
        internal static bool defaultWarningActive { get { return _defaultWarningActive; } set { _defaultWarningActive = value; } }

        private static int _defaultWarningSeverity;
        internal static int defaultWarningSeverity { get { return _defaultWarningSeverity; } set { _defaultWarningSeverity = value; } }

        private static bool _defaultErrorActive;
        internal static bool defaultErrorActive { get { return _defaultErrorActive; } set { _defaultErrorActive = value; } }

        private static int _defaultErrorSeverity;
        internal static int defaultErrorSeverity { get { return _defaultErrorSeverity; } set { _defaultErrorSeverity = value; } }

        private static bool _defaultAuditSuccActive;
        internal static bool defaultAuditSuccActive { get { return _defaultAuditSuccActive; } set { _defaultAuditSuccActive = value; } }

        private static int _defaultAuditSuccSeverity;
        internal static int defaultAuditSuccSeverity { get { return _defaultAuditSuccSeverity; } set { _defaultAuditSuccSeverity = value; } }

        private static bool _defaultAuditFailActive;
        internal static bool defaultAuditFailActive { get { return _defaultAuditFailActive; } set { _defaultAuditFailActive = value; } }

        private static int _defaultAuditFailSeverity;
        internal static int defaultAuditFailSeverity { get { return _defaultAuditFailSeverity; } set { _defaultAuditFailSeverity = value; } }
    }
}
