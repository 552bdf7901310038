/*
 * Decides whether one charge point slot may charge, from six inputs: EVU interruption, internal
 * error, interruption, status, reading validity and charging completion. Each input method ignores
 * repeats, stores the new value under the lock, then calls Determine after releasing it; Determine
 * re-takes the lock, combines all stored values and raises ChargePointAllowedStateChanged only
 * when the result differs from the last one. The event sender is the slot number, so Configure or
 * a slot constructor must run before the first change that reaches the event.
 */
namespace DLM
{
    using System;

    using log4net;

    using DLM.Events;
    using DLM.Interfaces;

    using ChargePoint;

    public class ChargePointAllowedDeterminator : IChargePointAllowedDeterminator
    {
        private readonly object _accessLock = new object();

        private uint? _slot;
        private ILog _logger;

        private bool _evuInterruptionState;
        /// <summary>
        /// Null until the first Determine, so the first evaluation always raises the event, whether
        /// Allowed or NotAllowed.
        /// </summary>
        private Allowance? _lastAllowanceState;
        private bool _hasChargePointError;
        private bool _isInterrupted;
        private bool _isReadingValid;
        private bool _isChargingCompleted;
        private ChargePointStatus _cpStatus = ChargePointStatus.Available;

        public ChargePointAllowedDeterminator()
        {
            // The logger name carries the slot and is replaced once Configure is called.
            _logger = LogManager.GetLogger(GetType().FullName + "[<unknown>]: ");
            _evuInterruptionState = false;
            _hasChargePointError = false;
            _isInterrupted = false;
            _cpStatus = ChargePointStatus.Available;
            // With these defaults the result becomes Allowed as soon as the status is requesting,
            // since every blocking flag starts false and the reading starts valid.
            _isReadingValid = true;
        }

        public ChargePointAllowedDeterminator(uint slot)
            : this()
        {
            Configure(slot);
        }

        /// <summary>
        /// Sets all inputs at once without calling Determine, so no event is raised until one of
        /// them changes through its method.
        /// </summary>
        public ChargePointAllowedDeterminator(
            uint slot,
            bool evuInterruptionState,
            InternalChargePointErrorState chargePointErrorState,
            bool isInterrupted,
            ChargePointStatus cpStatus,
            CurrentReadingState readingState,
            ChargingCompletedState completedState)
        {
            _logger = LogManager.GetLogger(GetType().FullName + "[" + slot + "]: ");
            _slot = slot;

            _evuInterruptionState = evuInterruptionState;
            _hasChargePointError = (chargePointErrorState == InternalChargePointErrorState.Error);
            _isInterrupted = isInterrupted;
            _cpStatus = cpStatus;
            _isReadingValid = readingState == CurrentReadingState.Valid;
            _isChargingCompleted = completedState == ChargingCompletedState.ChargingCompleted;
        }

        public void Configure(uint slot)
        {
            _logger = LogManager.GetLogger(GetType().FullName + "[" + slot + "]: ");
            _slot = slot;
        }

        public void EvuInterruptionStateChanged(bool evuInterruptionState)
        {
            lock (_accessLock)
            {
                // An unchanged value returns here, so Determine only runs on a real change of one
                // input.
                if (_evuInterruptionState == evuInterruptionState)
                {
                    return;
                }
                _logger.Debug(string.Format("EVU Interruption state changed to -> {0}", evuInterruptionState));
                _evuInterruptionState = evuInterruptionState;
            }

            // Called after the lock is released; Determine takes it again, so another input can
            // change in between and the later evaluation sees both.
            Determine();
        }

        public void ChargePointErrorStateChanged(InternalChargePointErrorState chargePointErrorState)
        {
            lock (_accessLock)
            {
                // Any value other than Error counts as no error.
                var hasError = chargePointErrorState == InternalChargePointErrorState.Error;
                if (_hasChargePointError == hasError)
                {
                    return;
                }
                _logger.Debug(string.Format("Charge point error state changed to -> {0:G}", chargePointErrorState));
                _hasChargePointError = hasError;
            }

            Determine();
        }

        public void InterruptionStateChanged(InterruptionState state)
        {
            lock (_accessLock)
            {
                // Only Interrupted counts; any other InterruptionState clears the flag.
                var isInterrupted = state == InterruptionState.Interrupted;
                if (_isInterrupted == isInterrupted)
                {
                    return;
                }
                _logger.Debug(string.Format("Interruption state changed to -> {0:G}", state));
                _isInterrupted = isInterrupted;
            }

            Determine();
        }

        public void ChargePointStateChanged(ChargePointStatus chargePointStatus)
        {
            lock (_accessLock)
            {
                if (_cpStatus == chargePointStatus)
                {
                    return;
                }
                _logger.Debug(string.Format("Charge point status changed to -> {0:G}", chargePointStatus));
                _cpStatus = chargePointStatus;
            }

            Determine();
        }

        public void InvalidCurrentStateChanged(CurrentReadingState currentReadingState)
        {
            lock (_accessLock)
            {
                // Any reading state other than Valid blocks charging.
                var valid = currentReadingState == CurrentReadingState.Valid;
                if (_isReadingValid == valid)
                {
                    return;
                }

                _logger.Debug(string.Format("Charge point reading changed to -> {0:G}", currentReadingState));
                _isReadingValid = valid;
            }

            Determine();
        }

        public void ChargingCompletedStateChanged(ChargingCompletedState chargingCompletedState)
        {
            lock (_accessLock)
            {
                var completed = chargingCompletedState == ChargingCompletedState.ChargingCompleted;
                if (_isChargingCompleted == completed)
                {
                    return;
                }
                _logger.Debug(string.Format("Charge point charging completed changed to -> {0:G}", chargingCompletedState));
                _isChargingCompleted = completed;
            }

            Determine();
        }

        private void Determine()
        {
            Allowance newState;
            lock (_accessLock)
            {
                // Only PluggedIn and the charging statuses count as requesting; an unlisted status
                // makes ChargingStateFilter throw from inside this lock.
                bool isRequesting = ChargingStateFilter.IsChargePointReadyToCharge(_cpStatus);
                // Example: a charging car with a valid reading and no flags set is Allowed; the
                // same car with charging completed is NotAllowed.
                newState =
                    (! _evuInterruptionState && ! _hasChargePointError && ! _isInterrupted && _isReadingValid && ! _isChargingCompleted) && isRequesting
                        ? Allowance.Allowed
                        : Allowance.NotAllowed;
                if (newState == _lastAllowanceState)
                {
                    return;
                }
                _logger.Info(string.Format("Allowance changed to -> {0:G}", newState));
                _lastAllowanceState = newState;
            }
            // Raised after the lock is released, so handlers run without it held.
            OnChargePointAllowedStateChanged(new ChargePointAllowedEventArgs(newState));
        }

        public event EventHandler<ChargePointAllowedEventArgs> ChargePointAllowedStateChanged;

        protected virtual void OnChargePointAllowedStateChanged(ChargePointAllowedEventArgs chargePointAllowedEventArgs)
        {
            // Throws when only the parameterless constructor ran; by then the new allowance is
            // already stored.
            if ( ! _slot.HasValue)
            {
                _logger.Error("Configured is not called yet - slot empty");
                throw new InvalidOperationException();
            }

            var handler = ChargePointAllowedStateChanged;
            if (handler != null)
            {
                // The boxed nullable slot is the sender, so handlers read the slot number from it
                // rather than from the event arguments.
                handler(_slot, chargePointAllowedEventArgs);
            }
        }
    }
}
