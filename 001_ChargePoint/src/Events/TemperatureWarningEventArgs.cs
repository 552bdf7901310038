using System;

namespace ChargePoint.Events
{
    /// <summary>
    /// Carries whether the temperature warning is on or off.
    /// </summary>
    public class TemperatureWarningEventArgs : EventArgs
    {
        public TemperatureWarningEventArgs(TemperatureWarning value)
        {
            Value = value;
        }

        public TemperatureWarning Value { get; }
    }
}
