/*
 * Stands in for charging-completed monitoring. It keeps no state, and every update call, whatever
 * its argument, raises ChargingCompletedStateChanged with ChargingActive, so subscribers never see
 * charging end. Dispose does nothing.
 */
using UnitValues;
using ChargePoint.Events;

namespace ChargePoint.Implementations
{
    public class ChargePointStoehr_ChargingCompletedMonitoringDummy : Interfaces.IChargingCompletedMonitoring
    {
        public void Dispose()
        {
        }

        public void UpdateCurrentValue(CurrentValue currentValue)
        {
            OnChargingCompletedStateChanged();
        }

        public void UpdateCarConnection(CarConnection carConnection)
        {
            OnChargingCompletedStateChanged();
        }

        public void SetMonitoringState(MonitoringOperatingState monitoringOperatingState)
        {
            OnChargingCompletedStateChanged();
        }

        public event System.EventHandler<ChargingCompletedStateEventArgs> ChargingCompletedStateChanged;

        protected virtual void OnChargingCompletedStateChanged()
        {
            // The null-conditional call skips raising the event when no handler is subscribed.
            ChargingCompletedStateChanged?.Invoke(this, new ChargingCompletedStateEventArgs(ChargingCompletedState.ChargingActive));
        }
    }
}
