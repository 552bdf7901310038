using System;
using EChargeIIApp.Values;

namespace EChargeIIApp
{
    /// <summary>
    /// A value was set on a CO, with the outcome (e.g. ChangedKnx when it went to the bus).
    /// </summary>
    public class KnxValueSentEventArgs : EventArgs
    {
        public KnxValueSentEventArgs(uint co, object value, ValueSetState state)
        {
            Co = co;
            Value = value;
            State = state;
        }

        public uint Co { get; }

        public object Value { get; }

        public ValueSetState State { get; }
    }
}
