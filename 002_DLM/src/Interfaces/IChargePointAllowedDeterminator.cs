/*
 * Contract for deciding whether one charge point may charge. Configure binds it to a slot. Callers
 * then feed it changes of the evu interruption flag, error state, interruption, charge point
 * status, current reading validity and charging completion, and it reports the resulting Allowance
 * through ChargePointAllowedStateChanged.
 */
using System;
using ChargePoint;
using DLM.Events;

namespace DLM.Interfaces
{
    public interface IChargePointAllowedDeterminator
    {
        void Configure(uint slot);
        void EvuInterruptionStateChanged(bool evuInterruptionState);
        void ChargePointErrorStateChanged(InternalChargePointErrorState chargePointErrorState);
        void InterruptionStateChanged(InterruptionState state);
        void ChargePointStateChanged(ChargePointStatus chargePointStatus);
        void InvalidCurrentStateChanged(CurrentReadingState currentReadingState);
        void ChargingCompletedStateChanged(ChargingCompletedState chargingCompletedState);
        event EventHandler<ChargePointAllowedEventArgs> ChargePointAllowedStateChanged;
    }
}
