using System;
using UnitValues;

namespace ChargePoint.Events
{
    /// <summary>
    /// Carries one power value to subscribers.
    /// </summary>
    public class ChargingPowerEventArgs : EventArgs
    {
        public ChargingPowerEventArgs(PowerValue value)
        {
            Value = value;
        }

        public PowerValue Value { get; }
    }
}
