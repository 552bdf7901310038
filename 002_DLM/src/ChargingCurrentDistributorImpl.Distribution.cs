using System.Collections.Generic;
using System.Linq;
using UnitValues;

namespace DLM
{
    /// <summary>
    /// The distribution steps of <see cref="ChargingCurrentDistributorImpl"/>. Each step raises the
    /// setpoint of the points it serves and removes them from the distribution data.
    /// </summary>
    public partial class ChargingCurrentDistributorImpl
    {
        private void SetChargepointsToMinLimit(IEnumerable<KeyValuePair<uint, ChargePoint>> chargepoints)
        {
            foreach (var chargepoint in chargepoints)
            {
                OnChargingCurrentChanged(chargepoint.Key, chargepoint.Value.Limit.Min);
            }
        }

        private CurrentValue SumMinCurrentFromAllChargepoints(IEnumerable<KeyValuePair<uint, ChargePoint>> chargepoints)
        {
            return chargepoints.Aggregate(NULLAMPERE, (sum, chargepoint) => sum + chargepoint.Value.Limit.Min);
        }

        /// <summary>
        /// The prioritized point gets as much of its headroom as the current allows. A prioritized
        /// point that is not allowed is not in the data and gets nothing here.
        /// </summary>
        private void DistributeToPrioChargepoint(DistributionData data, uint prioSlot)
        {
            foreach (var chargepoint in data.Chargepoints.Where(l => l.Key == prioSlot))
            {
                var share = CurrentValue.Min(chargepoint.Value.DiffCurrent, data.Current);
                OnChargingCurrentChanged(prioSlot, chargepoint.Value.Limit.Min + share);
                data.Current -= share;
            }
            data.Chargepoints = data.Chargepoints.Where(l => l.Key != prioSlot).ToList();
        }

        /// <summary>
        /// Points whose whole headroom fits into an equal share get their maximum, smallest headroom
        /// first. Example: 20 A for two points with 10 A headroom each gives both their maximum.
        /// </summary>
        private void DistributeMaxCurrentIfMoreAvailableAndAdaptNewAvailableCurrent(DistributionData data)
        {
            var remaining = data.Chargepoints.OrderBy(l => l.Value.DiffCurrent.AsAmpere).ToList();
            while (remaining.Count > 0 && remaining[0].Value.DiffCurrent <= data.Current / remaining.Count)
            {
                OnChargingCurrentChanged(remaining[0].Key, remaining[0].Value.Limit.Max);
                data.Current -= remaining[0].Value.DiffCurrent;
                remaining.RemoveAt(0);
            }
            data.Chargepoints = remaining;
        }

        /// <summary>
        /// The points left share the rest equally on top of their minimum.
        /// </summary>
        private void DistributeLeftOvers(DistributionData data)
        {
            var count = data.Chargepoints.Count();
            if (count == 0)
            {
                return;
            }
            var share = data.Current / count;
            foreach (var chargepoint in data.Chargepoints)
            {
                OnChargingCurrentChanged(chargepoint.Key, CurrentValue.Min(chargepoint.Value.Limit.Min + share, chargepoint.Value.Limit.Max));
            }
        }
    }
}
