/*
 * Queue of request id, CO and value entries that is started with a handler; Add and Stop report
 * success as bool.
 */
using System;

namespace EChargeIIApp
{
    public interface IReceivingQueue
    {
        bool Add(uint reqId, uint co, object value);
        void Start(IReceivingQueueHandler handler);
        bool Stop(TimeSpan timeout);
    }
}
