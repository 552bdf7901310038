/*
 * Wraps a TimeSpan, fixed at construction, as read-only event data.
 */
using System;

namespace ChargePoint.Events
{
    public class TimeSpanEventArgs : EventArgs
    {
        public TimeSpanEventArgs(TimeSpan value)
        {
            Value = value;
        }

        public TimeSpan Value { get; }
    }
}
