/*
 * Contract for a slot-bound component, configured with a time scaling ratio, that receives charge
 * point error state changes and reports a delayed error state by event.
 */
using System;
using ChargePoint;
using DLM.Events;

namespace DLM.Interfaces
{
    public interface IChargePointErrorDelayor : IDisposable
    {
        void Configure(uint slot, double timeScalingRatio);
        void ChargePointErrorChanged(InternalChargePointErrorState errorActive);
        event EventHandler<DelayedErrorStateEventArgs> DelayedErrorStateChanged;
    }
}
