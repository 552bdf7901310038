/*
 * Wraps one string, fixed at construction, as read-only data for an event handler.
 */
using System;

namespace ChargePoint.Events
{
    public class CarIDEventArgs : EventArgs
    {
        public CarIDEventArgs(string value)
        {
            Value = value;
        }

        public string Value { get; }
    }
}
