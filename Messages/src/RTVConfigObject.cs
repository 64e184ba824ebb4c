/*
 * Carries an RTV session's status flag, multicast flag, port, IP address and timer; the
 * constructor copies its arguments unchanged, with no range or null checks, and the class is
 * marked serializable.
 */
using System;

namespace Messages
{
    // state of one RTV (real time viewer) session of the TM
    [Serializable]
    public class RTVConfigObject
    {
        public RTVConfigObject(bool SessionStatus, bool Multicast, int RTVPort, string RTVIP, int RTVTimer)
        {
            this.SessionStatus = SessionStatus;
            this.Multicast = Multicast;
            this.RTVPort = RTVPort;
            this.RTVIP = RTVIP;
            this.RTVTimer = RTVTimer;
        }

        public bool SessionStatus { get; set; }
        public bool Multicast { get; set; }
        public int RTVPort { get; set; }
        public string RTVIP { get; set; }
        public int RTVTimer { get; set; }
    }
}
