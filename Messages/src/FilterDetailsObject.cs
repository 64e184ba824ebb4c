using System;

namespace Messages
{
    // one filter of a TLPP group, sent by the TM to the TLPP (BinaryFormatter)
    [Serializable]
    public struct FilterDetailsObject
    {
        public string FilterDetailsName;
        public bool FilterDetailsAnd;
        public DateTime FilterLastChange;
        public string FilterProgCode;
    }
}
