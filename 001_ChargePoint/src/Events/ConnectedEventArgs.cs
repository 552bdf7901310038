using System;

namespace ChargePoint.Events
{
    /// <summary>
    /// Carries whether the Modbus connection to a charge point is up or down.
    /// </summary>
    public class ConnectedEventArgs : EventArgs
    {
        /// <summary>
        /// State of the Modbus connection.
        /// </summary>
        public enum ConnectedState
        {
            Connected,
            Disconnected
        }

        public ConnectedEventArgs(ConnectedState value)
        {
            Value = value;
        }

        public ConnectedState Value { get; }
    }
}
