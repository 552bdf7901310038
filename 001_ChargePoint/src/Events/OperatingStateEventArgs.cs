using System;

namespace ChargePoint.Events
{
    /// <summary>
    /// Carries whether a charge point is charging (started) or not (stopped).
    /// </summary>
    public class OperatingStateEventArgs : EventArgs
    {
        public OperatingStateEventArgs(OperatingState value)
        {
            Value = value;
        }

        public OperatingState Value { get; }
    }
}
