/*
 * Lets a ChargePointModbusConnector drive the charge point it connects. Each error comes as a
 * Set/Unset pair and polling as a start/stop pair, and the connection state is passed both as a
 * flag and as a ConnectedChanged event value.
 */
using ChargePoint.Events;

namespace ChargePoint.Interfaces
{
    /// <summary>
    /// What the ChargePointModbusConnector calls back while connecting and reconnecting.
    /// </summary>
    public interface IChargePointModbusConnectorClient
    {
        void CallReInitModbusConnection();

        void CallCheckChargePointAvailability();

        void SetNotReachableError();

        void UnsetNotReachableError();

        void SetWrongChargerError();

        void UnsetWrongChargerError();

        void CallStartPolling();

        void CallStopPolling();

        void SetConnected(bool isConnected);

        void CallOnConnectedChanged(ConnectedEventArgs.ConnectedState connectionState);
    }
}
