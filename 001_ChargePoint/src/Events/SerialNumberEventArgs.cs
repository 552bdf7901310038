using System;

namespace ChargePoint.Events
{
    /// <summary>
    /// Carries the serial number of a charge point.
    /// </summary>
    public class SerialNumberEventArgs : EventArgs
    {
        public SerialNumberEventArgs(string value)
        {
            Value = value;
        }

        public string Value { get; }
    }
}
