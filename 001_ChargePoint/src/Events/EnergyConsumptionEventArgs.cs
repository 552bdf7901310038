using System;
using UnitValues;

namespace ChargePoint.Events
{
    /// <summary>
    /// Carries one energy consumption value to subscribers.
    /// </summary>
    public class EnergyConsumptionEventArgs : EventArgs
    {
        public EnergyConsumptionEventArgs(EnergyValue value)
        {
            Value = value;
        }

        public EnergyValue Value { get; }
    }
}
