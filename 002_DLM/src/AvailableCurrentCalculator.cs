/*
 * Computes how much current the charge points may draw together on a protected path: the fuse
 * minus a reserve, less whatever other loads take on the worst phase. Inputs arrive two ways: the
 * charge points' summed current with the set of slots contributing to it, and the worst phase
 * reading. Both update shared fields under one lock, call DoCalculate, and raise
 * AvailableBaseCurrentChanged after the lock is released.
 */
namespace DLM
{
    using System;
    using System.Linq;

    using log4net;
    using UnitValues;

    using DLM.Events;
    using DLM.Interfaces;

    public class AvailableCurrentCalculator : IAvailableCurrentCalculator
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(AvailableCurrentCalculator).FullName);
        private readonly CurrentValue _maxCurrent;
        private readonly object _accessLock = new object();

        /// <summary>
        /// Starts with no bits set, so an update reporting no active slots counts as unchanged and
        /// raises nothing.
        /// </summary>
        private ActiveChargePoints _lastContributingChargePoints;
        private CurrentValue _currentSum = new CurrentValue(0.0, CurrentUnit.Ampere);
        private CurrentValue _lastWorstPhase = new CurrentValue(0, CurrentUnit.Ampere);
        private CurrentValue _lastAvailableBaseCurrent;

        public AvailableCurrentCalculator(CurrentValue protectionPathFuse, CurrentValue loadReserve)
        {
            if (protectionPathFuse == null)
            {
                throw new ArgumentNullException("protectionPathFuse", "Fuse must not be null");
            }
            if (loadReserve == null)
            {
                throw new ArgumentNullException("loadReserve", "Load reserve must not be null");
            }
            if (loadReserve > protectionPathFuse)
            {
                throw new InvalidOperationException(
                    String.Format(
                        "The load reserve is greater than the fuse of the protected path. Load reserve: {0}, protection Path: {1}",
                        loadReserve,
                        protectionPathFuse));
            }
            // Fixed cap for every later result; for example a 32 A fuse with a 2 A reserve gives
            // 30 A.
            _maxCurrent = protectionPathFuse - loadReserve;
        }

        public void UpdateChargePointsCurrentSum(CurrentValue currentSum, ActiveChargePoints contributingChargePoints)
        {
            CurrentValue newBaseCurrentValue = null;
            lock (_accessLock)
            {
                // The sum is stored even when no recalculation follows; it then takes effect on
                // the next Calculate call.
                _currentSum = currentSum;
                if (contributingChargePoints.IsEqual(_lastContributingChargePoints))
                {
                    /* Nothing changed in context to activity of charge points, there is no need to recalculate */
                    return;
                }
                Logger.Debug(String.Format("Contributing charge points changed: {0} -> {1}", _lastContributingChargePoints, contributingChargePoints));
                _lastContributingChargePoints = contributingChargePoints;
                // A change in the active slot set always raises the event, even when the computed
                // value equals the last one sent.
                newBaseCurrentValue = DoCalculate();
                _lastAvailableBaseCurrent = newBaseCurrentValue;
            }

            if (newBaseCurrentValue != null)
            {
                Logger.Debug(String.Format("New value for available base current: {0} sent", newBaseCurrentValue));
                OnAvailableBaseCurrentChanged(new AvailableBaseCurrentEventArgs(newBaseCurrentValue));
            }
        }

        public void Calculate(CurrentValue worstPhase)
        {
            if (worstPhase == null)
            {
                Logger.Error("Required Argument 'worst phase' is null");
                throw new ArgumentNullException();
            }

            CurrentValue newBaseCurrentValue = null;
            lock (_accessLock)
            {
                _lastWorstPhase = worstPhase;
                newBaseCurrentValue = DoCalculate();
                // Before any value has been sent the stored value is null, so the first call
                // always notifies.
                if (_lastAvailableBaseCurrent != null && _lastAvailableBaseCurrent.Equals(newBaseCurrentValue))
                {
                    /* Nothing changed, there is no need to send a new notification */
                    return;
                }

                _lastAvailableBaseCurrent = newBaseCurrentValue;
            }

            if (newBaseCurrentValue != null)
            {
                Logger.Debug(String.Format("New value for available base current: {0} sent", newBaseCurrentValue));
                OnAvailableBaseCurrentChanged(new AvailableBaseCurrentEventArgs(newBaseCurrentValue));
            }
        }

        private CurrentValue DoCalculate()
        {
            // The worst phase minus the charge points' own sum is the load of other consumers.
            // Example with a 30 A cap: worst phase 25 A and charge point sum 10 A give 15 A of
            // other load and a result of min(15 A, 30 A) = 15 A; if the sum exceeds the worst
            // phase the result is held at 30 A. No lower bound is applied, so other load above 30
            // A gives a negative value.
            var othersProvidingCurrentSum = _lastWorstPhase - _currentSum;
            return CurrentValue.Min(_maxCurrent - othersProvidingCurrentSum, _maxCurrent);
        }

        public event EventHandler<AvailableBaseCurrentEventArgs> AvailableBaseCurrentChanged;

        protected virtual void OnAvailableBaseCurrentChanged(AvailableBaseCurrentEventArgs availableBaseCurrentEventArgs)
        {
            var handler = AvailableBaseCurrentChanged;
            if (handler != null)
            {
                handler(this, availableBaseCurrentEventArgs);
            }
        }
    }
}
