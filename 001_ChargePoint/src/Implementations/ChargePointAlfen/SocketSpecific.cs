/*
 * Drives one socket, addressed by a client byte, through a shared register provider. Scheduled
 * polls read the status, setpoint, valid-time, phase current, power and energy registers and turn
 * them into events, while setpoint and interruption requests are written back as a float current.
 * An interruption writes 0 A but keeps the wanted value in _chargeCurrentSetpoint for resumption,
 * and _lastChargingCurrentRegisterValue tracks what was last written so the valid-time poll can
 * rewrite it in time; these and the interruption state are handled under _lastChargingCurrentLock.
 * Handlers must be attached before PrepareBeforeConnection, which schedules only the polls whose
 * events have subscribers or that feed the optional completed-monitoring.
 */
using System;
using System.Linq;
using System.Text;
using log4net;
using Schedulers;
using UnitValues;
using ChargePoint.Interfaces;
using ChargePoint.Exceptions;
using ChargePoint.Events;
using Modbus.Data;
using System.Collections.Generic;
using ErrorHandler;

namespace ChargePoint.Implementations.ChargePointAlfen
{
    public class SocketSpecific : IChargePointAlfenSocket, IDisposable
    {
        private ILog _logger;
        private IMultiChargePointRegisterProvider _multiChargePointRegisterProvider;


        /// <summary>
        /// This is the current actually set on the charge point and maintained by it
        /// </summary>
        private CurrentValue _chargeCurrentSetpoint;

        /// <summary>
        /// This is the last current value written to the charging current register
        /// </summary>
        private CurrentValue _lastChargingCurrentRegisterValue;
        /// <summary>
        /// Guards the setpoint fields, the interruption state and the register writes; a C# lock is
        /// re-entrant per thread, so WriteChargingCurrentSetpoint can lock again when called from a
        /// method that already holds it.
        /// </summary>
        private readonly object _lastChargingCurrentLock = new object();

        /// <summary>
        /// Null until the first status poll; lets car connection changes reach the monitoring only
        /// when they differ from the last one seen.
        /// </summary>
        private CarConnection? _lastCarConnectionState = null;

        /// <summary>
        /// Starts as Continued; change it only through the Interruption property so the monitoring
        /// state follows.
        /// </summary>
        private InterruptionState _interruptionState = InterruptionState.Continued;
        private IChargingCompletedMonitoring _chargingCompletedMonitoring;

        public ModbusIndividualAddress ClientId { get; }
        
        /// <summary>
        /// Must be set before a polled setpoint other than 0 A arrives, because
        /// ReadChargingCurrentSetpoint calls PushIntoLimits on it.
        /// </summary>
        public CurrentLimits LoadCurrentLimits { get; set; }

        /// <summary>
        /// Subscribes to the monitoring's completion event so it can be re-raised; from here on
        /// this instance owns the monitoring and disposes it in Dispose.
        /// </summary>
        public SocketSpecific(IMultiChargePointRegisterProvider multiChargePointRegisterProvider, ILog logger, byte clientAddress, IChargingCompletedMonitoring chargingCompletedMonitoring = null)
        {
            _multiChargePointRegisterProvider = multiChargePointRegisterProvider;
            _logger = logger;
            ClientId = new ModbusIndividualAddress(clientAddress);
            _chargingCompletedMonitoring = chargingCompletedMonitoring;
            if (_chargingCompletedMonitoring != null)
            {
                _chargingCompletedMonitoring.ChargingCompletedStateChanged += OnChargingCompletedStateChanged;
            }
        }
        
        /// <summary>
        /// Setting this also makes the completed-monitoring inactive while interrupted and active
        /// otherwise.
        /// </summary>
        private InterruptionState Interruption
        {
            get => _interruptionState;
            set
            {
                _interruptionState = value;
                if (_chargingCompletedMonitoring is null) return;
                var monitoringState = _interruptionState == InterruptionState.Interrupted
                        ? MonitoringOperatingState.Inactive
                        : MonitoringOperatingState.Active;
                _chargingCompletedMonitoring.SetMonitoringState(monitoringState);
            }
        }

        /// <summary>
        /// Pauses charging by writing 0 A, or resumes it by writing the stored setpoint back; the
        /// local state changes only when the write succeeds, and a failed write is only logged.
        /// </summary>
        public void SwitchInterruptionState(InterruptionState state)
        {
            lock (_lastChargingCurrentLock)
            {
                // With no stored setpoint yet, it is read from the device first; if that read
                // fails, the request is dropped so that a resume never lacks a value to restore.
                if (_chargeCurrentSetpoint is null)
                {
                    _chargeCurrentSetpoint = ReadChargingCurrentSetpointValue();
                    if (_chargeCurrentSetpoint is null)
                    {
                        return;
                    }
                }

                if (state.Equals(InterruptionState.Interrupted))
                {
                    if (WriteChargingCurrentSetpoint(new CurrentValue(0 , CurrentUnit.Ampere)))
                    {
                        Interruption = InterruptionState.Interrupted;
                    }
                    else
                    {
                        _logger.Error("Can't enable interruption");
                    }
                }
                else
                {
                    if (WriteChargingCurrentSetpoint(_chargeCurrentSetpoint))
                    {
                        Interruption = InterruptionState.Continued;
                    }
                    else
                    {
                        _logger.Error("Can't disable interruption");
                    }
                }
            }
        }
        
        /// <summary>
        /// Accepts 0 to 32 A inclusive; 40 A, for example, is logged and reported to the provider
        /// as ValueOutOfRange on register 1210, and nothing is stored or written.
        /// </summary>
        public void SetChargingCurrentSetpoint(CurrentValue setpoint)
        {
            const ushort errorRegister = 1210;
            
            var chargingCurrentLimitAmpere = (double)32;
            if ((setpoint.AsAmpere < 0) || (setpoint.AsAmpere > chargingCurrentLimitAmpere))
            {
                _logger.Error("ChargingCurrent out of range (<0 or >"+chargingCurrentLimitAmpere+"): " + setpoint.ToAmpereString());
                _multiChargePointRegisterProvider.HandleClientChargerError((byte)ClientId, ChargePointErrors.ValueOutOfRange, errorRegister);
                return;
            }
            lock (_lastChargingCurrentLock)
            {
                _logger.Info("Set new ChargingCurrent to "+setpoint.ToAmpereString());
                _chargeCurrentSetpoint = setpoint;

                // While interrupted, the value is only remembered; SwitchInterruptionState with
                // Continued writes it later.
                if (Interruption == InterruptionState.Interrupted)
                {
                    _logger.Info("ChargePoint is currently interrupted, new ChargingCurrent is deferred.");
                    return;
                }

                WriteChargingCurrentSetpoint(setpoint);
            }
        }

        /// <summary>
        /// Encodes the current as a 32-bit float in two registers, high word first, and writes them
        /// to register 1210; it returns false on failure and then leaves
        /// _lastChargingCurrentRegisterValue unchanged.
        /// </summary>
        private bool WriteChargingCurrentSetpoint(CurrentValue setpoint)
        {
            const ushort errorRegister = 1210;

            var bytes = BitConverter.GetBytes((float)setpoint.AsAmpere);
            if (bytes.Length != 4)
            {
                _logger.Error($"ChargingCurrent out of expected size of 4: {bytes.Length}");
                _multiChargePointRegisterProvider.HandleClientChargerError((byte)ClientId, ChargePointErrors.ValueOutOfRange, errorRegister);
                return false;
            }
            lock (_lastChargingCurrentLock)
            {
                 // On a little-endian host this is the inverse of Helper.FromRegistryValueToFloat:
                 // 10 A gives float bytes 00 00 20 41, so the registers are 0x4120 and then
                 // 0x0000.
                 var registerValues = new ushort[]
                {
                    (ushort)(bytes[3] << 8 | bytes[2]),
                    (ushort)(bytes[1] << 8 | bytes[0])
                };
                  if (!_multiChargePointRegisterProvider.WriteMultipleRegisters((byte) ClientId, errorRegister, registerValues))
                {
                    _logger.Error("Can't set ChargingCurrent");
                    return false;
                }
                // Recorded only after a successful write, so the valid-time poll refreshes what
                // the device actually holds.
                _lastChargingCurrentRegisterValue = setpoint;
            }
            return true;
        }

        /// <summary>
        /// Subscribing throws NotSupportedException, so callers must not attach handlers; the same
        /// holds for the three per-phase energy events below.
        /// </summary>
        public event EventHandler<FaultStateEventArgs> FaultStateChanged
        {
            add => throw new NotSupportedException();
            remove => throw new NotSupportedException();
        }

        public event EventHandler<StatusEventArgs> StatusChanged;
        public event EventHandler<CarConnectionEventArgs> CarConnectionChanged;
        public event EventHandler<OperatingStateEventArgs> ChargingStateChanged;
        public event EventHandler<ChargingCompletedStateEventArgs> ChargingCompletedStateChanged;
        public event EventHandler<InterruptionStateEventArgs> InterruptionStateChanged;
        public event EventHandler<ChargingCurrentEventArgs> ChargingCurrentSetpointChanged;
        public event EventHandler<ChargingCurrentEventArgs> ChargingCurrentSumChanged;
        public event EventHandler<ChargingCurrentEventArgs> ChargingCurrentHighestPhaseValueChanged;
        public event EventHandler<ChargingCurrentEventArgs> ChargingCurrentL1Changed;
        public event EventHandler<ChargingCurrentEventArgs> ChargingCurrentL2Changed;
        public event EventHandler<ChargingCurrentEventArgs> ChargingCurrentL3Changed;
        public event EventHandler<ChargingPowerEventArgs> ChargingPowerSumChanged;
        public event EventHandler<ChargingPowerEventArgs> ChargingPowerL1Changed;
        public event EventHandler<ChargingPowerEventArgs> ChargingPowerL2Changed;
        public event EventHandler<ChargingPowerEventArgs> ChargingPowerL3Changed;
        public event EventHandler<ChargingEnergyEventArgs> ChargingEnergySumChanged;

        public event EventHandler<ChargingEnergyEventArgs> ChargingEnergyL1Changed
        {
            add => throw new NotSupportedException();
            remove => throw new NotSupportedException();
        }

        public event EventHandler<ChargingEnergyEventArgs> ChargingEnergyL2Changed
        {
            add => throw new NotSupportedException();
            remove => throw new NotSupportedException();
        }

        public event EventHandler<ChargingEnergyEventArgs> ChargingEnergyL3Changed
        {
            add => throw new NotSupportedException();
            remove => throw new NotSupportedException();
        }

        /// <summary>
        /// Registers the polling jobs: the setpoint and valid-time polls every 5 s in every case,
        /// and the others depending on attached handlers or the monitoring. Handlers attached after
        /// this call do not get their polls added.
        /// </summary>
        public void PrepareBeforeConnection(IScheduler scheduler)
        {
            scheduler.Add(ReadChargingCurrentSetpoint, TimeSpan.FromSeconds(5));
            // Status is polled every second when any event derived from it has a handler, or when
            // the monitoring needs car connection updates.
            if ((StatusChanged != null) || (ChargingStateChanged != null) || (CarConnectionChanged != null) ||
                (InterruptionStateChanged != null) || IsChargingCompletedMonitoringAvailable)
            {
                scheduler.Add(ReadChargePointStatus, TimeSpan.FromSeconds(1));
            }

            // Currents and power share one poll, and the monitoring needs the highest phase
            // current even when no handler is attached.
            if ((ChargingCurrentSumChanged != null) || (ChargingCurrentHighestPhaseValueChanged != null) ||
                (ChargingCurrentL1Changed != null) || (ChargingCurrentL2Changed != null) ||
                (ChargingCurrentL3Changed != null) || (ChargingPowerSumChanged != null) ||
                (ChargingPowerL1Changed != null) || (ChargingPowerL2Changed != null) || (ChargingPowerL3Changed != null) || IsChargingCompletedMonitoringAvailable)
            {
                scheduler.Add(ReadCurrentRegisters, TimeSpan.FromSeconds(5));
            }
            if (ChargingEnergySumChanged != null)
            {
                scheduler.Add(ReadEnergySumRegisters, TimeSpan.FromSeconds(5));
            }
            
            scheduler.Add(ReadCurrentSetpointValidTime, TimeSpan.FromSeconds(5));
            // Monitoring becomes active once polling is set up; the Interruption setter switches
            // it off and on again as interruptions come and go.
            _chargingCompletedMonitoring?.SetMonitoringState(MonitoringOperatingState.Active);
        }

        /// <summary>
        /// Throws ChargePointNotIdentifiableException when the setpoint register cannot be read,
        /// and otherwise writes the value it read back unchanged.
        /// </summary>
        public void CheckChargePointAvailability()
        {
            var value = ReadChargingCurrentSetpointValue();
            if (value is null)
            {
                throw new ChargePointNotIdentifiableException("Charge point not identifiable");
            }
            // This write also fills _lastChargingCurrentRegisterValue, which
            // ReadCurrentSetpointValidTime needs before it does anything.
            WriteChargingCurrentSetpoint(value);
        }

        /// <summary>
        /// This function should extend the valid time of the set current to ETS
        /// The register however is read-only
        /// A rewrite of the set current register would do this as well and more or less transparently
        /// but is error-prone as well since the client-specific write-protection on attribute 3018.0 (see MN003801_Modbus-ICD_Bladed_V4_6.pdf)
        /// is currently not operating as one would expect when reading (does not show a permanently set bit0 there)
        /// and anyway the system is targeted at the use of ETS rather being applicable to e.g. an ECU-E and this relies on the use of ETS. Period.
        /// </summary>
        private void ReadCurrentSetpointValidTime()
        {
            lock (_lastChargingCurrentLock)
            {
                // Nothing has been written yet, so there is no setpoint to keep alive.
                if (_lastChargingCurrentRegisterValue is null)
                {
                    return;
                }

                var value = _multiChargePointRegisterProvider.ReadHoldingRegisters((byte) ClientId, 1208, 2,
                    _multiChargePointRegisterProvider.HandleClientReadException);
                if (value is null)
                {
                    _logger.Error("Can't read charging current valid time");
                    return;
                }

                // Joins the two registers, high word first, into an unsigned 32-bit count;
                // registers 0 and 7 give 7, which is within the threshold and triggers a rewrite.
                var data = new byte[4];
                Buffer.BlockCopy(BitConverter.GetBytes(value[1]), 0, data, 0, 2);
                Buffer.BlockCopy(BitConverter.GetBytes(value[0]), 0, data, 2, 2);
                var time = BitConverter.ToUInt32(data, 0);

                // 10 seconds is the default interval of ETS CurrentConsumptionProfileJob
                if (time <= 10)
                {
                    // This will extend the validity of the current current setpoint if ETS expects raised values larger than ChargePointAlfen default
                    WriteChargingCurrentSetpoint(_lastChargingCurrentRegisterValue);
                }
            }
        }

        /// <summary>
        /// Reads the two setpoint registers at 1206 as a float in amperes; returns null when the
        /// provider returns null, and a NaN current when it returns a length other than two.
        /// </summary>
        private CurrentValue ReadChargingCurrentSetpointValue()
        {
            var value = _multiChargePointRegisterProvider.ReadHoldingRegisters((byte)ClientId, 1206, 2, _multiChargePointRegisterProvider.HandleClientReadException);
            if (value is null)
            {
                _logger.Error("Can't read charging current");
                return null;
            }
            return new CurrentValue(Helper.FromRegistryValueToFloat(value), CurrentUnit.Ampere);
        }

        /// <summary>
        /// Polled every 5 s to reconcile the device setpoint with the local state and report it;
        /// the event is raised after the lock is released, so handlers do not run under it.
        /// </summary>
        private void ReadChargingCurrentSetpoint()
        {
            CurrentValue value = null;
            lock (_lastChargingCurrentLock)
            {
                var state = ReadChargingCurrentSetpointValue();
                if (state is null)
                {
                    return;
                }

                // During an interruption the device should hold 0 A, so a nonzero value is taken
                // as a new wanted setpoint: it is limited, stored for resumption and overwritten
                // with 0 A so the pause holds. The event then reports the stored setpoint, not the
                // 0 A on the device.
                if (Interruption == InterruptionState.Interrupted)
                {
                    if (state.AsAmpere != 0d)
                    {
                        if (LoadCurrentLimits.PushIntoLimits(ref state))
                        {
                            _logger.Info($"Limiting CurrentSetpoint to ETS ChargeCurrent limit {state}.");
                        }
                        _chargeCurrentSetpoint = state;
                        _logger.Info($"Storing '{_chargeCurrentSetpoint}' as new value and set interruption state.");
                        WriteChargingCurrentSetpoint(new CurrentValue(0, CurrentUnit.Ampere));
                    }

                    value = _chargeCurrentSetpoint;
                }
                else
                {
                    // Outside an interruption, a nonzero value outside LoadCurrentLimits is pushed
                    // inside the limits and written back, while 0 A is kept as it is.
                    value = state;

                    if (state.AsAmpere != 0d)
                    {
                        if (LoadCurrentLimits.PushIntoLimits(ref state))
                        {
                            _logger.Info($"Enforcing CurrentSetpoint to ETS ChargeCurrent limit {state}.");
                            WriteChargingCurrentSetpoint(state);
                        }
                    }

                    _chargeCurrentSetpoint = state;
                    // During an interruption the 0 A written above stays the last written value,
                    // so the valid-time refresh keeps the pause.
                    _lastChargingCurrentRegisterValue = state;
                }
            }
            OnChargingCurrentSetpointChanged(new ChargingCurrentEventArgs(value));
        }

        /// <summary>
        /// Maps the first status register to a status and a car connection: a few exact values map
        /// to connected states, any other value is classified by its high byte read as a character,
        /// and the connection stays null where the status implies none.
        /// </summary>
        private static Tuple<ChargePointStatus, CarConnection?> ParseChargePointStatusRegister(ushort state)
        {
            switch (state)
            {
                case 16945:
                case 16946:
                    return new Tuple<ChargePointStatus, CarConnection?>(ChargePointStatus.PluggedIn,
                        CarConnection.Connected);
                case 17201:
                case 17457:
                    return new Tuple<ChargePointStatus, CarConnection?>(ChargePointStatus.Interrupted,
                        CarConnection.Connected);
                case 17202:
                    return new Tuple<ChargePointStatus, CarConnection?>(ChargePointStatus.Charging,
                        CarConnection.Connected);
                case 17458:
                    return new Tuple<ChargePointStatus, CarConnection?>(ChargePointStatus.ChargingAndVentilation,
                        CarConnection.Connected);
                default:
                    // A value with high byte 0x41 ('A'), for example, gives Available and
                    // Disconnected whatever its low byte, and an unrecognised high byte gives
                    // Illegal.
                    switch ((char) ((state & 0xFF00) >> 8))
                    {
                        case 'A': return new Tuple<ChargePointStatus, CarConnection?>(ChargePointStatus.Available, CarConnection.Disconnected);
                        case 'E': return new Tuple<ChargePointStatus, CarConnection?>(ChargePointStatus.NotAvailable, null);
                        case 'F': return new Tuple<ChargePointStatus, CarConnection?>(ChargePointStatus.Error, null);
                        default: return new Tuple<ChargePointStatus, CarConnection?>(ChargePointStatus.Illegal, null);
                    }
            }
        }

        /// <summary>
        /// Polled every second; reads five registers from 1201 but parses only the first. It then
        /// raises the car connection (when known), interruption, status and charging-state events,
        /// and reports the error state to the provider on every poll.
        /// </summary>
        private void ReadChargePointStatus()
        {
            var value = _multiChargePointRegisterProvider.ReadHoldingRegisters((byte)ClientId, 1201, 5, _multiChargePointRegisterProvider.HandleClientReadException);
            if (value is null)
            {
                return;
            }
            var stateFromClient = ParseChargePointStatusRegister(value[0]);
            if (stateFromClient is null)
            {
                return;
            }
            var carConnection = stateFromClient.Item2;
            if (carConnection != null)
            {
                OnCarConnectionChanged(new CarConnectionEventArgs(carConnection.Value));
            }
            // Interruption is reported from the local state, not from the device status.
            OnInterruptionStateChanged(new InterruptionStateEventArgs(Interruption));
            var status = stateFromClient.Item1;
            OnStatusChanged(new StatusEventArgs(status));
            // Relies on the declaration order of ChargePointStatus: statuses from Charging up to,
            // but not including, Interrupted count as Started.
            var chargingState = status >= ChargePointStatus.Charging && status < ChargePointStatus.Interrupted;
            OnChargingStateChanged(new OperatingStateEventArgs(chargingState ? OperatingState.Started : OperatingState.Stopped));

            // Forwards only changes, but while the connection stays unknown the condition holds on
            // every poll, and the monitoring receives default(CarConnection) each time.
            if (!_lastCarConnectionState.HasValue || _lastCarConnectionState != carConnection)
            {
                _lastCarConnectionState = carConnection;
                ForwardCarConnectionToChargingCompletedMonitoring(carConnection.GetValueOrDefault());
            }

            // Only the Error status marks an internal error; every other status, including
            // NotAvailable and Illegal, clears it.
            _multiChargePointRegisterProvider.HandleClientChargerInternalError((byte)ClientId, status== ChargePointStatus.Error?InternalChargePointErrorState.Error:InternalChargePointErrorState.NoError);
        }

        /// <summary>
        /// Polled every 5 s: three float currents from 320 and the power sum from 344. If the
        /// current read fails nothing is raised, even when the power read succeeded.
        /// </summary>
        private void ReadCurrentRegisters()
        {
            var currentRegisters = _multiChargePointRegisterProvider.ReadHoldingRegisters((byte)ClientId, 320, 6, _multiChargePointRegisterProvider.HandleClientReadException);
            var powerSumRegister = _multiChargePointRegisterProvider.ReadHoldingRegisters((byte)ClientId, 344, 2, _multiChargePointRegisterProvider.HandleClientReadException);
            if (currentRegisters is null)
            {
                return;
            }

            var currentValues = new[]
            {
                new CurrentValue(Helper.FromRegistryValueToFloat(new[] { currentRegisters[0], currentRegisters[1] }), CurrentUnit.Ampere),
                new CurrentValue(Helper.FromRegistryValueToFloat(new[] { currentRegisters[2], currentRegisters[3] }), CurrentUnit.Ampere),
                new CurrentValue(Helper.FromRegistryValueToFloat(new[] { currentRegisters[4], currentRegisters[5] }), CurrentUnit.Ampere),
            };

            // Max relies on the ordering of CurrentValue; this highest phase value is also what
            // the monitoring receives.
            var currentMaxValue = currentValues.Max();
            OnChargingCurrentHighestPhaseValueChanged(new ChargingCurrentEventArgs(currentMaxValue));
            OnChargingCurrentL1Changed(new ChargingCurrentEventArgs(currentValues[0]));
            OnChargingCurrentL2Changed(new ChargingCurrentEventArgs(currentValues[1]));
            OnChargingCurrentL3Changed(new ChargingCurrentEventArgs(currentValues[2]));

            // NaN phases are skipped, so the sum covers only the phases that parsed; with none
            // left it is 0 A.
            var currentSumValue = currentValues.Where(currentValue => !currentValue.IsNaN()).Aggregate(new CurrentValue(0, CurrentUnit.Ampere), (current, currentValue) => current + currentValue);
            OnChargingCurrentSumChanged(new ChargingCurrentEventArgs(currentSumValue));
            
            ForwardChargingCurrentToChargingCompletedMonitoring(currentMaxValue);

            if (!(powerSumRegister is null))
            {
                // Do calculation basing on relative currents and not on power itself as long Alfen does not provide the phase related power values.
                var currentShare = Array.ConvertAll(currentValues,
                    current => currentSumValue.AsAmpere == 0d ? 0d : current.AsAmpere / currentSumValue.AsAmpere);

                // But still use locally measured sum power
                var powerSumWatt = Helper.FromRegistryValueToFloat(powerSumRegister);
                var powerSumValue = new PowerValue(powerSumWatt, PowerUnit.Watt);

                // Splits the measured power by each phase's share of the current sum: 10 A, 10 A
                // and 0 A with 4600 W give 2300, 2300 and 0 W. A zero current sum makes every
                // share, and so every phase power, zero.
                var powerValues = Array.ConvertAll(currentShare,
                    share => new PowerValue(powerSumWatt * share, PowerUnit.Watt));

                OnChargingPowerSumChanged(new ChargingPowerEventArgs(powerSumValue));
                OnChargingPowerL1Changed(new ChargingPowerEventArgs(powerValues[0]));
                OnChargingPowerL2Changed(new ChargingPowerEventArgs(powerValues[1]));
                OnChargingPowerL3Changed(new ChargingPowerEventArgs(powerValues[2]));
            }
        }

        /// <summary>
        /// Polled every 5 s only when the energy sum event has a handler; four registers from 374,
        /// most significant first, form a double in watt-hours.
        /// </summary>
        private void ReadEnergySumRegisters()
        {
            var energySumRegisters = _multiChargePointRegisterProvider.ReadHoldingRegisters((byte)ClientId, 374, 4, _multiChargePointRegisterProvider.HandleClientReadException);
            if (energySumRegisters is null)
            {
                return;
            }
            var energySum = new EnergyValue(Helper.FromRegistryValueToDouble(energySumRegisters), EnergyUnit.WattHour);
            OnChargingEnergySumChanged(new ChargingEnergyEventArgs(energySum));
        }

        /// <summary>
        /// Each raiser invokes its event with this socket as sender and does nothing when no
        /// handler is attached; they are virtual so that subclasses can intercept them.
        /// </summary>
        protected virtual void OnStatusChanged(StatusEventArgs e)
        {
            StatusChanged?.Invoke(this, e);
        }
        protected virtual void OnCarConnectionChanged(CarConnectionEventArgs e)
        {
            CarConnectionChanged?.Invoke(this, e);
        }
        protected virtual void OnChargingStateChanged(OperatingStateEventArgs e)
        {
            ChargingStateChanged?.Invoke(this, e);
        }
        protected virtual void OnChargingCompletedStateChanged(ChargingCompletedStateEventArgs e)
        {
            ChargingCompletedStateChanged?.Invoke(this, e);
        }
        protected virtual void OnInterruptionStateChanged(InterruptionStateEventArgs e)
        {
            InterruptionStateChanged?.Invoke(this, e);
        }
        protected virtual void OnChargingCurrentSetpointChanged(ChargingCurrentEventArgs e)
        {
            ChargingCurrentSetpointChanged?.Invoke(this, e);
        }
        protected virtual void OnChargingCurrentSumChanged(ChargingCurrentEventArgs e)
        {
            ChargingCurrentSumChanged?.Invoke(this, e);
        }
        protected virtual void OnChargingCurrentHighestPhaseValueChanged(ChargingCurrentEventArgs e)
        {
            ChargingCurrentHighestPhaseValueChanged?.Invoke(this, e);
        }
        protected virtual void OnChargingCurrentL1Changed(ChargingCurrentEventArgs e)
        {
            ChargingCurrentL1Changed?.Invoke(this, e);
        }
        protected virtual void OnChargingCurrentL2Changed(ChargingCurrentEventArgs e)
        {
            ChargingCurrentL2Changed?.Invoke(this, e);
        }
        protected virtual void OnChargingCurrentL3Changed(ChargingCurrentEventArgs e)
        {
            ChargingCurrentL3Changed?.Invoke(this, e);
        }
        protected virtual void OnChargingPowerSumChanged(ChargingPowerEventArgs e)
        {
            ChargingPowerSumChanged?.Invoke(this, e);
        }
        protected virtual void OnChargingPowerL1Changed(ChargingPowerEventArgs e)
        {
            ChargingPowerL1Changed?.Invoke(this, e);
        }
        protected virtual void OnChargingPowerL2Changed(ChargingPowerEventArgs e)
        {
            ChargingPowerL2Changed?.Invoke(this, e);
        }
        protected virtual void OnChargingPowerL3Changed(ChargingPowerEventArgs e)
        {
            ChargingPowerL3Changed?.Invoke(this, e);
        }
        protected virtual void OnChargingEnergySumChanged(ChargingEnergyEventArgs e)
        {
            ChargingEnergySumChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Counts as a reason to poll status and currents in PrepareBeforeConnection even when no
        /// event handlers are attached.
        /// </summary>
        private bool IsChargingCompletedMonitoringAvailable => _chargingCompletedMonitoring is not null;

        private void ForwardChargingCurrentToChargingCompletedMonitoring(CurrentValue currentValue)
        {
            _chargingCompletedMonitoring?.UpdateCurrentValue(currentValue);
        }

        private void ForwardCarConnectionToChargingCompletedMonitoring(CarConnection carConnection)
        {
            _chargingCompletedMonitoring?.UpdateCarConnection(carConnection);
        }

        /// <summary>
        /// Re-raises the monitoring's event with this socket as sender; it invokes the event
        /// directly rather than through the virtual raiser of the same name.
        /// </summary>
        private void OnChargingCompletedStateChanged(object sender, ChargingCompletedStateEventArgs args)
        {
            ChargingCompletedStateChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Deactivates, unsubscribes and disposes the owned monitoring, then drops the references.
        /// A second call finds the monitoring null and only clears fields, and no poll or write may
        /// run afterwards because the provider reference is gone.
        /// </summary>
        public void Dispose()
        {
            if (_chargingCompletedMonitoring != null)
            {
                _chargingCompletedMonitoring.SetMonitoringState(MonitoringOperatingState.Inactive);
                _chargingCompletedMonitoring.ChargingCompletedStateChanged -= OnChargingCompletedStateChanged;
                _chargingCompletedMonitoring.Dispose();
            }
            _chargingCompletedMonitoring = null;
            _multiChargePointRegisterProvider = null;
            _logger = null;
        }
    }
}
