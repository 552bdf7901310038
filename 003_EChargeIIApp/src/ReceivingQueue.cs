/*
 * Producers call Add, which queues a ReqData under one lock and pulses the single worker thread
 * that Start creates. Work waits until an item arrives or the running flag drops, takes one item
 * and calls the handler outside the lock. Add refuses items before Start and after Stop.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace EChargeIIApp
{
    /// <summary>
    /// Hands the received bus values, in the order they came, to the handler on one thread of its
    /// own.
    /// </summary>
    public class ReceivingQueue : IReceivingQueue
    {
        private readonly object _lock = new object();
        private readonly Queue<ReqData> _queue = new Queue<ReqData>();
        private readonly string _threadName;
        private readonly bool _isBackground;
        private IReceivingQueueHandler _handler;
        private Thread _thread;
        private bool _isRunning;

        public ReceivingQueue(string threadName, bool isBackground)
        {
            _threadName = threadName;
            _isBackground = isBackground;
        }

        /// <summary>
        /// Returns false when the queue is not running.
        /// </summary>
        public bool Add(uint reqId, uint co, object value)
        {
            lock (_lock)
            {
                if (!_isRunning)
                {
                    return false;
                }

                _queue.Enqueue(new ReqData(reqId, co, value));
                // Wakes the worker if it is waiting in Monitor.Wait; one pulse is enough because
                // only one thread waits.
                Monitor.Pulse(_lock);
                return true;
            }
        }

        public void Start(IReceivingQueueHandler handler)
        {
            lock (_lock)
            {
                _handler = handler;
                _isRunning = true;
                _thread = new Thread(Work) { Name = _threadName, IsBackground = _isBackground };
                _thread.Start();
            }
        }

        /// <summary>
        /// Ends the thread after the request in hand; requests still queued are dropped.
        /// </summary>
        public bool Stop(TimeSpan timeout)
        {
            lock (_lock)
            {
                _isRunning = false;
                // Without this pulse, a worker waiting on an empty queue would never see the
                // cleared flag.
                Monitor.Pulse(_lock);
            }

            // The join runs outside the lock because the worker needs the lock to leave its wait.
            // A queue that was never started has no thread and counts as stopped.
            return _thread == null || _thread.Join(timeout);
        }

        private void Work()
        {
            while (true)
            {
                ReqData reqData;
                lock (_lock)
                {
                    while (_isRunning && _queue.Count == 0)
                    {
                        Monitor.Wait(_lock);
                    }

                    if (!_isRunning)
                    {
                        return;
                    }

                    reqData = _queue.Dequeue();
                }

                // The handler runs outside the lock, so Add does not block while a request is
                // processed.
                _handler.HandleRequest(reqData);
            }
        }
    }
}
