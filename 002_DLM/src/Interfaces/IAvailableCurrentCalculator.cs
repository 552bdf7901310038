/*
 * Contract for a calculator that takes the charge points' current sum and a worst phase current,
 * and reports the resulting available base current by event.
 */
using System;
using DLM.Events;
using UnitValues;

namespace DLM.Interfaces
{
    public interface IAvailableCurrentCalculator
    {
        void UpdateChargePointsCurrentSum(CurrentValue currentSum, ActiveChargePoints contributingChargePoints);
        void Calculate(CurrentValue worstPhase);
        event EventHandler<AvailableBaseCurrentEventArgs> AvailableBaseCurrentChanged;
    }
}
