/*
 * Adapts a charge point to the IChargePoint interface by forwarding almost everything to three
 * injected collaborators. Connection lifecycle calls and the connected event go to the Modbus
 * connector. Charging control, load limits and the status, current, power and energy events go to
 * the socket, while serial number, firmware and temperature events go to the general object.
 * Operating-state switching, unlocking and subscribing to any event those objects do not back
 * throw NotSupportedException. The only logic of its own turns the general object's temperature
 * readings into a warning event, and it listens to that source only while the warning has
 * subscribers.
 */
using System;
using ChargePoint;
using ChargePoint.Events;
using ChargePoint.Exceptions;
using ChargePoint.Interfaces;
using log4net;
using ModbusCommunicationManager;
using UnitValues;

namespace ChargePoint.Implementations.ChargePointAlfen
{
    public sealed class ChargePointAdapter : IChargePoint, IDisposable
    {
        #region Fields

        private readonly ILog _logger;
        /// <summary>
        /// Owns the Modbus link for this charge point; lifecycle calls and ConnectedChanged are
        /// passed straight to it, and Dispose hands it this adapter's ClientId.
        /// </summary>
        private readonly IMultiChargePointAlfenConnector _modbusConnector;
        /// <summary>
        /// Source of device-wide readings (serial number, firmware version, internal temperature)
        /// and the input to the temperature warning logic.
        /// </summary>
        private readonly IChargePointAlfenGeneral _general;
        /// <summary>
        /// Carries charging control and load limits, and raises the status, current, power and
        /// energy events that are forwarded below.
        /// </summary>
        private readonly IChargePointAlfenSocket _socket;
        /// <summary>
        /// Upper and lower thresholds for the temperature warning; read only inside
        /// GeneralHasNewInternalTemperature.
        /// </summary>
        private readonly TemperatureWarningLimits _temperatureLimits;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// The slot number only feeds FullName and the logger name, so adapters on different slots
        /// log under different names.
        /// </summary>
        public ChargePointAdapter(uint slot, ModbusIndividualAddress clientId,
            CurrentLimits loadCurrentLimits, TemperatureWarningLimits temperatureWarningLimits,
            IMultiChargePointAlfenConnector modbusConnector, IChargePointAlfenGeneral general,
            IChargePointAlfenSocket socket)
        {
            ClientId = clientId;
            // Example: slot 2 yields the type's full name followed by "[2]".
            FullName = GetType().FullName + "[" + slot + "]";

            _logger = LogManager.GetLogger(FullName + ": ");

            _modbusConnector = modbusConnector;

            _general = general;

            _socket = socket;

            _temperatureLimits = temperatureWarningLimits;
            // This assignment goes through the property setter into the socket, so the socket must
            // already be assigned above; moving this line earlier would dereference a null socket.
            LoadCurrentLimits = loadCurrentLimits;
        }        

        #endregion Constructors

        #region IChargePoint Implementation

        #region DeviceDriverInfo

        public string FullName { get; }        

        #endregion DeviceDriverInfo

        #region ModbusConnector
        public ModbusIndividualAddress ClientId { get; }
        /// <summary>
        /// Only signals the connector with this adapter's ClientId; the socket and general objects
        /// are not disposed here.
        /// </summary>
        public void Dispose()
        {
                _modbusConnector.SignalDispose(ClientId);
        }

        public void InitModbusConnection(IModbusCommunicationManager commManager)
        {
            _modbusConnector.InitModbusConnection(commManager);
        }

        public void StartConnecting()
        {
            _modbusConnector.StartConnecting();
        }

        public void StopConnecting()
        {
            _modbusConnector.StopConnecting();
        }

        #endregion ModbusConnector

        #region Operations

        #region State switching

        /// <summary>
        /// Throws NotSupportedException on every call, whatever state is passed.
        /// </summary>
        public void SwitchOperationState(OperatingState state)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Interruption is the only state this adapter can switch; the request goes to the socket
        /// unchanged.
        /// </summary>
        public void SwitchInterruptionState(InterruptionState state)
        {
            _socket.SwitchInterruptionState(state);
        }

        public void UnlockCarConnection()
        {
            throw new NotSupportedException();
        }

        #endregion State switching

        #region Limits and Information

        public void SetChargingCurrentSetpoint(CurrentValue setpoint)
        {
            _socket.SetChargingCurrentSetpoint(setpoint);
        }

        /// <summary>
        /// There is no backing field: reads and writes both go to the socket, so the value seen
        /// here is whatever the socket currently holds.
        /// </summary>
        public CurrentLimits LoadCurrentLimits
        {
            get { return _socket.LoadCurrentLimits; }
            set { _socket.LoadCurrentLimits = value; }
        }

        #endregion Limits and Information

        #endregion Operations

        #region Events

        #region FaultState

        /// <summary>
        /// Both subscribing and unsubscribing throw NotSupportedException, so callers must not
        /// attach handlers to this event; the same holds for every other event below whose
        /// accessors throw.
        /// </summary>
        public event EventHandler<FaultStateEventArgs> FaultStateChanged
        {
            // ReSharper disable valuekeyword
            add { throw new NotSupportedException(); }
            remove { throw new NotSupportedException(); }
            // ReSharper restore valuekeyword
        }

        #endregion FaultState

        #region Status

        /// <summary>
        /// Handlers are attached directly to the socket's event, so this adapter keeps no handler
        /// list for it; the other forwarded events below follow the same pattern.
        /// </summary>
        public event EventHandler<StatusEventArgs> StatusChanged
        {
            add => _socket.StatusChanged += value;
            remove => _socket.StatusChanged -= value;
        }

        #endregion Status

        #region CarConnection

        public event EventHandler<CarConnectionEventArgs> CarConnectionChanged
        {
            add => _socket.CarConnectionChanged += value;
            remove => _socket.CarConnectionChanged -= value;
        }

        #endregion CarConnection

        #region ChargingState

        public event EventHandler<OperatingStateEventArgs> ChargingStateChanged
        {
            add => _socket.ChargingStateChanged += value;
            remove => _socket.ChargingStateChanged -= value;
        }

        #endregion ChargingState

        #region ChargingCompletedState

        public event EventHandler<ChargingCompletedStateEventArgs> ChargingCompletedStateChanged
        {
            add => _socket.ChargingCompletedStateChanged += value;
            remove => _socket.ChargingCompletedStateChanged -= value;
        }

        #endregion ChargingCompletedState

        #region InterruptionState

        public event EventHandler<InterruptionStateEventArgs> InterruptionStateChanged
        {
            add => _socket.InterruptionStateChanged += value;
            remove => _socket.InterruptionStateChanged -= value;
        }

        #endregion InterruptionState

        #region ChargingCurrent

        public event EventHandler<ChargingCurrentEventArgs> ChargingCurrentSetpointChanged
        {
            add => _socket.ChargingCurrentSetpointChanged += value;
            remove => _socket.ChargingCurrentSetpointChanged -= value;
        }

        public event EventHandler<ChargingCurrentEventArgs> ChargingCurrentSumChanged
        {
            add => _socket.ChargingCurrentSumChanged += value;
            remove => _socket.ChargingCurrentSumChanged -= value;
        }

        public event EventHandler<ChargingCurrentEventArgs> ChargingCurrentHighestPhaseValueChanged
        {
            add => _socket.ChargingCurrentHighestPhaseValueChanged += value;
            remove => _socket.ChargingCurrentHighestPhaseValueChanged -= value;
        }

        public event EventHandler<ChargingCurrentEventArgs> ChargingCurrentL1Changed
        {
            add => _socket.ChargingCurrentL1Changed += value;
            remove => _socket.ChargingCurrentL1Changed -= value;
        }

        public event EventHandler<ChargingCurrentEventArgs> ChargingCurrentL2Changed
        {
            add => _socket.ChargingCurrentL2Changed += value;
            remove => _socket.ChargingCurrentL2Changed -= value;
        }

        public event EventHandler<ChargingCurrentEventArgs> ChargingCurrentL3Changed
        {
            add => _socket.ChargingCurrentL3Changed += value;
            remove => _socket.ChargingCurrentL3Changed -= value;
        }

        #endregion ChargingCurrent

        #region ChargingPower

        public event EventHandler<ChargingPowerEventArgs> ChargingPowerSumChanged
        {
            add => _socket.ChargingPowerSumChanged += value;
            remove => _socket.ChargingPowerSumChanged -= value;
        }

        public event EventHandler<ChargingPowerEventArgs> ChargingPowerL1Changed
        {
            add => _socket.ChargingPowerL1Changed += value;
            remove => _socket.ChargingPowerL1Changed -= value;
        }

        public event EventHandler<ChargingPowerEventArgs> ChargingPowerL2Changed
        {
            add => _socket.ChargingPowerL2Changed += value;
            remove => _socket.ChargingPowerL2Changed -= value;
        }

        public event EventHandler<ChargingPowerEventArgs> ChargingPowerL3Changed
        {
            add => _socket.ChargingPowerL3Changed += value;
            remove => _socket.ChargingPowerL3Changed -= value;
        }

        #endregion ChargingPower

        #region ChargingEnergy

        public event EventHandler<ChargingEnergyEventArgs> ChargingEnergySumChanged
        {
            add => _socket.ChargingEnergySumChanged += value;
            remove => _socket.ChargingEnergySumChanged -= value;
        }

        public event EventHandler<ChargingEnergyEventArgs> ChargingEnergyL1Changed
        {
            add => _socket.ChargingEnergyL1Changed += value;
            remove => _socket.ChargingEnergyL1Changed -= value;
        }

        public event EventHandler<ChargingEnergyEventArgs> ChargingEnergyL2Changed
        {
            add => _socket.ChargingEnergyL2Changed += value;
            remove => _socket.ChargingEnergyL2Changed -= value;
        }

        public event EventHandler<ChargingEnergyEventArgs> ChargingEnergyL3Changed
        {
            add => _socket.ChargingEnergyL3Changed += value;
            remove => _socket.ChargingEnergyL3Changed -= value;
        }

        #endregion ChargingEnergy

        #region EnergyConsumption

        public event EventHandler<EnergyConsumptionEventArgs> EnergyConsumptionLastChargeChanged
        {
            // ReSharper disable valuekeyword
            add { throw new NotSupportedException(); }
            remove { throw new NotSupportedException(); }
            // ReSharper restore valuekeyword
        }

        public event EventHandler<EnergyConsumptionEventArgs> TotalEnergyConsumptionChanged
        {
            // ReSharper disable valuekeyword
            add { throw new NotSupportedException(); }
            remove { throw new NotSupportedException(); }
            // ReSharper restore valuekeyword
        }

        #endregion EnergyConsumption

        #region TimeSpan

        public event EventHandler<TimeSpanEventArgs> TimeStampStartChargingChanged
        {
            // ReSharper disable valuekeyword
            add { throw new NotSupportedException(); }
            remove { throw new NotSupportedException(); }
            // ReSharper restore valuekeyword
        }

        public event EventHandler<TimeSpanEventArgs> TimeStampEndChargingChanged
        {
            // ReSharper disable valuekeyword
            add { throw new NotSupportedException(); }
            remove { throw new NotSupportedException(); }
            // ReSharper restore valuekeyword
        }

        public event EventHandler<TimeSpanEventArgs> LastChargingDurationChanged
        {
            // ReSharper disable valuekeyword
            add { throw new NotSupportedException(); }
            remove { throw new NotSupportedException(); }
            // ReSharper restore valuekeyword
        }

        #endregion TimeSpan

        #region CarID

        public event EventHandler<CarIDEventArgs> CarIDChanged
        {
            // ReSharper disable valuekeyword
            add { throw new NotSupportedException(); }
            remove { throw new NotSupportedException(); }
            // ReSharper restore valuekeyword
        }

        #endregion CarID

        #region SerialNumber

        /// <summary>
        /// This event is forwarded to the general object. If that object is a General, a handler
        /// must be attached before its PrepareBeforeConnection runs, or the serial number is never
        /// polled.
        /// </summary>
        public event EventHandler<SerialNumberEventArgs> SerialNumberChanged
        {
            add => _general.SerialNumberChanged += value;
            remove => _general.SerialNumberChanged -= value;
        }

        #endregion SerialNumber

        #region FirmwareVersion

        public event EventHandler<FirmwareVersionEventArgs> FirmwareVersionChanged
        {
            add => _general.FirmwareVersionChanged += value;
            remove => _general.FirmwareVersionChanged -= value;
        }

        #endregion FirmwareVersion

        #region InternalTemperature

        /// <summary>
        /// TemperatureWarningChanged also attaches its own internal handler to this same event, so
        /// it can have a subscriber even when no outside handler is attached here.
        /// </summary>
        public event EventHandler<TemperatureEventArgs> InternalTemperatureChanged
        {
            add => _general.InternalTemperatureChanged += value;
            remove => _general.InternalTemperatureChanged -= value;
        }

        #endregion InternalTemperature
        #region TemperatureWarning

        /// <summary>
        /// Turns each temperature reading into a warning with hysteresis: at or above Max raises
        /// On, below Min raises Off, and readings in between raise nothing, so the last signalled
        /// state stands. Example with Max 80 and Min 70 °C: 82 gives On, 75 gives nothing, 65 gives
        /// Off. Every reading at or above Max raises On again, not only the first crossing.
        /// </summary>
        private void GeneralHasNewInternalTemperature(object caller, TemperatureEventArgs e)
        {
            var value = e.Value;
            // NaN readings are ignored, so an invalid measurement neither sets nor clears the
            // warning.
            if (!double.IsNaN(value.AsDegCelsius))
            {
                if (value >= _temperatureLimits?.Max)
                {
                    TemperatureWarningEvent?.Invoke(this, new TemperatureWarningEventArgs(TemperatureWarning.On));
                }
                else if (value < _temperatureLimits?.Min)
                {
                    TemperatureWarningEvent?.Invoke(this, new TemperatureWarningEventArgs(TemperatureWarning.Off));
                }
            }
        }

        /// <summary>
        /// Private backing list for TemperatureWarningChanged; when it is null, the accessors know
        /// that no handler remains.
        /// </summary>
        private event EventHandler<TemperatureWarningEventArgs> TemperatureWarningEvent;

        /// <summary>
        /// Hooks into the general object's temperature event lazily, so temperature readings are
        /// evaluated only while at least one warning handler is attached.
        /// </summary>
        public event EventHandler<TemperatureWarningEventArgs> TemperatureWarningChanged
        {
            add
            {
                // Checked before adding so the internal handler is attached only once, on the
                // first subscriber.
                if (TemperatureWarningEvent == null)
                {
                    _general.InternalTemperatureChanged += GeneralHasNewInternalTemperature;
                }
                TemperatureWarningEvent += value;
            }
            remove
            {
                TemperatureWarningEvent -= value;
                // After the last handler leaves, the internal handler is detached too, so later
                // readings are no longer evaluated.
                if (TemperatureWarningEvent == null)
                {
                    _general.InternalTemperatureChanged -= GeneralHasNewInternalTemperature;
                }
            }
        }
        #endregion TemperatureWarning

        #region RFIDTag

        public event EventHandler<RFIDEventArgs> RFIDTagChanged
        {
            // ReSharper disable valuekeyword
            add { throw new NotSupportedException(); }
            remove { throw new NotSupportedException(); }
            // ReSharper restore valuekeyword
        }

        #endregion RFIDTag

        #region ModbusConnection

        /// <summary>
        /// Connection state comes from the Modbus connector, not from the socket.
        /// </summary>
        public event EventHandler<ConnectedEventArgs> ConnectedChanged
        {
            add => _modbusConnector.ConnectedChanged += value;
            remove => _modbusConnector.ConnectedChanged -= value;
        }

        #endregion ModbusConnection

        #endregion Events

        #endregion IChargePoint Implementation
    }
}
