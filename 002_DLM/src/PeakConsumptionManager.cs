using System;
using System.Threading;
using System.Timers;
using DLM.Events;
using DLM.Interfaces;
using log4net;
using Timers;
using Timer = Timers.Timer;

namespace DLM
{
    /// <summary>
    /// Main class for peak consumption management.
    /// Detects and signals a right window of time for heavy charging activity.
    /// Utilizes the current base value provided by the smart meter manager.
    /// </summary>
    public class PeakConsumptionManager : IPeakConsumptionManager
    {
        #region FIELDS

        /// <summary>
        /// Central logger.
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger(typeof(PeakConsumptionManager).FullName);

        private ITimer _peakConsumerLockReset;
        private IPeakConsumptionStateMachine _stateMachine;
        private PeakConsumerActivity? _currentState;

        /// <summary>
        /// Time that is added for lock time if new peak consumer activity is signalled while lock is active.
        /// </summary>
        private static readonly TimeSpan PeakConsumerResetTimeout = TimeSpan.FromSeconds(20);

        #endregion
        #region CTOR

        /// <summary>
        /// Default constructor. Creates default timer and default state machine instance.
        /// </summary>
        public PeakConsumptionManager()
            : this(new Timer(), new PeakConsumptionStateMachine())
        {
        }

        /// <summary>
        /// Constructor for dependency injection.
        /// </summary>
        /// <param name="timer">timer implementation</param>
        /// <param name="stateMachine">state machine instance</param>
        public PeakConsumptionManager(ITimer timer, IPeakConsumptionStateMachine stateMachine)
        {
            _peakConsumerLockReset = timer;
            _stateMachine = stateMachine;

            // One-shot timer: it fires once per lock window and is rearmed only by
            // SignalPeakConsumerActivity.
            _peakConsumerLockReset.AutoReset = false;
            _peakConsumerLockReset.Interval = PeakConsumerResetTimeout.TotalMilliseconds;   // This is default and can be changed with Configure()
            // Elapsed may be raised on a timer thread, which is why the state machine it calls
            // takes its own lock.
            _peakConsumerLockReset.Elapsed += UnsetPeakConsumerActive;

            _stateMachine.PeakConsumerActivityChanged += OnPeakConsumerActivityChanged;
        }
        #endregion
        #region PUBLIC

        /// <summary>
        /// Sets configuration parameters.
        /// </summary>
        /// <param name="lockTime">
        /// Configures how long peak consumer activity will be signalled after last peak consumer signal in time.
        /// </param>
        public void Configure(TimeSpan lockTime)
        {
            _peakConsumerLockReset.Interval = lockTime.TotalMilliseconds;
        }

        /// <summary>
        /// Signals peak consumer activity if lock time is already elapsed
        /// and lock resets the timeout if it has not elapsed yet.
        /// </summary>
        public void SignalPeakConsumerActivity()
        {
            Logger.Debug("Peak consumer activity signaled");

            // Stop then Start restarts the full interval, so each signal extends the lock. With a
            // 20 s interval, signals at 0 s and 15 s end the lock at 35 s.
            _peakConsumerLockReset.Stop();
            _stateMachine?.PeakConsumerLockChanged(true);
            _peakConsumerLockReset.Start();
        }

        /// <summary>
        /// Signals a new (KNX) meter reading.
        /// </summary>
        public void SignalSmartMeterReading()
        {
            Logger.Debug("New available base current signaled");
            _stateMachine?.SignalSmartMeterReading();
        }

        /// <summary>
        /// Dispose implementation.
        /// </summary>
        public void Dispose()
        {
            if (_peakConsumerLockReset != null)
            {
                _peakConsumerLockReset.Stop();
                _peakConsumerLockReset.Elapsed -= UnsetPeakConsumerActive;
                _peakConsumerLockReset.Dispose();
                _peakConsumerLockReset = null;
            }

            if (_stateMachine != null)
            {
                _stateMachine.PeakConsumerActivityChanged -= OnPeakConsumerActivityChanged;
                _stateMachine = null;
            }
        }
        #endregion
        #region EVENTS

        /// <summary>
        /// Signals peak consumer activity changes.
        /// </summary>
        public event EventHandler<PeakConsumerActivityEventArgs> PeakConsumerActivityChanged;


        // --- Handlers ---

        private void UnsetPeakConsumerActive(object sender, ElapsedEventArgs args)
        {
            Logger.Debug("Peak consumer activity changed to inactive");
            _stateMachine?.PeakConsumerLockChanged(false);
        }

        protected virtual void OnPeakConsumerActivityChanged(object sender, PeakConsumerActivityEventArgs args)
        {
            // The state machine raises on every signal, even when nothing changed. Only real
            // changes go out, and the first state is always sent.
            if (_currentState.HasValue && _currentState.Value == args.Value)
            {
                return; /* Already sent */
            }

            Logger.Info($"Peak consumer: '{args.Value}'");

            PeakConsumerActivityChanged?.Invoke(sender, args);
            // The state is recorded after invoking, so if a handler throws, the same value is sent
            // again next time.
            _currentState = args.Value;
        }

        #endregion
    }
}
