// Small replacement for the outside scheduler library (IScheduler / Scheduler) that runs the
// drivers' polling jobs; the original can't be had here.
using System;

namespace Schedulers
{
    /// <summary>
    /// Runs jobs periodically on a background thread.
    /// </summary>
    public interface IScheduler : IDisposable
    {
        /// <summary>
        /// Adds a job that runs every period once the scheduler is started.
        /// </summary>
        void Add(Action job, TimeSpan period);

        void Start();

        /// <summary>
        /// Pauses the jobs; they are kept and run again after the next Start.
        /// </summary>
        void Stop();
    }
}
