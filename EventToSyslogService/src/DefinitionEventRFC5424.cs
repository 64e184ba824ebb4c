/*
 * Holds syslog-style event records in a thread-safe first-in-first-out queue that producers fill
 * and consumers drain. EventRFC5424List wraps a non-generic Queue and uses its SyncRoot as both
 * the lock and the Monitor signal. Each AddMessage enqueues and pulses, while GetMessage and
 * RemoveMessages wait on that same object until enough entries exist. EventRFC5424Object is a
 * plain mutable record, and the list stores a fresh copy of each object handed to it. Enumeration
 * walks a copy of the queue taken when the enumerator is created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Collections;

namespace EventToSyslogService
{
    public static class DefinitionEventRFC5424
    {
        /// <summary>
        /// Blocking producer/consumer queue of EventRFC5424Object entries; a taker blocks on an
        /// empty queue instead of failing, so a consumer thread can loop on GetMessage.
        /// </summary>
        [Serializable]
        public class EventRFC5424List : ICollection
        {
            /// <summary>
            /// Backing store and lock object: the add, get, clear and remove members all lock
            /// _messages.SyncRoot, and the waiting members Wait on it, so any new member that
            /// changes the queue must take the same lock to keep waiters consistent.
            /// </summary>
            private Queue _messages;

            public EventRFC5424List()
            {
                // 1024 is only the starting capacity; Queue grows past it, so the list has no
                // fixed size limit.
                _messages = new Queue(1024);
            }

            public void AddMessage(DateTime EventDateTime, byte EventFacility, byte EventLevel, byte EventVersion, string EventHostName, string EventAppName, string EventProgID, string EventMsgID, string EventUser, string EventMessage, string EventSDtimeQuality, string EventSDorigin, string EventSDmeta, string EventSDother, string EventURL, string EventHash)
            {
                lock (_messages.SyncRoot)
                {
                    EventRFC5424Object m = new EventRFC5424Object(EventDateTime,
                        EventFacility,
                        EventLevel,
                        EventVersion,
                        EventHostName,
                        EventAppName,
                        EventProgID,
                        EventMsgID,
                        EventUser,
                        EventMessage,
                        EventSDtimeQuality,
                        EventSDorigin,
                        EventSDmeta,
                        EventSDother,
                        EventURL,
                        EventHash);

                    _messages.Enqueue(m);
                    // Wakes one thread blocked in GetMessage or RemoveMessages; the woken thread
                    // rechecks its while condition, so a pulse that does not yet satisfy
                    // RemoveMessages just sends it back to waiting.
                    Monitor.Pulse(_messages.SyncRoot);
                }
            }

            public void AddMessage(EventRFC5424Object m)
            {
                lock (_messages.SyncRoot)
                {
                    // Copies every field into a new object so later setter calls on the caller's
                    // instance do not change the queued entry; sharing the strings is harmless
                    // because strings are immutable.
                    EventRFC5424Object mes = new EventRFC5424Object(m.EventDateTime,
                        m.EventFacility,
                        m.EventLevel,
                        m.EventVersion,
                        m.EventHostName,
                        m.EventAppName,
                        m.EventProgID,
                        m.EventMsgID,
                        m.EventUser,
                        m.EventMessage,
                        m.EventSDtimeQuality,
                        m.EventSDorigin,
                        m.EventSDmeta,
                        m.EventSDother,
                        m.EventURL,
                        m.EventHash);

                    _messages.Enqueue(mes);
                    Monitor.Pulse(_messages.SyncRoot);
                }
            }

            public EventRFC5424Object GetMessage()
            {
                EventRFC5424Object msg;
                lock (_messages.SyncRoot)
                {
                    // A while loop rather than an if: after Wait returns, another consumer may
                    // already have taken the entry, so the count is checked again before
                    // dequeuing.
                    while (_messages.Count == 0)
                        Monitor.Wait(_messages.SyncRoot);

                    msg = (EventRFC5424Object)_messages.Dequeue();

                }

                // The entry is returned after the lock is released, so the caller processes it
                // without holding up producers.
                return msg;
            }

            public void ClearMessages()
            {
                lock (_messages.SyncRoot)
                {
                    // Clearing wakes no one; threads blocked in GetMessage keep waiting until the
                    // next AddMessage.
                    _messages.Clear();
                }

            }

            public void CopyTo(Array array, int index)
            {
                throw new Exception("The method or operation is not implemented.");
            }

            public int Count
            {
                get { return _messages.Count; }
            }

            public bool IsSynchronized
            {
                get { return _messages.IsSynchronized; }
            }

            public object SyncRoot
            {
                get { return _messages.SyncRoot; }
            }

            public System.Collections.IEnumerator GetEnumerator()
            {
                // The enumerator works on a copy of the current contents, so entries added or
                // removed afterwards are not seen by it.
                return new EventRFC5424ObjectEnumerator(_messages);
            }

            /// <summary>
            /// Discards the oldest count entries, blocking until at least that many are queued;
            /// with count 3 and one entry queued it waits for two more AddMessage calls, then
            /// dequeues three. A count of zero or less returns at once without removing anything.
            /// </summary>
            public void RemoveMessages(int count)
            {
                lock (_messages.SyncRoot)
                {
                    while (_messages.Count < count)
                        Monitor.Wait(_messages.SyncRoot);

                    for (int i = 0; i < count; i++)
                    {
                        _messages.Dequeue();
                    }
                }
            }
        }

        /// <summary>
        /// Mutable record of one event: a DateTime, three byte fields and twelve strings, each
        /// exposed through a plain get/set property with no validation.
        /// </summary>
        [Serializable]
        public class EventRFC5424Object
        {
            private DateTime _EventDateTime;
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
            private string _EventHash;

            public EventRFC5424Object(DateTime EventDateTime, byte EventFacility, byte EventLevel, byte EventVersion, string EventHostName, string EventAppName, string EventProgID, string EventMsgID, string EventUser, string EventMessage, string EventSDtimeQuality, string EventSDorigin, string EventSDmeta, string EventSDother, string EventURL, string EventHash)
            {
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
                this._EventHash = EventHash;
            }

            /// <summary>
            /// Gives a UTC-now timestamp, zero for the byte fields and empty strings, so no
            /// property starts out null.
            /// </summary>
            public EventRFC5424Object()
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
                this._EventHash = "";
            }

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
            public string EventHash
            {
                get { return _EventHash; }
                set { _EventHash = value; }
            }
        }

        /// <summary>
        /// Forward-only enumerator over an array copy of a Queue, taken in the constructor so later
        /// queue changes do not disturb iteration.
        /// </summary>
        public class EventRFC5424ObjectEnumerator : IEnumerator
        {
            public EventRFC5424Object[] _messages;
            /// <summary>
            /// -1 means before the first element; MoveNext must be called once before Current is
            /// valid.
            /// </summary>
            int position = -1;

            public EventRFC5424ObjectEnumerator(Queue messages)
            {
                // ToArray returns entries oldest first, so enumeration follows dequeue order; the
                // cast throws InvalidCastException if the queue holds anything other than
                // EventRFC5424Object.
                object[] os = messages.ToArray();
                _messages = new EventRFC5424Object[os.Length];
                for (int i = 0; i < os.Length; i++)
                {
                    _messages[i] = (EventRFC5424Object)os[i];
                }
            }

            public bool MoveNext()
            {
                position++;
                // Returns false once position reaches the array length; further calls keep
                // advancing and keep returning false.
                return (position < _messages.Length);
            }

            public void Reset()
            {
                position = -1;
            }

            public object Current
            {
                get
                {
                    // Turns the out-of-range cases, before the first MoveNext or past the end,
                    // into InvalidOperationException, as IEnumerator.Current requires.
                    try
                    {
                        return _messages[position];
                    }
                    catch (IndexOutOfRangeException)
                    {
                        throw new System.InvalidOperationException();
                    }
                }
            }
        }

    }
}
