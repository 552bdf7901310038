/*
 * Keeps, per slot, the latest charging-current reading, whether that reading was valid, and the
 * charging-completed state. After each update it sums the readings of all slots not marked
 * ChargingCompleted and collects the slots marked ChargingActive. ChargingCurrentSumChanged is
 * raised only when the sum or that set differs from what was last raised. NaN readings count as 0
 * A, and InvalidCurrentChanged is raised, with the slot as sender, whenever a slot's reading
 * switches between valid and invalid. All three dictionaries and the last-raised values are
 * guarded by _accessLock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ChargePoint;
using DLM.Events;
using DLM.Interfaces;
using log4net;
using UnitValues;

namespace DLM
{
    public class CurrentSumCalculator : ICurrentSumCalculator 
    {
        public void ChargingCurrentChanged(uint slot, CurrentValue chargePointReading)
        {
            CurrentReadingState newState;
            bool invalidStateChanged = false;

            lock (_accessLock)
            {
                Logger.Debug($"Received {chargePointReading} on slot {slot}");

                // Slot 0 throws before anything is stored, so the dictionaries never hold key 0.
                if (slot == 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(slot), slot, "Invalid slot");
                }

                newState = chargePointReading.IsNaN() ? CurrentReadingState.Invalid : CurrentReadingState.Valid;

                // A slot seen for the first time is treated as previously valid. Its first valid
                // reading therefore raises no InvalidCurrentChanged, while its first NaN reading
                // raises one with state Invalid.
                var lastState = CurrentReadingState.Valid;

                if (_currentReadingStates.ContainsKey(slot))
                {
                    lastState = _currentReadingStates[slot];
                    _currentReadingStates[slot] = newState;
                }
                else
                {
                    _currentReadingStates.Add(slot, newState);
                }

                if (!newState.Equals(lastState))
                {
                    invalidStateChanged = true;
                }

                // An invalid reading is stored as 0 A so the sum stays a number. For example, slot
                // 1 at 10 A and slot 2 reporting NaN give a sum of 10 A.
                if (newState == CurrentReadingState.Invalid)
                {
                    chargePointReading = ZeroCurrent;
                }

                if (_currentValues.ContainsKey(slot))
                {
                    _currentValues[slot] = chargePointReading;
                }
                else
                {
                    _currentValues.Add(slot, chargePointReading);
                }
            }

            // The invalid-state event and the sum evaluation run after the lock is released, so
            // handlers do not run while this method holds it.
            if (invalidStateChanged)
            {
                OnInvalidCurrentChanged(slot, new InvalidCurrentEventArgs(newState));
            }

            EvaluateCurrentSum();
        }

        public void ChargePointErrorStateChanged(uint slot, ChargePoint.InternalChargePointErrorState errorState)
        {
            lock (_accessLock)
            {
                Logger.Debug($"Received new error state with value <{errorState:G}> on slot {slot}");

                if (slot == 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(slot), slot, "Invalid slot");
                }

                // NoError returns without touching the stored reading and without re-evaluating. A
                // slot zeroed by an earlier error keeps 0 A until its next ChargingCurrentChanged
                // call.
                if (errorState == InternalChargePointErrorState.NoError)
                {
                    return;
                }

                // Any error state forces the slot's reading to 0 A, even for a slot that has never
                // reported a reading.
                if (_currentValues.ContainsKey(slot))
                {
                    _currentValues[slot] = new CurrentValue(0.0, CurrentUnit.Ampere);
                }
                else
                {
                    _currentValues.Add(slot, new CurrentValue(0.0, CurrentUnit.Ampere));
                }
            }
            EvaluateCurrentSum();
        }

        public void ChargingCompletedChanged(uint slot, ChargePoint.ChargingCompletedState chargingCompletedState)
        {
            lock (_accessLock)
            {
                Logger.Debug(
                    $"Received new charging completed state with value <{chargingCompletedState:G}> on slot {slot}");

                if (slot == 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(slot), slot, "Invalid slot");
                }

                // A state stored for a slot that has no reading only changes which slots count as
                // active; it adds nothing to the sum.
                if (_chargingCompletedStates.ContainsKey(slot))
                {
                    _chargingCompletedStates[slot] = chargingCompletedState;
                }
                else
                {
                    _chargingCompletedStates.Add(slot, chargingCompletedState);
                }

                // EvaluateCurrentSum takes _accessLock again; Monitor locks are reentrant, so the
                // nested lock succeeds on the same thread and the sum event is raised while this
                // outer lock is still held.
                EvaluateCurrentSum();
            }
        }
        public event EventHandler<ChargingCurrentSumEventArgs> ChargingCurrentSumChanged;
        public event EventHandler<InvalidCurrentEventArgs> InvalidCurrentChanged;

        protected virtual void OnChargingCurrentSumChanged(ChargingCurrentSumEventArgs args)
        {
            // The sender is this calculator, not a slot; only InvalidCurrentChanged carries a slot
            // as sender.
            ChargingCurrentSumChanged?.Invoke(this, args);
        }

        protected virtual void OnInvalidCurrentChanged(uint slot, InvalidCurrentEventArgs args)
        {
            InvalidCurrentChanged?.Invoke(slot, args);
        }

        private void EvaluateCurrentSum()
        {
            CurrentValue curCurrentSum = new CurrentValue(0.0, CurrentUnit.Ampere);
            ActiveChargePoints curActiveChargePoints = new ActiveChargePoints();

            lock (_accessLock)
            {
                // A slot with no completed-state entry is counted, and only ChargingCompleted
                // excludes a slot. For example, readings {1: 8 A, 2: 6 A} with slot 2
                // ChargingCompleted give 8 A.
                curCurrentSum = _currentValues
                    .Where(value => !_chargingCompletedStates.ContainsKey(value.Key) 
                    || _chargingCompletedStates[value.Key] != ChargingCompletedState.ChargingCompleted)
                                                   .Aggregate(curCurrentSum, (current, value) => current + value.Value);
                Logger.Debug($"New charge point current sum: {curCurrentSum}");

                // The contributor set holds only slots explicitly in ChargingActive; a slot that
                // has a reading but no state, or any other state, is left out even when its
                // current is counted in the sum.
                foreach (var entry in _chargingCompletedStates.Where(entry => entry.Value == ChargingCompletedState.ChargingActive))
                {
                    curActiveChargePoints.SetSlotToActive(entry.Key);
                }

                Logger.Debug($"New contributing charge points: {curActiveChargePoints}");

                // Both the sum and the contributor set have to match the last raised values to
                // suppress the event, so a change in either one alone still raises it.
                if (curCurrentSum.Equals(_lastSum) && curActiveChargePoints.IsEqual(_lastContributors))
                {
                    Logger.Debug($"Sum and contributors unchanged");
                    return;
                }
                _lastSum = curCurrentSum;
                _lastContributors = curActiveChargePoints;
            }

            Logger.Debug($"Event new charge point sum: {_lastSum} ({curActiveChargePoints})");
            OnChargingCurrentSumChanged(new ChargingCurrentSumEventArgs(curCurrentSum, curActiveChargePoints));
        }

        private readonly object _accessLock = new object();
        private readonly Dictionary<uint, CurrentValue> _currentValues = 
            new Dictionary<uint, CurrentValue>();
        private readonly Dictionary<uint, CurrentReadingState> _currentReadingStates = 
            new Dictionary<uint, CurrentReadingState>(); 
        private readonly Dictionary<uint, ChargePoint.ChargingCompletedState> _chargingCompletedStates =
            new Dictionary<uint, ChargingCompletedState>();
        /// <summary>
        /// Starts at 0 A, so while no contributor set has been stored yet, only the contributor
        /// comparison can let the first evaluation raise an event.
        /// </summary>
        private CurrentValue _lastSum = new CurrentValue(0.0, CurrentUnit.Ampere);
        private ActiveChargePoints _lastContributors;
        private static readonly ILog Logger = LogManager.GetLogger(typeof(CurrentSumCalculator).FullName);
        private static readonly CurrentValue ZeroCurrent = new CurrentValue(0.0, CurrentUnit.Ampere);

    }
}
