/*
 * Buffers event records in a blocking first-in, first-out queue shared between threads, and
 * defines the record type and an enumerator over a snapshot of the queue. Producers call
 * AddMessage. It builds a fresh record and enqueues it under the inner Queue's SyncRoot lock, then
 * pulses one waiting thread. Consumers call GetMessage or RemoveMessages, which wait on that same
 * lock object until enough records are present. IncomingEventBuffer is the process-wide instance,
 * created on first read. ToString writes each record as a 26-field tab-separated line and
 * FromStringToMsg reads it back, which is how FilterThreads copies records field by field.
 */
using System;
using System.Collections;
using System.Threading;

namespace TMService
{
    public static class DefinitionEventMessageList
    {
        /// <summary>
        /// Eight severity levels numbered from 0 (most severe) to 7, with the same names and
        /// numbers syslog uses for message severity.
        /// </summary>
        public enum eSyslogSeverityTypes
        {
            Emergency = 0,
            Alert = 1,
            Critical = 2,
            Error = 3,
            Warning = 4,
            Notice = 5,
            Informational = 6,
            Debug = 7
        }

        /// <summary>
        /// Backing field for the shared buffer; it stays null until IncomingEventBuffer is first
        /// read.
        /// </summary>
        static private EventMessageList _IncomingEventBuffer;
        /// <summary>
        /// When no list exists, the getter creates an empty one through the setter, so readers
        /// never get null from it. Assigning a new list swaps the buffer only for later readers. A
        /// thread already blocked in GetMessage on the previous list keeps waiting on that list's
        /// lock object.
        /// </summary>
        internal static EventMessageList IncomingEventBuffer
        {
            get
            {
                if (_IncomingEventBuffer == null)
                {
                    IncomingEventBuffer = new EventMessageList();
                }
                return _IncomingEventBuffer;
            }
            set { _IncomingEventBuffer = value; }
        }

        /// <summary>
        /// Blocking queue of EventMessageObject records. AddMessage, GetMessage, ClearMessages and
        /// RemoveMessages all lock _messages.SyncRoot, which is also the Monitor object used for
        /// waiting and pulsing, so their adds and removals never interleave.
        /// </summary>
        [Serializable]
        public class EventMessageList : ICollection
        {
            /// <summary>
            /// Inner non-generic Queue holding EventMessageObject instances, oldest first; its
            /// SyncRoot is the single lock and wait object for this list.
            /// </summary>
            private Queue _messages;

            #region Constructor
            public EventMessageList()
            {
                // The capacity argument only sizes the initial storage. Queue grows past it as
                // records are added, so it does not limit how many records can be buffered.
                _messages = new Queue(AppProperties.bufferSizeL);
            }
            #endregion

            #region Public Methods
            /// <summary>
            /// Builds a new record from the given fields and appends it. Monitor.Pulse must be
            /// called while holding the lock, or it throws SynchronizationLockException. It wakes
            /// one thread waiting in GetMessage or RemoveMessages, which then rechecks the count
            /// itself.
            /// </summary>
            public void AddMessage(System.DateTime EventDateTime, byte EventFacility, byte EventLevel, byte EventVersion,
                                    string EventHostName, string EventAppName, string EventProgID, string EventMsgID, string EventUser,
                                    string EventMessage, string EventSDtimeQuality, string EventSDorigin, string EventSDmeta, string EventSDother,
                                    string EventURL, string FWEvent, Int64 FWSourceIP, Int32 FWSourcePort, byte FWProtocol,
                                    Int64 FWDestinationIP, Int32 FWDestinationPort,
                                    int EventTLPPNo, System.DateTime EventDeletionDate, string EventMessageHash, string EventMessageChainHash, Int32 EventManipulationBits)
            {
                EventMessageObject message;
                lock (_messages.SyncRoot)
                {
                    message = new EventMessageObject(EventDateTime, EventFacility, EventLevel, EventVersion,
                                    EventHostName, EventAppName, EventProgID, EventMsgID, EventUser,
                                    EventMessage, EventSDtimeQuality, EventSDorigin, EventSDmeta, EventSDother,
                                    EventURL, FWEvent, FWSourceIP, FWSourcePort, FWProtocol,
                                    FWDestinationIP, FWDestinationPort,
                                    EventTLPPNo, EventDeletionDate,
                                    EventMessageHash, EventMessageChainHash, EventManipulationBits);
                    _messages.Enqueue(message);
                    Monitor.Pulse(_messages.SyncRoot);
                }
            }

            /// <summary>
            /// Appends a copy of m rather than m itself, built from m's current property values, so
            /// later changes the caller makes to m do not reach the queued entry. A null m throws
            /// NullReferenceException before anything is enqueued, and the lock statement still
            /// releases the lock.
            /// </summary>
            public void AddMessage(EventMessageObject m)
            {
                EventMessageObject message;
                lock (_messages.SyncRoot)
                {
                    message = new EventMessageObject(m.EventDateTime, m.EventFacility, m.EventLevel, m.EventVersion,
                                            m.EventHostName, m.EventAppName, m.EventProgID, m.EventMsgID, m.EventUser,
                                            m.EventMessage, m.EventSDtimeQuality, m.EventSDorigin, m.EventSDmeta, m.EventSDother,
                                            m.EventURL, m.FWEvent, m.FWSourceIP, m.FWSourcePort, m.FWProtocol,
                                            m.FWDestinationIP, m.FWDestinationPort,
                                            m.EventTLPPNo, m.EventDeletionDate,
                                            m.EventMessageHash, m.EventMessageChainHash, m.EventManipulationBits);
                    _messages.Enqueue(message);
                    Monitor.Pulse(_messages.SyncRoot);
                }
            }

            /// <summary>
            /// Removes and returns the oldest record, blocking with no timeout while the queue is
            /// empty. Monitor.Wait releases the lock while sleeping and retakes it before
            /// returning. The while loop rechecks Count after each wake because another consumer
            /// may already have taken the record that caused the pulse.
            /// </summary>
            public EventMessageObject GetMessage()
            {
                EventMessageObject message;
                lock (_messages.SyncRoot)
                {
                    while (_messages.Count == 0)
                        Monitor.Wait(_messages.SyncRoot);
                    message = (EventMessageObject)_messages.Dequeue();
                }
                return message;
            }

            /// <summary>
            /// Discards all buffered records under the lock. It sends no pulse, so threads blocked
            /// in GetMessage or RemoveMessages keep waiting for new records.
            /// </summary>
            public void ClearMessages()
            {
                lock (_messages.SyncRoot)
                {
                    _messages.Clear();
                }
            }

            #region ICollection Interface implementation
            public void CopyTo(Array array, int index)
            {
                throw new Exception("The method or operation is not implemented.");
            }

            /// <summary>
            /// Reads the inner count without taking the lock, so the value may differ by the time
            /// the caller uses it. GetMessage and RemoveMessages do their own check under the lock.
            /// </summary>
            public int Count
            {
                get { return _messages.Count; }
            }

            /// <summary>
            /// Passes on the inner Queue's flag, which for a plain Queue is false even though this
            /// list's own methods lock. Code that needs several calls to see one consistent state
            /// locks SyncRoot around them.
            /// </summary>
            public bool IsSynchronized
            {
                get { return _messages.IsSynchronized; }
            }

            /// <summary>
            /// Returns the very object AddMessage and GetMessage lock and wait on. Code that locks
            /// it keeps those methods out for as long as it holds the lock.
            /// </summary>
            public object SyncRoot
            {
                get { return _messages.SyncRoot; }
            }

            /// <summary>
            /// Returns an enumerator over an array copy of the queue taken at this moment, oldest
            /// first. Records added or removed afterwards are not seen by it.
            /// </summary>
            public IEnumerator GetEnumerator()
            {
                return new EventMessageObjectEnumerator(_messages);
            }
            #endregion
            #endregion
            /// <summary>
            /// Discards the count oldest records, first waiting with no timeout until at least
            /// count are present. For example, with 3 records buffered and count 5, it sleeps until
            /// two more have been added, then removes all five, leaving the queue empty. A count of
            /// zero or less passes the wait at once and removes nothing.
            /// </summary>
            public void RemoveMessages(int count)
            {
                lock (_messages.SyncRoot)
                {
                    while (_messages.Count < count)
                        Monitor.Wait(_messages.SyncRoot);
                    for (int a = 0; a < count; a++)
                        _messages.Dequeue();
                }
            }
        }

        /// <summary>
        /// One event record with 26 fields in a fixed order. That order is the column order of the
        /// tab-separated text produced by ToString and expected by FromStringToMsg.
        /// </summary>
        [Serializable]
        public class EventMessageObject
        {
            private System.DateTime _EventDateTime;
            private byte _EventFacility;
            private byte _EventLevel;
            private byte _EventVersion;
            private string _EventHostName;
            private string _EventAppName;
            private string _EventProgID;
            private string _EventMsgID;
            private string _EventUser;
            private string _EventMessage;
            private string _EventSDtimeQuality;
            private string _EventSDorigin;
            private string _EventSDmeta;
            private string _EventSDother;
            private string _EventURL;
            private string _FWEvent;
            private Int64 _FWSourceIP;
            private Int32 _FWSourcePort;
            private byte _FWProtocol;
            private Int64 _FWDestinationIP;
            private Int32 _FWDestinationPort;
            private int _EventTLPPNo;
            private DateTime _EventDeletionDate;
            private string _EventMessageHash;
            private string _EventMessageChainHash;
            private Int32 _EventManipulationBits;

            /// <summary>
            /// Stores each argument in its field as given, with no checks. String arguments may be
            /// null, but ToString then throws for any field it calls Replace on.
            /// </summary>
            public EventMessageObject(System.DateTime EventDateTime, byte EventFacility, byte EventLevel, byte EventVersion,
                                        string EventHostName, string EventAppName, string EventProgID, string EventMsgID, string EventUser,
                                        string EventMessage, string EventSDtimeQuality, string EventSDorigin, string EventSDmeta, string EventSDother,
                                        string EventURL, string FWEvent, Int64 FWSourceIP, Int32 FWSourcePort, byte FWProtocol,
                                        Int64 FWDestinationIP, Int32 FWDestinationPort,
                                        int EventTLPPNo, System.DateTime EventDeletionDate,
                                        string EventMessageHash, string EventMessageChainHash, Int32 EventManipulationBits)
            {
                _EventTLPPNo = EventTLPPNo;
                _EventDateTime = EventDateTime;
                _EventFacility = EventFacility;
                _EventLevel = EventLevel;
                _EventVersion = EventVersion;
                _EventHostName = EventHostName;
                _EventAppName = EventAppName;
                _EventProgID = EventProgID;
                _EventMsgID = EventMsgID;
                _EventUser = EventUser;
                _EventMessage = EventMessage;
                _EventSDtimeQuality = EventSDtimeQuality;
                _EventSDorigin = EventSDorigin;
                _EventSDmeta = EventSDmeta;
                _EventSDother = EventSDother;
                _EventURL = EventURL;
                _FWEvent = FWEvent;
                _FWSourceIP = FWSourceIP;
                _FWSourcePort = FWSourcePort;
                _FWProtocol = FWProtocol;
                _FWDestinationIP = FWDestinationIP;
                _FWDestinationPort = FWDestinationPort;
                _EventTLPPNo = EventTLPPNo;
                _EventDeletionDate = EventDeletionDate;
                _EventMessageHash = EventMessageHash;
                _EventMessageChainHash = EventMessageChainHash;
                _EventManipulationBits = EventManipulationBits;
            }

            /// <summary>
            /// Creates an empty record with zero numbers, empty strings and both dates set to the
            /// current UTC time. Empty strings rather than null keep ToString working, since it
            /// calls Replace on most string fields.
            /// </summary>
            public EventMessageObject()
            {
                _EventDateTime = DateTime.UtcNow;
                _EventFacility = 0;
                _EventLevel = 0;
                _EventVersion = 0;
                _EventHostName = "";
                _EventAppName = "";
                _EventProgID = "";
                _EventMsgID = "";
                _EventUser = "";
                _EventMessage = "";
                _EventSDtimeQuality = "";
                _EventSDorigin = "";
                _EventSDmeta = "";
                _EventSDother = "";
                _EventURL = "";
                _FWEvent = "";
                _FWSourceIP = 0;
                _FWSourcePort = 0;
                _FWProtocol = 0;
                _FWDestinationIP = 0;
                _FWDestinationPort = 0;
                _EventTLPPNo = 0;
                _EventDeletionDate = DateTime.UtcNow;
                _EventMessageHash = "";
                _EventMessageChainHash = "";
                _EventManipulationBits = 0;
            }
            #region EventMessageObject Properties
            public DateTime EventDateTime { get { return _EventDateTime; } set { _EventDateTime = value; } }
            public byte EventFacility { get { return _EventFacility; } set { _EventFacility = value; } }
            public byte EventLevel { get { return _EventLevel; } set { _EventLevel = value; } }
            public byte EventVersion { get { return _EventVersion; } set { _EventVersion = value; } }
            public string EventHostName { get { return _EventHostName; } set { _EventHostName = value; } }
            public string EventAppName { get { return _EventAppName; } set { _EventAppName = value; } }
            public string EventProgID { get { return _EventProgID; } set { _EventProgID = value; } }
            public string EventMsgID { get { return _EventMsgID; } set { _EventMsgID = value; } }
            public string EventUser { get { return _EventUser; } set { _EventUser = value; } }
            public string EventMessage { get { return _EventMessage; } set { _EventMessage = value; } }
            public string EventSDtimeQuality { get { return _EventSDtimeQuality; } set { _EventSDtimeQuality = value; } }
            public string EventSDorigin { get { return _EventSDorigin; } set { _EventSDorigin = value; } }
            public string EventSDmeta { get { return _EventSDmeta; } set { _EventSDmeta = value; } }
            public string EventSDother { get { return _EventSDother; } set { _EventSDother = value; } }
            public string EventURL { get { return _EventURL; } set { _EventURL = value; } }
            public string FWEvent { get { return _FWEvent; } set { _FWEvent = value; } }
            public Int64 FWSourceIP { get { return _FWSourceIP; } set { _FWSourceIP = value; } }
            public Int32 FWSourcePort { get { return _FWSourcePort; } set { _FWSourcePort = value; } }
            public byte FWProtocol { get { return _FWProtocol; } set { _FWProtocol = value; } }
            public Int64 FWDestinationIP { get { return _FWDestinationIP; } set { _FWDestinationIP = value; } }
            public Int32 FWDestinationPort { get { return _FWDestinationPort; } set { _FWDestinationPort = value; } }
            public int EventTLPPNo { get { return _EventTLPPNo; } set { _EventTLPPNo = value; } }
            public DateTime EventDeletionDate { get { return _EventDeletionDate; } set { _EventDeletionDate = value; } }
            public string EventMessageHash { get { return _EventMessageHash; } set { _EventMessageHash = value; } }
            public string EventMessageChainHash { get { return _EventMessageChainHash; } set { _EventMessageChainHash = value; } }
            public Int32 EventManipulationBits { get { return _EventManipulationBits; } set { _EventManipulationBits = value; } }

            #endregion
            #region EventMessageObject Methods
            /// <summary>
            /// Writes the 26 fields, in declaration order, as one line separated by tab characters.
            /// Tabs inside text fields become spaces so each field stays in its own column for
            /// FromStringToMsg; the two hash fields are written without that replacement. Both
            /// dates keep only milliseconds, so a round trip through FromStringToMsg drops finer
            /// ticks, and the parsed value comes back with DateTimeKind.Unspecified.
            /// </summary>
            public override string ToString()
            {
                return _EventDateTime.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\t" +
                        _EventFacility.ToString() + "\t" + _EventLevel.ToString() + "\t" + _EventVersion + "\t" +
                        _EventHostName.Replace('\t', ' ') + "\t" + _EventAppName.Replace('\t', ' ') + "\t" + _EventProgID.Replace('\t', ' ') + "\t" + _EventMsgID.Replace('\t', ' ') + "\t" + _EventUser.Replace('\t', ' ') + "\t" +
                        _EventMessage.Replace('\t', ' ') + "\t" + _EventSDtimeQuality.Replace('\t', ' ') + "\t" + _EventSDorigin.Replace('\t', ' ') + "\t" + _EventSDmeta.Replace('\t', ' ') + "\t" + _EventSDother.Replace('\t', ' ') + "\t" + _EventURL.Replace('\t', ' ') + "\t" +
                        _FWEvent.Replace('\t', ' ') + "\t" + _FWSourceIP.ToString() + "\t" + _FWSourcePort.ToString() + "\t" + _FWProtocol.ToString() + "\t" +
                        _FWDestinationIP.ToString() + "\t" + _FWDestinationPort.ToString() + "\t" +
                        _EventTLPPNo.ToString() + "\t" + _EventDeletionDate.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\t" +
                        _EventMessageHash + "\t" + _EventMessageChainHash + "\t" + _EventManipulationBits.ToString();
            }

            /// <summary>
            /// Overwrites every field from a line in the ToString layout. The text is split on
            /// tabs, fields 0 to 25 are parsed in order, and any further fields are ignored. Fewer
            /// than 26 fields throws IndexOutOfRangeException, and a bad number throws
            /// FormatException or OverflowException. Fields assigned before the failing one keep
            /// their new values, so the record can be left half updated.
            /// </summary>
            public void FromStringToMsg(string msgString)
            {
                string[] strFields = new string[26];
                strFields = msgString.Split('\t');
                _EventDateTime = DateTime.Parse(strFields[0]);
                _EventFacility = Convert.ToByte(strFields[1]);
                _EventLevel = Convert.ToByte(strFields[2]);
                _EventVersion = Convert.ToByte(strFields[3]);
                _EventHostName = strFields[4];
                _EventAppName = strFields[5];
                _EventProgID = strFields[6];
                _EventMsgID = strFields[7];
                _EventUser = strFields[8];
                _EventMessage = strFields[9];
                _EventSDtimeQuality = strFields[10];
                _EventSDorigin = strFields[11];
                _EventSDmeta = strFields[12];
                _EventSDother = strFields[13];
                _EventURL = strFields[14];
                _FWEvent = strFields[15];
                _FWSourceIP = Convert.ToInt64(strFields[16]);
                _FWSourcePort = Convert.ToInt32(strFields[17]);
                _FWProtocol = Convert.ToByte(strFields[18]);
                _FWDestinationIP = Convert.ToInt64(strFields[19]);
                _FWDestinationPort = Convert.ToInt32(strFields[20]);
                _EventTLPPNo = Convert.ToInt32(strFields[21]);
                _EventDeletionDate = DateTime.Parse(strFields[22]);
                _EventMessageHash = strFields[23];
                _EventMessageChainHash = strFields[24];
                _EventManipulationBits = Convert.ToInt32(strFields[25]);
            }
            #endregion
        }

        /// <summary>
        /// Walks an array copy of a Queue's contents taken in the constructor, oldest first,
        /// following the IEnumerator pattern of calling MoveNext and then Current.
        /// </summary>
        public class EventMessageObjectEnumerator : IEnumerator
        {
            public EventMessageObject[] _messages;

            // Enumerators are positioned before the first element
            // until the first MoveNext() call.
            int position = -1;

            /// <summary>
            /// Copies the queue with ToArray and casts each item. Any element that is not an
            /// EventMessageObject throws InvalidCastException here rather than during enumeration.
            /// </summary>
            public EventMessageObjectEnumerator(Queue messages)
            {
                object[] _tmpMessages = messages.ToArray();
                _messages = new EventMessageObject[_tmpMessages.Length];
                for (int l = 0; l < _tmpMessages.Length; l++)
                    _messages[l] = (EventMessageObject)_tmpMessages[l];
            }

            /// <summary>
            /// Advances one step and returns whether the new position is inside the array; for an
            /// empty array the first call already returns false. Later calls after the end keep
            /// raising position and keep returning false.
            /// </summary>
            public bool MoveNext()
            {
                position++;
                return (position < _messages.Length);
            }

            public void Reset()
            {
                position = -1;
            }

            /// <summary>
            /// Before the first MoveNext (position -1) or past the end, the array access throws
            /// IndexOutOfRangeException. That exception is turned into InvalidOperationException,
            /// the one IEnumerator callers expect.
            /// </summary>
            public object Current
            {
                get
                {
                    try
                    {
                        return _messages[position];
                    }
                    catch (IndexOutOfRangeException)
                    {
                        throw new InvalidOperationException();
                    }
                }
            }
        }

    }
}
