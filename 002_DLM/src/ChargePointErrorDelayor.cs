/*
 * Delays the reporting of a charge point error: an Error report starts a one-shot timer and the
 * error is passed on only when the timer fires, while a NoError report stops the timer and passes
 * NoError on at once. Evaluate raises DelayedErrorStateChanged only when the reported state
 * differs from the last one raised, with the slot as sender. Configure must run before
 * ChargePointErrorChanged, which throws otherwise.
 */
namespace DLM
{
    using System;
    using System.Timers;

    using log4net;

    using ChargePoint;

    using DLM.Events;
    using DLM.Interfaces;

    using Timers;

    using Timer = Timers.Timer;

    public class ChargePointErrorDelayor : IChargePointErrorDelayor, IDisposable
    {
        private uint? _slot;
        private ILog _logger;

        /// <summary>
        /// Default delay, used until Configure replaces it with a scaled value.
        /// </summary>
        private TimeSpan _delayedErrorInterval = TimeSpan.FromSeconds(90.0);

        private readonly ITimer _errorActiveTimer;
        /// <summary>
        /// Set when the timer starts and cleared only by a NoError report, not when the timer
        /// fires, so after an elapsed delay further Error reports do not restart it.
        /// </summary>
        private bool _timerIsActive;

        /// <summary>
        /// Starts at the enum's default value; a first reported state equal to it raises no event.
        /// </summary>
        private InternalChargePointErrorState _currentErrorState;

        public ChargePointErrorDelayor()
        {
            _logger = LogManager.GetLogger(GetType().FullName + "[<unknown>]: ");
            // AutoReset false makes the timer fire once per start.
            _errorActiveTimer = new Timer { Interval = _delayedErrorInterval.TotalMilliseconds, AutoReset = false };
            _errorActiveTimer.Elapsed += ErrorActiveTimerElapsed;
        }

        public ChargePointErrorDelayor(ITimer timer)
        {
            _errorActiveTimer = timer;
            _logger = LogManager.GetLogger(GetType().FullName + "[<unknown>]: ");
            // This constructor leaves AutoReset to the caller; Configure sets the interval.
            _errorActiveTimer.Elapsed += ErrorActiveTimerElapsed;
        }

        public void Configure(uint slot, double timeScalingRatio)
        {
            _logger = LogManager.GetLogger(GetType().FullName + "[" + slot + "]: ");
            _slot = slot;
            // Divides the 90 s default by the ratio. Example: a ratio of 10 gives 9 s.
            _delayedErrorInterval = TimeSpan.FromSeconds(90.0 / timeScalingRatio);
            _errorActiveTimer.Interval = _delayedErrorInterval.TotalMilliseconds;
        }

        public void ChargePointErrorChanged(InternalChargePointErrorState errorActive)
        {
            if ( ! _slot.HasValue)
            {
                _logger.Error("Configured is not called yet - slot empty");
                throw new InvalidOperationException();
            }

            _logger.Debug(string.Format("Received error state -> {0:G}", errorActive));
            if (errorActive == InternalChargePointErrorState.Error)
            {
                // Repeated Error reports while the delay runs keep the original start time instead
                // of restarting it.
                if ( ! _timerIsActive)
                {
                    _logger.Debug(string.Format("Error changed to -> {0:G}, start Timer for {1} seconds", errorActive, _delayedErrorInterval.TotalSeconds));
                    _errorActiveTimer.Start();
                    _timerIsActive = true;
                }
                else
                {
                    _logger.Debug(string.Format("  Timer already running"));
                }
            }
            else
            {
                if (_timerIsActive)
                {
                    _logger.Debug(string.Format("  Stop active timer"));
                    _errorActiveTimer.Stop();
                    _timerIsActive = false;
                }
                // NoError is evaluated even when no timer was running, so a change from a delayed
                // Error is reported immediately.
                Evaluate(new DelayedErrorStateEventArgs(InternalChargePointErrorState.NoError));
            }
        }

        public void Dispose()
        {
            // The timer is disposed even when it was passed in through the constructor.
            _errorActiveTimer.Stop();
            _errorActiveTimer.Elapsed -= ErrorActiveTimerElapsed;
            _errorActiveTimer.Dispose();
        }

        #region private members

        void ErrorActiveTimerElapsed(object sender, ElapsedEventArgs args)
        {
            Evaluate(new DelayedErrorStateEventArgs(InternalChargePointErrorState.Error));
        }

        void Evaluate(DelayedErrorStateEventArgs delayedErrorStateEventArgs)
        {
            // Duplicates are dropped here, so NoError after NoError raises nothing.
            if (_currentErrorState != delayedErrorStateEventArgs.Value)
            {
                _currentErrorState = delayedErrorStateEventArgs.Value;
                OnDelayedErrorStateChanged(delayedErrorStateEventArgs);
            }
        }

        #endregion

        protected virtual void OnDelayedErrorStateChanged(DelayedErrorStateEventArgs args)
        {
            if ( ! _slot.HasValue)
            {
                // Unlike ChargePointErrorChanged, a missing slot here only logs and drops the
                // value.
                _logger.Warn($"Configured is not called yet. Ignore value '{args.Value:G}");
                return;
            }

            var handler = DelayedErrorStateChanged;
            if (handler != null)
            {
                handler(_slot.Value, args);
            }
        }

        public event EventHandler<DelayedErrorStateEventArgs> DelayedErrorStateChanged;
    }
}
