/*
 * Carries one CurrentValue as read-only event data for the socket's setpoint, per-phase,
 * highest-phase and sum current events.
 */
using System;
using UnitValues;

namespace ChargePoint.Events
{
    public class ChargingCurrentEventArgs : EventArgs
    {
        public ChargingCurrentEventArgs(CurrentValue value)
        {
            Value = value;
        }

        public CurrentValue Value { get; }
    }
}
