using System;

namespace DLM
{
    /// <summary>
    /// Inactive is the default value.
    /// </summary>
    public enum OvercurrentState
    {
        /// <summary>
        ///     No overcurrent condition detected.
        /// </summary>
        Inactive = 0,

        /// <summary>
        ///     Overcurrent condition detected.
        /// </summary>
        Active
    }
}

namespace DLM.Events
{
    /// <summary>
    /// Reports a change in the overcurrent state.
    /// </summary>
    public class OvercurrentEventArgs : EventArgs
    {
        public OvercurrentState Value;

        public OvercurrentEventArgs(OvercurrentState value)
        {
            Value = value;
        }
    }
}
