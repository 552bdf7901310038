/*
 * Passes a ChargingCompletedState to handlers; the socket class re-raises it from the
 * completed-monitoring with itself as sender.
 */
using System;

namespace ChargePoint.Events
{
    public class ChargingCompletedStateEventArgs : EventArgs
    {
        public ChargingCompletedStateEventArgs(ChargingCompletedState value)
        {
            Value = value;
        }

        public ChargingCompletedState Value { get; }
    }
}
