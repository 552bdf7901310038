using System;

namespace ChargePoint.Events
{
    /// <summary>
    /// Carries the status of a charge point.
    /// </summary>
    public class StatusEventArgs : EventArgs
    {
        public StatusEventArgs(ChargePointStatus value)
        {
            Value = value;
        }

        public ChargePointStatus Value { get; }
    }
}
