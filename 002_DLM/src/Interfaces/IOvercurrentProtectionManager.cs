/*
 * Contract for overcurrent protection across slots. It is configured with per-slot limits, takes
 * setpoint readings, allowance changes, the available base current and the charge points' current
 * sum, and reports overcurrent state by event.
 */
using System;
using System.Collections.Generic;
using ChargePoint;
using DLM.Events;
using UnitValues;

namespace DLM.Interfaces
{
    public interface IOvercurrentProtectionManager : IDisposable
    {
        void Configure(Dictionary<uint,CurrentLimits> currentLimits);
        void ChargingCurrentSetpointReadingChanged(uint slot, CurrentValue value);
        void ChargePointAllowanceChanged(uint slot, Allowance allowance);
        void AvailableBaseCurrentChanged(CurrentValue baseCurrent);
        void UpdateChargePointsCurrentSum(CurrentValue currentSum);
        event EventHandler<OvercurrentEventArgs> OvercurrentChanged;
    }
}
