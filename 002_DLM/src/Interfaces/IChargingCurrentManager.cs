/*
 * Contract for a single charge point's current manager. It takes the measured charging current,
 * peak consumer activity, smart meter error, allowance, overcurrent state and error state, and
 * reports the charging current to use through an event.
 */
using System;
using DLM.Events;
using ChargePoint;
using ChargePoint.Events;
using UnitValues;

namespace DLM.Interfaces
{
    public interface IChargingCurrentManager : IDisposable
    {
        void ChargePointChargingCurrentChanged(CurrentValue currentValue);
        void PeakConsumerActiveChanged(bool isConsumerActive);
        void SmartMeterErrorStateChanged(bool hasError);
        void ChargePointAllowanceChanged(Allowance allowance);
        void OvercurrentWarning(OvercurrentState overcurrentState);
        void ErrorStateChanged(InternalChargePointErrorState value);
        event EventHandler<ChargingCurrentEventArgs> ChargingCurrentChanged;
    }
}
