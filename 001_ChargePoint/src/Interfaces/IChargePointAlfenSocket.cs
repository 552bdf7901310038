/*
 * Declares the per-socket half of an Alfen station: its limits, its interruption and setpoint
 * commands, and its fault, status and per-phase current, power and energy events. Apart from
 * PrepareBeforeConnection and CheckChargePointAvailability, its members repeat ones of
 * IChargePoint with the same signatures. The connection members sit on
 * IMultiChargePointAlfenConnector and the identity events on IChargePointAlfenGeneral.
 */
using System;
using ChargePoint.Events;
using Schedulers;
using UnitValues;

namespace ChargePoint.Interfaces
{
    /// <summary>
    /// One socket of an Alfen station: control and the values of that socket.
    /// </summary>
    public interface IChargePointAlfenSocket : IDisposable
    {
        /// <summary>
        /// Identifies the socket; IMultiChargePointAlfenConnector.SignalDispose takes an address of
        /// this type to release one socket.
        /// </summary>
        ModbusIndividualAddress ClientId { get; }

        CurrentLimits LoadCurrentLimits { get; set; }

        void SwitchInterruptionState(InterruptionState state);

        void SetChargingCurrentSetpoint(CurrentValue setpoint);

        /// <summary>
        /// IChargePointAlfenGeneral has the same member, so the station part and each socket part
        /// both receive a scheduler.
        /// </summary>
        void PrepareBeforeConnection(IScheduler scheduler);

        void CheckChargePointAvailability();

        event EventHandler<FaultStateEventArgs> FaultStateChanged;

        event EventHandler<StatusEventArgs> StatusChanged;

        event EventHandler<CarConnectionEventArgs> CarConnectionChanged;

        event EventHandler<OperatingStateEventArgs> ChargingStateChanged;

        event EventHandler<ChargingCompletedStateEventArgs> ChargingCompletedStateChanged;

        event EventHandler<InterruptionStateEventArgs> InterruptionStateChanged;

        event EventHandler<ChargingCurrentEventArgs> ChargingCurrentSetpointChanged;

        event EventHandler<ChargingCurrentEventArgs> ChargingCurrentSumChanged;

        event EventHandler<ChargingCurrentEventArgs> ChargingCurrentHighestPhaseValueChanged;

        event EventHandler<ChargingCurrentEventArgs> ChargingCurrentL1Changed;

        event EventHandler<ChargingCurrentEventArgs> ChargingCurrentL2Changed;

        event EventHandler<ChargingCurrentEventArgs> ChargingCurrentL3Changed;

        event EventHandler<ChargingPowerEventArgs> ChargingPowerSumChanged;

        event EventHandler<ChargingPowerEventArgs> ChargingPowerL1Changed;

        event EventHandler<ChargingPowerEventArgs> ChargingPowerL2Changed;

        event EventHandler<ChargingPowerEventArgs> ChargingPowerL3Changed;

        event EventHandler<ChargingEnergyEventArgs> ChargingEnergySumChanged;

        event EventHandler<ChargingEnergyEventArgs> ChargingEnergyL1Changed;

        event EventHandler<ChargingEnergyEventArgs> ChargingEnergyL2Changed;

        event EventHandler<ChargingEnergyEventArgs> ChargingEnergyL3Changed;
    }
}
