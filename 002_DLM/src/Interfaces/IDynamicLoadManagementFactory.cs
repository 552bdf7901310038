/*
 * Builder contract for the load management. Each With method returns the factory so that calls can
 * be chained, and Build produces the configured IDynamicLoadManagement.
 */
using System;
using ChargePoint;
using UnitValues;

namespace DLM.Interfaces
{
    /// <summary>
    /// Numeric values equal the phase count; SmartMeterManager.Configure accepts only these two
    /// members and throws for any other value.
    /// </summary>
    public enum SmartMeterPhases
    {
        /// <summary>
        ///     One-phase mode enabled
        /// </summary>
        One = 1,

        /// <summary>
        ///     Three-phase mode enabled
        /// </summary>
        Three = 3
    }

    public interface IDynamicLoadManagementFactory
    {
        IDynamicLoadManagementFactory WithNumPhases(SmartMeterPhases numUsedPhases);
        IDynamicLoadManagementFactory WithFuse(CurrentValue protectionPathFuse);
        IDynamicLoadManagementFactory WithLoadReserve(CurrentValue loadReserve);
        IDynamicLoadManagementFactory WithMonitoringTimeout(TimeSpan timeout);
        /// <summary>
        /// Takes one slot per call, so it is called once for each charge point.
        /// </summary>
        IDynamicLoadManagementFactory WithChargingCurrentLimits(uint slot, CurrentLimits limits);
        IDynamicLoadManagementFactory WithPrioritizedChargePoint(uint slot);
        IDynamicLoadManagementFactory WithTimeScalingRatio(double ratio);

        IDynamicLoadManagement Build();
    }
}
