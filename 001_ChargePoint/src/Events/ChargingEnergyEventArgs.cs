using System;
using UnitValues;

namespace ChargePoint.Events
{
    /// <summary>
    /// Carries one charged energy value to subscribers.
    /// </summary>
    public class ChargingEnergyEventArgs : EventArgs
    {
        public ChargingEnergyEventArgs(EnergyValue value)
        {
            Value = value;
        }

        public EnergyValue Value { get; }
    }
}
