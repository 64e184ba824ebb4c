using System;

namespace Messages
{
    // statistics of one TLPP for the last minute, sent by the TLPP to the TM (BinaryFormatter)
    [Serializable]
    public class TLPPStaticticsObject
    {
        public int TLPPID;
        public Version TLPPVersion;
        public DateTime TLPPStartupTime;
        public int TLPPEventsReceivedLastMin;
        public int TLPPEventsDroppedLastMin;
        public int TLPPEventsForwardedLastMin;
        public int TLPPDebugEventsReceivedLastMin;
        public int TLPPInfoEventsReceivedLastMin;
        public int TLPPNoticeEventsReceivedLastMin;
        public int TLPPWarningEventsReceivedLastMin;
        public int TLPPErrorEventsReceivedLastMin;
        public int TLPPCriticalEventsReceivedLastMin;
        public int TLPPAlertEventsReceivedLastMin;
        public int TLPPEmergEventsReceivedLastMin;
    }
}
