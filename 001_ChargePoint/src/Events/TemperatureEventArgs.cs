using System;
using UnitValues;

namespace ChargePoint.Events
{
    /// <summary>
    /// Carries one temperature value to subscribers.
    /// </summary>
    public class TemperatureEventArgs : EventArgs
    {
        public TemperatureEventArgs(TemperatureValue value)
        {
            Value = value;
        }

        public TemperatureValue Value { get; }
    }
}
