/*
 * Watches that smart meter heartbeats keep arriving and reports Alive or Dead when that changes.
 * Configure sets a repeating timer to the timeout, and StartMonitoring starts it. NotifyHeartbeat
 * marks the meter alive, checks at once and restarts the timer, so the next timed check falls one
 * timeout after the latest heartbeat. Each check compares the alive flag with the last reported
 * state, raises an event only on a change or on the very first check, and then clears the flag. A
 * lock guards the two flags between timer callbacks and heartbeats.
 */
using System;
using System.Timers;
using DLM.Events;
using DLM.Interfaces;
using log4net;
using Timer = Timers.Timer;

namespace DLM
{
    public class SmartMeterMonitoring : ISmartMeterMonitoring
    {
        /// <summary>
        /// Logs under the SmartMeterManager logger name, not under this class's name.
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger(typeof (SmartMeterManager).FullName);
        private readonly Timers.ITimer _heartbeatTimer;
        private readonly object _accessLock = new object();
        private bool _alive;
        /// <summary>
        /// Null until the first check, so that first check always raises an event, either Alive or
        /// Dead.
        /// </summary>
        private bool? _lastAlive;

        public SmartMeterMonitoring() : this(new Timer())
        {
        }

        public SmartMeterMonitoring(Timers.ITimer timer)
        {
            _heartbeatTimer = timer;
        }

        public void Configure(TimeSpan timeout)
        {
            // The interval is in milliseconds; for example, a 10 s timeout becomes 10000.
            _heartbeatTimer.Interval = timeout.TotalMilliseconds;
            _heartbeatTimer.Elapsed += CheckHeartbeatStatusTimerCallback;
            // Keeps the timer firing after each elapse. Once Dead has been reported, later elapses
            // only log that the meter is still dead.
            _heartbeatTimer.AutoReset = true;
            Logger.Info(string.Format("Smart meter monitoring timeout set to {0}", timeout));
        }

        public void StartMonitoring()
        {
            Logger.Info("Start smart meter monitoring");
            _heartbeatTimer.Start();
        }

        /// <summary>
        /// The flag is set under the lock that the check also takes, and the check runs outside
        /// this block. The timer is restarted afterwards even if StartMonitoring was never called.
        /// With a 5 s timeout and heartbeats every 2 s, each heartbeat's check matches the reported
        /// Alive and stays quiet. If heartbeats stop, the check 5 s after the last one raises Dead.
        /// </summary>
        public void NotifyHeartbeat()
        {
            lock (_accessLock)
            {
                Logger.Debug("Heartbeat received");
                _heartbeatTimer.Stop();
                _alive = true;
            }
            CheckHeartbeatStatus();
            _heartbeatTimer.Start();
        }

        /// <summary>
        /// Every heartbeat already ran its own check and cleared the flag, so a timed check
        /// normally sees false; an elapse therefore means no heartbeat for a full timeout.
        /// </summary>
        private void CheckHeartbeatStatusTimerCallback(object sender, ElapsedEventArgs args)
        {
            CheckHeartbeatStatus();
        }

        private void CheckHeartbeatStatus()
        {
            // Do the logging and event processing outside the mutex to avoid deadlock
            SmartMeterLifeStateEventArgs smartMeterLifeStateEventArgs = null;

            lock (_accessLock)
            {
                Logger.Debug("Checking live state...");
                // True on the first check, or when the alive flag differs from the state last
                // reported.
                if (!_lastAlive.HasValue || _alive != _lastAlive.Value)
                {
                    _lastAlive = _alive;
                    if (_alive)
                    {
                        smartMeterLifeStateEventArgs = new SmartMeterLifeStateEventArgs(SmartMeterState.Alive);
                        Logger.Info("Smart meter alive");
                    }
                    else
                    {
                        smartMeterLifeStateEventArgs = new SmartMeterLifeStateEventArgs(SmartMeterState.Dead);
                        Logger.Warn("Smart meter dead");
                    }
                }
                else
                {
                    Logger.Debug("   ...still " + (_alive ? "alive" : "dead"));
                }
                // Cleared on every check, so the next check reads alive only if a heartbeat
                // arrives in between.
                _alive = false;
            }

            if (smartMeterLifeStateEventArgs != null)
            {
                OnSmartMeterLifeStateChanged(smartMeterLifeStateEventArgs);
            }
        }

        public event EventHandler<SmartMeterLifeStateEventArgs> SmartMeterLifeStateChanged;

        protected virtual void OnSmartMeterLifeStateChanged(SmartMeterLifeStateEventArgs smartMeterLifeStateEventArgs)
        {
            // Copies the delegate before the null test so that an unsubscribe between the test and
            // the call cannot leave it null.
            var handler = SmartMeterLifeStateChanged;
            if (handler != null) handler(this, smartMeterLifeStateEventArgs);
        }

        public void Dispose()
        {
            _heartbeatTimer.Stop();
            _heartbeatTimer.Dispose();
        }
    }
}
