using System;

namespace DLM.Events
{
    /// <summary>
    /// Whether a charge point may charge; Allowed is the default value.
    /// </summary>
    public enum Allowance
    {
        Allowed = 0,
        NotAllowed = 1
    }

    /// <summary>Represents an allowance state change. </summary>
    public class ChargePointAllowedEventArgs : EventArgs
    {
        /// <summary>Initializes a new ChargePointAllowedEventArgs instance. </summary>
        public ChargePointAllowedEventArgs(Allowance value)
        {
            Value = value;
        }

        public Allowance Value { get; private set; }
    }
}
