/*
 * Contract that derives an overcurrent protection mode from per-slot setpoints and allowances, and
 * reports mode changes by event.
 */
using System;
using ChargePoint;
using DLM.Events;
using UnitValues;

namespace DLM.Interfaces
{
    public interface IOvercurrentProtectionModeCalculator
    {
        void ChargingCurrentSetpointChanged(uint slot, CurrentValue currentSetpoint);
        void ChargePointAllowanceChanged(uint slot, Allowance allowance);
        event EventHandler<OvercurrentProtectionModeEventArgs> OvercurrentProtectionModeChanged;
    }
}
