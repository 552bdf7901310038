/*
 * Event arguments pairing a summed charging current with the charge points that contributed to it.
 * Both values are fixed at construction. ToString renders them as the value followed by the
 * contributors in parentheses.
 */
using System;
using UnitValues;

namespace DLM.Events
{
    public class ChargingCurrentSumEventArgs : EventArgs
    {
        public CurrentValue Value { get; private set; }
        public ActiveChargePoints ContributingChargePoints { get; private set; }

        public ChargingCurrentSumEventArgs(CurrentValue value, ActiveChargePoints contributingChargePoints)
        {
            Value = value;
            ContributingChargePoints = contributingChargePoints;
        }

        public override string ToString()
        {
            return string.Format("{0} ({1})", Value, ContributingChargePoints);
        }
    }
}
