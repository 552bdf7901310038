/*
 * Contract for summing charging currents over slots. Per-slot current readings, error states and
 * charging completion go in. The sum with its contributing charge points, and the validity of
 * current readings, come out as events.
 */
using System;
using ChargePoint;
using DLM.Events;
using UnitValues;

namespace DLM.Interfaces
{
    public interface ICurrentSumCalculator
    {
        void ChargingCurrentChanged(uint slot, CurrentValue chargePointReading);
        void ChargePointErrorStateChanged(uint slot, InternalChargePointErrorState errorState);
        void ChargingCompletedChanged(uint slot, ChargingCompletedState chargingCompletedState);
        event EventHandler<ChargingCurrentSumEventArgs> ChargingCurrentSumChanged;
        event EventHandler<InvalidCurrentEventArgs> InvalidCurrentChanged;
    }
}
