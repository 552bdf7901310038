// Small replacement for the outside scheduler library (IScheduler / Scheduler) that runs the
// drivers' polling jobs; the original can't be had here.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using log4net;

namespace Schedulers
{
    /// <summary>
    /// Runs its jobs one after the other on one background thread, so a job never runs twice at
    /// once. Stop only pauses and can be called from inside a job; Dispose ends the thread.
    /// </summary>
    public class Scheduler : IScheduler
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(Scheduler));

        private readonly object _lock = new object();
        private readonly List<ScheduledJob> _jobs = new List<ScheduledJob>();
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly string _name;
        private Thread _thread;
        private bool _running;
        private bool _disposed;

        /// <summary>
        /// The slot numbers only name the scheduler in logs.
        /// </summary>
        public Scheduler(params uint[] slots)
        {
            _name = "Scheduler slot " + string.Join(",", slots);
        }

        public void Add(Action job, TimeSpan period)
        {
            lock (_lock)
            {
                _jobs.Add(new ScheduledJob(job, period) { Due = _clock.Elapsed });
                Monitor.PulseAll(_lock);
            }
        }

        /// <summary>
        /// Every job runs at once and then every period.
        /// </summary>
        public void Start()
        {
            lock (_lock)
            {
                if (_disposed || _running)
                {
                    return;
                }

                _running = true;
                foreach (ScheduledJob job in _jobs)
                {
                    job.Due = _clock.Elapsed;
                }

                if (_thread == null)
                {
                    _thread = new Thread(Run) { IsBackground = true, Name = _name };
                    _thread.Start();
                }

                Monitor.PulseAll(_lock);
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                _running = false;
                Monitor.PulseAll(_lock);
            }
        }

        public void Dispose()
        {
            Thread thread;
            lock (_lock)
            {
                _disposed = true;
                _running = false;
                thread = _thread;
                Monitor.PulseAll(_lock);
            }

            if (thread != null && thread != Thread.CurrentThread)
            {
                thread.Join();
            }
        }

        private void Run()
        {
            while (true)
            {
                ScheduledJob due = null;
                lock (_lock)
                {
                    while (due == null)
                    {
                        if (_disposed)
                        {
                            return;
                        }

                        ScheduledJob next = null;
                        foreach (ScheduledJob job in _jobs)
                        {
                            if (next == null || job.Due < next.Due)
                            {
                                next = job;
                            }
                        }

                        TimeSpan now = _clock.Elapsed;
                        if (!_running || next == null)
                        {
                            Monitor.Wait(_lock);
                        }
                        else if (next.Due <= now)
                        {
                            due = next;
                            due.Due = now + due.Period;
                        }
                        else
                        {
                            Monitor.Wait(_lock, next.Due - now);
                        }
                    }
                }

                try
                {
                    due.Action();
                }
                catch (Exception e)
                {
                    Logger.Error($"{_name}: a job threw", e);
                }
            }
        }
    }
}
