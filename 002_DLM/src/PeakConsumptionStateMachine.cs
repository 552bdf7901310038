using System;
using DLM.Events;
using DLM.Interfaces;
using log4net;

namespace DLM
{
    /// <summary>
    /// Defines a state machine for the peak consumption feature of DLM.
    /// Signals (state toggling) may come from different sources.
    /// Ensures thread-safety by design.
    /// </summary>
    public class PeakConsumptionStateMachine : IPeakConsumptionStateMachine
    {
        /// <summary>
        /// Central logger.
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger(typeof(PeakConsumptionStateMachine).FullName);


        // --- FIELDS ---

        private bool _isChargingCurrentReceived;
        private bool _isLockActive;
        private bool _currentState;

        /// <summary>
        /// Sychronizes access to state variables.
        /// </summary>
        private readonly object _accessLock = new object();


        // --- CTOR ---

        /// <summary>
        /// Initializes a new instance of the <see cref="PeakConsumptionStateMachine"/> class.
        /// </summary>
        /// <param name="initialCurrentState">initial current state, if any</param>
        /// <param name="initialLockState">initial lock state, if any</param>
        /// <param name="initialCurrentReceivedState">initial charging current receive state, if any</param>
        public PeakConsumptionStateMachine(bool initialCurrentState = false, bool initialLockState = false, bool initialCurrentReceivedState = false)
        {
            _isChargingCurrentReceived = initialCurrentReceivedState;
            _isLockActive = initialLockState;
            _currentState = initialCurrentState;

            // Invariant: the lock implies the active state. A lock that is on while the state is
            // off is rejected.
            if (!_currentState && _isLockActive)
            {
                throw new InvalidOperationException("Current state cannot be off if lock is on");
            }
            // Invariant: once a reading has arrived with the lock off, the state must be inactive.
            if (!_isLockActive && _isChargingCurrentReceived && _currentState)
            {
                throw new InvalidOperationException("Current state cannot be on if lock is off and value has been received");
            }
        }


        // --- IMPLEMENTATION ---

        /// <summary>
        /// Signals the state machine that a new charging current (KNX) value has been received.
        /// </summary>
        public void SignalSmartMeterReading()
        {
            bool newPeakConsumerState;

            lock (_accessLock)
            {
                // Readings during the lock are ignored. Only a reading after the lock ends can end
                // the active state.
                if (!_isLockActive)
                {
                    _isChargingCurrentReceived = true;
                }

                newPeakConsumerState = EvaluateAndSendState();
            }

            // Raised outside the lock, and on every call, even if the state is unchanged.
            // Subscribers must deduplicate.
            OnPeakConsumerActivityChanged(new PeakConsumerActivityEventArgs(
                (newPeakConsumerState ? PeakConsumerActivity.Active : PeakConsumerActivity.Inactive)));
        }

        /// <summary>
        /// Signals the state machine that the peak consumer lock state has changed.
        /// </summary>
        public void PeakConsumerLockChanged(bool isLockActive)
        {
            bool newPeakConsumerState;

            lock (_accessLock)
            {
                _isLockActive = isLockActive;

                if (_isLockActive)
                {
                    Logger.Debug("Lock active received. Reset charging current received flag");
                    // Clearing the flag means that after the lock ends, the state stays active
                    // until the next meter reading arrives.
                    _isChargingCurrentReceived = false;
                }
                else
                {
                    Logger.Debug("Lock inactive received");
                }

                newPeakConsumerState = EvaluateAndSendState();
            }

            OnPeakConsumerActivityChanged(new PeakConsumerActivityEventArgs(
                (newPeakConsumerState ? PeakConsumerActivity.Active : PeakConsumerActivity.Inactive)));
        }

        /// <summary>
        /// Signals state changes.
        /// </summary>
        public event EventHandler<PeakConsumerActivityEventArgs> PeakConsumerActivityChanged;

        /// <summary>
        /// Raises PeakConsumerActivityChanged event.
        /// </summary>
        protected virtual void OnPeakConsumerActivityChanged(PeakConsumerActivityEventArgs args)
        {
            PeakConsumerActivityChanged?.Invoke(this, args);
        }

        private bool EvaluateAndSendState()
        {
            // Re-entering the monitor the caller already holds is allowed in .NET, so this nested
            // lock does not deadlock.
            lock (_accessLock)
            {
                // Example: lock on makes the state active. Lock off keeps it active. The next
                // reading sets the flag and makes it inactive.
                _currentState = _isLockActive || /* Peak consumer lock active? */
                    (!_isChargingCurrentReceived && _currentState);   /* No value received?, keep current state */

                return _currentState;
            }
        }
    }
}
