using System;
using ChargePoint.Events;
using UnitValues;

namespace ChargePoint.Interfaces
{
    /// <summary>
    /// Decides from the charging current and the car connection whether charging is completed.
    /// </summary>
    public interface IChargingCompletedMonitoring : IDisposable
    {
        void UpdateCurrentValue(CurrentValue currentValue);

        void UpdateCarConnection(CarConnection carConnection);

        /// <summary>
        /// Inactive stops the countdown and ignores values until set Active again.
        /// </summary>
        void SetMonitoringState(MonitoringOperatingState monitoringOperatingState);

        event EventHandler<ChargingCompletedStateEventArgs> ChargingCompletedStateChanged;
    }
}
