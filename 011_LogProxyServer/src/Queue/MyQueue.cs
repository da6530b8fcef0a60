/*
 * First-in first-out queue of messages guarded by a single lock, with an event set on every
 * enqueue. GetData returns null instead of blocking when the queue is empty. Nothing in the class
 * resets the event, so it stays signalled after the first AddData.
 */
using System.Collections.Generic;
using System.Threading;
using BelraLia.Logging.Extended;

namespace LogProxyServer.Queue
{
    public class MyQueue
    {
        private object _statsLockObj = new object();
        private Queue<QueueMessage> _cache = new Queue<QueueMessage>();
        private ManualResetEvent _dataAddedEvent = new ManualResetEvent(false);

        // object used to mutex operations over the cache
        private object _cacheLockObj = new object();

        public MyQueue()
        {
        }

        public void AddData(QueueMessage message)
        {
            // The enqueue and the signal happen under the same lock, so a reader that takes the
            // lock after the signal sees the message.
            Monitor.Enter(_cacheLockObj);
            _cache.Enqueue(message);
            _dataAddedEvent.Set();
            Monitor.Exit(_cacheLockObj);
        }

        public QueueMessage GetData()
        {
            QueueMessage qm = null;

            Monitor.Enter(_cacheLockObj);

            if (_cache.Count > 0)
            {
                qm = _cache.Dequeue();
            }

            Monitor.Exit(_cacheLockObj);

            return qm;
        }

        public bool IsEmpty()
        {
            // Count is read without the lock, so with other threads adding or removing, the answer
            // may be out of date when the caller acts on it.
            return _cache.Count == 0;
        }
    }
}
