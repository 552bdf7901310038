/*
 * Event arguments carrying a charge point error state, exposed as a public writable field set at
 * construction.
 */
using System;
using ChargePoint;

namespace DLM.Events
{
    public class DelayedErrorStateEventArgs : EventArgs
    {
        public InternalChargePointErrorState Value;

        public DelayedErrorStateEventArgs(InternalChargePointErrorState value)
        {
            Value = value;
        }
    }
}
