/*
 * Keeps error records in a blocking first-in, first-out queue that producers and consumers share
 * across threads. AddMessage enqueues under the queue's SyncRoot lock and signals one waiter.
 * GetError blocks until a record exists, then removes the oldest. A reader can instead enumerate a
 * snapshot and then call RemoveErrors with the number it handled, so entries leave the queue only
 * after processing. ErrorMessageObject carries source, time, severity and text, and converts to
 * and from a tab-separated line.
 */
using System;
using System.Collections;
using System.Threading;

using System.Xml.Serialization;

namespace TLPPService
{
    public static class DefinitionErrorMessageList
    {
        [Serializable]
        public class ErrorMessageList : ICollection
        {
            /// <summary>
            /// Every change and every wait locks this queue's SyncRoot, which also serves as the
            /// monitor object for Monitor.Wait and Monitor.Pulse.
            /// </summary>
            private Queue _errors;

            public ErrorMessageList()
            {
                // 8192 is only the starting capacity; the Queue grows past it, so it does not
                // limit how many errors can be held.
                _errors = new Queue(8192);
            }

            /// <summary>
            /// Add a new message to the error queue.
            /// </summary>
            /// <param name="ModuleErrorSource"></param>
            /// <param name="ModuleErrorDateTime"></param>
            /// <param name="ModuleErrorSeverity"></param>
            /// <param name="ModuleErrorText"></param>
            public void AddMessage(String ModuleErrorSource, DateTime ModuleErrorDateTime, short ModuleErrorSeverity, String ModuleErrorText)
            {                
                ErrorMessageObject tmpErrorObject;

                // Enqueueing and pulsing inside the same lock means a thread waiting in GetError
                // or RemoveErrors cannot miss the signal between its count check and its wait.
                lock (_errors.SyncRoot)
                {
                    tmpErrorObject = new ErrorMessageObject(ModuleErrorSource, ModuleErrorDateTime, ModuleErrorSeverity, ModuleErrorText);
                    _errors.Enqueue(tmpErrorObject);
                    // Pulse wakes at most one waiting thread, which then re-checks its own
                    // condition before removing anything.
                    Monitor.Pulse(_errors.SyncRoot);
                }
            }

            /// <summary>
            /// Returns the oldest message in the queue.
            /// If no message is available then wait until is is.
            /// </summary>
            /// <returns></returns>
            public ErrorMessageObject GetError()
            {
                lock (_errors.SyncRoot)
                {
                    // A loop rather than a single check re-tests Count after each wake-up, because
                    // another consumer may already have taken the entry; with no timeout this
                    // blocks until some AddMessage call arrives.
                    while (_errors.Count == 0)
                    {
                        Monitor.Wait(_errors.SyncRoot);
                    }
                    return (ErrorMessageObject)_errors.Dequeue();
                }
            }

            public void ClearErrors()
            {
                lock (_errors.SyncRoot)
                {
                    // Clearing sends no pulse, so threads already waiting keep sleeping until the
                    // next AddMessage.
                    _errors.Clear();
                }
            }

            #region ICollection Members

            public void CopyTo(Array array, int index)
            {
                throw new Exception("The method or operation is not implemented.");
            }

            public int Count
            {
                get { return _errors.Count; }
            }

            public bool IsSynchronized
            {
                get { return true; }
            }

            public object SyncRoot
            {
                get { return null; }
            }

            #endregion

            #region IEnumerable Members

            public IEnumerator GetEnumerator()
            {
                // The enumerator works on a copy of the queue taken now, so later adds or removes
                // neither show up in it nor invalidate it.
                return new ErrorMessageObjectEnumerator(_errors);
            }

            /// <summary>
            /// Removes the oldest count entries from the error list.
            /// Used when the enumerator was used to process a number of entries AND when they were processed.
            /// </summary>
            /// <param name="count">Numbers of entries to remove.</param>
            public void RemoveErrors(int count)
            {
                int i;
                lock (_errors.SyncRoot)
                {
                    // Waits until at least count entries exist; a count of zero or less returns at
                    // once and removes nothing.
                    while (_errors.Count < count)
                    {
                        Monitor.Wait(_errors.SyncRoot);
                    }

                    // Example: with five queued entries, RemoveErrors(3) drops the three oldest
                    // and leaves two. These match the first three items a snapshot enumerator
                    // yielded only if no other consumer dequeued in between.
                    for (i = 0; i < count; i++)
                    {
                        _errors.Dequeue();
                    }
                }
            }

            #endregion
        }

        /// <summary>
        /// Plain record with public setters, so a queued object can still be changed by whoever
        /// holds a reference to it.
        /// </summary>
        [Serializable]
        public class ErrorMessageObject
        {
            private String _ModuleErrorSource;
            private DateTime _ModuleErrorDateTime;
            private short _ModuleErrorSeverity;
            private String _ModuleErrorText;

            public ErrorMessageObject(String ModuleErrorSource, DateTime ModuleErrorDateTime, short ModuleErrorSeverity, String ModuleErrorText)
            {
                _ModuleErrorSource = ModuleErrorSource;
                _ModuleErrorDateTime = ModuleErrorDateTime;
                _ModuleErrorSeverity = ModuleErrorSeverity;
                _ModuleErrorText = ModuleErrorText;
            }

            public String ModuleErrorSource
            {
                get { return _ModuleErrorSource; }
                set { _ModuleErrorSource = value; }
            }

            public DateTime ModuleErrorDateTime
            {
                get { return _ModuleErrorDateTime; }
                set { _ModuleErrorDateTime = value; }
            }

            public short ModuleErrorSeverity
            {
                get { return _ModuleErrorSeverity; }
                set { _ModuleErrorSeverity = value; }
            }

            public String ModuleErrorText
            {
                get { return _ModuleErrorText; }
                set { _ModuleErrorText = value; }
            }

            public override string ToString()
            {
                // Joins the four fields with tabs, giving the time in 24-hour form with
                // milliseconds and severity as a decimal number; FromString reverses this only
                // while source and text contain no tab.
                return _ModuleErrorSource + "\t" + _ModuleErrorDateTime.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\t" + _ModuleErrorSeverity + "\t" + _ModuleErrorText;
            }

            public void FromString(string s)
            {
                // Input with fewer than four tab-separated parts throws IndexOutOfRangeException.
                // DateTime.Parse uses the current culture, and Convert.ToInt16 throws for values
                // outside -32768 to 32767.
                string[] tmpParameters = s.Split('\t');
                _ModuleErrorSource = tmpParameters[0];
                _ModuleErrorDateTime = DateTime.Parse(tmpParameters[1]);
                _ModuleErrorSeverity = Convert.ToInt16(tmpParameters[2]);
                _ModuleErrorText = tmpParameters[3];
            }
        }

        /// <summary>
        /// Enumerator class for ErrorMessageList.
        /// </summary>
        public class ErrorMessageObjectEnumerator : IEnumerator
        {
            /// <summary>
            /// Fixed snapshot of the queue's records, indexed by position.
            /// </summary>
            public ErrorMessageObject[] _errors;

            // Enumerators are positioned before the first element
            // until the first MoveNext() call.
            private int position = -1;

            public ErrorMessageObjectEnumerator(Queue errors)
            {
                // Queue.ToArray returns the oldest entry first, so enumeration follows the same
                // order in which GetError would dequeue.
                object[] tmpArray = errors.ToArray();
                _errors = new ErrorMessageObject[tmpArray.Length];
                for (int i = 0; i < tmpArray.Length; i++)
                {
                    _errors[i] = (ErrorMessageObject)tmpArray[i];
                }
            }

            public bool MoveNext()
            {
                position++;
                // Position keeps increasing past the end, so every later call also returns false
                // until Reset.
                return (position < _errors.Length);
            }

            public void Reset()
            {
                position = -1;
            }

            public object Current
            {
                get
                {
                    // Before the first MoveNext (position -1) or past the end, the array access
                    // fails and is turned into InvalidOperationException, the exception
                    // IEnumerator callers expect for an invalid position.
                    try
                    {
                        return _errors[position];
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
