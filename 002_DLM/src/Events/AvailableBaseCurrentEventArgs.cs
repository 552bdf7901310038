/*
 * Event arguments carrying the available base current, set at construction and read-only to
 * callers.
 */
using System;
using UnitValues;

namespace DLM.Events
{
    public class AvailableBaseCurrentEventArgs : EventArgs
    {
        public AvailableBaseCurrentEventArgs(CurrentValue value)
        {
            Value = value;
        }

        public CurrentValue Value { get; private set; }
    }
}
