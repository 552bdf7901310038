using System;

namespace ChargePoint.Events
{
    /// <summary>
    /// Carries the RFID tag read by a charge point.
    /// </summary>
    public class RFIDEventArgs : EventArgs
    {
        public RFIDEventArgs(uint value)
        {
            Value = value;
        }

        public uint Value { get; }
    }
}
