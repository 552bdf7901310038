/*
 * Base class for a Modbus-attached charge point. It wires a connector object, an optional
 * charging-completed monitor and two error callbacks around abstract hooks that a derived class
 * fills in. Every protected constructor funnels into one private constructor, which names the
 * instance, builds its logger and hands that logger and the instance itself to the connector. A
 * caller first passes a communication manager to InitModbusConnection, then calls StartConnecting,
 * which sets up polling, activates monitoring and asks the connector to connect. Interruption
 * changes and Dispose switch the monitor off, and the monitor's completion events are re-raised
 * from this object.
 */
#pragma warning disable 1591

using System;
using ChargePoint.Events;
using ChargePoint.Interfaces;
using ErrorHandler;
using log4net;
using Modbus.Device;
using ModbusCommunicationManager;
using UnitValues;

namespace ChargePoint
{
    public abstract class ChargePoint : IChargePoint, IChargePointModbusConnectorClient
    {
        /// <summary>
        /// Set by Dispose(bool) on both the dispose and finalizer paths; the public Dispose checks
        /// it so that a second call does nothing.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Starts as Continued and should only be changed through the Interruption property, so
        /// that the monitor's state follows it.
        /// </summary>
        private InterruptionState _interruptionState = InterruptionState.Continued;

        /// <summary>
        /// Created by the chosen constructor, then released and set to null in Dispose(true), so it
        /// must not be used after Dispose.
        /// </summary>
        private ChargePointModbusConnector _modbusConnector;

        /// <summary>
        /// Optional: it is null when a constructor without a monitor was used, which is why every
        /// use goes through a null check.
        /// </summary>
        private IChargingCompletedMonitoring _chargingCompletedMonitoring;

        protected IModbusMaster modbusMaster;

        /// <summary>
        /// Assigned by InitModbusConnection before CheckModbusConnection runs, so derived hooks can
        /// rely on it from that call onward.
        /// </summary>
        protected IModbusCommunicationManager modbusCommManager;

        #region Public Methods

        /// <summary>
        /// The runtime type's full name plus the slot in brackets, e.g. a derived type N.Wallbox in
        /// slot 3 gives "N.Wallbox[3]"; it also prefixes the logger name.
        /// </summary>
        public string FullName { get; }

        public ModbusIndividualAddress ClientId { get; }

        /// <summary>
        /// Settable after construction; the constructor only stores the value it was given.
        /// </summary>
        public CurrentLimits LoadCurrentLimits { get; set; }

        /// <summary>
        /// A null manager throws NullReferenceException before anything is stored; otherwise the
        /// manager is kept and the derived class checks the connection.
        /// </summary>
        public void InitModbusConnection(IModbusCommunicationManager commManager)
        {
            this.modbusCommManager = commManager ?? throw new NullReferenceException("ModbusCommunicationManager instance is null");

            this.CheckModbusConnection();
        }


        /// <summary>
        /// Polling is configured before the connector tries to connect, and the connect result is
        /// only logged, never returned or thrown.
        /// </summary>
        public void StartConnecting()
        {
            this.Logger.Info("Configure polling of charge point ..");
            this.SetupPolling();
            // Activating the monitor here also raises ChargingActive the first time the monitor
            // leaves its default state.
            this._chargingCompletedMonitoring?.SetMonitoringState(MonitoringOperatingState.Active);

            this.Logger.Info("Connecting to charge point ..");

            if (this._modbusConnector.StartConnecting())
            {
                this.Logger.Info("Charge point connected.");
            }
            else
            {
                this.Logger.Error("Connection to charge point not possible. Try reconnection every 30s.");
            }
        }

        /// <summary>
        /// Only stops polling; the connector and the monitor are left as they are.
        /// </summary>
        public void StopConnecting()
        {
            this.StopPolling();
        }

        /// <summary>
        /// Repeated calls skip both logging and release, and SuppressFinalize keeps the finalizer
        /// from running Dispose(false) afterwards.
        /// </summary>
        public void Dispose()
        {
            if (this._disposed)
            {
                return;
            }

            this.Logger.Debug("Called ChargePoint Dispose.");
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        #region Public methods of IChargePoint

        #region Status Infos

        /// <summary>
        /// The default implementation throws, so only derived classes that override it support the
        /// operation; the other virtual members below that throw follow the same pattern.
        /// </summary>
        public virtual void SwitchOperationState(OperatingState state)
        {
            throw new NotSupportedException();
        }

        public virtual void SwitchInterruptionState(InterruptionState state)
        {
            throw new NotSupportedException();
        }

        #endregion

        #region Charging Control

        public abstract void SetChargingCurrentSetpoint(CurrentValue setpoint);

        public virtual void UnlockCarConnection()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Accessors that throw make subscribing itself fail with NotSupportedException unless a
        /// derived class overrides the event, so callers must subscribe only to events the concrete
        /// type supports.
        /// </summary>
        public virtual event EventHandler<FaultStateEventArgs> FaultStateChanged
        {
            add => throw new NotSupportedException();
            remove => throw new NotSupportedException();
        }

        public virtual event EventHandler<StatusEventArgs> StatusChanged
        {
            add => throw new NotSupportedException();
            remove => throw new NotSupportedException();
        }

        public virtual event EventHandler<CarConnectionEventArgs> CarConnectionChanged
        {
            add => throw new NotSupportedException();
            remove => throw new NotSupportedException();
        }

        public virtual event EventHandler<OperatingStateEventArgs> ChargingStateChanged
        {
            add => throw new NotSupportedException();
            remove => throw new NotSupportedException();
        }

        /// <summary>
        /// Field-like, so it works in the base class without an override; it is raised from
        /// OnChargingCompletedStateChanged when the monitor reports.
        /// </summary>
        public virtual event EventHandler<ChargingCompletedStateEventArgs> ChargingCompletedStateChanged;

        public virtual event EventHandler<InterruptionStateEventArgs> InterruptionStateChanged
        {
            add => throw new NotSupportedException();
            remove => throw new NotSupportedException();
        }

        #endregion

        #region Measured Values

        public virtual event EventHandler<ChargingCurrentEventArgs> ChargingCurrentSetpointChanged
        {
            add => throw new NotSupportedException();
            remove => throw new NotSupportedException();
        }

        public virtual event EventHandler<ChargingCurrentEventArgs> ChargingCurrentSumChanged
        {
            add => throw new NotSupportedException();
            remove => throw new NotSupportedException();
        }

        public virtual event EventHandler<ChargingCurrentEventArgs> ChargingCurrentHighestPhaseValueChanged
        {
            add => throw new NotSupportedException();
            remove => throw new NotSupportedException();
        }

        public virtual event EventHandler<ChargingCurrentEventArgs> ChargingCurrentL1Changed
        {
            add => throw new NotSupportedException();
            remove => throw new NotSupportedException();
        }

        public virtual event EventHandler<ChargingCurrentEventArgs> ChargingCurrentL2Changed
        {
            add => throw new NotSupportedException();
            remove => throw new NotSupportedException();
        }

        public virtual event EventHandler<ChargingCurrentEventArgs> ChargingCurrentL3Changed
        {
            add => throw new NotSupportedException();
            remove => throw new NotSupportedException();
        }

        public virtual event EventHandler<ChargingPowerEventArgs> ChargingPowerSumChanged
        {
            add => throw new NotSupportedException();
            remove => throw new NotSupportedException();
        }

        public virtual event EventHandler<ChargingPowerEventArgs> ChargingPowerL1Changed
        {
            add => throw new NotSupportedException();
            remove => throw new NotSupportedException();
        }

        public virtual event EventHandler<ChargingPowerEventArgs> ChargingPowerL2Changed
        {
            add => throw new NotSupportedException();
            remove => throw new NotSupportedException();
        }

        public virtual event EventHandler<ChargingPowerEventArgs> ChargingPowerL3Changed
        {
            add => throw new NotSupportedException();
            remove => throw new NotSupportedException();
        }

        public virtual event EventHandler<ChargingEnergyEventArgs> ChargingEnergySumChanged
        {
            add => throw new NotSupportedException();
            remove => throw new NotSupportedException();
        }

        public virtual event EventHandler<ChargingEnergyEventArgs> ChargingEnergyL1Changed
        {
            add => throw new NotSupportedException();
            remove => throw new NotSupportedException();
        }

        public virtual event EventHandler<ChargingEnergyEventArgs> ChargingEnergyL2Changed
        {
            add => throw new NotSupportedException();
            remove => throw new NotSupportedException();
        }

        public virtual event EventHandler<ChargingEnergyEventArgs> ChargingEnergyL3Changed
        {
            add => throw new NotSupportedException();
            remove => throw new NotSupportedException();
        }

        public virtual event EventHandler<EnergyConsumptionEventArgs> EnergyConsumptionLastChargeChanged
        {
            add => throw new NotSupportedException();
            remove => throw new NotSupportedException();
        }

        public virtual event EventHandler<EnergyConsumptionEventArgs> TotalEnergyConsumptionChanged
        {
            add => throw new NotSupportedException();
            remove => throw new NotSupportedException();
        }

        public virtual event EventHandler<TimeSpanEventArgs> TimeStampStartChargingChanged
        {
            add => throw new NotSupportedException();
            remove => throw new NotSupportedException();
        }

        public virtual event EventHandler<TimeSpanEventArgs> TimeStampEndChargingChanged
        {
            add => throw new NotSupportedException();
            remove => throw new NotSupportedException();
        }

        public virtual event EventHandler<TimeSpanEventArgs> LastChargingDurationChanged
        {
            add => throw new NotSupportedException();
            remove => throw new NotSupportedException();
        }

        #endregion

        #region Charge Point Infos

        public virtual event EventHandler<CarIDEventArgs> CarIDChanged
        {
            add => throw new NotSupportedException();
            remove => throw new NotSupportedException();
        }

        public virtual event EventHandler<SerialNumberEventArgs> SerialNumberChanged
        {
            add => throw new NotSupportedException();

            remove => throw new NotSupportedException();
        }

        public virtual event EventHandler<FirmwareVersionEventArgs> FirmwareVersionChanged
        {
            add => throw new NotSupportedException();

            remove => throw new NotSupportedException();
        }

        /// <summary>
        /// Field-like like ChargingCompletedStateChanged; it is raised through
        /// CallOnConnectedChanged.
        /// </summary>
        public virtual event EventHandler<ConnectedEventArgs> ConnectedChanged;

        public virtual event EventHandler<TemperatureEventArgs> InternalTemperatureChanged
        {
            add => throw new NotSupportedException();
            remove => throw new NotSupportedException();
        }

        public virtual event EventHandler<TemperatureWarningEventArgs> TemperatureWarningChanged
        {
            add => throw new NotSupportedException();
            remove => throw new NotSupportedException();
        }

        public virtual event EventHandler<RFIDEventArgs> RFIDTagChanged
        {
            add => throw new NotSupportedException();
            remove => throw new NotSupportedException();
        }

        #endregion
        #endregion

        protected ILog Logger { get; }

        /// <summary>
        /// Bound to the error callbacks in the constructor. It takes an error kind and an id, so a
        /// given id can be set with one kind and cleared with NoChargePointError.
        /// </summary>
        protected Action<ChargePointErrors, ushort> SetError { get; }

        protected Action<InternalChargePointErrorState> SetInternalError { get; }

        /// <summary>
        /// Setting the value also drives the monitor: Interrupted makes it Inactive, which stops
        /// its timer, and any other value makes it Active. With no monitor, only the field changes.
        /// </summary>
        protected InterruptionState Interruption

        {
            get => this._interruptionState;
            set
            {
                this._interruptionState = value;
                if (this._chargingCompletedMonitoring == null)
                {
                    return;
                }

                var monitoringState = this._interruptionState == InterruptionState.Interrupted ? MonitoringOperatingState.Inactive : MonitoringOperatingState.Active;
                this._chargingCompletedMonitoring.SetMonitoringState(monitoringState);
            }
        }

        /// <summary>
        /// Lets derived classes skip gathering monitor input when no monitor was supplied.
        /// </summary>
        protected bool IsChargingCompletedMonitoringAvailable => this._chargingCompletedMonitoring != null;

        /// <summary>
        /// The id passed with the not-reachable error; a derived class can override it and
        /// ErrorIdWrongCharger to give each error its own id.
        /// </summary>
        protected virtual ushort ErrorIdNotReachable => 0;

        protected virtual ushort ErrorIdWrongCharger => 0xFFFF;

        protected bool Connected { get; private set; }

        /// <summary>
        /// Uses a connector built with its parameterless constructor, and no monitor.
        /// </summary>
        protected ChargePoint(
            uint slot,
            ModbusIndividualAddress clientId,
            CurrentLimits loadCurrentLimits,
            ErrorCallbacks errorCallbackFuncs)
            : this(
                slot,
                clientId,
                loadCurrentLimits,
                errorCallbackFuncs,
                new ChargePointModbusConnector(),
                null)
        { }

        /// <summary>
        /// Passes the given timer to the connector; no monitor.
        /// </summary>
        protected ChargePoint(
            uint slot,
            ModbusIndividualAddress clientId,
            CurrentLimits loadCurrentLimits,
            ErrorCallbacks errorCallbackFuncs,
            Timers.ITimer connectingTimer)
            : this(
                slot,
                clientId,
                loadCurrentLimits,
                errorCallbackFuncs,
                new ChargePointModbusConnector(connectingTimer),
                null)
        { }

        /// <summary>
        /// Passes the timer to the connector and keeps the given monitor.
        /// </summary>
        protected ChargePoint(
            uint slot,
            ModbusIndividualAddress clientId,
            CurrentLimits loadCurrentLimits,
            ErrorCallbacks errorCallbackFuncs,
            Timers.ITimer connectingTimer,
            IChargingCompletedMonitoring chargingCompletedMonitoring)
            : this(
                slot,
                clientId,
                loadCurrentLimits,
                errorCallbackFuncs,
                new ChargePointModbusConnector(connectingTimer),
                chargingCompletedMonitoring)
        { }

        /// <summary>
        /// Uses a default connector and keeps the given monitor.
        /// </summary>
        protected ChargePoint(
            uint slot,
            ModbusIndividualAddress clientId,
            CurrentLimits loadCurrentLimits,
            ErrorCallbacks errorCallbackFuncs,
            IChargingCompletedMonitoring chargingCompletedMonitoring)
            : this(
                slot,
                clientId,
                loadCurrentLimits,
                errorCallbackFuncs,
                new ChargePointModbusConnector(),
                chargingCompletedMonitoring)
        { }

        /// <summary>
        /// FullName must be set before the logger is created, and the logger before the connector
        /// receives it. SetClient hands over this object before any derived constructor body has
        /// run.
        /// </summary>
        private ChargePoint(
            uint slot,
            ModbusIndividualAddress clientId,
            CurrentLimits loadCurrentLimits,
            ErrorCallbacks errorCallbackFuncs,
            ChargePointModbusConnector modbusConnector,
            IChargingCompletedMonitoring chargingCompletedMonitoring)
        {
            this.ClientId = clientId;
            this.LoadCurrentLimits = loadCurrentLimits;

            this.FullName = this.GetType().FullName + "[" + slot.ToString() + "]";
            // The logger name is FullName followed by ": ", e.g. "N.Wallbox[3]: ".
            this.Logger = LogManager.GetLogger(this.FullName + ": ");
            this.SetError = errorCallbackFuncs.SetChargePointError;
            this.SetInternalError = errorCallbackFuncs.SetInternalChargePointError;

            this._modbusConnector = modbusConnector;
            this._modbusConnector.SetLogger(this.Logger);
            this._modbusConnector.SetClient(this);

            this._chargingCompletedMonitoring = chargingCompletedMonitoring;
            // Subscribes so that monitor events are re-raised as this object's
            // ChargingCompletedStateChanged; Dispose(true) removes the handler again.
            if (this._chargingCompletedMonitoring != null)
            {
                this._chargingCompletedMonitoring.ChargingCompletedStateChanged += this.OnChargingCompletedStateChanged;
            }
        }

        /// <summary>
        /// Runs only if Dispose was not called, and passes false so that managed members are left
        /// alone.
        /// </summary>
        ~ChargePoint()
        {
            this.Dispose(false);
        }

        protected abstract void CheckModbusConnection();

        protected abstract void ReInitModbusConnection();

        protected abstract void CheckChargePointAvailability();

        protected abstract void SetupPolling();

        protected abstract void StartPolling();

        protected abstract void StopPolling();

        /// <summary>
        /// Lets derived polling code report a communication failure to the connector.
        /// </summary>
        protected void ConnectionErrorOccurred()
        {
            this._modbusConnector.ConnectionErrorOccurred();
        }

        /// <summary>
        /// Derived classes feed measured current here; without a monitor the call does nothing.
        /// </summary>
        protected void ForwardChargingCurrentToChargingCompletedMonitoring(CurrentValue currentValue)
        {
            this._chargingCompletedMonitoring?.UpdateCurrentValue(currentValue);
        }

        /// <summary>
        /// Car connection state for the monitor; without a monitor the call does nothing.
        /// </summary>
        protected void ForwardCarConnectionToChargingCompletedMonitoring(CarConnection carConnection)
        {
            this._chargingCompletedMonitoring?.UpdateCarConnection(carConnection);
        }

        protected void DebugLogReadException(ushort register, Exception ex)
        {
            this.Logger.Debug($"Can't read register {register}: {ex}");
        }

        /// <summary>
        /// Re-raises the event with this object as sender and the monitor's args unchanged.
        /// </summary>
        private void OnChargingCompletedStateChanged(object sender, ChargingCompletedStateEventArgs args)
        {
            this.ChargingCompletedStateChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Overrides should call this base method so that the connector and monitor are released.
        /// The monitor is torn down in order: deactivate it, which stops its timer, detach the
        /// handler, then dispose it.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // release modbus connector
                this._modbusConnector.Dispose();
                this._modbusConnector = null;

                // release charging completed monitoring
                if (this._chargingCompletedMonitoring != null)
                {
                    this._chargingCompletedMonitoring.SetMonitoringState(MonitoringOperatingState.Inactive);
                    this._chargingCompletedMonitoring.ChargingCompletedStateChanged -= this.OnChargingCompletedStateChanged;
                    this._chargingCompletedMonitoring.Dispose();
                }

                this._chargingCompletedMonitoring = null;
            }

            // Set on the finalizer path too, where nothing is released.
            this._disposed = true;
        }

        #region Methods of IChargePointModbusConnectorClient Interface

        /// <summary>
        /// Has the same signature as DebugLogReadException, so that method can serve as an instance
        /// of this delegate.
        /// </summary>
        protected delegate void OnReadException(ushort register, Exception ex);

        /// <summary>
        /// The public wrappers in this region let the connector, which received this object via
        /// SetClient, reach the protected abstract hooks.
        /// </summary>
        public void CallReInitModbusConnection()
        {
            this.ReInitModbusConnection();
        }

        public void CallCheckChargePointAvailability()
        {
            this.CheckChargePointAvailability();
        }

        public void SetNotReachableError()
        {
            this.SetError(ChargePointErrors.ChargePointErrorNotReachable, this.ErrorIdNotReachable);
        }

        /// <summary>
        /// Clears the error by sending NoChargePointError with the same id that was used when
        /// setting it.
        /// </summary>
        public void UnsetNotReachableError()
        {
            this.SetError(ChargePointErrors.NoChargePointError, this.ErrorIdNotReachable);
        }

        public void SetWrongChargerError()
        {
            this.SetError(ChargePointErrors.ChargePointErrorWrong, this.ErrorIdWrongCharger);
        }

        public void UnsetWrongChargerError()
        {
            this.SetError(ChargePointErrors.NoChargePointError, this.ErrorIdWrongCharger);
        }

        public void CallStartPolling()
        {
            this.StartPolling();
        }

        public void CallStopPolling()
        {
            this.StopPolling();
        }

        /// <summary>
        /// Only updates the flag that derived classes read through Connected; raising
        /// ConnectedChanged is a separate call.
        /// </summary>
        public void SetConnected(bool isConnected)
        {
            this.Connected = isConnected;
        }

        public void CallOnConnectedChanged(ConnectedEventArgs.ConnectedState connectionState)
        {
            this.OnConnectedChanged(connectionState);
        }

        private void OnConnectedChanged(ConnectedEventArgs.ConnectedState state)
        {
            this.ConnectedChanged?.Invoke(this, new ConnectedEventArgs(state));
        }

        #endregion
    }
}
