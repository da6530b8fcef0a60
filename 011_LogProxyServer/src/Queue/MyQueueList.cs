/*
 * Holds a growing list of queues; each Create call appends one new, empty queue.
 */
using System.Collections.Generic;

namespace LogProxyServer.Queue
{
    public class MyQueueList
    {
        private List<MyQueue> _myQueues = new List<MyQueue>();

        public MyQueueList()
        {
        }

        public void Create()
        {
            _myQueues.Add(new MyQueue());
        }
    }
}
