// Small replacement for the outside timer library (ITimer / Timer), which can't be had here.
using System;
using System.Timers;

namespace Timers
{
    /// <summary>
    /// A timer that can be replaced in tests; behaves like System.Timers.Timer.
    /// </summary>
    public interface ITimer : IDisposable
    {
        /// <summary>
        /// Interval in milliseconds; must be greater than 0.
        /// </summary>
        double Interval { get; set; }

        /// <summary>
        /// False makes the timer fire once.
        /// </summary>
        bool AutoReset { get; set; }

        bool Enabled { get; }

        event ElapsedEventHandler Elapsed;

        void Start();

        void Stop();
    }
}
