/*
 * Turns the protection mode, the available base current and the charging current sum into an
 * overcurrent state. OvercurrentChanged is raised only when that state differs from the last one
 * raised. Configure must run first: it either builds the mode calculator from each slot's minimum
 * current plus a default determinator, or takes injected ones, and in both cases subscribes to the
 * calculator's mode change event. Setpoint and allowance changes go to the mode calculator, which
 * reports modes back through that event. A new base current triggers evaluation, while a new
 * current sum and a new mode are only stored; a shared lock guards these values.
 */
namespace DLM
{
    using System;
    using System.Collections.Generic;

    using DLM.Events;
    using DLM.Interfaces;

    using log4net;

    using UnitValues;

    /// <summary>
    /// Manages the detection of overcurrent states for the overall system (charging...)
    /// Which allows to detect overcurrent states before 
    /// - charge point limits shall be changed
    /// - charge point SPM shall transition to ERR
    /// </summary>
    public class OvercurrentProtectionManager : IOvercurrentProtectionManager, IDisposable
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(OvercurrentProtectionManager).FullName);

        /// <summary>
        /// Guards the stored mode, base current, current sum and last raised state, as well as the
        /// event unsubscription in Dispose.
        /// </summary>
        private readonly object _accessLock = new object();
        
        private IOvercurrentProtectionModeCalculator _modeCalculator;
        private IOvercurrentDeterminator _overcurrentDeterminator;

        /// <summary>
        /// Null until the mode calculator first reports a mode; Evaluate produces no state while it
        /// is null.
        /// </summary>
        private OvercurrentProtectionMode? _protectionMode;
        private CurrentValue _baseCurrent;
        private CurrentValue _currentSum;
        /// <summary>
        /// The last state that was raised, or null before the first one. Evaluate compares against
        /// it to suppress repeated events.
        /// </summary>
        private OvercurrentState? _actualState;

        /// <inheritdoc/>
        public void Dispose()
        {
            lock (_accessLock)
            {
                // Dispose is safe to call before Configure, because the unsubscription is skipped
                // when no calculator exists.
                if (_modeCalculator != null)
                {
                    _modeCalculator.OvercurrentProtectionModeChanged -= HandleProtectionModeChange;
                }
            }
        }

        /// <inheritdoc/>
        public void Configure(Dictionary<uint, ChargePoint.CurrentLimits> currentLimits)
        {
            if (currentLimits == null)
            {
                throw new InvalidOperationException("Current limit mapping is null");
            }

            if (currentLimits.Count == 0)
            {
                throw new InvalidOperationException("At least one slot is required");
            }

            var overcurrentProtectionLimitsPerSlot = new Dictionary<uint, CurrentValue>();
            foreach (var currentLimit in currentLimits)
            {
                // Slot numbers are 1-based, so a key of 0 rejects the whole configuration.
                if (currentLimit.Key == 0)
                {
                    throw new InvalidOperationException("1-based slot number required");
                }

                if (currentLimit.Value.Min == null)
                {
                    throw new ArgumentNullException($"Slot {currentLimit.Key}: Min is null");
                }

                // Only each slot's Min serves as its protection limit; Max is not used here.
                overcurrentProtectionLimitsPerSlot.Add(currentLimit.Key, currentLimit.Value.Min);
            }

            _modeCalculator = new OvercurrentProtectionModeCalculator(new OvercurrentProtectionModeCalculator.ConditionEvaluator(), overcurrentProtectionLimitsPerSlot);
            _overcurrentDeterminator = new OvercurrentDeterminator();
            SetupEventing();
        }

        /// <inheritdoc/>
        public void Configure(IOvercurrentProtectionModeCalculator calculator, IOvercurrentDeterminator determinator)
        {
            // Lets callers supply the calculator and determinator directly instead of deriving
            // them from current limits.
            _modeCalculator = calculator;
            _overcurrentDeterminator = determinator;
            SetupEventing();
        }

        /// <inheritdoc/>
        public void ChargingCurrentSetpointReadingChanged(uint slot, CurrentValue value)
        {
            Logger.Debug($"Slot {slot}: Current reading changed to {value}");
            if (_modeCalculator == null)
            {
                throw new InvalidOperationException("Configure not called yet.");
            }

            // Only forwards the value. Any resulting mode arrives later through
            // HandleProtectionModeChange.
            _modeCalculator.ChargingCurrentSetpointChanged(slot, value);
        }

        /// <inheritdoc/>
        public void ChargePointAllowanceChanged(uint slot, Allowance allowance)
        {
            Logger.Debug($"Slot {slot}: Allowance changed to {allowance:G}");
            if (_modeCalculator == null)
            {
                throw new InvalidOperationException("Configure not called yet.");
            }

            _modeCalculator.ChargePointAllowanceChanged(slot, allowance);
        }

        /// <inheritdoc/>
        public void AvailableBaseCurrentChanged(CurrentValue baseCurrent)
        {
            OvercurrentState? newState;
            lock (_accessLock)
            {
                Logger.Debug($"Available base current changed to {baseCurrent}");
                if (_overcurrentDeterminator == null)
                {
                    throw new InvalidOperationException("Configure not called yet.");
                }

                _baseCurrent = baseCurrent;
                // Evaluating inside the lock keeps the comparison and update of the last state
                // consistent with the stored inputs.
                newState = Evaluate();
            }

            // The event is raised after the lock is released, so subscribers never run while
            // holding it.
            if (newState != null)
            {
                OnOvercurrentChanged(new OvercurrentEventArgs(newState.Value));
            }
        }

        /// <inheritdoc/>
        public void UpdateChargePointsCurrentSum(CurrentValue currentSum)
        {
            lock (_accessLock)
            {
                Logger.Debug($"Charging current sum changed to {currentSum}");
                if (_overcurrentDeterminator == null)
                {
                    throw new InvalidOperationException("Configure not called yet.");
                }

                _currentSum = currentSum;
            }

            // Do not evaluate, as this is a supporting value only, but not a base for an event
        }

        /// <inheritdoc/>
        public event EventHandler<OvercurrentEventArgs> OvercurrentChanged;

        /// <summary>
        /// Event raise method
        /// </summary>
        /// <param name="overcurrentEventArgs">Event arguments</param>
        protected virtual void OnOvercurrentChanged(OvercurrentEventArgs overcurrentEventArgs)
        {
            Logger.Info($"Overcurrent state changed to {overcurrentEventArgs.Value:G}");
            // Nothing happens when there are no subscribers.
            OvercurrentChanged?.Invoke(this, overcurrentEventArgs);
        }

        private void SetupEventing()
        {
            _modeCalculator.OvercurrentProtectionModeChanged += HandleProtectionModeChange;
        }

        private void HandleProtectionModeChange(object sender, OvercurrentProtectionModeEventArgs args)
        {
            lock (_accessLock)
            {
                Logger.Debug($"Overcurrent protection mode changed to {args.Value:G}");
                // Storing the mode does not trigger an evaluation; the new mode takes effect at
                // the next base current change.
                _protectionMode = args.Value;
            }
        }

        private OvercurrentState? Evaluate()
        {
            // For example, a base current change that arrives before any mode or current sum is
            // known returns null, and no event is raised.
            if (_protectionMode == null
                || _baseCurrent == null
                || _currentSum == null)
            {
                Logger.Debug("Not all required states available yet");
                return null;
            }

            var state = _overcurrentDeterminator.Evaluate(_protectionMode.Value, _baseCurrent, _currentSum);

            // If two evaluations in a row yield the same state, the second returns null, so
            // subscribers see each state only once per change.
            if (_actualState == state)
            {
                Logger.Debug($"State unchanged {_actualState}");
                return null;
            }

            _actualState = state;
            return state;
        }
    }
}
