using System;

namespace ChargePoint.Events
{
    /// <summary>
    /// Carries the fault words of a charge point.
    /// </summary>
    public class FaultStateEventArgs : EventArgs
    {
        public FaultStateEventArgs(FaultState value)
        {
            Value = value;
        }

        public FaultState Value { get; }
    }
}
