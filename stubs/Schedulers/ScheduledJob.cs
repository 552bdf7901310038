// Small replacement for the outside scheduler library (IScheduler / Scheduler) that runs the
// drivers' polling jobs; the original can't be had here.
using System;

namespace Schedulers
{
    /// <summary>
    /// A job of the Scheduler with its period and the time it is due next.
    /// </summary>
    internal class ScheduledJob
    {
        public ScheduledJob(Action action, TimeSpan period)
        {
            Action = action;
            Period = period;
        }

        public Action Action { get; }

        public TimeSpan Period { get; }

        /// <summary>
        /// Due time, measured on the scheduler's clock.
        /// </summary>
        public TimeSpan Due { get; set; }
    }
}
