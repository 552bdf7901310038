using System;
using ChargePoint.Events;
using ModbusCommunicationManager;

namespace ChargePoint.Interfaces
{
    /// <summary>
    /// The shared connection of an Alfen station, as seen by the charge point of each socket.
    /// </summary>
    public interface IMultiChargePointAlfenConnector
    {
        event EventHandler<ConnectedEventArgs> ConnectedChanged;

        void InitModbusConnection(IModbusCommunicationManager commManager);

        void StartConnecting();

        void StopConnecting();

        /// <summary>
        /// Releases the socket of the client id; the shared parts go with the last socket.
        /// </summary>
        void SignalDispose(ModbusIndividualAddress clientId);
    }
}
