/*
 * Carries one CarConnection value as read-only event data, fixed at construction.
 */
using System;

namespace ChargePoint.Events
{
    public class CarConnectionEventArgs : EventArgs
    {
        public CarConnectionEventArgs(CarConnection value)
        {
            Value = value;
        }

        public CarConnection Value { get; }
    }
}
