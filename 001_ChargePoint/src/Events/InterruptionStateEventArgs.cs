using System;

namespace ChargePoint.Events
{
    /// <summary>
    /// Carries whether charging is interrupted or continued.
    /// </summary>
    public class InterruptionStateEventArgs : EventArgs
    {
        public InterruptionStateEventArgs(InterruptionState value)
        {
            Value = value;
        }

        public InterruptionState Value { get; }
    }
}
