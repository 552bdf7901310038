/*
 * Contract implemented by SmartMeterManager: configure it with phases, monitoring timeout, fuse
 * and load reserve, then start it. Readings and the charge points' current sum go in; available
 * base current and smart meter life state come out as events.
 */
using System;
using DLM.Events;
using UnitValues;

namespace DLM.Interfaces
{
    public interface ISmartMeterManager : IDisposable
    {
        /// <summary>
        /// Must run before CurrentValueChanged or UpdateChargePointsCurrentSum; SmartMeterManager
        /// throws InvalidOperationException otherwise.
        /// </summary>
        void Configure(
            SmartMeterPhases numUsedPhases,
            TimeSpan timeout,
            CurrentValue protectionPathFuse,
            CurrentValue loadReserve);

        void Start();
        void CurrentValueChanged(SmartMeterReading value);
        void UpdateChargePointsCurrentSum(CurrentValue currentSum, ActiveChargePoints contributingChargePoints);
        event EventHandler<AvailableBaseCurrentEventArgs> AvailableBaseCurrentChanged;
        event EventHandler<SmartMeterLifeStateEventArgs> SmartMeterLifeStateChanged;
    }
}
