/*
 * Holds public counters of the TM: events received and stored, then received events split into
 * eight severities from debug to emergency; each starts at zero, and nothing here fills or resets
 * them.
 */
using System;

namespace Messages
{
    // statistics of the TM for the last minute
    [Serializable]
    public class TMStaticticsObject
    {
        public int TMEventsReceivedLastMin;
        public int TMEventsStoredLastMin;
        public int TMDebugEventsReceivedLastMin;
        public int TMInfoEventsReceivedLastMin;
        public int TMNoticeEventsReceivedLastMin;
        public int TMWarningEventsReceivedLastMin;
        public int TMErrorEventsReceivedLastMin;
        public int TMCriticalEventsReceivedLastMin;
        public int TMAlertEventsReceivedLastMin;
        public int TMEmergEventsReceivedLastMin;
    }
}
