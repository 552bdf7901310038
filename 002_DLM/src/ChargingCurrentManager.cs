/*
 * Turns charge point inputs into a regulated charging current for one slot. Each input method
 * stores its value under the lock and calls CalculateAndRegulate, which asks the setpoint selector
 * for a target from all stored values and hands it to the regulator after the lock is released.
 * The regulator's ChargingCurrentChanged events are re-raised as this object's own, and error
 * states go straight to the regulator to pause or resume its ramp.
 */
namespace DLM
{
    using System;

    using UnitValues;

    using DLM.Events;
    using DLM.Interfaces;

    using ChargePoint;
    using ChargePoint.Events;

    public class ChargingCurrentManager : IChargingCurrentManager, IDisposable
    {
        private readonly ICurrentSetpointSelector _currentSetpointSelector;
        private readonly IChargingCurrentRegulator _currentRegulator;
        private readonly object _accessLock = new object();

        private CurrentValue _currentSetpoint;
        private bool _isPeakConsumerActive;
        private bool _hasSmartMeterError;
        /// <summary>
        /// Starts false, so the charge point counts as not allowed until
        /// ChargePointAllowanceChanged reports Allowed.
        /// </summary>
        private bool _isChargePointAllowed;
        private bool _isOvercurrentWarningActive;

        /// <summary>
        /// Builds its own selector and regulator for the slot; the second constructor takes them
        /// from the caller.
        /// </summary>
        public ChargingCurrentManager(
            uint slot,
            CurrentValue minChargingCurrent,
            CurrentValue maxChargingCurrent,
            TimeSpan regulationTimeSpan)
            : this(
                minChargingCurrent,
                new CurrentSetpointSelector(minChargingCurrent, slot),
                new ChargingCurrentRegulator(slot, minChargingCurrent, maxChargingCurrent, regulationTimeSpan))
        {
        }

        public ChargingCurrentManager(
            CurrentValue minChargingCurrent,
            ICurrentSetpointSelector currentSetpointSelector,
            IChargingCurrentRegulator chargingCurrentRegulator)
        {
            // Until the first ChargePointChargingCurrentChanged call the requested setpoint is the
            // minimum charging current.
            _currentSetpoint = minChargingCurrent;
            _currentSetpointSelector = currentSetpointSelector;

            _currentRegulator = chargingCurrentRegulator;
            _currentRegulator.ChargingCurrentChanged += ForwardChargingCurrent;
        }

        public void ChargePointChargingCurrentChanged(CurrentValue currentValue)
        {
            lock (_accessLock)
            {
                // Stores the requested current; the value sent to the regulator is whatever the
                // selector returns from this and the flags.
                _currentSetpoint = currentValue;
            }

            CalculateAndRegulate();
        }

        public void PeakConsumerActiveChanged(bool isConsumerActive)
        {
            lock (_accessLock)
            {
                _isPeakConsumerActive = isConsumerActive;
            }

            CalculateAndRegulate();
        }

        public void SmartMeterErrorStateChanged(bool hasError)
        {
            lock (_accessLock)
            {
                _hasSmartMeterError = hasError;
            }

            CalculateAndRegulate();
        }

        public void ChargePointAllowanceChanged(Allowance allowance)
        {
            lock (_accessLock)
            {
                // Every value other than Allowed counts as not allowed.
                _isChargePointAllowed = allowance == Allowance.Allowed;
            }

            CalculateAndRegulate();
        }

        public void OvercurrentWarning(OvercurrentState overcurrentState)
        {
            lock (_accessLock)
            {
                _isOvercurrentWarningActive = (overcurrentState == OvercurrentState.Active);
            }

            CalculateAndRegulate();
        }

        public void ErrorStateChanged(InternalChargePointErrorState value)
        {
            lock (_accessLock) {
                // No recalculation follows; only the regulator's ramp is affected.
                _currentRegulator.ErrorStateChanged(value);
            }
        }

        public event EventHandler<ChargingCurrentEventArgs> ChargingCurrentChanged;

        protected virtual void OnChargingCurrentChanged(ChargingCurrentEventArgs args)
        {
            var handler = ChargingCurrentChanged;
            if (handler != null)
            {
                handler(this, args);
            }
        }

        public void Dispose()
        {
            if (_currentRegulator == null)
            {
                return;
            }

            _currentRegulator.ChargingCurrentChanged -= ForwardChargingCurrent;
            _currentRegulator.Dispose();
        }

        private void CalculateAndRegulate()
        {
            CurrentValue currentSetpoint;
            lock (_accessLock)
            {
                // Reads all stored inputs in one lock so the selector sees a consistent set even
                // while other inputs arrive.
                currentSetpoint = _currentSetpointSelector.Select(_currentSetpoint, _isPeakConsumerActive, _hasSmartMeterError, _isChargePointAllowed, _isOvercurrentWarningActive);
            }
            // Called after the lock is released, so the regulator's events, forwarded by
            // ForwardChargingCurrent, are raised without this lock held.
            _currentRegulator.Regulate(currentSetpoint);
        }

        private void ForwardChargingCurrent(object sender, ChargingCurrentEventArgs args)
        {
            // The sender becomes this manager instead of the regulator.
            OnChargingCurrentChanged(args);
        }
    }
}
