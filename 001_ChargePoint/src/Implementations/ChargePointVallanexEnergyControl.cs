/*
 * Drives one charge point over Modbus RTU: it checks that the device answers with a supported
 * register layout, then polls status, phase currents, power, energy, temperature and the current
 * setpoint on a scheduler, and republishes each reading as an event. Every read and write funnels
 * through a few wrappers that turn exceptions into null or false results, report timeouts as
 * connection errors and other failures as communication faults, and clear the error after each
 * success. The charging current setpoint is cached in one field, guarded by a lock, and shared
 * between the polling read, the public setter and interruption switching. Interruption is done by
 * writing 0 A to the same setpoint register, so the cached value is what is written back when
 * charging continues.
 */
using System;
using System.Linq;
using ChargePoint.Events;
using ChargePoint.Exceptions;
using ChargePoint.Interfaces;
using ErrorHandler;
using log4net;
using ModbusCommunicationManager.Settings;
using Schedulers;
using Timers;
using UnitValues;

namespace ChargePoint.Implementations
{
    public sealed class ChargePointVallanexEnergyControl : ChargePoint
    {
        /// <summary>
        /// Hysteresis bounds for the temperature warning; ReadInternalTemperature switches the
        /// warning on at Max and off below Min.
        /// </summary>
        private readonly TemperatureWarningLimits _temperatureLimits;
        #region Modbus register and value definitions
        /// <summary>
        /// Register addresses passed to the Modbus reads and writes; the status, current, power,
        /// energy and temperature registers are used as bare literals in the poll methods.
        /// </summary>
        private const ushort MODBUS_INPUT_REGISTER_LAYOUT_VERSION = 4;
        private const ushort MODBUS_INPUT_REGISTER_HARDWARE_VARIANT = 200;
        private const ushort MODBUS_INPUT_REGISTER_APP_SOFTWARE_SVN_REV = 203;
        private const ushort MODBUS_HOLDING_REGISTER_CURRENTMAX = 261;
        #endregion

        /// <summary>
        /// Held by the polling setpoint read and by the public setter, so cache updates and
        /// register writes for the setpoint never interleave.
        /// </summary>
        private readonly object _currentSetpointLock = new object();
        /// <summary>
        /// Cached setpoint; it is written back to the device when an interruption ends and is stays
        /// null until first read or set.
        /// </summary>
        private UnitValues.CurrentValue _chargeCurrentSetpoint;
        /// <summary>
        /// Last car connection forwarded to the completed-charging monitoring; null until the first
        /// recognised status value.
        /// </summary>
        private CarConnection? _lastCarConnectionState;
        private readonly IScheduler _scheduler;
        /// <summary>
        /// True only when this instance created its scheduler, so Dispose never disposes a
        /// scheduler that the caller passed in.
        /// </summary>
        private readonly bool _schedulerOwner;

        static readonly CurrentValue CurrentZero = new CurrentValue(0, CurrentUnit.Ampere);
        static readonly PowerValue PowerZero = new PowerValue(0, PowerUnit.Watt);
        /// <summary>
        /// NaN marker returned by ParseCurrentValue for register values above its accepted range.
        /// </summary>
        static readonly CurrentValue CurrentInvalid = new CurrentValue(double.NaN, CurrentUnit.Ampere);

        /// <summary>
        /// Accepted setpoints are 0 A (interrupt) or 6 A to 16 A; see the public
        /// SetChargingCurrentSetpoint.
        /// </summary>
        static readonly CurrentValue CurrentSetpointRangeMin = new CurrentValue(6, CurrentUnit.Ampere);
        static readonly CurrentValue CurrentSetpointRangeMax = new CurrentValue(16, CurrentUnit.Ampere);

        /// <summary>
        /// Creates its own scheduler for this slot and therefore owns it; the client id is cast to
        /// the base class's individual address type.
        /// </summary>
        public ChargePointVallanexEnergyControl(uint slot, byte clientId, CurrentLimits loadCurrentLimits, TemperatureWarningLimits temperatureLimits, ErrorCallbacks errorCallbackFuncs, IChargingCompletedMonitoring chargingCompletedMonitoring)
            : base(slot, (ModbusIndividualAddress)clientId, loadCurrentLimits, errorCallbackFuncs, chargingCompletedMonitoring)
        {
            _temperatureLimits = temperatureLimits;
            _schedulerOwner = true;
            _scheduler = new Scheduler(slot);
        }
        /// <summary>
        /// Uses the supplied scheduler; _schedulerOwner stays false, so disposing this instance
        /// leaves that scheduler running.
        /// </summary>
        public ChargePointVallanexEnergyControl(uint slot, byte clientId, CurrentLimits loadCurrentLimits, TemperatureWarningLimits temperatureLimits, IScheduler scheduler, ErrorCallbacks errorCallbackFuncs, IChargingCompletedMonitoring chargingCompletedMonitoring)
            : base(slot, (ModbusIndividualAddress)clientId, loadCurrentLimits, errorCallbackFuncs, chargingCompletedMonitoring)
        {
            _temperatureLimits = temperatureLimits;
            _scheduler = scheduler;
        }
        public ChargePointVallanexEnergyControl(uint slot, byte clientId, CurrentLimits loadCurrentLimits, TemperatureWarningLimits temperatureLimits, ErrorCallbacks errorCallbackFuncs)
            : base(slot, (ModbusIndividualAddress)clientId, loadCurrentLimits, errorCallbackFuncs)
        {
            _temperatureLimits = temperatureLimits;
            _schedulerOwner = true;
            _scheduler = new Scheduler(slot);
        }
        public ChargePointVallanexEnergyControl(uint slot, byte clientId, CurrentLimits loadCurrentLimits, TemperatureWarningLimits temperatureLimits, IScheduler scheduler, ErrorCallbacks errorCallbackFuncs)
            : base(slot, (ModbusIndividualAddress)clientId, loadCurrentLimits, errorCallbackFuncs)
        {
            _temperatureLimits = temperatureLimits;
            _scheduler = scheduler;
        }
        /// <summary>
        /// Same as the shared-scheduler overload, and also forwards a connecting timer to the base
        /// class.
        /// </summary>
        public ChargePointVallanexEnergyControl(uint slot, byte clientId, CurrentLimits loadCurrentLimits, TemperatureWarningLimits temperatureLimits, IScheduler scheduler, ErrorCallbacks errorCallbackFuncs, Timers.ITimer connectingTimer)
            : base(slot, (ModbusIndividualAddress)clientId, loadCurrentLimits, errorCallbackFuncs, connectingTimer)
        {
            _temperatureLimits = temperatureLimits;
            _scheduler = scheduler;
        }

        /// <summary>
        /// Overridden events; SetupPolling inspects which of these have subscribers to decide which
        /// poll tasks to schedule.
        /// </summary>
        public override event EventHandler<StatusEventArgs> StatusChanged;
        public override event EventHandler<CarConnectionEventArgs> CarConnectionChanged;
        public override event EventHandler<OperatingStateEventArgs> ChargingStateChanged;
        public override event EventHandler<InterruptionStateEventArgs> InterruptionStateChanged;
        public override event EventHandler<ChargingCurrentEventArgs> ChargingCurrentSetpointChanged;
        public override event EventHandler<ChargingCurrentEventArgs> ChargingCurrentSumChanged;
        public override event EventHandler<ChargingCurrentEventArgs> ChargingCurrentL1Changed;
        public override event EventHandler<ChargingCurrentEventArgs> ChargingCurrentL2Changed;
        public override event EventHandler<ChargingCurrentEventArgs> ChargingCurrentL3Changed;
        public override event EventHandler<ChargingCurrentEventArgs> ChargingCurrentHighestPhaseValueChanged;
        public override event EventHandler<ChargingPowerEventArgs> ChargingPowerSumChanged;
        public override event EventHandler<ChargingPowerEventArgs> ChargingPowerL1Changed;
        public override event EventHandler<ChargingPowerEventArgs> ChargingPowerL2Changed;
        public override event EventHandler<ChargingPowerEventArgs> ChargingPowerL3Changed;
        public override event EventHandler<EnergyConsumptionEventArgs> TotalEnergyConsumptionChanged;
        public override event EventHandler<TemperatureEventArgs> InternalTemperatureChanged;
        public override event EventHandler<TemperatureWarningEventArgs> TemperatureWarningChanged;

        protected override void CheckModbusConnection()
        {
            // Fetches an RTU master with fixed serial settings at 19200 baud from the
            // communication manager.
            modbusMaster =
                modbusCommManager.GetModbusRtu(new ModbusSerialSettings(true, 3, SupportedBaudrates.Baudrate19200));
            if (modbusMaster == null) throw new NullReferenceException("ModbusMaster instance is null");
        }

        // nothing to do
        protected override void ReInitModbusConnection() { }

        /// <summary>
        /// The version probe runs with a single retry so that an absent device fails quickly; the
        /// using block restores the original retry count on exit, even when an exception is thrown.
        /// A timeout throws ChargePointNotReachableException out of the read callback, any other
        /// failure yields null and ChargePointNotIdentifiableException, and a layout version below
        /// 0x108 is rejected. Hardware variant and software revision are only logged, and their
        /// failure does not abort.
        /// </summary>
        protected override void CheckChargePointAvailability()
        {
            int originalRetries = modbusMaster.Transport.Retries;
            modbusMaster.Transport.Retries = 1;
            using (new DoSomethingOnDispose(() => modbusMaster.Transport.Retries = originalRetries))
            {
                // query version register
                var registerVersion = ReadInputRegisters(MODBUS_INPUT_REGISTER_LAYOUT_VERSION, 1,
                    (register, ex) =>
                    {
                        // Throwing here escapes ReadInputRegisters, because the callback runs
                        // inside its catch block.
                        if (ex is TimeoutException) throw new ChargePointNotReachableException("Charge point not reachable (time-out)");
                        DebugLogReadException(register, ex);
                    });
                if (registerVersion == null)
                {
                    throw new ChargePointNotIdentifiableException("Charge point not identifiable");
                }
                // Example: a version register reading 0x0107 is rejected, and 0x0108 or higher
                // passes.
                if (registerVersion[0] < 0x108)
                {
                    var errorMsg = String.Format("Charge point not supported. Version >=0x{0:X4} required. Found 0x{1:X4}", 0x108, registerVersion[0]);
                    Logger.Error(errorMsg);
                    throw new ChargePointNotIdentifiableException(errorMsg);
                }
            }
            // Each register is logged as a space-separated four-digit hex group, e.g. value 0x0A1F
            // gives " 0A1F".
            var hardwareVariant =
                    ReadInputRegisters(MODBUS_INPUT_REGISTER_HARDWARE_VARIANT, 1, DebugLogReadException);
            Logger.Info(hardwareVariant != null
                ? "Hardware variant:" + hardwareVariant.ToArray().Aggregate("", (current, elem) => current + String.Format(" {0:X4}", elem))
                : "Cannot obtain hardware variant");
            // optional, read out SVN release of application software
            var appSoftwareSvnRev =
                    ReadInputRegisters(MODBUS_INPUT_REGISTER_APP_SOFTWARE_SVN_REV, 1, DebugLogReadException);
            Logger.Info(appSoftwareSvnRev != null
                ? "App software SVN rev:" + appSoftwareSvnRev.ToArray().Aggregate("", (current, elem) => current + String.Format(" {0:X4}", elem))
                : "Cannot obtain app software SVN rev");
        }
        /// <summary>
        /// Read-error callback used by the polling methods: timeouts go to the base class's
        /// connection error handling, and anything else records a communication fault for the
        /// register with the reading flag set.
        /// </summary>
        void HandleReadException(ushort register, Exception ex)
        {
            if( ex is TimeoutException )
            {
                Logger.Error(string.Format("Timeout reading register {0}", register));
                ConnectionErrorOccurred();
            }
            else
            {
                Logger.Error(string.Format("Can't read register {0}: {1}", register, ex.Message));
                SetError(ChargePointErrors.ChargePointCommunicationFault, register, ModbusDirection.Reading);
            }
        }

        /// <summary>
        /// Tasks are only added for data someone listens to, so event handlers must be attached
        /// before this runs; handlers added later add no poll task. The setpoint read is always
        /// scheduled, and the status and current reads also run when completed-charging monitoring
        /// is available.
        /// </summary>
        protected override void SetupPolling()
        {
            _scheduler.Add(ReadChargingCurrentSetpoint, TimeSpan.FromSeconds(5));
            // Status is polled every second, and the other reads every five seconds.
            if( StatusChanged != null || IsChargingCompletedMonitoringAvailable )
                _scheduler.Add(ReadChargePointStatus,TimeSpan.FromSeconds(1));
            // Current registers also feed the per-phase and total power events, so any power
            // subscriber schedules this read too.
            if (ChargingCurrentSumChanged != null || ChargingCurrentHighestPhaseValueChanged != null || ChargingCurrentL1Changed != null || ChargingCurrentL2Changed != null || ChargingCurrentL3Changed != null || IsChargingCompletedMonitoringAvailable
                || ChargingPowerL1Changed != null || ChargingPowerL2Changed != null || ChargingPowerL3Changed != null || ChargingPowerSumChanged != null) _scheduler.Add(ReadCurrentRegisters, TimeSpan.FromSeconds(5));
            if( TotalEnergyConsumptionChanged != null ) _scheduler.Add(ReadTotalEnergyConsumption,TimeSpan.FromSeconds(5));
            if( InternalTemperatureChanged != null || TemperatureWarningChanged != null ) _scheduler.Add(ReadInternalTemperature, TimeSpan.FromSeconds(5));
        }
        protected override void StartPolling()
        {
            Logger.Debug("Start polling");
            _scheduler.Start();
        }

        protected override void StopPolling()
        {
            Logger.Debug("Stop polling");
            // Null-conditional because Dispose may run StopPolling through the base class after
            // the scheduler reference was never set.
            _scheduler?.Stop();
        }
        /// <summary>
        /// Disposes the scheduler only if this instance created it, and drops the Modbus master
        /// reference before base disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if(_schedulerOwner)
                    _scheduler?.Dispose();
                modbusMaster = null;
            }
            base.Dispose(disposing);
        }

        #region Modbus read and write methods with error handling
        /// <summary>
        /// Reads len input registers and returns them, or null on any failure. A short or missing
        /// response is turned into InvalidResponseLengthException so that it reaches the same
        /// callback as transport errors. A successful read clears the error recorded for this
        /// register.
        /// </summary>
        private ushort[] ReadInputRegisters(ushort register, ushort len, OnReadException onReadExceptionCallback)
        {
            try
            {
                var responseData = modbusMaster.ReadInputRegisters((byte)ClientId, register, len);
                // Example: asking for 3 registers and receiving 2 counts as a failure.
                if (responseData == null || responseData.Length != len)
                {
                    throw new InvalidResponseLengthException(len, (uint?)responseData?.Length);
                }

                // Success resets the error state for this register in the reading direction, so a
                // previous fault clears itself on the next good read.
                SetError(ChargePointErrors.NoChargePointError, register, ModbusDirection.Reading);
                return responseData;
            }
            catch (Exception ex)
            {
                // The callback may log, flag an error or rethrow; with a null callback the failure
                // is silently turned into null.
                onReadExceptionCallback?.Invoke(register, ex);
                return null;
            }
        }
        private ushort[] ReadHoldingRegisters(ushort register, ushort len, OnReadException onReadExceptionCallback)
        {
            try
            {
                var responseData = modbusMaster.ReadHoldingRegisters((byte)ClientId, register, len);
                if (responseData == null || responseData.Length != len)
                {
                    throw new InvalidResponseLengthException(len, (uint?)responseData?.Length);
                }

                SetError(ChargePointErrors.NoChargePointError, register, ModbusDirection.Reading);
                return responseData;
            }
            catch (Exception ex)
            {
                onReadExceptionCallback?.Invoke(register, ex);
                return null;
            }
        }

        /// <summary>
        /// Holding-register read with retries set to 0 for its duration; it returns null on any
        /// failure and, unlike the other wrappers, neither records nor clears errors.
        /// </summary>
        private ushort[] SimpleReadRegisters(ushort register, ushort len)
        {
            int originalRetries = modbusMaster.Transport.Retries;
            modbusMaster.Transport.Retries = 0;
            using (new DoSomethingOnDispose(() => modbusMaster.Transport.Retries = originalRetries))
            {
                try
                {
                    var responseData = modbusMaster.ReadHoldingRegisters((byte)ClientId, register, len);
                    if (responseData == null || responseData.Length != len)
                    {
                        return null;
                    }

                    return responseData;
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Writes one holding register and reports success. When not connected it logs and returns
        /// false without touching the bus. Timeouts are reported as connection errors, other
        /// exceptions as a communication fault in the writing direction.
        /// </summary>
        private bool WriteRegister(ushort register, ushort value)
        {
            if (!Connected)
            {
                Logger.Error(string.Format("Ignoring write to register {0}, because we are not connected.", register));
                return false;
            }

            try
            {
                modbusMaster.WriteSingleRegister((byte)ClientId, register, value);
            }
            catch (TimeoutException)
            {
                Logger.Error(string.Format("Timeout writing register {0}", register));
                ConnectionErrorOccurred();
                return false;
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("Can't write register {0}: {1}", register, ex));
                SetError(ChargePointErrors.ChargePointCommunicationFault, register, ModbusDirection.Writing);
                return false;
            }

            // Only reached after the write succeeded; this clears any earlier write fault for the
            // register.
            SetError(ChargePointErrors.NoChargePointError, register, ModbusDirection.Writing);

            return true;
        }
        #endregion

        /// <summary>
        /// Maps the raw status register value to a status; any value outside 0x0002 to 0x000B
        /// becomes Illegal.
        /// </summary>
        private static ChargePointStatus ParseChargePointStatus(ushort state)
        {
            switch (state)
            {
                case 0x0004:
                case 0x0006:
                    return ChargePointStatus.Interrupted;
                case 0x0002:
                case 0x0003:
                    return ChargePointStatus.Available;
                case 0x0005:
                    return ChargePointStatus.PluggedIn;
                case 0x0007:
                    return ChargePointStatus.Charging;
                case 0x0008:
                    return ChargePointStatus.ChargingAndVentilation;
                case 0x0009:
                    return ChargePointStatus.NotAvailable;
                case 0x000A:
                case 0x000B:
                    return ChargePointStatus.Error;
                default:
                    return ChargePointStatus.Illegal;
            }
        }
        /// <summary>
        /// Values 0x0002 and 0x0003 mean disconnected and 0x0004 to 0x0008 mean connected; anything
        /// else returns null, so the caller publishes no car connection for that poll.
        /// </summary>
        private static CarConnection? ParseCarConnection(ushort regValue)
        {
            switch (regValue)
            {
                case 0x0002:
                case 0x0003:
                    return CarConnection.Disconnected;
                case 0x0004:
                case 0x0005:
                case 0x0006:
                case 0x0007:
                case 0x0008:
                    return CarConnection.Connected;
                // Covers 0x0009, 0x000A, 0x000B and unknown codes, for which the connection state
                // cannot be derived from the register.
                default:
                    return null;
            }
        }

        /// <summary>
        /// One-second status poll of input register 5. A failed read skips the whole cycle.
        /// Otherwise it publishes the cached interruption state, the parsed status, a started or
        /// stopped operating state, the car connection, and finally the internal error flag.
        /// </summary>
        private void ReadChargePointStatus()
        {
            var chargepointState = ReadInputRegisters(5, 1, HandleReadException);
            if (chargepointState == null) return;

            // This republishes the locally tracked Interruption value on every poll; it is not
            // read from the device.
            OnInterruptionStateChanged(new InterruptionStateEventArgs(Interruption));

            var status = ParseChargePointStatus(chargepointState[0]);
            OnStatusChanged(new StatusEventArgs(status));
            // Depends on the declared order of ChargePointStatus: statuses from Charging up to but
            // excluding Error count as started.
            var chargingState = (status >= ChargePointStatus.Charging && status < ChargePointStatus.Error) ? OperatingState.Started : OperatingState.Stopped;
            OnChargingStateChanged(new OperatingStateEventArgs(chargingState));
            var carConnectionState = ParseCarConnection(chargepointState[0]);
            if (carConnectionState != null)
            {
                OnCarConnectionChanged(new CarConnectionEventArgs((CarConnection)carConnectionState));
                // The event fires on every poll, but the monitoring is only told about changes;
                // the first recognised value is always forwarded because the cache starts null.
                if (_lastCarConnectionState == null || (int)_lastCarConnectionState != (int)carConnectionState)
                {
                    _lastCarConnectionState = carConnectionState;
                    ForwardCarConnectionToChargingCompletedMonitoring((CarConnection)carConnectionState);
                }
            }

            // Every status other than Error clears the internal error, so the flag follows the
            // latest status.
            SetInternalError?.Invoke(status == ChargePointStatus.Error
                ? InternalChargePointErrorState.Error
                : InternalChargePointErrorState.NoError);
        }

        /// <summary>
        /// Phase current registers hold tenths of an ampere: 160 becomes 16000 mA (16 A), and 350
        /// (35 A) is the largest accepted value. Anything higher is logged and returned as NaN.
        /// </summary>
        CurrentValue ParseCurrentValue(ushort regValue)
        {
            if (regValue <= 350)
            {
                return new CurrentValue(regValue * 100, CurrentUnit.MilliAmpere);
            }
            Logger.Debug($"Invalid register value: {regValue}");
            return CurrentInvalid;
        }

        private void ReadCurrentRegisters()
        {
            // read L1 to L3 currents
            ushort[] regs = ReadInputRegisters(6, 1 + 1 + 1, HandleReadException); // read 3 registers starting with register 6
            // Guards against a null result from a failed read; the wrapper already rejects wrong
            // lengths.
            if (regs == null || regs.Length != 3)
            {
                Logger.Debug($"Unexpected response when reading current registers: {regs?.Length}");
                return;
            }
            // Index 0 to 2 are L1 to L3 in register order 6, 7, 8.
            var convertedRegs = Array.ConvertAll(regs, ParseCurrentValue);
            CurrentValue chargingCurrentL1 = convertedRegs[0];
            CurrentValue chargingCurrentL2 = convertedRegs[1];
            CurrentValue chargingCurrentL3 = convertedRegs[2];
            
            // The highest phase current drives both the highest-phase event and the
            // completed-charging monitoring.
            CurrentValue maxCurrent = convertedRegs.Max();

            // read active power
            PowerValue power = null;
            // Active power in watts from input register 14; if this read fails, current events are
            // still published but no power event is.
            var powerRegisters = ReadInputRegisters(14, 1, HandleReadException);
            if (powerRegisters != null)
            {
                power = new PowerValue(powerRegisters[0], PowerUnit.Watt);
            }

            OnChargingCurrentHighestPhaseValueChanged(new ChargingCurrentEventArgs(maxCurrent));
            ForwardChargingCurrentToChargingCompletedMonitoring(maxCurrent);
            OnChargingCurrentL1Changed(new ChargingCurrentEventArgs(chargingCurrentL1));
            OnChargingCurrentL2Changed(new ChargingCurrentEventArgs(chargingCurrentL2));
            OnChargingCurrentL3Changed(new ChargingCurrentEventArgs(chargingCurrentL3));
            // Example: 10 A, 10 A and 0 A sum to 20 A.
            var chargingCurrentSum = convertedRegs.Aggregate(CurrentZero, (current, currentValue) => current + currentValue);
            OnChargingCurrentSumChanged(new ChargingCurrentEventArgs(chargingCurrentSum));

            // A zero total would make the per-phase share divide by zero, so each phase is
            // reported as 0 W instead.
            if (Equals(chargingCurrentSum, CurrentZero))
            {
                OnChargingPowerL1Changed(new ChargingPowerEventArgs(PowerZero));
                OnChargingPowerL2Changed(new ChargingPowerEventArgs(PowerZero));
                OnChargingPowerL3Changed(new ChargingPowerEventArgs(PowerZero));
            }
            else
            {
                if (chargingCurrentL1 != null && power != null && chargingCurrentSum != null)
                {
                    // Total power is split in proportion to each phase's share of the current:
                    // with 10 A of 20 A and 4600 W, L1 gets 0.5 × 4600 = 2300 W.
                    var listPower1 = chargingCurrentL1 / chargingCurrentSum;
                    var valuePower1 = power.AsWatt * listPower1;
                    OnChargingPowerL1Changed(new ChargingPowerEventArgs(new PowerValue(valuePower1, PowerUnit.Watt)));
                }
                if (chargingCurrentL2 != null && power != null && chargingCurrentSum != null)
                {
                    var listPower2 = chargingCurrentL2 / chargingCurrentSum;
                    var valuePower2 = power.AsWatt * listPower2;
                    OnChargingPowerL2Changed(new ChargingPowerEventArgs(new PowerValue(valuePower2, PowerUnit.Watt)));
                }
                if (chargingCurrentL3 != null && power != null && chargingCurrentSum != null)
                {
                    var listPower3 = chargingCurrentL3 / chargingCurrentSum;
                    var valuePower3 = power.AsWatt * listPower3;
                    OnChargingPowerL3Changed(new ChargingPowerEventArgs(new PowerValue(valuePower3, PowerUnit.Watt)));
                }
            }
            // The measured total is published unchanged and is not recomputed from the phase
            // shares.
            if (power != null)
            {
                OnChargingPowerSumChanged(new ChargingPowerEventArgs(power));
            }
        }

        /// <summary>
        /// Reads two input registers from 17 and publishes them as one 32-bit watt-hour count.
        /// </summary>
        private void ReadTotalEnergyConsumption()
        {
            var totalConsumedEnergy = ReadInputRegisters(17, 2, HandleReadException);
            if (totalConsumedEnergy == null) return;
            // The first register is the high word: [0x0001, 0x0002] gives 65536 + 2 = 65538 Wh.
            var energyVal = new EnergyValue((double)(((uint)totalConsumedEnergy[0] << (8 * 2)) | totalConsumedEnergy[1]), EnergyUnit.WattHour);
            OnTotalEnergyConsumptionChanged(new EnergyConsumptionEventArgs(energyVal));
        }

        /// <summary>
        /// Five-second poll of the setpoint register, which reconciles the device's value with the
        /// cached setpoint and the interruption state. The event is raised after the lock is
        /// released, and not at all when the read fails.
        /// </summary>
        private void ReadChargingCurrentSetpoint()
        {
            CurrentValue chargingCurrentSetpoint = null;
            // The read and the cache update hold the setpoint lock, so a setpoint set meanwhile is
            // not overwritten by the older device value.
            lock (_currentSetpointLock)
            {
                var regs = ReadHoldingRegisters(MODBUS_HOLDING_REGISTER_CURRENTMAX, 1, HandleReadException);
                if (regs != null)
                {
                    // Register units are tenths of an ampere: 160 becomes 16000 mA.
                    var chargingCurrent = new CurrentValue(regs[0] * 100, CurrentUnit.MilliAmpere);
                    /* During interruption we are not allowed to change the setpoint - as this would remove the interruption
                     * Read the charge point's setpoint and save it for when initiate the interruption
                     */
                    if (Interruption == InterruptionState.Interrupted)
                    {
                        // A non-zero value while interrupted means the device holds a setpoint
                        // again; it is clamped, cached and the register is forced back to 0.
                        if (chargingCurrent.AsAmpere != 0)
                        {
                            if (LoadCurrentLimits.PushIntoLimits(ref chargingCurrent)) 
                            {
                              Logger.Info($"Limiting CurrentSetpoint to ETS ChargeCurrent limit {chargingCurrent}.");
                            }
                            _chargeCurrentSetpoint = chargingCurrent;
                            Logger.Info($"Storing '{_chargeCurrentSetpoint}' as new value and set interruption state.");
                            // Uses the whole-ampere overload, which writes without taking the
                            // lock; the caller already holds it.
                            SetChargingCurrentSetpoint(0);
                        }
                        // While interrupted, the reported setpoint is the cached value, not the 0
                        // A held by the device.
                        chargingCurrentSetpoint = _chargeCurrentSetpoint;
                    }
                    else
                    {
                        // The value reported to listeners is set here from the read.
                        chargingCurrentSetpoint = chargingCurrent;
                        // Push into range and enforce ETS ChargeCurrentLimit
                        if (chargingCurrent.AsAmpere != 0)
                        {
                            // When the device value lies outside the load limits, the corrected
                            // value is written back through the public setter, which checks the 6
                            // A to 16 A range and re-enters the lock already held by this thread.
                            if (LoadCurrentLimits.PushIntoLimits(ref chargingCurrent))
                            {
                              Logger.Info($"Enforcing CurrentSetpoint to ETS ChargeCurrent limit {chargingCurrent}.");
                              SetChargingCurrentSetpoint(chargingCurrent);
                            }
                        }
                        _chargeCurrentSetpoint = chargingCurrent;
                    }
                }
            }
            // Null only when the register read failed, so no event is raised for a failed poll.
            if (chargingCurrentSetpoint != null)
            {
                OnChargingCurrentSetpointChanged(new ChargingCurrentEventArgs(chargingCurrentSetpoint));
            }
        }

        /// <summary>
        /// Reads input register 9 as signed tenths of a degree Celsius and publishes it, then
        /// updates the warning with hysteresis.
        /// </summary>
        private void ReadInternalTemperature()
        {
            var reg = ReadInputRegisters(9, 1, HandleReadException);
            if (reg == null) return;
            TemperatureValue interpreted;
            try
            {
                // The cast to short makes values above 0x7FFF negative: 0xFFEC is -20, giving -2.0
                // °C, and 253 gives 25.3 °C.
                interpreted = new TemperatureValue((short)reg[0] / 10.0, TemperatureUnit.DegCelsius);
            }
            catch (Exception e)
            {
                Logger.Error("Error while converting temperature value. ex: " + e.Message);
                return;
            }
            // A reading beyond ±200 °C is published as NaN and leaves the warning state untouched.
            if (interpreted.AsDegCelsius < -200 || interpreted.AsDegCelsius > 200)
            {
                Logger.Error($"Internal Temperature is not in specification range (x >= -55, x <= 125), got: {interpreted}");
                OnInternalTemperatureChanged(new TemperatureEventArgs(new TemperatureValue(double.NaN, TemperatureUnit.DegCelsius)));
                return;
            }
            OnInternalTemperatureChanged(new TemperatureEventArgs(interpreted));

            // Between Min and Max no warning event is raised, so the previous warning state holds.
            if (interpreted >= _temperatureLimits?.Max)
                OnTemperatureWarningChanged(new TemperatureWarningEventArgs(TemperatureWarning.On));
            else if (interpreted < _temperatureLimits?.Min)
                OnTemperatureWarningChanged(new TemperatureWarningEventArgs(TemperatureWarning.Off));
        }

#region Event-Triggers
        /// <summary>
        /// Each of these raisers invokes its event only when someone has subscribed to it.
        /// </summary>
        private void OnInterruptionStateChanged(InterruptionStateEventArgs args)
        {
            InterruptionStateChanged?.Invoke(this, args);
        }
        private void OnStatusChanged(StatusEventArgs args)
        {
            StatusChanged?.Invoke(this, args);
        }
        private void OnCarConnectionChanged(CarConnectionEventArgs args)
        {
            CarConnectionChanged?.Invoke(this, args);
        }
        private void OnChargingStateChanged(OperatingStateEventArgs args)
        {
            ChargingStateChanged?.Invoke(this, args);
        }
        private void OnChargingCurrentSetpointChanged (ChargingCurrentEventArgs args)
        {
            ChargingCurrentSetpointChanged?.Invoke(this, args);
        }
        private void OnChargingCurrentSumChanged (ChargingCurrentEventArgs args)
        {
            ChargingCurrentSumChanged?.Invoke(this, args);
        }
        private void OnChargingCurrentL1Changed (ChargingCurrentEventArgs args)
        {
            ChargingCurrentL1Changed?.Invoke(this, args);
        }
        private void OnChargingCurrentL2Changed (ChargingCurrentEventArgs args)
        {
            ChargingCurrentL2Changed?.Invoke(this, args);
        }
        private void OnChargingCurrentL3Changed (ChargingCurrentEventArgs args)
        {
            ChargingCurrentL3Changed?.Invoke(this, args);
        }
        private void OnChargingCurrentHighestPhaseValueChanged (ChargingCurrentEventArgs args)
        {
            ChargingCurrentHighestPhaseValueChanged?.Invoke(this, args);
        }
        private void OnChargingPowerSumChanged (ChargingPowerEventArgs args)
        {
            ChargingPowerSumChanged?.Invoke(this, args);
        }
        private void OnChargingPowerL1Changed (ChargingPowerEventArgs args)
        {
            ChargingPowerL1Changed?.Invoke(this, args);
        }
        private void OnChargingPowerL2Changed (ChargingPowerEventArgs args)
        {
            ChargingPowerL2Changed?.Invoke(this, args);
        }
        private void OnChargingPowerL3Changed (ChargingPowerEventArgs args)
        {
            ChargingPowerL3Changed?.Invoke(this, args);
        }
        private void OnTotalEnergyConsumptionChanged (EnergyConsumptionEventArgs args)
        {
            TotalEnergyConsumptionChanged?.Invoke(this, args);
        }
        private void OnInternalTemperatureChanged (TemperatureEventArgs e)
        {
            InternalTemperatureChanged?.Invoke(this, e);
        }
        private void OnTemperatureWarningChanged (TemperatureWarningEventArgs args)
        {
            TemperatureWarningChanged?.Invoke(this, args);
        }
#endregion

        private enum ModbusDirection { Reading = 0, Writing = 1}; // first bit is used to distinguish Read or Write, first bit of SRCR[15..]
        /// <summary>
        /// Marks reads by setting bit 15 of the register id before passing it on: reading register
        /// 261 (0x0105) is reported as 0x8105, writing it as 0x0105.
        /// </summary>
        private void SetError (ChargePointErrors error, ushort id, ModbusDirection direction)
        {
            // The id parameter is a local copy, so the caller's register number is unchanged.
            if (direction == ModbusDirection.Reading)
                id |= 0x8000;
            base.SetError(error, id);
        }

        /// <summary>
        /// Loads the cached setpoint from the device's setpoint register and clamps it into the
        /// load current limits; returns false only when the read fails.
        /// </summary>
        private bool InitializeChargingCurrentSetpoint()
        {
            var maxCurrentReg = ReadHoldingRegisters(MODBUS_HOLDING_REGISTER_CURRENTMAX, 1, HandleReadException);
            if (maxCurrentReg == null)
            {
                return false;
            }
            // Tenths of an ampere to milliamperes, e.g. 100 becomes 10000 mA.
            _chargeCurrentSetpoint = new CurrentValue(maxCurrentReg[0] * 100, CurrentUnit.MilliAmpere);
            // Check if the current limits has to be adjusted
            if (LoadCurrentLimits.PushIntoLimits(ref _chargeCurrentSetpoint))
            {
                Logger.Info($"Limiting CurrentSetpoint to ETS ChargeCurrent limit {_chargeCurrentSetpoint}.");
            }

            return true;
        }

        /// <summary>
        /// Requires a connection and a cached setpoint, which is read from the device on first use.
        /// Interrupting writes 0 A, and continuing writes the cached setpoint back. Interruption is
        /// only updated after its write succeeds, so a failed write leaves the previous state in
        /// place.
        /// </summary>
        public override void SwitchInterruptionState(InterruptionState state)
        {
            if (!Connected)
            {
                Logger.Error("Can't set interruption, chargepoint is not connected");
                return;
            }
            // The cached setpoint is what gets restored when continuing, so it must be known
            // before either branch runs.
            if (_chargeCurrentSetpoint == null)
            {
                if (!InitializeChargingCurrentSetpoint()) // either charge point communication fails or we hit ChargeCurrentLimit = 0
                    return;
            }

            // write max current (mA) / 100 to charging current register to enable/disable charging
            if (state.Equals(InterruptionState.Interrupted))
            {
                // On success the poll read sees the 0 A register while interrupted and keeps
                // reporting the cached value.
                if (SetChargingCurrentSetpoint(0))
                {
                    Interruption = InterruptionState.Interrupted;
                }
                else
                {
                    Logger.Error("Can't enable interruption");
                }
            }
            else
            {
                // The cached setpoint is written in tenths of an ampere, so 6.5 A is register value
                // 65.
                if (WriteRegister(MODBUS_HOLDING_REGISTER_CURRENTMAX, Convert.ToUInt16(_chargeCurrentSetpoint.AsMilliAmpere / 100.0)))
                {
                    Interruption = InterruptionState.Continued;
                }
                else
                {
                    Logger.Error("Can't disable interruption");
                }
            }
        }

        /// <summary>
        /// Writes a whole-ampere value: 16 becomes register value 160, and 0 A stops charging.
        /// </summary>
        private bool SetChargingCurrentSetpoint(ushort val)
        {
            // Goes through CurrentValue to reuse its milliampere conversion before dividing by 100
            // into tenths of an ampere.
            ushort regval = Convert.ToUInt16((new CurrentValue(val, CurrentUnit.Ampere)).AsMilliAmpere / 100.0);
            return WriteRegister(MODBUS_HOLDING_REGISTER_CURRENTMAX, regval);
        }

        /// <summary>
        /// Accepts 0 A or 6 A to 16 A: 5 A and 17 A are rejected with a range error, 0 A and 6 A
        /// pass. A valid value is always cached. While interrupted it is only cached and is written
        /// when SwitchInterruptionState continues. Otherwise it is written as tenths of an ampere.
        /// </summary>
        public override void SetChargingCurrentSetpoint(CurrentValue setpoint)
        {
            // Zero is exempt from the lower bound so that 0 A can be requested, while the upper
            // bound applies to every value.
            if ((!CurrentZero.Equals(setpoint) && setpoint < CurrentSetpointRangeMin) || setpoint > CurrentSetpointRangeMax)
            {
                Logger.Error("ChargingCurrent out of range (<" + CurrentSetpointRangeMin.ToAmpereString() + " or >" + CurrentSetpointRangeMax.ToAmpereString() + "): " + setpoint.ToAmpereString());
                SetError(ChargePointErrors.ValueOutOfRange, MODBUS_HOLDING_REGISTER_CURRENTMAX, ModbusDirection.Writing);
                return;
            }
            lock (_currentSetpointLock)
            {
                // always cache the value
                Logger.Info("Set new ChargingCurrent to " + setpoint.ToAmpereString());
                // Cached before the interruption check, so a deferred value is the one restored
                // when charging continues.
                _chargeCurrentSetpoint = setpoint;

                // Returning here keeps the device at 0 A; writing the new value now would end the
                // interruption.
                if (Interruption == InterruptionState.Interrupted)
                {
                    Logger.Info("ChargePoint is currently interrupted, new ChargingCurrent is deferred.");
                    return;
                }

                try
                {
                    // deactivate for effective interruption
                    if (Interruption == InterruptionState.Interrupted)
                    {
                        Logger.Info("ChargePoint is currently interrupted, new ChargingCurrent is deferred.");
                    }
                    else
                    {
                        // write max current (mA) / 100 to charging current register to enable/disable charging
                        ushort regvalSetpoint = Convert.ToUInt16(_chargeCurrentSetpoint.AsMilliAmpere / 100.0);
                        // Example: 6 A is 6000 mA, written as register value 60; a failed write is
                        // logged, and the cache keeps the new value.
                        if (!WriteRegister(MODBUS_HOLDING_REGISTER_CURRENTMAX, regvalSetpoint))
                        {
                            Logger.Error("Can't set ChargingCurrent");
                        }
                    }
                }
                catch (OverflowException e)
                {
                    Logger.Error("Failed to convert " + _chargeCurrentSetpoint.ToMilliAmpereString() + " to charge point encoding: " + e.Message);
                }
            }
        }
    }
}
