/*
 * Contract for regulating toward a target current setpoint, with an error state input, reporting
 * the resulting charging current by event.
 */
using System;
using ChargePoint;
using ChargePoint.Events;
using DLM.Events;
using UnitValues;

namespace DLM.Interfaces
{
    public interface IChargingCurrentRegulator : IDisposable
    {
        void Regulate(CurrentValue targetCurrentSetpoint);
        void ErrorStateChanged(InternalChargePointErrorState value);
        event EventHandler<ChargingCurrentEventArgs> ChargingCurrentChanged;
    }
}
