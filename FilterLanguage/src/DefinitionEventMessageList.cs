/*
 * Provides one shared, blocking first-in-first-out buffer of event records that producer threads
 * fill and consumer threads drain. AddMessage builds a new EventMessageObject, enqueues it while
 * holding the queue's SyncRoot, and pulses that same monitor. GetMessage and RemoveMessages wait
 * on that monitor until enough items are present. The static IncomingEventBuffer property creates
 * the shared list on first read. A record can be flattened into one tab-separated line with
 * ToString and filled back from such a line with FromStringToMsg, while enumeration walks a
 * snapshot array taken when GetEnumerator runs.
 */
using System;

namespace FilterLanguage
{
    public static class DefinitionEventMessageList
    {
        /// <summary>
        /// Stays null until the property getter first runs or a value is assigned through the
        /// setter.
        /// </summary>
        private static DefinitionEventMessageList.EventMessageList _IncomingEventBuffer;
        internal static DefinitionEventMessageList.EventMessageList IncomingEventBuffer
        {
            get
            {
                // Created on demand, so readers never see null; assigning null through the setter
                // makes the next read build a fresh empty list, and items left in the old list are
                // no longer reachable through this property.
                if (_IncomingEventBuffer == null)
                    IncomingEventBuffer = new DefinitionEventMessageList.EventMessageList();
                return _IncomingEventBuffer;
            }
            set
            {
                _IncomingEventBuffer = value;
            }
        }

        /// <summary>
        /// Wraps a non-generic Queue and adds producer/consumer blocking on top of it; the
        /// ICollection members mostly forward to the inner queue.
        /// </summary>
        [Serializable]
        public class EventMessageList : System.Collections.ICollection
        {
            /// <summary>
            /// Its SyncRoot is the single monitor for both locking and Wait/Pulse, so any code that
            /// changes the queue or waits on it must lock that same object for the handoff between
            /// threads to work.
            /// </summary>
            System.Collections.Queue _messages;

            public EventMessageList()
            {
                // 32 is only the starting capacity; Queue grows by itself as more items are
                // enqueued.
                _messages = new System.Collections.Queue(32);
            }

            /// <summary>
            /// Builds the record from the individual values exactly as passed, with no range or
            /// null checks.
            /// </summary>
            public void AddMessage(DateTime EventDateTime, byte EventFacility, byte EventLevel, byte EventVersion, string EventHostName, string EventAppName,
                                    string EventProgID, string EventMsgID, string EventUser, string EventMessage, string EventSDtimeQuality, string EventSDorigin,
                                    string EventSDmeta, string EventSDother, string EventURL, string FWEvent, Int64 FWSourceIP, Int32 FWSourcePort,
                                    Byte FWProtocol, Int64 FWDestinationIP, Int32 FWDestinationPort, int EventTLPPNo, DateTime EventDeletionDate,
                                    string EventMessageHash, string EventMessageChainHash, int EventManipulationBits)
            {
                EventMessageObject newMessageObject;
                lock (_messages.SyncRoot)
                {
                    // The object is built inside the lock, so the enqueue and the pulse that
                    // follows happen together from any waiter's point of view.
                    newMessageObject = new EventMessageObject(EventDateTime, EventFacility, EventLevel, EventVersion, EventHostName, EventAppName,
                                                              EventProgID, EventMsgID, EventUser, EventMessage, EventSDtimeQuality, EventSDorigin,
                                                              EventSDmeta, EventSDother, EventURL, FWEvent, FWSourceIP, FWSourcePort,
                                                              FWProtocol, FWDestinationIP, FWDestinationPort, EventTLPPNo, EventDeletionDate,
                                                              EventMessageHash, EventMessageChainHash, EventManipulationBits);
                    _messages.Enqueue(newMessageObject);
                    // Pulse wakes at most one thread blocked in Monitor.Wait on this root, and
                    // that thread rechecks its own loop condition once it gets the lock back;
                    // Pulse must run while the lock is held, or Monitor throws
                    // SynchronizationLockException.
                    System.Threading.Monitor.Pulse(_messages.SyncRoot);
                }
            }

            /// <summary>
            /// Copies each property of m into a new instance, so assigning m's properties after
            /// this call does not change the queued record.
            /// </summary>
            public void AddMessage(EventMessageObject m)
            {
                EventMessageObject newMessageObject;
                lock (_messages.SyncRoot)
                {
                    newMessageObject = new EventMessageObject(m.EventDateTime, m.EventFacility, m.EventLevel, m.EventVersion, m.EventHostName, m.EventAppName,
                                                              m.EventProgID, m.EventMsgID, m.EventUser, m.EventMessage, m.EventSDtimeQuality, m.EventSDorigin,
                                                              m.EventSDmeta, m.EventSDother, m.EventURL, m.FWEvent, m.FWSourceIP, m.FWSourcePort,
                                                              m.FWProtocol, m.FWDestinationIP, m.FWDestinationPort, m.EventTLPPNo, m.EventDeletionDate,
                                                              m.EventMessageHash, m.EventMessageChainHash, m.EventManipulationBits);

                    _messages.Enqueue(newMessageObject);
                    System.Threading.Monitor.Pulse(_messages.SyncRoot);
                }

            }

            /// <summary>
            /// Blocks with no timeout until an item exists, then removes and returns the oldest
            /// one.
            /// </summary>
            public EventMessageObject GetMessage()
            {
                EventMessageObject item;
                lock (_messages.SyncRoot)
                {
                    // Wait releases the lock while sleeping and takes it back before returning;
                    // the loop rechecks Count because another consumer may have taken the item
                    // between the pulse and this thread getting the lock again.
                    while (_messages.Count == 0)
                        System.Threading.Monitor.Wait(_messages.SyncRoot);
                    item = (EventMessageObject)_messages.Dequeue();
                }
                return item;
            }

            /// <summary>
            /// Drops all queued items without pulsing, so threads already waiting stay blocked
            /// until later adds arrive.
            /// </summary>
            public void ClearMessages()
            {
                lock (_messages.SyncRoot)
                {
                    _messages.Clear();
                }
            }

            public void CopyTo(Array array, int index)
            {
                throw new Exception("The method or operation is not implemented.");
            }

            /// <summary>
            /// Read without taking the lock, so the value can be out of date by the time the caller
            /// acts on it.
            /// </summary>
            public int Count
            {
                get { return _messages.Count; }
            }

            /// <summary>
            /// Reports the inner queue's flag, which is false for a Queue built with new Queue,
            /// even though the methods here lock internally.
            /// </summary>
            public bool IsSynchronized
            {
                get { return _messages.IsSynchronized; }
            }

            /// <summary>
            /// Handing out the inner queue's SyncRoot lets outside code lock the same monitor the
            /// blocking methods use.
            /// </summary>
            public object SyncRoot
            {
                get { return _messages.SyncRoot; }
            }

            /// <summary>
            /// The enumerator copies the queue when it is built, so items added or removed
            /// afterwards are not seen by that enumeration.
            /// </summary>
            public System.Collections.IEnumerator GetEnumerator()
            {
                return new EventMessageObjectEnumerator(_messages);
            }

            /// <summary>
            /// Waits until at least count items are queued, then discards the oldest count of them
            /// in one locked step. For example, with count 3 and one item queued it waits for two
            /// more adds and then drops all three. A count of zero or less returns at once.
            /// </summary>
            public void RemoveMessages(int count)
            {
                lock (_messages.SyncRoot)
                {
                    while (_messages.Count < count)
                        System.Threading.Monitor.Wait(_messages.SyncRoot);
                    for (int i = 0; i < count; i++)
                    {
                        _messages.Dequeue();
                    }
                }
            }
        }

        /// <summary>
        /// A mutable record of 26 event fields; the order of ToString's output and
        /// FromStringToMsg's indexes 0 to 25 follow the same field list.
        /// </summary>
        [Serializable]
        public class EventMessageObject
        {
            DateTime _EventDateTime;
            byte _EventFacility;
            byte _EventLevel;
            byte _EventVersion;
            string _EventHostName;
            string _EventAppName;
            string _EventProgID;
            string _EventMsgID;
            string _EventUser;
            string _EventMessage;
            string _EventSDtimeQuality;
            string _EventSDorigin;
            string _EventSDmeta;
            string _EventSDother;
            string _EventURL;
            string _FWEvent;
            Int64 _FWSourceIP;
            int _FWSourcePort;
            Byte _FWProtocol;
            Int64 _FWDestinationIP;
            int _FWDestinationPort;
            int _EventTLPPNo;
            DateTime _EventDeletionDate;
            string _EventMessageHash;
            string _EventMessageChainHash;
            int _EventManipulationBits;

            /// <summary>
            /// Stores every argument unchanged; null strings are kept as null.
            /// </summary>
            public EventMessageObject(DateTime EventDateTime, byte EventFacility, byte EventLevel, byte EventVersion, string EventHostName, string EventAppName,
                                      string EventProgID, string EventMsgID, string EventUser, string EventMessage, string EventSDtimeQuality, string EventSDorigin,
                                      string EventSDmeta, string EventSDother, string EventURL, string FWEvent, Int64 FWSourceIP, Int32 FWSourcePort,
                                      Byte FWProtocol, Int64 FWDestinationIP, Int32 FWDestinationPort, int EventTLPPNo, DateTime EventDeletionDate,
                                      string EventMessageHash, string EventMessageChainHash, int EventManipulationBits)
            {
                this._EventTLPPNo = EventTLPPNo;
                this._EventDateTime = EventDateTime;
                this._EventFacility = EventFacility;
                this._EventLevel = EventLevel;
                this._EventVersion = EventVersion;
                this._EventHostName = EventHostName;
                this._EventAppName = EventAppName;
                this._EventProgID = EventProgID;
                this._EventMsgID = EventMsgID;
                this._EventUser = EventUser;
                this._EventMessage = EventMessage;
                this._EventSDtimeQuality = EventSDtimeQuality;
                this._EventSDorigin = EventSDorigin;
                this._EventSDmeta = EventSDmeta;
                this._EventSDother = EventSDother;
                this._EventURL = EventURL;
                this._FWEvent = FWEvent;
                this._FWSourceIP = FWSourceIP;
                this._FWSourcePort = FWSourcePort;
                this._FWProtocol = FWProtocol;
                this._FWDestinationIP = FWDestinationIP;
                this._FWDestinationPort = FWDestinationPort;
                this._EventTLPPNo = EventTLPPNo;
                this._EventDeletionDate = EventDeletionDate;
                this._EventMessageHash = EventMessageHash;
                this._EventMessageChainHash = EventMessageChainHash;
                this._EventManipulationBits = EventManipulationBits;
            }

            /// <summary>
            /// Gives both dates the current UTC time and every string "" so that ToString, which
            /// calls Replace on most string fields, can run on a default-constructed record.
            /// </summary>
            public EventMessageObject()
            {
                this._EventDateTime = DateTime.UtcNow;
                this._EventFacility = 0;
                this._EventLevel = 0;
                this._EventVersion = 0;
                this._EventHostName = "";
                this._EventAppName = "";
                this._EventProgID = "";
                this._EventMsgID = "";
                this._EventUser = "";
                this._EventMessage = "";
                this._EventSDtimeQuality = "";
                this._EventSDorigin = "";
                this._EventSDmeta = "";
                this._EventSDother = "";
                this._EventURL = "";
                this._FWEvent = "";
                this._FWSourceIP = 0;
                this._FWSourcePort = 0;
                this._FWProtocol = 0;
                this._FWDestinationIP = 0;
                this._FWDestinationPort = 0;
                this._EventTLPPNo = 0;
                this._EventDeletionDate = DateTime.UtcNow;
                this._EventMessageHash = "";
                this._EventMessageChainHash = "";
                this._EventManipulationBits = 0;
            }
            /// <summary>
            /// The properties below are plain get/set pairs over the fields, with no checks, so
            /// FromStringToMsg and callers can overwrite any field at any time.
            /// </summary>
            public DateTime EventDateTime
            {
                get { return _EventDateTime; }
                set { _EventDateTime = value; }
            }

            public byte EventFacility
            {
                get { return _EventFacility; }
                set { _EventFacility = value; }
            }

            public byte EventLevel
            {
                get { return _EventLevel; }
                set { _EventLevel = value; }
            }

            public byte EventVersion
            {
                get { return _EventVersion; }
                set { _EventVersion = value; }
            }

            public string EventHostName
            {
                get { return _EventHostName; }
                set { _EventHostName = value; }
            }

            public string EventAppName
            {
                get { return _EventAppName; }
                set { _EventAppName = value; }
            }

            public string EventProgID
            {
                get { return _EventProgID; }
                set { _EventProgID = value; }
            }

            public string EventMsgID
            {
                get { return _EventMsgID; }
                set { _EventMsgID = value; }
            }

            public string EventUser
            {
                get { return _EventUser; }
                set { _EventUser = value; }
            }

            public string EventMessage
            {
                get { return _EventMessage; }
                set { _EventMessage = value; }
            }

            public string EventSDtimeQuality
            {
                get { return _EventSDtimeQuality; }
                set { _EventSDtimeQuality = value; }
            }

            public string EventSDorigin
            {
                get { return _EventSDorigin; }
                set { _EventSDorigin = value; }
            }

            public string EventSDmeta
            {
                get { return _EventSDmeta; }
                set { _EventSDmeta = value; }
            }

            public string EventSDother
            {
                get { return _EventSDother; }
                set { _EventSDother = value; }
            }

            public string EventURL
            {
                get { return _EventURL; }
                set { _EventURL = value; }
            }

            public string FWEvent
            {
                get { return _FWEvent; }
                set { _FWEvent = value; }
            }

            public Int64 FWSourceIP
            {
                get { return _FWSourceIP; }
                set { _FWSourceIP = value; }
            }

            public int FWSourcePort
            {
                get { return _FWSourcePort; }
                set { _FWSourcePort = value; }
            }

            public Byte FWProtocol
            {
                get { return _FWProtocol; }
                set { _FWProtocol = value; }
            }

            public Int64 FWDestinationIP
            {
                get { return _FWDestinationIP; }
                set { _FWDestinationIP = value; }
            }

            public int FWDestinationPort
            {
                get { return _FWDestinationPort; }
                set { _FWDestinationPort = value; }
            }

            public int EventTLPPNo
            {
                get { return _EventTLPPNo; }
                set { _EventTLPPNo = value; }
            }

            public DateTime EventDeletionDate
            {
                get { return _EventDeletionDate; }
                set { _EventDeletionDate = value; }
            }

            public String EventMessageHash
            {
                get { return _EventMessageHash; }
                set { _EventMessageHash = value; }
            }

            public String EventMessageChainHash
            {
                get { return _EventMessageChainHash; }
                set { _EventMessageChainHash = value; }
            }

            public int EventManipulationBits
            {
                get { return _EventManipulationBits; }
                set { _EventManipulationBits = value; }
            }
            
            /// <summary>
            /// Joins the 26 fields with tabs in index order. Tabs inside the text fields from
            /// EventHostName to FWEvent become spaces, so the line still splits into 26 parts; for
            /// example, an EventUser of "a&lt;tab&gt;b" is written as "a b". Both dates keep only
            /// millisecond precision, so ticks finer than that and the DateTime Kind are not
            /// carried into the text.
            /// </summary>
            public override string ToString()
            {
                return this.EventDateTime.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\t" +
                       this.EventFacility.ToString() + "\t" +
                       this.EventLevel.ToString() + "\t" +
                       this.EventVersion.ToString() + "\t" +
                       this.EventHostName.Replace('\t', ' ') + "\t" +
                       this.EventAppName.Replace('\t', ' ') + "\t" +
                       this.EventProgID.Replace('\t', ' ') + "\t" +
                       this.EventMsgID.Replace('\t', ' ') + "\t" +
                       this.EventUser.Replace('\t', ' ') + "\t" +
                       this.EventMessage.Replace('\t', ' ') + "\t" +
                       this.EventSDtimeQuality.Replace('\t', ' ') + "\t" +
                       this.EventSDorigin.Replace('\t', ' ') + "\t" +
                       this.EventSDmeta.Replace('\t', ' ') + "\t" +
                       this.EventSDother.Replace('\t', ' ') + "\t" +
                       this.EventURL.Replace('\t', ' ') + "\t" +
                       this.FWEvent.Replace('\t', ' ') + "\t" +
                       this.FWSourceIP.ToString() + "\t" +
                       this.FWSourcePort.ToString() + "\t" +
                       this.FWProtocol.ToString() + "\t" +
                       this.FWDestinationIP.ToString() + "\t" +
                       this.FWDestinationPort.ToString() + "\t" +
                       this.EventTLPPNo.ToString() + "\t" +
                       this.EventDeletionDate.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\t" +
                       this.EventMessageHash + "\t" +
                       this.EventMessageChainHash + "\t" +
                       this.EventManipulationBits.ToString();
            }
            /// <summary>
            /// Reads a line in ToString's layout back into this instance by position. A line with
            /// fewer than 26 parts throws IndexOutOfRangeException, and a bad number or date throws
            /// FormatException or OverflowException. Fields are assigned in order, so a failure
            /// partway leaves the earlier fields already overwritten. DateTime.Parse and Convert
            /// use the current culture.
            /// </summary>
            public void FromStringToMsg(string msgString)
            {
                String[] msgParts= msgString.Split('\t');
                this.EventDateTime = DateTime.Parse(msgParts[0]);
                this.EventFacility = Convert.ToByte(msgParts[1]);
                this.EventLevel = Convert.ToByte(msgParts[2]);
                this.EventVersion = Convert.ToByte(msgParts[3]);
                this.EventHostName = msgParts[4];
                this.EventAppName = msgParts[5];
                this.EventProgID = msgParts[6];
                this.EventMsgID = msgParts[7];
                this.EventUser = msgParts[8];
                this.EventMessage = msgParts[9];
                this.EventSDtimeQuality = msgParts[10];
                this.EventSDorigin = msgParts[11];
                this.EventSDmeta = msgParts[12];
                this.EventSDother = msgParts[13];
                this.EventURL = msgParts[14];
                this.FWEvent = msgParts[15];
                this.FWSourceIP = Convert.ToInt64(msgParts[16]);
                this.FWSourcePort = Convert.ToInt32(msgParts[17]);
                this.FWProtocol = Convert.ToByte(msgParts[18]);
                this.FWDestinationIP = Convert.ToInt64(msgParts[19]);
                this.FWDestinationPort = Convert.ToInt32(msgParts[20]);
                this.EventTLPPNo = Convert.ToInt32(msgParts[21]);
                this.EventDeletionDate = DateTime.Parse(msgParts[22]);
                this.EventMessageHash = msgParts[23];
                this.EventMessageChainHash = msgParts[24];
                this.EventManipulationBits = Convert.ToInt32(msgParts[25]);
            }

        }

        /// <summary>
        /// Steps through a fixed array copied from the queue, so it never blocks and never sees
        /// later changes to the list.
        /// </summary>
        public class EventMessageObjectEnumerator : System.Collections.IEnumerator
        {
            /// <summary>
            /// Filled once in the constructor; it is public, so outside code can replace its
            /// entries or the whole array.
            /// </summary>
            public EventMessageObject[] _messages;

            /// <summary>
            /// Starts before the first element, so MoveNext must be called before Current is read.
            /// </summary>
            int position = -1;

            public EventMessageObjectEnumerator(System.Collections.Queue messages)
            {
                // Queue.ToArray returns items oldest first, so enumeration order matches
                // GetMessage order.
                Object[] tmp = messages.ToArray();
                _messages = new EventMessageObject[tmp.Length];
                for (int i = 0; i < tmp.Length; i++)
                {
                    // The cast holds because the list's AddMessage overloads only enqueue
                    // EventMessageObject instances.
                    _messages[i] = (EventMessageObject)tmp[i];
                }
            }

            // Declare the MoveNext method required by IEnumerator:
            public bool MoveNext()
            {
                // Increments even after the end is reached, so repeated calls keep returning false
                // and Current stays out of range.
                position++;
                return (position < _messages.Length);
            }

            // Declare the Reset method required by IEnumerator:
            public void Reset()
            {
                // Rewinds over the same snapshot; it does not read the queue again.
                position = -1;
            }

            // Declare the Current property required by IEnumerator:

            public object Current
            {
                get
                {
                    try
                    {
                        // Position is -1 before the first MoveNext and equals the length after the
                        // last one; both make the array access throw.
                        return _messages[position];
                    }
                    catch (IndexOutOfRangeException)
                    {
                        // Turns the out-of-range index into the exception the IEnumerator contract
                        // expects when Current is read at an invalid position.
                        throw new InvalidOperationException();
                    }
                }
            }
        }
    }

}
