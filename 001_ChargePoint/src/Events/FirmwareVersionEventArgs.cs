using System;

namespace ChargePoint.Events
{
    /// <summary>
    /// Carries the firmware version of a charge point.
    /// </summary>
    public class FirmwareVersionEventArgs : EventArgs
    {
        public FirmwareVersionEventArgs(FirmwareVersion value)
        {
            Value = value;
        }

        public FirmwareVersion Value { get; }
    }
}
