/*
 * Adds configuration to the distributor contract: per-slot current limits, given either with one
 * prioritized slot or with no priority. Implementations are disposable.
 */
using System;
using System.Collections.Generic;
using ChargePoint;
using ChargePoint.Events;

namespace DLM.Interfaces
{
    public interface IChargingCurrentDistributor : IChargingCurrentDistributorImplementation, IDisposable
    {
        void ConfigureWithPrio(Dictionary<uint, CurrentLimits> currentLimits, uint prioritizedSlot);
        void ConfigureWithoutPrio(Dictionary<uint, CurrentLimits> currentLimits);
    }
}
