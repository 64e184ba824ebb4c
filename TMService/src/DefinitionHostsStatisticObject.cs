/*
 * Holds per-host statistics as a plain serializable record: host names, a numeric address, the
 * last contact time, and counts of events since midnight, in total and for each of eight severity
 * names. It has no logic of its own. Both constructors only set fields, and every property reads
 * or writes its field directly, so this class does no counting or midnight resetting itself.
 */
using System;

namespace TMService
{
    public static class DefinitionHostsStatisticObject
    {
        [Serializable]
        public class TMHostsStatisticObject
        {
            private string _HostName;
            private string _DNSName;
            private string _MyName;
            /// <summary>
            /// Host address kept as a 64-bit integer rather than as text.
            /// </summary>
            private long _HostIP;
            private System.DateTime _HostLastContact;
            /// <summary>
            /// Total kept separately from the per-severity counters below; nothing in this class
            /// keeps it equal to their sum.
            /// </summary>
            private int _TotalSinceMidnight;
            private int _EmergSinceMidnight;
            private int _AlertSinceMidnight;
            private int _CriticalSinceMidnight;
            private int _ErrorSinceMidnight;
            /// <summary>
            /// Counter for the Warning severity, spelled as it stands in both the field and its
            /// property.
            /// </summary>
            private int _WanringSinceMidnight;
            private int _NoticeSinceMidnight;
            private int _InfoSinceMidnight;
            private int _DebugSinceMidnight;

            /// <summary>
            /// Starts with empty names, address 0, every counter at 0 and the last contact set to
            /// the current UTC time.
            /// </summary>
            public TMHostsStatisticObject()
            {
                _HostName = "";
                _DNSName = "";
                _MyName = "";
                _HostIP = 0;
                _HostLastContact = DateTime.UtcNow;
                _TotalSinceMidnight = 0;
                _EmergSinceMidnight = 0;
                _AlertSinceMidnight = 0;
                _CriticalSinceMidnight = 0;
                _ErrorSinceMidnight = 0;
                _WanringSinceMidnight = 0;
                _NoticeSinceMidnight = 0;
                _InfoSinceMidnight = 0;
                _DebugSinceMidnight = 0;



            }
            /// <summary>
            /// Takes every field in declaration order and stores each without checks.
            /// </summary>
            public TMHostsStatisticObject(string HostName, string DNSName, string MyName, long HostIP, System.DateTime HostLastContact, int TotalSinceMidnight, int EmergSinceMidnight, int AlertSinceMidnight, int CriticalSinceMidnight, int ErrorSinceMidnight, int WanringSinceMidnight, int NoticeSinceMidnight, int InfoSinceMidnight, int DebugSinceMidnight)
            {
                _HostName = HostName;
                _DNSName = DNSName;
                _MyName = MyName;
                _HostIP = HostIP;
                _HostLastContact = HostLastContact;
                _TotalSinceMidnight = TotalSinceMidnight;
                _EmergSinceMidnight = EmergSinceMidnight;
                _AlertSinceMidnight = AlertSinceMidnight;
                _CriticalSinceMidnight = CriticalSinceMidnight;
                _ErrorSinceMidnight = ErrorSinceMidnight;
                _WanringSinceMidnight = WanringSinceMidnight;
                _NoticeSinceMidnight = NoticeSinceMidnight;
                _InfoSinceMidnight = InfoSinceMidnight;
                _DebugSinceMidnight = DebugSinceMidnight;

            }
            public string HostName { get { return _HostName; } set { _HostName = value; } }
            public string DNSName { get { return _DNSName; } set { _DNSName = value; } }
            public string MyName { get { return _MyName; } set { _MyName = value; } }
            public long HostIP { get { return _HostIP; } set { _HostIP = value; } }
            public DateTime HostLastContact { get { return _HostLastContact; } set { _HostLastContact = value; } }
            public int TotalSinceMidnight { get { return _TotalSinceMidnight; } set { _TotalSinceMidnight = value; } }
            public int EmergSinceMidnight { get { return _EmergSinceMidnight; } set { _EmergSinceMidnight = value; } }
            public int AlertSinceMidnight { get { return _AlertSinceMidnight; } set { _AlertSinceMidnight = value; } }
            public int CriticalSinceMidnight { get { return _CriticalSinceMidnight; } set { _CriticalSinceMidnight = value; } }
            public int ErrorSinceMidnight { get { return _ErrorSinceMidnight; } set { _ErrorSinceMidnight = value; } }
            public int WanringSinceMidnight { get { return _WanringSinceMidnight; } set { _WanringSinceMidnight = value; } }
            public int NoticeSinceMidnight { get { return _NoticeSinceMidnight; } set { _NoticeSinceMidnight = value; } }
            public int InfoSinceMidnight { get { return _InfoSinceMidnight; } set { _InfoSinceMidnight = value; } }
            public int DebugSinceMidnight { get { return _DebugSinceMidnight; } set { _DebugSinceMidnight = value; } }
        }
    }
}
