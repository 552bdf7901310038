using System;

namespace DLM.Events
{
    public enum PeakConsumerActivity
    {
        /// <summary>
        /// Peak consumer is inactive. 
        /// </summary>
        Inactive = 0,
        /// <summary>
        /// Peak consumer phase active. 
        /// </summary>
        Active
    }

    /// <summary>
    /// Reports whether a peak consumer is active.
    /// </summary>
    public class PeakConsumerActivityEventArgs : EventArgs
    {
        public PeakConsumerActivity Value;

        public PeakConsumerActivityEventArgs(PeakConsumerActivity value)
        {
            this.Value = value;
        }

        public bool IsActive()
        {
            // Any value other than Active counts as inactive.
            return Value == PeakConsumerActivity.Active;
        }
    }
}
