/*
 * Contract that combines Knx interruption and overcurrent state inputs into one reported charging
 * interruption state.
 */
using System;
using ChargePoint;
using DLM.Events;

namespace DLM.Interfaces
{
    public interface IInterruptionManager : IDisposable
    {
        void KnxInterrupt(InterruptionState interruption);
        void OvercurrentWarning(OvercurrentState overcurrentState);
        event EventHandler<ChargingInterruptionStateEventArgs> InterruptionStateChanged;
    }
}
