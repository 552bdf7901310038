/*
 * Declares the station-wide half of an Alfen charge point, whose identity and temperature events
 * match those of IChargePoint. Like IChargePointAlfenSocket, it takes a scheduler in
 * PrepareBeforeConnection and has CheckChargePointAvailability.
 */
using System;
using ChargePoint.Events;
using log4net;
using Schedulers;

namespace ChargePoint.Interfaces
{
    /// <summary>
    /// The station part of an Alfen station: identity and internal temperature.
    /// </summary>
    public interface IChargePointAlfenGeneral : IDisposable
    {
        ModbusIndividualAddress ClientId { get; }

        void SetLogger(ILog logger);

        void PrepareBeforeConnection(IScheduler scheduler);

        void CheckChargePointAvailability();

        event EventHandler<SerialNumberEventArgs> SerialNumberChanged;

        event EventHandler<FirmwareVersionEventArgs> FirmwareVersionChanged;

        event EventHandler<TemperatureEventArgs> InternalTemperatureChanged;
    }
}
