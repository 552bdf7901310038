using Timers;

namespace EChargeIIApp.Values
{
    /// <summary>
    /// How a value goes out: on change (or not) and, with a timer, again each time it elapses.
    /// </summary>
    public class ValueSettings
    {
        public ValueSettings(SendOnValueChanged sendOnValueChanged, ITimer cyclicTimer = null)
        {
            SendOnValueChanged = sendOnValueChanged;
            CyclicTimer = cyclicTimer;
        }

        public SendOnValueChanged SendOnValueChanged { get; }

        /// <summary>
        /// Null when the value is not sent cyclically.
        /// </summary>
        public ITimer CyclicTimer { get; }
    }
}
