/*
 * Defines one charge point as the app sees it: a Modbus connection built from a communication
 * manager and then started or stopped, commands for charging state, interruption, current setpoint
 * and cable release, and one event for each value the point reports.
 * IMultiChargePoint.CreateInstance returns this type for each socket of a shared station, and
 * IGridInterruptableChargePoint extends it with a second interruption path.
 */
using System;
using ChargePoint.Events;
using ModbusCommunicationManager;
using UnitValues;

namespace ChargePoint.Interfaces
{
    /// <summary>
    /// A charge point in one slot: connection, control and the events of its values. Events a
    /// charge point does not support throw NotSupportedException on subscribe.
    /// </summary>
    public interface IChargePoint : IDisposable
    {
        string FullName { get; }

        /// <summary>
        /// Has the same address type that CreateInstance takes as clientId and that
        /// IMultiChargePointAlfenConnector.SignalDispose uses to release one socket.
        /// </summary>
        ModbusIndividualAddress ClientId { get; }

        /// <summary>
        /// Settable after creation; CreateInstance supplies the first value as loadCurrentLimits.
        /// </summary>
        CurrentLimits LoadCurrentLimits { get; set; }

        /// <summary>
        /// InitModbusConnection, StartConnecting and StopConnecting have the same signatures as on
        /// IMultiChargePointAlfenConnector, through which the sockets of one station share a single
        /// connection.
        /// </summary>
        void InitModbusConnection(IModbusCommunicationManager commManager);

        void StartConnecting();

        void StopConnecting();

        /// <summary>
        /// Starts or stops charging; throws NotSupportedException where the charge point lacks it.
        /// </summary>
        void SwitchOperationState(OperatingState state);

        /// <summary>
        /// Pauses (Interrupted) or resumes (Continued) charging.
        /// </summary>
        void SwitchInterruptionState(InterruptionState state);

        /// <summary>
        /// Takes the setpoint as a CurrentValue, the same unit type the DLM distribution computes
        /// with.
        /// </summary>
        void SetChargingCurrentSetpoint(CurrentValue setpoint);

        /// <summary>
        /// Releases the cable lock; throws NotSupportedException where the charge point lacks it.
        /// </summary>
        void UnlockCarConnection();

        event EventHandler<FaultStateEventArgs> FaultStateChanged;

        event EventHandler<StatusEventArgs> StatusChanged;

        event EventHandler<CarConnectionEventArgs> CarConnectionChanged;

        event EventHandler<OperatingStateEventArgs> ChargingStateChanged;

        /// <summary>
        /// Has the same argument type as the event of IChargingCompletedMonitoring, which
        /// CreateInstance can take as an optional parameter.
        /// </summary>
        event EventHandler<ChargingCompletedStateEventArgs> ChargingCompletedStateChanged;

        /// <summary>
        /// Interruptions by the grid operator's relay are reported separately through
        /// IGridInterruptableChargePoint.GridInterruptionStateChanged.
        /// </summary>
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

        event EventHandler<EnergyConsumptionEventArgs> EnergyConsumptionLastChargeChanged;

        event EventHandler<EnergyConsumptionEventArgs> TotalEnergyConsumptionChanged;

        event EventHandler<TimeSpanEventArgs> TimeStampStartChargingChanged;

        event EventHandler<TimeSpanEventArgs> TimeStampEndChargingChanged;

        event EventHandler<TimeSpanEventArgs> LastChargingDurationChanged;

        event EventHandler<CarIDEventArgs> CarIDChanged;

        event EventHandler<SerialNumberEventArgs> SerialNumberChanged;

        event EventHandler<FirmwareVersionEventArgs> FirmwareVersionChanged;

        /// <summary>
        /// Value tells whether the Modbus connection is up; IMultiChargePointAlfenConnector raises
        /// an event with the same argument type.
        /// </summary>
        event EventHandler<ConnectedEventArgs> ConnectedChanged;

        event EventHandler<TemperatureEventArgs> InternalTemperatureChanged;

        event EventHandler<TemperatureWarningEventArgs> TemperatureWarningChanged;

        event EventHandler<RFIDEventArgs> RFIDTagChanged;
    }
}
