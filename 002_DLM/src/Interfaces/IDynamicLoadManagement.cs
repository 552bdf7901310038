/*
 * Top-level load management contract. Callers start it, then push smart meter readings, peak
 * consumer signals, grid interruption changes and per-slot charge point readings: setpoint,
 * measured current, error, interruption, status and charging completion. It reports smart meter
 * life state, invalid current readings, charging current setpoints, interruption state and
 * overcurrent state through events. Per-slot methods identify the charge point by its uint slot.
 */
using System;
using ChargePoint;
using ChargePoint.Events;
using DLM.Events;
using UnitValues;

namespace DLM.Interfaces
{
    public interface IDynamicLoadManagement : IDisposable
    {
        event EventHandler<SmartMeterLifeStateEventArgs> SmartMeterLifeStateChanged;
        event EventHandler<InvalidCurrentEventArgs> InvalidCurrentChanged;
        event EventHandler<ChargingCurrentEventArgs> ChargingCurrentSetpointChanged;
        event EventHandler<ChargingInterruptionStateEventArgs> ChargingInterruptionStateChanged;
        event EventHandler<OvercurrentEventArgs> OvercurrentStateChanged;
        void Start();

        void SmartMeterCurrentValueChanged(SmartMeterReading value);
        void SignalPeakConsumerActivity();
        void GridInterruptionChanged(InterruptionState state);
        bool InterruptionChanged(uint slot, InterruptionState state);
        void ChargingCurrentSetpointReadingChanged(uint slot, CurrentValue value);
        void ChargingCurrentReadingChanged(uint slot, CurrentValue value);
        void ErrorStateChanged(uint slot, InternalChargePointErrorState value);
        void InterruptionReadingChanged(uint slot, InterruptionState state);
        void ChargePointStateReadingChanged(uint slot, ChargePointStatus chargePointState);
        void ChargingCompletedStateChanged(uint slot, ChargingCompletedState chargingCompletedState);
    }
}
