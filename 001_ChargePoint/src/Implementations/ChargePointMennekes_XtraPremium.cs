/*
 * Drives one charge point over Modbus TCP. A constructor picks or creates the polling scheduler,
 * ReInitModbusConnection opens the Modbus master from the IP settings, and
 * CheckChargePointAvailability probes a serial-number register. SetupPolling then registers read
 * callbacks, most of them only for events that have subscribers. Each callback reads registers
 * through the shared modbusMaster, turns the raw words into unit values and raises events;
 * successful reads and writes clear the per-register error, and failures either report a
 * connection error or set a communication fault. ReadChargePointStatus, polled every second,
 * combines two status registers into car connection, status and charging state, and keeps the
 * _alreadyStarted and _lastCarConnection state that SwitchOperationState and the
 * charging-completed forwarding rely on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using ChargePoint.Events;
using ChargePoint.Interfaces;
using ErrorHandler;
using log4net;
using ModbusCommunicationManager.Settings;
using Schedulers;
using Timers;
using UnitValues;

namespace ChargePoint.Implementations
{
    public sealed class ChargePointMennekes_XtraPremium : ChargePoint
    {
        #region constructors

        /// <summary>
        /// Creates its own Scheduler for the slot and marks it as owned, so Dispose will dispose
        /// it. The phase detector is built from the two static tuning values.
        /// </summary>
        public ChargePointMennekes_XtraPremium(uint slot, IPConfig ipConfig, byte clientId, CurrentLimits loadCurrentLimits,
            TemperatureWarningLimits temperatureLimits, ErrorCallbacks errorCallbackFuncs) : base(slot, (ModbusIndividualAddress) clientId, loadCurrentLimits, errorCallbackFuncs) {
            _ipConfig = ipConfig;
            _temperatureLimits = temperatureLimits;
            _schedulerOwner = true;
            _scheduler = new Scheduler(slot);
            _phaseDetector = new MennekesXtraChargingPhasesDetector(Logger, PHASEDETECTOR_DELAY, PHASEDETECTOR_KARENZ);
        }

        /// <summary>
        /// Same as the owning constructor above, but also hands a charging-completed monitor to the
        /// base class.
        /// </summary>
        public ChargePointMennekes_XtraPremium(uint slot, IPConfig ipConfig, byte clientId, CurrentLimits loadCurrentLimits,
            TemperatureWarningLimits temperatureLimits, ErrorCallbacks errorCallbackFuncs,
            IChargingCompletedMonitoring chargingCompletedMonitoring)
            : base(slot, (ModbusIndividualAddress) clientId, loadCurrentLimits, errorCallbackFuncs, chargingCompletedMonitoring) {
            _ipConfig = ipConfig;
            _temperatureLimits = temperatureLimits;
            _schedulerOwner = true;
            _scheduler = new Scheduler(slot);
            _phaseDetector = new MennekesXtraChargingPhasesDetector(Logger, PHASEDETECTOR_DELAY, PHASEDETECTOR_KARENZ);
        }

        /// <summary>
        /// Uses a scheduler supplied by the caller. _schedulerOwner stays false, so Dispose here
        /// disposes neither the scheduler nor modbusMaster.
        /// </summary>
        public ChargePointMennekes_XtraPremium(uint slot, IPConfig ipConfig, byte clientId, CurrentLimits loadCurrentLimits,
            TemperatureWarningLimits temperatureLimits, IScheduler scheduler, ErrorCallbacks errorCallbackFuncs) : base(slot, (ModbusIndividualAddress) clientId, loadCurrentLimits, errorCallbackFuncs) {
            _ipConfig = ipConfig;
            _temperatureLimits = temperatureLimits;
            _scheduler = scheduler;
            _phaseDetector = new MennekesXtraChargingPhasesDetector(Logger, PHASEDETECTOR_DELAY, PHASEDETECTOR_KARENZ);
        }

        public ChargePointMennekes_XtraPremium(uint slot, IPConfig ipConfig, byte clientId, CurrentLimits loadCurrentLimits,
            TemperatureWarningLimits temperatureLimits, IScheduler scheduler, ErrorCallbacks errorCallbackFuncs,
            IChargingCompletedMonitoring chargingCompletedMonitoring)
            : base(slot, (ModbusIndividualAddress) clientId, loadCurrentLimits, errorCallbackFuncs, chargingCompletedMonitoring) {
            _ipConfig = ipConfig;
            _temperatureLimits = temperatureLimits;
            _scheduler = scheduler;
            _phaseDetector = new MennekesXtraChargingPhasesDetector(Logger, PHASEDETECTOR_DELAY, PHASEDETECTOR_KARENZ);
        }

        /// <summary>
        /// Passes a connecting timer to the base class instead of a completion monitor; the
        /// scheduler again comes from the caller.
        /// </summary>
        public ChargePointMennekes_XtraPremium(uint slot, IPConfig ipConfig, byte clientId, CurrentLimits loadCurrentLimits,
            TemperatureWarningLimits temperatureLimits, IScheduler scheduler, ErrorCallbacks errorCallbackFuncs,
            ITimer connectingTimer) : base(slot, (ModbusIndividualAddress) clientId, loadCurrentLimits, errorCallbackFuncs, connectingTimer) {
            _ipConfig = ipConfig;
            _temperatureLimits = temperatureLimits;
            _scheduler = scheduler;
            _phaseDetector = new MennekesXtraChargingPhasesDetector(Logger, PHASEDETECTOR_DELAY, PHASEDETECTOR_KARENZ);
        }

        #endregion

        #region ChargePoint overrides

        /// <summary>
        /// Does nothing. In this class a lost connection is noticed only when HandleReadException
        /// or WriteRegister call ConnectionErrorOccurred.
        /// </summary>
        protected override void CheckModbusConnection() {
        }

        /// <summary>
        /// Any previous master is disposed and nulled first, so a reconnect never keeps two
        /// connections. A failure while creating the master, or a null result, is turned into
        /// ChargePointNotReachableException; the first case keeps the original exception as the
        /// cause.
        /// </summary>
        protected override void ReInitModbusConnection() {
            if (modbusMaster != null) {
                modbusMaster.Dispose();
                modbusMaster = null;
            }

            try {
                modbusMaster = modbusCommManager.CreateModbusIP(new ModbusIpSettings(_ipConfig.Address, false, 3, _ipConfig.Port));
            }
            catch (Exception e) {
                throw new Exceptions.ChargePointNotReachableException("Connecting to charge point failed", e);
            }

            if (modbusMaster == null) {
                throw new Exceptions.ChargePointNotReachableException("ModbusMaster instance is null");
            }
        }

        /// <summary>
        /// Resets the phase detector so detection starts over after each (re)connect. Registers
        /// 779–780 are read as one 32-bit value only to prove the device answers; the value is
        /// discarded. Failures go to DebugLogReadException rather than HandleReadException, and a
        /// null result throws ChargePointNotIdentifiableException.
        /// </summary>
        protected override void CheckChargePointAvailability() {
            _phaseDetector.Reset();

            const ushort SERIAL_NUMBER_MSB = 779;
            var serialNumberMsb = ReadInputRegisters(SERIAL_NUMBER_MSB, DebugLogReadException);
            if (!serialNumberMsb.HasValue) {
                throw new Exceptions.ChargePointNotIdentifiableException("Charge point not identifiable");
            }
        }

        /// <summary>
        /// Jobs are chosen from the event subscriptions present when this runs, so handlers
        /// attached later get no data unless polling is set up again. The autostart poll is always
        /// added because SwitchOperationState reads the flag it sets. The status poll is always
        /// added as well, at 1 s.
        /// </summary>
        protected override void SetupPolling() {
            // Besides raising the setpoint event, this poll passes every read setpoint to
            // _phaseDetector.
            if (ChargingCurrentSetpointChanged != null || ChargingCurrentHighestPhaseValueChanged != null) {
                _scheduler.Add(ReadChargingCurrentSetpoint, TimeSpan.FromSeconds(5));
            }

            if (SerialNumberChanged != null) {
                _scheduler.Add(ReadSerialNumber, TimeSpan.FromSeconds(60));
            }

            _scheduler.Add(ReadAutostartChargingState, TimeSpan.FromSeconds(60));

            // Power is also polled whenever completion monitoring is available, because
            // ReadChargingPowerSum forwards the per-phase current to that monitor.
            if (ChargingPowerSumChanged != null || ChargingCurrentSumChanged != null || ChargingCurrentHighestPhaseValueChanged != null || IsChargingCompletedMonitoringAvailable) {
                _scheduler.Add(ReadChargingPowerSum, TimeSpan.FromSeconds(5));
            }

            if (EnergyConsumptionLastChargeChanged != null) {
                _scheduler.Add(ReadChargedEnergyCurrent, TimeSpan.FromSeconds(5));
            }

            if (InternalTemperatureChanged != null || TemperatureWarningChanged != null) {
                _scheduler.Add(ReadInternalTemperature, TimeSpan.FromSeconds(5));
            }

            if (FaultStateChanged != null) {
                _scheduler.Add(ReadFaultRegisters, TimeSpan.FromSeconds(5));
            }

            _scheduler.Add(ReadChargePointStatus, TimeSpan.FromSeconds(1));
        }

        protected override void StartPolling() {
            Logger.Debug("Start polling");
            _scheduler.Start();
        }

        /// <summary>
        /// The null-conditional lets this run even when no scheduler is set.
        /// </summary>
        protected override void StopPolling() {
            Logger.Debug("Stop polling");
            _scheduler?.Stop();
        }

        /// <summary>
        /// The scheduler and the Modbus master are released here only when this instance created
        /// the scheduler itself; the base class is disposed in every case.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing && _schedulerOwner) {
                _scheduler?.Dispose();

                modbusMaster?.Dispose();
                modbusMaster = null;
            }

            base.Dispose(disposing);
        }

        #endregion

        #region ErrorHandling

        /// <summary>
        /// Bit 15 separates read errors from write errors on the same register. For example, a read
        /// failure on 770 is reported as id 33538 (770 | 32768), while a write to 1025 keeps id
        /// 1025.
        /// </summary>
        private void SetError(ChargePointErrors error, ushort id, ModbusDirection direction) {
            const ushort readErrorMask = 1 << 15;
            if (direction == ModbusDirection.Reading) {
                id |= readErrorMask;
            }

            base.SetError(error, id);
        }

        #endregion

        #region ModbusUtils

        /// <summary>
        /// A null buffer or one of the wrong length is thrown inside the try block, so it takes the
        /// same callback path as a transport error. On success the read error for this register is
        /// cleared, and on failure the result is null.
        /// </summary>
        private ushort[] ReadHoldingRegisters(ushort register, ushort len, OnReadException onReadExceptionCallback) {
            try {
                var buffer = modbusMaster.ReadHoldingRegisters((byte) ClientId, register, len);
                if (buffer == null || buffer.Length != len) {
                    throw new Exceptions.InvalidResponseLengthException(len, (uint?) buffer?.Length);
                }

                SetError(ChargePointErrors.NoChargePointError, register, ModbusDirection.Reading);
                return buffer;
            }
            catch (Exception ex) {
                onReadExceptionCallback(register, ex);
                return null;
            }
        }

        /// <summary>
        /// InvalidOperationException, TimeoutException and most IOExceptions count as a lost
        /// connection and trigger ConnectionErrorOccurred. An IOException whose message contains
        /// "Unexpected byte count", and any other exception type, only sets a communication fault
        /// with the read bit for that register.
        /// </summary>
        private void HandleReadException(ushort register, Exception ex) {
            if (ex is InvalidOperationException || ex is TimeoutException || (ex is IOException && !ex.Message.Contains("Unexpected byte count"))) {
                Logger.Error($"Connection problem during read register {register}: {ex.Message}");
                ConnectionErrorOccurred();
            }
            else {
                Logger.Error($"Can't read register {register}: {ex.Message}");
                SetError(ChargePointErrors.ChargePointCommunicationFault, register, ModbusDirection.Reading);
            }
        }

        /// <summary>
        /// Works like ReadHoldingRegisters but on input registers; a length mismatch also goes
        /// through the callback, and the caller gets null.
        /// </summary>
        private ushort[] ReadInputRegisters(ushort register, ushort len, OnReadException onReadExceptionCallback) {
            try {
                var buffer = modbusMaster.ReadInputRegisters((byte) ClientId, register, len);
                if (buffer == null || buffer.Length != len) {
                    throw new Exceptions.InvalidResponseLengthException(len, (uint?) buffer?.Length);
                }

                SetError(ChargePointErrors.NoChargePointError, register, ModbusDirection.Reading);
                return buffer;
            }
            catch (Exception ex) {
                onReadExceptionCallback(register, ex);
                return null;
            }
        }

        /// <summary>
        /// Reads two registers as one 32-bit value with the low word first. For example, buffer =
        /// {0x1234, 0x0002} gives 2 &lt;&lt; 16 | 4660 = 135732.
        /// </summary>
        private uint? ReadInputRegisters(ushort register, OnReadException onReadExceptionCallback) {
            var buffer = ReadInputRegisters(register, 2, onReadExceptionCallback);
            if (buffer == null) {
                return null;
            }

            return (uint) buffer[1] << 16 | buffer[0];
        }

        /// <summary>
        /// Always requests a single input. A wrong-length reply is handled here by logging and
        /// setting a communication fault, not passed to the callback; exceptions do go to the
        /// callback.
        /// </summary>
        private bool? ReadDiscreteInputRegisters(ushort register, OnReadException onReadExceptionCallback, ushort len = 1) {
            try {
                bool[] buffer = modbusMaster.ReadInputs((byte) ClientId, register, (ushort) 1);
                if (buffer == null || buffer.Length != len) {
                    Logger.Error($"Can't read discrete input register {register}: Wrong message length received for {register}, got {buffer?.Length} but expected {len}");
                    SetError(ChargePointErrors.ChargePointCommunicationFault, register, ModbusDirection.Reading);
                    return null;
                }

                SetError(ChargePointErrors.NoChargePointError, register, ModbusDirection.Reading);
                return buffer[0];
            }
            catch (Exception ex) {
                onReadExceptionCallback(register, ex);
                return null;
            }
        }

        /// <summary>
        /// A write is refused with false while not Connected, without touching the error state.
        /// Success clears the write error for the register.
        /// </summary>
        private bool WriteRegister(ushort register, ushort value) {
            if (!Connected) {
                Logger.Error($"Ignoring write to register {register}, because we are not connected.");
                return false;
            }

            try {
                modbusMaster.WriteSingleRegister((byte) ClientId, register, value);
            }
            catch (Exception e) {
                // Unlike reads, every IOException counts as a connection problem here, whatever
                // its message.
                if (e is InvalidOperationException || e is TimeoutException || e is IOException) {
                    Logger.Error($"Connection problem during write register {register}");
                    ConnectionErrorOccurred();
                }
                else {
                    Logger.Error($"Can't write register {register}: {e}");
                    SetError(ChargePointErrors.ChargePointCommunicationFault, register, ModbusDirection.Writing);
                }

                return false;
            }

            SetError(ChargePointErrors.NoChargePointError, register, ModbusDirection.Writing);
            return true;
        }

        #endregion

        #region Polling-Callbacks

        /// <summary>
        /// Holding register 1024 gives the setpoint in whole amperes.
        /// </summary>
        private void ReadChargingCurrentSetpoint() {
            var result = ReadHoldingRegisters(REGISTER_CHARGING_CURRENT, 1, HandleReadException);
            if (result != null) {
                var setpointAmpere = result[0];
                var current = new CurrentValue(setpointAmpere, CurrentUnit.Ampere);
                var currentLimited = current;

                // A zero setpoint is never pushed into limits. Any other value that PushIntoLimits
                // changes is written back to the device immediately.
                if (setpointAmpere != 0) {
                    if (LoadCurrentLimits.PushIntoLimits(ref currentLimited)) {
                        Logger.Info($"Enforcing CurrentSetpoint to ETS ChargeCurrent limit {currentLimited}.");
                        SetChargingCurrentSetpoint(currentLimited);
                    }
                }

                // The phase detector and the event both get the value as read, not the limited
                // one; the written correction shows up on the next 5 s poll.
                _phaseDetector.NewCurrentSetpoint(current);

                OnChargingCurrentSetpointChanged(new ChargingCurrentEventArgs(current));
            }
        }

        /// <summary>
        /// Reads the same two registers as the availability check and publishes the 32-bit value as
        /// a decimal string, e.g. 135732 becomes "135732". The event fires after every successful
        /// read, not only when the value changes.
        /// </summary>
        private void ReadSerialNumber() {
            ushort serialNumberMsb = 779;
            var deviceSerial = ReadInputRegisters(serialNumberMsb, HandleReadException);
            if (deviceSerial == null) return;

            var newDeviceSerial = $"{deviceSerial}";
            OnSerialNumberChanged(new SerialNumberEventArgs(newDeviceSerial));
        }

        /// <summary>
        /// Discrete input 525 sets the flag that makes SwitchOperationState refuse commands. A
        /// failed read keeps the previous value, which starts as false.
        /// </summary>
        private void ReadAutostartChargingState() {
            var autoStartState = ReadDiscreteInputRegisters(525, HandleReadException);
            if (autoStartState != null) {
                _autoStartChargingEnabled = (bool) autoStartState;
            }
        }

        /// <summary>
        /// Registers 783–784 hold the total power in watts. That power yields the summed current;
        /// the phase detector then gets this current, and the sum is divided by the detected phase
        /// count to give the per-phase value.
        /// </summary>
        private void ReadChargingPowerSum() {
            var power = ReadInputRegisters((ushort) 783, HandleReadException);
            if (power == null) {
                return;
            }

            var powerValue = new PowerValue(power.Value, PowerUnit.Watt);
            OnChargingPowerSumChanged(new ChargingPowerEventArgs(powerValue));
            var current = new CurrentValue(powerValue);
            OnChargingCurrentSumChanged(new ChargingCurrentEventArgs(current));
            _phaseDetector.Detect(current);
            // For example, a 48 A sum with Phases equal to 3 gives 16 A for the highest-phase
            // event and for completion monitoring.
            var currentMax = current / (int) _phaseDetector.Phases;
            OnChargingCurrentHighestPhaseValueChanged(new ChargingCurrentEventArgs(currentMax));

            ForwardChargingCurrentToChargingCompletedMonitoring(currentMax);
        }

        /// <summary>
        /// Registers 781–782 hold the energy of the last charge in watt-hours, published on every
        /// successful read.
        /// </summary>
        private void ReadChargedEnergyCurrent() {
            const ushort ENERGY_CONSUMPTION_LAST_CHARGE = 781;
            var energyConsumptionLast = ReadInputRegisters(ENERGY_CONSUMPTION_LAST_CHARGE, HandleReadException);
            if (energyConsumptionLast != null) {
                var energy = new EnergyValue(energyConsumptionLast.Value, EnergyUnit.WattHour);
                OnEnergyConsumptionLastChargeChanged(new EnergyConsumptionEventArgs(energy));
            }
        }

        /// <summary>
        /// Register 768 holds the temperature as one signed 16-bit word in degrees Celsius.
        /// </summary>
        private void ReadInternalTemperature() {
            var temperature = ReadInputRegisters((ushort) 768, (ushort) 1, HandleReadException);
            if (temperature == null) return;

            TemperatureValue value;
            try {
                // The short cast reads the word as signed, e.g. 0xFFF6 (65526) becomes -10 °C.
                value = new TemperatureValue((short) temperature[0], TemperatureUnit.DegCelsius);
            }
            catch (Exception ex) {
                Logger.Error($"Error while converting temperature value. ex: {ex.Message}");
                return;
            }

            // Values outside -55 to 125 °C are published as NaN, and the warning check is skipped
            // for that poll.
            if (value.AsDegCelsius < -55 || value.AsDegCelsius > 125) {
                Logger.Error($"Internal Temperature is not in specification range (x >= -55, x <= 125), got: {value}");
                OnInternalTemperatureChanged(new TemperatureEventArgs(new TemperatureValue(Double.NaN, TemperatureUnit.DegCelsius)));
                return;
            }

            OnInternalTemperatureChanged(new TemperatureEventArgs(value));


            // Acts as hysteresis: at or above Max the warning turns on, below Min it turns off,
            // and between the two no warning event is raised, so subscribers keep the last state.
            if (value >= _temperatureLimits?.Max) {
                OnTemperatureWarningChanged(new TemperatureWarningEventArgs(TemperatureWarning.On));
            }
            else if (value < _temperatureLimits?.Min) {
                OnTemperatureWarningChanged(new TemperatureWarningEventArgs(TemperatureWarning.Off));
            }
        }

        /// <summary>
        /// Register 772 holds one raw fault word. It goes into the first FaultState field with the
        /// other three set to 0, and any non-zero word marks an internal error.
        /// </summary>
        private void ReadFaultRegisters() {
            var faultState = ReadInputRegisters((ushort) 772, (ushort) 1, HandleReadException);
            if (faultState == null) return;

            var newFaultState = new FaultState(faultState[0], 0, 0, 0);
            OnFaultStateChanged(new FaultStateEventArgs(newFaultState));

            SetInternalError(faultState[0] == 0 ? InternalChargePointErrorState.NoError : InternalChargePointErrorState.Error);
        }

        #endregion

        /// <summary>
        /// Maps the raw values 0–6 to AmtronState. Any other value is logged at debug level and
        /// yields null, which makes ReadChargePointStatus skip the whole poll.
        /// </summary>
        private AmtronState? ParseAmtronState(int amtronState) {
            switch (amtronState) {
                case 0:
                    return AmtronState.Idle;
                case 1:
                    return AmtronState.StandbyAuthorize;
                case 2:
                    return AmtronState.StandbyConnect;
                case 3:
                    return AmtronState.Charging;
                case 4:
                    return AmtronState.Pause;
                case 5:
                    return AmtronState.Terminated;
                case 6:
                    return AmtronState.Error;
                default:
                    Logger.Debug($"Unknown or illegal Amtron-State: {amtronState}");
                    return null;
            }
        }

        /// <summary>
        /// Reads register 773 and decodes it; a failed read returns null just like an unknown
        /// value.
        /// </summary>
        private AmtronState? ReadAmtronState() {
            var buffer = ReadInputRegisters((ushort) 773, (ushort) 1, HandleReadException);
            if (buffer == null) return null;

            var amtronState = buffer[0];
            return ParseAmtronState(amtronState);
        }

        public enum AmtronState {
            Idle,
            StandbyAuthorize,
            StandbyConnect,
            Charging,
            Pause,
            Terminated,
            Error
        }

        /// <summary>
        /// Values are cast straight from register 770, so Il = 0 through D2 = 8. A raw value above
        /// 8 becomes an unnamed enum value rather than an error.
        /// </summary>
        public enum ChargepointState {
            Il,
            A1,
            A2,
            B1,
            B2,
            C1,
            C2,
            D1,
            D2
        }

        /// <summary>
        /// Idle and Terminated mean no car. The standby, charging and pause states mean a car is
        /// connected, and Error gives null (unknown).
        /// </summary>
        private CarConnection? AmtronStateToCarConnection(AmtronState state) {
            switch (state) {
                case AmtronState.Idle:
                case AmtronState.Terminated:
                    return CarConnection.Disconnected;
                case AmtronState.StandbyAuthorize:
                case AmtronState.StandbyConnect:
                case AmtronState.Charging:
                case AmtronState.Pause:
                    return CarConnection.Connected;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Each step needs both status registers; a failed read of either one ends the poll without
        /// raising any event.
        /// </summary>
        private void ReadChargePointStatus() {
            var buffer = ReadInputRegisters((ushort) 770, (ushort) 1, HandleReadException);

            if (buffer == null) return;

            var state = (ChargepointState) buffer[0];

            var maybePhysicalConnection = ReadAmtronState();
            if (maybePhysicalConnection == null) return;

            // StandbyConnect together with state A1 or A2 is reported as Disconnected; every other
            // combination goes through AmtronStateToCarConnection.
            var physicalConnection = maybePhysicalConnection == AmtronState.StandbyConnect && (state == ChargepointState.A1 || state == ChargepointState.A2)
                ? CarConnection.Disconnected
                : AmtronStateToCarConnection(maybePhysicalConnection.Value);

            if (physicalConnection != null) {
                OnCarConnectionChanged(new CarConnectionEventArgs(physicalConnection.Value));

                // Clearing _alreadyStarted on disconnect lets the next car be started with
                // SwitchOperationState.
                if (physicalConnection == CarConnection.Disconnected) {
                    _alreadyStarted = false;
                }
            }

            // An unknown or disconnected car resets the phase detector, so phase detection starts
            // over for the next session.
            if (physicalConnection == null || physicalConnection.Equals(CarConnection.Disconnected)) {
                _phaseDetector.Reset();
            }

            // The status comes from both raw registers through the evaluator class; chargingState
            // below is derived from it.
            var operationStatus = ChargePointMennekes_XtraPremium_ChargePointStateEvaluator.ParseChargePointStatus(state, maybePhysicalConnection.Value);

            // This relies on the declaration order of ChargePointStatus: everything from
            // Charging up to, but not including, Error counts as charging. Reordering
            // that enum changes this test.
            var chargingState = operationStatus >= ChargePointStatus.Charging && operationStatus < ChargePointStatus.Error;
            // Terminated also counts as started, so a finished session cannot be restarted until
            // disconnect or ManualStartupRequired clears the flag.
            if (chargingState || maybePhysicalConnection == AmtronState.Terminated) {
                _alreadyStarted = true;
            }

            if (operationStatus == ChargePointStatus.ManualStartupRequired) {
                _alreadyStarted = false;
            }

            if (Interruption == InterruptionState.Interrupted && chargingState) {
                // Ignore pause state while InterruptionState.Interrupted is active.
                // This should only happen if connection enstablishes in charge state.
                Logger.Info("Resetting Pause state because interruption is active");
                // The write result is ignored here; the same check runs again on the next 1 s
                // poll.
                WriteInterruptionToChargepoint(Interruption);
            }

            // These three events fire on every successful poll, whether or not anything changed.
            OnInterruptionStateChanged(new InterruptionStateEventArgs(Interruption));
            OnStatusChanged(new StatusEventArgs(operationStatus));
            OnChargingStateChanged(new OperatingStateEventArgs(chargingState ? OperatingState.Started : OperatingState.Stopped));

            // The completion monitor is told only about changes: the first poll always counts as a
            // change because _lastCarConnection starts as null.
            var shouldNotifyChargingCompletedMonitoring = !_lastCarConnection.HasValue || _lastCarConnection != physicalConnection;
            _lastCarConnection = physicalConnection;
            if (shouldNotifyChargingCompletedMonitoring) {
                ForwardCarConnectionToChargingCompletedMonitoring(physicalConnection.GetValueOrDefault());
            }
        }

        /// <summary>
        /// Writes 4 (start) or 3 (stop) to register 1025, which is the same register that
        /// interruption uses. Commands are refused with a NotSupported error while autostart is
        /// enabled, and Started is also refused once _alreadyStarted is set.
        /// </summary>
        public override void SwitchOperationState(OperatingState state) {
            if (_autoStartChargingEnabled) {
                Logger.Info("Abort switching operation state - auto start charging isn't disabled");
                SetError(ChargePointErrors.NotSupported, (ushort) 1025, ModbusDirection.Writing);
                return;
            }

            // Don't send started after any impersonated action, as described in #16277.
            if (state == OperatingState.Started && _alreadyStarted) {
                Logger.Info("Abort switching operation state - Started already sent");
                SetError(ChargePointErrors.NotSupported, (ushort) 1025, ModbusDirection.Writing);
                return;
            }

            Logger.Info("Switch operating state to: " + (state == OperatingState.Started ? "started" : "stopped"));

            if (!WriteRegister((ushort) 1025, (ushort) (state == OperatingState.Started ? 4 : 3))) {
                Logger.Error("Can't set operation state");
            }

            // The flag is set after the write attempt for either state, whether or not the write
            // succeeded, so a later Started request is refused until polling clears it.
            _alreadyStarted = true;
        }

        /// <summary>
        /// Interruption is updated only after a successful write; ReadChargePointStatus then
        /// publishes it every second.
        /// </summary>
        public override void SwitchInterruptionState(InterruptionState state) {
            var interrupt = state == InterruptionState.Interrupted;
            Logger.Info("Setting chargepoint to " + (interrupt ? "interrupted" : "not interrupted"));

            if (WriteInterruptionToChargepoint(state)) {
                Interruption = state;
            }
        }

        /// <summary>
        /// Writes 1 for Interrupted and 2 for not interrupted to register 1025.
        /// </summary>
        private bool WriteInterruptionToChargepoint(InterruptionState interruptionState) {
            ushort val = (ushort) (interruptionState == InterruptionState.Interrupted ? 1 : 2);

            if (!WriteRegister((ushort) 1025, val)) {
                Logger.Error("Can't set interruption state");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Accepted values are 0 A or 6–32 A; for example 5 A or 33 A is rejected with a
        /// ValueOutOfRange error on register 1024 and nothing is written.
        /// </summary>
        public override void SetChargingCurrentSetpoint(CurrentValue setpoint) {
            if (setpoint.AsAmpere < 0 || setpoint.AsAmpere > 32 || (setpoint.AsAmpere < 6 && setpoint.AsAmpere > 0)) {
                Logger.Error("ChargingCurrent out of range (<0 or >32 or (<6 and >0)): " + setpoint.ToAmpereString());
                SetError(ChargePointErrors.ValueOutOfRange, REGISTER_CHARGING_CURRENT, ModbusDirection.Writing);
                return;
            }

            Logger.Info("Set new ChargingCurrent to " + setpoint.ToAmpereString());

            if (!WriteRegister(REGISTER_CHARGING_CURRENT, (ushort) (setpoint.AsAmpere))) {
                Logger.Error("Can't set ChargingCurrent");
            }
        }

        #region Events

        /// <summary>
        /// Each override is tested for null in SetupPolling, so subscribing before polling is set
        /// up decides which registers get polled.
        /// </summary>
        public override event EventHandler<FaultStateEventArgs> FaultStateChanged;

        public override event EventHandler<StatusEventArgs> StatusChanged;

        public override event EventHandler<CarConnectionEventArgs> CarConnectionChanged;

        public override event EventHandler<OperatingStateEventArgs> ChargingStateChanged;

        public override event EventHandler<InterruptionStateEventArgs> InterruptionStateChanged;

        public override event EventHandler<ChargingCurrentEventArgs> ChargingCurrentSetpointChanged;

        public override event EventHandler<ChargingCurrentEventArgs> ChargingCurrentSumChanged;

        public override event EventHandler<ChargingCurrentEventArgs> ChargingCurrentHighestPhaseValueChanged;

        public override event EventHandler<ChargingPowerEventArgs> ChargingPowerSumChanged;

        public override event EventHandler<EnergyConsumptionEventArgs> EnergyConsumptionLastChargeChanged;

        public override event EventHandler<SerialNumberEventArgs> SerialNumberChanged;

        public override event EventHandler<TemperatureEventArgs> InternalTemperatureChanged;

        public override event EventHandler<TemperatureWarningEventArgs> TemperatureWarningChanged;

        /// <summary>
        /// Each raiser invokes its event through the null-conditional, so an event with no
        /// subscribers is skipped silently.
        /// </summary>
        private void OnFaultStateChanged(FaultStateEventArgs e) {
            FaultStateChanged?.Invoke(this, e);
        }

        private void OnStatusChanged(StatusEventArgs e) {
            StatusChanged?.Invoke(this, e);
        }

        private void OnCarConnectionChanged(CarConnectionEventArgs e) {
            CarConnectionChanged?.Invoke(this, e);
        }

        private void OnChargingStateChanged(OperatingStateEventArgs e) {
            ChargingStateChanged?.Invoke(this, e);
        }

        private void OnInterruptionStateChanged(InterruptionStateEventArgs e) {
            InterruptionStateChanged?.Invoke(this, e);
        }

        private void OnChargingCurrentSetpointChanged(ChargingCurrentEventArgs e) {
            ChargingCurrentSetpointChanged?.Invoke(this, e);
        }

        private void OnChargingCurrentSumChanged(ChargingCurrentEventArgs e) {
            ChargingCurrentSumChanged?.Invoke(this, e);
        }

        private void OnChargingCurrentHighestPhaseValueChanged(ChargingCurrentEventArgs e) {
            ChargingCurrentHighestPhaseValueChanged?.Invoke(this, e);
        }

        private void OnChargingPowerSumChanged(ChargingPowerEventArgs e) {
            ChargingPowerSumChanged?.Invoke(this, e);
        }

        private void OnEnergyConsumptionLastChargeChanged(EnergyConsumptionEventArgs e) {
            EnergyConsumptionLastChargeChanged?.Invoke(this, e);
        }

        private void OnSerialNumberChanged(SerialNumberEventArgs e) {
            SerialNumberChanged?.Invoke(this, e);
        }

        private void OnInternalTemperatureChanged(TemperatureEventArgs e) {
            InternalTemperatureChanged?.Invoke(this, e);
        }

        private void OnTemperatureWarningChanged(TemperatureWarningEventArgs e) {
            TemperatureWarningChanged?.Invoke(this, e);
        }

        #endregion

        #region fields

        #region config Files

        #region IP Config

        /// <summary>
        /// Read only in ReInitModbusConnection, for the address and port of each new Modbus master.
        /// </summary>
        private readonly IPConfig _ipConfig;

        #endregion

        #region Temperature Limits

        /// <summary>
        /// Accessed only with the null-conditional in ReadInternalTemperature.
        /// </summary>
        private readonly TemperatureWarningLimits _temperatureLimits;

        #endregion

        #endregion

        #region Polling Scheduler

        private readonly IScheduler _scheduler;
        /// <summary>
        /// True only for the two constructors that create their own Scheduler; Dispose disposes the
        /// scheduler and modbusMaster only when it is set.
        /// </summary>
        private readonly bool _schedulerOwner;

        #endregion

        #region LastCarConnection

        /// <summary>
        /// Last car connection forwarded to completion monitoring; null until the first successful
        /// status poll.
        /// </summary>
        private CarConnection? _lastCarConnection = null;

        #endregion

        #region ChargingPhasesDetector

        /// <summary>
        /// Both values are passed to every MennekesXtraChargingPhasesDetector built in the
        /// constructors.
        /// </summary>
        private static readonly uint PHASEDETECTOR_DELAY = 4;
        private static readonly uint PHASEDETECTOR_KARENZ = 5;

        private readonly MennekesXtraChargingPhasesDetector _phaseDetector;
        /// <summary>
        /// Set by charging, Terminated or SwitchOperationState; cleared by disconnect or
        /// ManualStartupRequired. While it is set, SwitchOperationState refuses Started.
        /// </summary>
        private bool _alreadyStarted = false;
        /// <summary>
        /// Mirrors discrete input 525 as of the last successful 60 s poll.
        /// </summary>
        private bool _autoStartChargingEnabled = false;

        #endregion

        #endregion

        /// <summary>
        /// Holding register used both for reading the setpoint and for writing new setpoints.
        /// </summary>
        private readonly ushort REGISTER_CHARGING_CURRENT = 1024;

        /// <summary>
        /// Selects whether SetError sets bit 15 in the reported register id.
        /// </summary>
        private enum ModbusDirection {
            Reading,
            Writing
        }
    }
}
