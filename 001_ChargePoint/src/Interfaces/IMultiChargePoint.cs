namespace ChargePoint.Interfaces
{
    /// <summary>
    /// A station with one Modbus connection that serves one charge point per socket.
    /// </summary>
    public interface IMultiChargePoint
    {
        IPConfig IpConfig { get; }

        /// <summary>
        /// Creates the charge point of one socket; all sockets share the connection of the station.
        /// </summary>
        IChargePoint CreateInstance(uint slot, ModbusIndividualAddress clientId, CurrentLimits loadCurrentLimits, TemperatureWarningLimits temperatureWarningLimits, ErrorCallbacks errorCallbackFuncs, IChargingCompletedMonitoring chargingCompletedMonitoring = null);
    }
}
