/*
 * Contract for a per-charge-point control loop that is configured with a slot, minimum and maximum
 * current limits and a time scaling ratio, and is then started and stopped. In between, it takes
 * the charge point's current and the peak consumer, smart meter error, allowance, overcurrent, Knx
 * interruption and error state inputs. It reports interruption state and charging current through
 * events.
 */
using System;
using ChargePoint;
using ChargePoint.Events;
using DLM.Events;
using UnitValues;

namespace DLM.Interfaces
{
    public interface IChargePointControlLoop : IDisposable
    {
        void Configure(uint slot, CurrentValue minLimit, CurrentValue maxLimit, double timeScalingRatio);
        void Start();
        void Stop();
        void ChargePointChargingCurrentChanged(CurrentValue currentValue);
        void PeakConsumerActiveChanged(bool isConsumerActive);
        void SmartMeterErrorStateChanged(bool hasError);
        void ChargePointAllowanceChanged(Allowance allowance);
        void OvercurrentWarning(OvercurrentState overcurrentState);
        void KnxInterrupt(InterruptionState interruption);
        void ErrorStateChanged(InternalChargePointErrorState value);
        event EventHandler<ChargingInterruptionStateEventArgs> InterruptionStateChanged;
        event EventHandler<ChargingCurrentEventArgs> ChargingCurrentChanged;
    }
}
