/*
 * Chooses the overcurrent protection threshold for all configured slots together. For each slot it
 * keeps the last charging setpoint and allowance and, after every change, asks the evaluator
 * whether the slot is idle or not allowed; Evaluate then picks Threshold1A only when every slot is
 * flagged, otherwise Threshold10A. OvercurrentProtectionModeChanged is raised after the lock is
 * released and only when the mode differs from the last one raised.
 */
namespace DLM
{
    using System;
    using System.Linq;
    using System.Collections.Generic;

    using log4net;
    using UnitValues;

    using DLM.Events;
    using DLM.Interfaces;

    public class OvercurrentProtectionModeCalculator : IOvercurrentProtectionModeCalculator
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(OvercurrentProtectionModeCalculator).FullName);
        private static readonly CurrentValue ZeroCurrent = new CurrentValue(0.0, CurrentUnit.Ampere); // 0 A
        private readonly Dictionary<uint, CurrentValue> _slotToMinValues;
        private readonly IOvercurrentProtectionModeConditionEvaluator _evaluator;
        /// <summary>
        /// All three per-slot dictionaries get exactly the keys of the minimum-value dictionary in
        /// the constructor; SlotCheck rejects any other slot.
        /// </summary>
        private readonly Dictionary<uint, CurrentValue> _slotToCurrentSetpoints = new Dictionary<uint, CurrentValue>();
        private readonly Dictionary<uint, Allowance>    _slotToAllowances       = new Dictionary<uint, Allowance>();
        private readonly Dictionary<uint, bool>         _slotToIdleOrNotAllowed = new Dictionary<uint, bool>();

        /// <summary>
        /// Null until the first evaluation, so the first setpoint or allowance change always raises
        /// the event.
        /// </summary>
        private OvercurrentProtectionMode? _currentMode;
        private readonly object            _accessLock = new object();

        public class ConditionEvaluator : IOvercurrentProtectionModeConditionEvaluator
        {
            public bool Evaluate(CurrentValue minCurrentValue, CurrentValue chargingCurrentSetpoint, Allowance chargepointAllowance)
            {
                // Example with a 6 A minimum: 6 A allowed is idle, 8 A allowed is not, and any
                // setpoint with NotAllowed counts as idle.
                return (chargingCurrentSetpoint <= minCurrentValue) || (chargepointAllowance == Allowance.NotAllowed);
            }
        }

        public OvercurrentProtectionModeCalculator(IOvercurrentProtectionModeConditionEvaluator evaluator, Dictionary<uint, CurrentValue> slotToMinValues)
        {
            _evaluator       = evaluator;
            _slotToMinValues = slotToMinValues;

            foreach (var pair in _slotToMinValues)
            {
                if (pair.Key == 0u)
                {
                    throw new InvalidOperationException("Slot 0 not allowed");
                }

                // Each slot starts at 0 A and NotAllowed; with the stock evaluator this flags
                // every slot, but no event is raised until the first change.
                _slotToCurrentSetpoints.Add(pair.Key, ZeroCurrent);
                _slotToAllowances.Add(pair.Key, Allowance.NotAllowed);

                _slotToIdleOrNotAllowed.Add(pair.Key, _evaluator.Evaluate(pair.Value, ZeroCurrent, Allowance.NotAllowed));
            }
        }

        public void ChargingCurrentSetpointChanged(uint slot, CurrentValue currentSetpoint)
        {
            lock (_accessLock)
            {
                // An unknown slot throws ArgumentOutOfRangeException before any dictionary is
                // touched.
                SlotCheck(slot);
                Logger.Debug(string.Format("Slot {0}: {1}", slot, currentSetpoint));
                _slotToCurrentSetpoints[slot] = currentSetpoint;
                // The flag is recomputed with the stored allowance so both inputs stay combined.
                _slotToIdleOrNotAllowed[slot] = _evaluator.Evaluate(_slotToMinValues[slot], currentSetpoint, _slotToAllowances[slot]);
            }

            // Evaluate re-takes the lock, so another slot's change may land first; each call still
            // reflects the state at its own evaluation.
            Evaluate();
        }

        public void ChargePointAllowanceChanged(uint slot, Allowance allowance)
        {
            lock (_accessLock)
            {
                SlotCheck(slot);
                Logger.Debug(string.Format("Slot {0}: {1:G}", slot, allowance));
                _slotToAllowances[slot]       = allowance;
                _slotToIdleOrNotAllowed[slot] = _evaluator.Evaluate(_slotToMinValues[slot], _slotToCurrentSetpoints[slot], allowance);
            }

            Evaluate();
        }

        public event EventHandler<OvercurrentProtectionModeEventArgs> OvercurrentProtectionModeChanged;

        private void SlotCheck(uint slot)
        {
            if ( ! _slotToMinValues.ContainsKey(slot))
            {
                throw new ArgumentOutOfRangeException("slot", slot, "Invalid slot");
            }
        }

        private void Evaluate()
        {
            OvercurrentProtectionMode newMode;

            lock (_accessLock)
            {
                // The aggregate starts at true, so with no slots the result is Threshold1A.
                newMode = _slotToIdleOrNotAllowed.Aggregate(true, (current, pair) => current && pair.Value) ? OvercurrentProtectionMode.Threshold1A : OvercurrentProtectionMode.Threshold10A;
                // Equals on the mode against the nullable field is false while the field is null.
                if (newMode.Equals(_currentMode))
                {
                    Logger.Debug(string.Format("Mode unchanged: {0}", newMode));
                    return;
                }
                _currentMode = newMode;
                Logger.Info(string.Format("Overcurrent protection threshold changed: {0}", _currentMode));
            }

            OnOvercurrentProtectionModeChanged(new OvercurrentProtectionModeEventArgs(newMode));
        }

        protected virtual void OnOvercurrentProtectionModeChanged(OvercurrentProtectionModeEventArgs e)
        {
            var handler = OvercurrentProtectionModeChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }
    }
}
