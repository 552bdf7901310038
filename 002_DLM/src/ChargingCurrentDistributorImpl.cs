using System;
using System.Collections.Generic;
using System.Linq;
using ChargePoint;
using ChargePoint.Events;
using DLM.Events;
using DLM.Interfaces;
using UnitValues;

namespace DLM
{
    /// <summary>
    /// Defines methods for ChargingCurrentManagement.
    /// Distributes the available base current to the allowed charge points. Charge points that are
    /// not allowed are set to their minimum limit. Every allowed charge point gets at least its
    /// minimum current, the rest of the base current is distributed on top of it.
    /// A more complex function is needed if prioritization is given to a charging point: the
    /// prioritized charging point is served first, the remaining current is distributed to the others.
    /// </summary>
    public partial class ChargingCurrentDistributorImpl : IChargingCurrentDistributorImplementation
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="limits">key is slot, value is min-max limits</param>
        /// <param name="slotWithPriority">prioritized slot, null if no slot is prioritized</param>
        public ChargingCurrentDistributorImpl(Dictionary<uint, CurrentLimits> limits, uint? slotWithPriority = null)
        {
            if (slotWithPriority != null)
            {
                // The priority slot is captured in the delegate, so the distribution step does not
                // need to look up configuration again.
                _priorityDistribution = val => DistributeToPrioChargepoint(val, slotWithPriority.Value);
            }
            else
            {
                _priorityDistribution = DistributeToVoid;
            }
            foreach (var l in limits)
            {
                // DiffCurrent is the headroom above the minimum. Example: limits 6 A to 16 A give
                // 10 A.
                _chargepoints.Add(l.Key, new ChargePoint(l.Value, l.Value.Max - l.Value.Min));
            }
        }
        public void ChargePointAllowanceChanged(uint slot, Allowance allowance)
        {
            // An unknown slot throws KeyNotFoundException from the dictionary.
            _chargepoints[slot].Allowed = allowance == Allowance.Allowed;
            Calculate();
        }

        /// <summary>
        /// base current at global limiter
        /// </summary>
        /// <param name="baseCurrent">base current at global limiter</param>
        public void AvailableBaseCurrentChanged(CurrentValue baseCurrent)
        {
            // if value changes recalculate allocation
            _baseCurrent = baseCurrent;
            Calculate();
        }

        /// <summary>
        /// Changed charging current
        /// </summary>
        public event EventHandler<ChargingCurrentEventArgs> ChargingCurrentChanged;

        protected virtual void OnChargingCurrentChanged(uint slot, CurrentValue current)
        {
            ChargingCurrentChanged?.Invoke(slot, new ChargingCurrentEventArgs(current));
        }

        /// <summary>
        /// (Re)calculates the allocations to all charge points
        /// called from within all notify methods
        /// </summary>
        private void Calculate()
        {
            // Charge points that are not allowed are pinned to their minimum before any
            // distribution, so they never receive a share.
            SetChargepointsToMinLimit(_chargepoints.Where(l => !l.Value.Allowed));
            // This is a lazy query; it is re-read on every enumeration, so it reflects Allowed
            // values at the time each later step runs.
            var allowedChargepoints = _chargepoints.Where(l => l.Value.Allowed);
            // Only the amount above the sum of the allowed minimums is shared. Example: base 32 A,
            // two allowed points at 6 A minimum, leaves 20 A to distribute.
            var allowedCurrent = _baseCurrent - SumMinCurrentFromAllChargepoints(allowedChargepoints);
            var toBeDistributed = new DistributionData(allowedChargepoints, allowedCurrent);
            // If the minimums already use up the base current, every allowed point stays at its
            // minimum even when the total exceeds the base current.
            if (toBeDistributed.Current <= NULLAMPERE)
            {
                SetChargepointsToMinLimit(toBeDistributed.Chargepoints);
                return;
            }
            // The order matters: the priority slot is served first, then points whose full
            // headroom fits get their maximum, then the remainder is split.
            _priorityDistribution(toBeDistributed);
            DistributeMaxCurrentIfMoreAvailableAndAdaptNewAvailableCurrent(toBeDistributed);
            DistributeLeftOvers(toBeDistributed);
        }

        /// <summary>
        /// no prioritized chargepoint, nothing is distributed in advance
        /// </summary>
        private void DistributeToVoid(DistributionData toBeDistributed)
        {
        }

        private readonly Action<DistributionData> _priorityDistribution;

        private readonly Dictionary<uint, ChargePoint> _chargepoints = new Dictionary<uint, ChargePoint>();

        private CurrentValue _baseCurrent = NULLAMPERE;
        private static readonly CurrentValue NULLAMPERE = new CurrentValue(0.0, CurrentUnit.Ampere);
        private class ChargePoint
        {
            public bool Allowed;
            public readonly CurrentLimits Limit;
            public readonly CurrentValue DiffCurrent;

            public ChargePoint(CurrentLimits limit, CurrentValue diffCurrent)
            {
                Limit = limit;
                DiffCurrent = diffCurrent;
                Allowed = false;
            }
        }

        private class DistributionData
        {
            public IEnumerable<KeyValuePair<uint, ChargePoint>> Chargepoints { get; set; }
            public CurrentValue Current { get; set; }

            public DistributionData(IEnumerable<KeyValuePair<uint, ChargePoint>> chargepoints, CurrentValue current)
            {
                Chargepoints = chargepoints;
                Current = current;
            }
        }
    }
}
