/*
 * Event arguments carrying an interruption state in a public writable field that the constructor
 * sets.
 */
using System;
using ChargePoint;

namespace DLM.Events
{
    public class ChargingInterruptionStateEventArgs : EventArgs
    {
        public InterruptionState Value;

        public ChargingInterruptionStateEventArgs(InterruptionState value)
        {
            Value = value;
        }
    }
}
