/*
 * Drives a charge point over a Modbus ASCII serial link at 38400 baud by reading and writing
 * holding registers. CheckModbusConnection must supply modbusMaster first. SetupPolling then
 * queues periodic jobs on the scheduler, and StartPolling runs them. The one-second job reads the
 * state block and decodes status, car connection, setpoint and the three phase currents, raising
 * every related event on each pass; two optional jobs report firmware version and temperature
 * warning. SwitchInterruptionState and SetChargingCurrentSetpoint write registers, and every read
 * and write records success or failure per register through SetError.
 */
namespace ChargePoint.Implementations
{
    using System;
    using Events;
    using Exceptions;
    using Interfaces;
    using log4net;
    using ModbusCommunicationManager;
    using ModbusCommunicationManager.Settings;
    using Schedulers;
    using Timers;
    using UnitValues;
    using ErrorHandler;

    /// <summary>
    /// Unlike the ABB and Ebee types, this class derives directly from ChargePoint and implements
    /// register access, decoding and event raising itself.
    /// </summary>
    public sealed class ChargePointABL : ChargePoint
    {
        /// <summary>
        /// Registers count current in tenths of an ampere, so a raw 160 is 16.0 A. Duty cycles are
        /// in tenths of a percent and pass through the same factor in the conversions below.
        /// </summary>
        private const double ABL_REGISTER_SCALE = 10d;
        /// <summary>
        /// This is the register written to pause or resume charging. Both SwitchInterruptionState
        /// and the re-assert step in ReadRegistersFull write to it.
        /// </summary>
        private const ushort RegisterModifyState = 5;
        /// <summary>
        /// This is the pause value for RegisterModifyState; the resume value is written inline in
        /// SwitchInterruptionState.
        /// </summary>
        private const ushort RegisterValueInterruptedState = 57568;

        private readonly IScheduler _scheduler;
        /// <summary>
        /// This is true only when a constructor created the scheduler itself. Dispose disposes the
        /// scheduler only in that case, so an injected scheduler stays with its owner.
        /// </summary>
        private readonly bool _schedulerOwner;
        /// <summary>
        /// These hold the last car connection and charging state forwarded to the
        /// charging-completed monitor. Both start as null, so the first successful poll always
        /// forwards.
        /// </summary>
        private CarConnection? _lastCarConnection;
        private bool? _lastChargingState;

        /// <summary>
        /// Builds its own Scheduler for the slot and owns it.
        /// </summary>
        public ChargePointABL(uint slot,
            byte clientId,
            CurrentLimits loadCurrentLimits,
            ErrorCallbacks errorCallbackFuncs)
            : base(slot, (ModbusIndividualAddress)clientId, loadCurrentLimits, errorCallbackFuncs)
        {
            this._schedulerOwner = true;
            this._scheduler = new Scheduler(slot);
        }

        public ChargePointABL(uint slot,
            byte clientId,
            CurrentLimits loadCurrentLimits,
            ErrorCallbacks errorCallbackFuncs,
            IChargingCompletedMonitoring chargingCompletedMonitoring)
            : base(slot, (ModbusIndividualAddress)clientId, loadCurrentLimits, errorCallbackFuncs, chargingCompletedMonitoring)
        {
            this._schedulerOwner = true;
            this._scheduler = new Scheduler(slot);
        }

        /// <summary>
        /// Uses the caller's scheduler and leaves its lifetime to the caller; the two overloads
        /// below do the same.
        /// </summary>
        public ChargePointABL(uint slot,
            byte clientId,
            CurrentLimits loadCurrentLimits,
            IScheduler scheduler,
            ErrorCallbacks errorCallbackFuncs)
            : base(slot, (ModbusIndividualAddress)clientId, loadCurrentLimits, errorCallbackFuncs)
        {
            this._scheduler = scheduler;
        }

        public ChargePointABL(uint slot,
            byte clientId,
            CurrentLimits loadCurrentLimits,
            IScheduler scheduler,
            ErrorCallbacks errorCallbackFuncs,
            IChargingCompletedMonitoring chargingCompletedMonitoring)
            : base(slot, (ModbusIndividualAddress)clientId, loadCurrentLimits, errorCallbackFuncs, chargingCompletedMonitoring)
        {
            this._scheduler = scheduler;
        }

        /// <summary>
        /// Also hands a connecting timer to the base.
        /// </summary>
        public ChargePointABL(uint slot,
            byte clientId,
            CurrentLimits loadCurrentLimits,
            IScheduler scheduler,
            ErrorCallbacks errorCallbackFuncs,
            ITimer connectingTimer)
            : base(slot, (ModbusIndividualAddress)clientId, loadCurrentLimits, errorCallbackFuncs, connectingTimer)
        {
            this._scheduler = scheduler;
        }

        protected override void CheckModbusConnection()
        {
            this.modbusMaster = this.modbusCommManager.GetModbusAscii(
                new ModbusSerialSettings(true, 3, SupportedBaudrates.Baudrate38400));

            // A null master throws here, so the failure shows up at connection time instead of on
            // the first poll.
            if (this.modbusMaster == null)
            {
                throw new NullReferenceException("ModbusMaster instance is null");
            }
        }

        protected override void ReInitModbusConnection()
        {
        }

        protected override void CheckChargePointAvailability()
        {
            // Retries are lowered to 1 so an absent device is detected after one attempt. The
            // disposable restores the original count when the block exits, even when an exception
            // is thrown.
            var originalRetries = this.modbusMaster.Transport.Retries;
            this.modbusMaster.Transport.Retries = 1;
            using (new DoSomethingOnDispose(() => { this.modbusMaster.Transport.Retries = originalRetries; }))
            {
                // Reads the joined two-register value at address 1. The callback runs inside the
                // catch block of ReadRegisters, so a timeout becomes a
                // ChargePointNotReachableException thrown out of this method; other errors are
                // only logged and yield null.
                var result = this.ReadRegisters(1,
                    delegate(ushort register, Exception ex)
                    {
                        if (ex is TimeoutException)
                        {
                            throw new ChargePointNotReachableException("Charge point not reachable (time-out)");
                        }
                        this.DebugLogReadException(register, ex);
                    });

                // Null also results from a length mismatch or a wrong echoed address, and all of
                // these are reported as not identifiable.
                if (!result.HasValue)
                {
                    throw new ChargePointNotIdentifiableException("Charge point not identifiable");
                }
            }
        }

        /// <summary>
        /// These are device state codes taken from the low byte of register 46. Any code not listed
        /// here maps to ChargePointStatus.Illegal.
        /// </summary>
        private enum ABLStates
        {
            WaitingForEv = 161,
            EVisAskingForCharging = 177,
            EVhasThePermissionToCharge = 178,
            EVisCharged = 194,
            EVisChargedReducedCurrentError = 195,
            EVisChargedReducedCurrentImbalance = 196,
            OutletDisabled = 224,
            ProductionTest = 225,
            EVCCSetupMode = 226,
            BusIdle = 227,
            UnintendedClosedContact = 241,
            InternalError = 242,
            DCResidualCurrentDetected = 243,
            UpstreamCommunicationTimeout = 244,
            LockOfSocketFailed = 245,
            CSOutOfRange = 246,
            StateDRequestedByEV = 247,
            CPOutOfRange = 248,
            OvercurrentDetected = 249,
            TemperatureOutsideLimits = 250,
            UnintendedOpenedContact = 251,
        }

        protected override void SetupPolling()
        {
            // Queues the main state block to be read every second.
            this._scheduler.Add(() => this.ReadRegistersFull(), TimeSpan.FromSeconds(1));

            // The optional jobs are added only if a handler is already attached when SetupPolling
            // runs; subscribing later does not start them.
            if (this.FirmwareVersionChanged != null)
            {
                this._scheduler.Add(() => this.ReadRegistersDeviceId(), TimeSpan.FromSeconds(60));
            }
            if (this.TemperatureWarningChanged != null)
            {
                this._scheduler.Add(() => this.ReadRegistersSystemFlags(), TimeSpan.FromSeconds(5));
            }
        }

        protected override void StartPolling()
        {
            Logger.Debug("Start polling");
            this._scheduler.Start();
        }

        protected override void StopPolling()
        {
            Logger.Debug("Stop polling");
            // The null-conditional lets this run without throwing when no scheduler is set.
            this._scheduler?.Stop();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Only a scheduler created by this instance is disposed.
                if (this._schedulerOwner)
                {
                    ((IDisposable)this._scheduler)?.Dispose();
                }

                // Drops the master reference before base disposal runs.
                this.modbusMaster = null;
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// This is the read-error policy for the polling jobs. A timeout is treated as a lost
        /// connection through ConnectionErrorOccurred, and anything else marks a communication
        /// fault on that register.
        /// </summary>
        private void HandleReadException(ushort register, Exception ex)
        {
            if (ex is TimeoutException)
            {
                Logger.Error($"Timeout reading register {register}");

                this.ConnectionErrorOccurred();
            }
            else
            {
                Logger.Error($"Can't read register {register}: {ex.Message}");
                this.SetError(ChargePointErrors.ChargePointCommunicationFault, register);
            }
        }

        /// <summary>
        /// Reads len holding registers from the device at ClientId and returns them. On any failure
        /// it hands the exception to the callback, if there is one, and returns null.
        /// </summary>
        private ushort[] ReadRegisters(ushort register, ushort len, OnReadException onReadExceptionCallback)
        {
            try
            {
                var response = this.modbusMaster.ReadHoldingRegisters((byte) this.ClientId, register, len);

                // The exception is thrown inside the try, so the catch below routes a length
                // mismatch to the callback like any other read error.
                if (response?.Length != len)
                {
                    throw new InvalidResponseLengthException((uint) len, (uint?) response?.Length);
                }

                // The device echoes the requested address in the high byte of the first word. For
                // address 46, a first word of 0x2EA1 passes this check and leaves 0xA1 in the low
                // byte as state data.
                var registerReceived = (byte) ((response[0] >> 8) & 0xFF);
                if (registerReceived != register)
                {
                    Logger.Error(
                        $"Can't read {register}: Wrong register address received for {register}, got {registerReceived}");
                    this.SetError(ErrorHandler.ChargePointErrors.ChargePointCommunicationFault, register);
                    return null;
                }

                // A good read clears any earlier error recorded for this register.
                this.SetError(ErrorHandler.ChargePointErrors.NoChargePointError, register);

                return response;
            }
            catch (Exception ex)
            {
                onReadExceptionCallback?.Invoke(register, ex);
                return null;
            }
        }

        /// <summary>
        /// Reads two registers at the address and joins them big-endian into one value. For
        /// example, words 0x0112 and 0x3456 give 0x01123456.
        /// </summary>
        private int? ReadRegisters(ushort register, OnReadException onReadExceptionCallback)
        {
            var result = this.ReadRegisters(register, 2, onReadExceptionCallback);
            if (result == null)
            {
                return null;
            }

            return (result[0] << 16) | result[1];
        }

        private bool WriteRegister(ushort register, ushort value)
        {
            // Writes are refused while disconnected. The method then returns false without
            // touching the bus or the error state.
            if (!this.Connected)
            {
                Logger.Error(
                    $"Ignoring write to register {register}, because we are not connected.");
                return false;
            }

            try
            {
                // Uses the multiple-register write with a single value.
                this.modbusMaster.WriteMultipleRegisters((byte) this.ClientId, register, new[] { value });
            }
            catch (TimeoutException)
            {
                Logger.Error($"Timeout writing register {register}");

                // Timeouts and other failures are split the same way as in HandleReadException.
                this.ConnectionErrorOccurred();
                return false;
            }
            catch (Exception e)
            {
                Logger.Error($"Can't write register {register}: {e}");

                this.SetError(ErrorHandler.ChargePointErrors.ChargePointCommunicationFault, register);
                return false;
            }

            this.SetError(ErrorHandler.ChargePointErrors.NoChargePointError, register);
            return true;
        }

        /// <summary>
        /// This is the one-second job. It reads registers 46 to 50 and raises every status and
        /// measurement event on each pass, whether or not a value changed.
        /// </summary>
        private void ReadRegistersFull()
        {
            var result = this.ReadRegisters(46, 5, this.HandleReadException);
            if (result == null)
            {
                return;
            }

            // Word 1 carries the duty cycle in its low 12 bits and the car connection in bit 15.
            // For example, 0x80A0 gives duty cycle 160 with bit 15 set.
            var lastDutycycle1 = (ushort)(result[1] & 4095);
            // Phase currents arrive in reverse order: words 2, 3 and 4 hold L3, L2 and L1.
            var currentPhase3 = result[2];
            var currentPhase2 = result[3];
            var currentPhase1 = result[4];

            // read charge point state
            var state = (ABLStates)(result[0] & 255);
            var chargePointStatus = AblStatesToChargePointStatus(state);

            // If bit 15 is set the result is CarConnection value 1; if it is clear the result is
            // 0.
            var conn = (CarConnection)(((result[1] & 0b1000000000000000) == 0b1000000000000000) ? 1 : 0);
            this.OnCarConnectionChanged(new CarConnectionEventArgs(conn));
            // then check charge point status
            if (this.Interruption == InterruptionState.Interrupted &&
                chargePointStatus > ChargePointStatus.NotAvailable &&
                chargePointStatus < ChargePointStatus.Error)
            {
                if (this.WriteRegister(RegisterModifyState, RegisterValueInterruptedState))
                {
                    Logger.Info($"Ignore new state {chargePointStatus} on active interruption and reset interrupt state.");
                }
                else
                {
                    Logger.Error($"Can't reset interrupt state on active interruption.");
                }
            }

            // Raises the Interruption property as it currently stands, not a value decoded from
            // these registers.
            this.OnInterruptionStateChanged(new InterruptionStateEventArgs(this.Interruption));
            this.OnStatusChanged(new StatusEventArgs(chargePointStatus));
            // Charging covers PluggedIn and every status ordered after it, up to but not including
            // Error.
            var isCharging = (chargePointStatus >= ChargePointStatus.PluggedIn) &&
                             (chargePointStatus < ChargePointStatus.Error);

            this.OnChargingStateChanged(new OperatingStateEventArgs((OperatingState)(isCharging ? 1 : 0)));

            // Unlike the events above, the monitor is told only when either value changes.
            if (this._lastCarConnection != conn ||
                this._lastChargingState != isCharging)
            {
                this._lastCarConnection = conn;
                this._lastChargingState = isCharging;

                this.ForwardCarConnectionToChargingCompletedMonitoring(conn);
            }

            // In the error case the raw device state code goes into the fault state; otherwise an
            // all-zero fault state is raised.
            if (chargePointStatus == ChargePointStatus.Error)
            {
                this.OnFaultStateChanged(new FaultStateEventArgs(new FaultState((uint)state, 0, 0, 0)));
                this.SetInternalError?.Invoke(InternalChargePointErrorState.Error);
            }
            else
            {
                this.OnFaultStateChanged(new FaultStateEventArgs(new FaultState(0, 0, 0, 0)));
                this.SetInternalError?.Invoke(InternalChargePointErrorState.NoError);
            }

            // read charging current
            var cps1 = new CurrentValue(ConvertDutyCycleToChargeCurrent(lastDutycycle1));
            // final starts as the read setpoint and is adjusted by PushIntoLimits, which returns
            // true when it changed it. The adjusted value is written back to the device, while the
            // event below still reports the value that was read.
            var final = cps1;

            // Enforce limits before reporting values
            if (this.LoadCurrentLimits.PushIntoLimits(ref final))
            {
                Logger.Info($"Enforcing CurrentSetpoint to ETS ChargeCurrent limit {final}.");

                this.SetChargingCurrentSetpoint(final);
            }

            this.OnChargingCurrentSetpointChanged(new ChargingCurrentEventArgs(cps1));

            // A raw 1000 on a phase is reported as 0 A; the same substitution is made for L2 and
            // L3.
            if (currentPhase1 == 1000)
            {
                currentPhase1 = 0;
            }

            // highest and sum work on raw tenths and are scaled once at the end. For example, raw
            // 160, 158 and 0 give a highest phase of 16.0 A and a sum of 31.8 A.
            var highest = currentPhase1;
            var sum = currentPhase1;

            var measurementL1 = new CurrentValue(currentPhase1 / ABL_REGISTER_SCALE);
            this.OnChargingCurrentL1Changed(new ChargingCurrentEventArgs(measurementL1));

            // Each phase current is also raised as a PowerValue built from its CurrentValue; how
            // current becomes power is up to PowerValue.
            var currentL1 = new PowerValue(measurementL1);
            this.OnChargingPowerL1Changed(new ChargingPowerEventArgs(currentL1));

            if (currentPhase2 == 1000)
            {
                currentPhase2 = 0;
            }

            if (currentPhase2 > highest)
            {
                highest = currentPhase2;
            }

            sum += currentPhase2;

            var measurementL2 = new CurrentValue(currentPhase2 / ABL_REGISTER_SCALE);
            this.OnChargingCurrentL2Changed(new ChargingCurrentEventArgs(measurementL2));

            var currentL2 = new PowerValue(measurementL2);
            this.OnChargingPowerL2Changed(new ChargingPowerEventArgs(currentL2));

            if (currentPhase3 == 1000)
            {
                currentPhase3 = 0;
            }

            if (currentPhase3 > highest)
            {
                highest = currentPhase3;
            }

            sum += currentPhase3;

            var measurementL3 = new CurrentValue(currentPhase3 / ABL_REGISTER_SCALE);
            this.OnChargingCurrentL3Changed(new ChargingCurrentEventArgs(measurementL3));

            var currentL3 = new PowerValue(measurementL3);
            this.OnChargingPowerL3Changed(new ChargingPowerEventArgs(currentL3));

            var highestPhaseValue = new CurrentValue(highest / ABL_REGISTER_SCALE);
            this.OnChargingCurrentHighestPhaseValueChanged(new ChargingCurrentEventArgs(highestPhaseValue));
            // The charging-completed monitor receives the highest phase current, not the sum.
            this.ForwardChargingCurrentToChargingCompletedMonitoring(highestPhaseValue);

            var currentSum = new CurrentValue(sum / ABL_REGISTER_SCALE);
            this.OnChargingCurrentSumChanged(new ChargingCurrentEventArgs(currentSum));

            var currentSumPower = new PowerValue(currentSum);
            this.OnChargingPowerSumChanged(new ChargingPowerEventArgs(currentSumPower));
        }

        /// <summary>
        /// This sixty-second job is queued only when FirmwareVersionChanged had a handler at setup.
        /// </summary>
        private void ReadRegistersDeviceId()
        {
            int? result = this.ReadRegisters(1, this.HandleReadException);

            if (!result.HasValue)
            {
                return;
            }

            // Takes bits 12 to 15 and bits 8 to 11 of the joined value, which both come from the
            // high byte of the second word. For example, a second word of 0x3200 gives "3.2".
            var svnr = (uint?) ((result >>  8) & 0xF);
            var hwr  = (uint?) ((result >> 12) & 0xF);

            var firmwareVersion = $"{hwr}.{svnr}";

            this.OnFirmwareVersionChanged(new FirmwareVersionEventArgs(new FirmwareVersion(firmwareVersion)));
        }

        /// <summary>
        /// This five-second job is queued only when TemperatureWarningChanged had a handler at
        /// setup.
        /// </summary>
        private void ReadRegistersSystemFlags()
        {
            const ushort Register = 6;
            const ushort RegisterNumber = 2;

            var result = this.ReadRegisters(Register, RegisterNumber, this.HandleReadException);

            if (result == null)
            {
                return;
            }

            // If bit 7 of the second word is set the result is TemperatureWarning value 1; if it
            // is clear the result is 0.
            var systemFlags = (TemperatureWarning)(((result[1]& 0b0000000010000000) == 0b0000000010000000) ? 1 : 0);
            this.OnTemperatureWarningChanged(new TemperatureWarningEventArgs(systemFlags));
        }

        /// <summary>
        /// Several device codes collapse into one status, so the raw code survives only in the
        /// fault state raised by ReadRegistersFull.
        /// </summary>
        private static ChargePointStatus AblStatesToChargePointStatus(ABLStates state)
        {
            switch (state)
            {
                case ABLStates.OutletDisabled:
                    return ChargePointStatus.Interrupted;

                case ABLStates.CPOutOfRange:
                case ABLStates.CSOutOfRange:
                case ABLStates.DCResidualCurrentDetected:
                case ABLStates.InternalError:
                case ABLStates.LockOfSocketFailed:
                case ABLStates.OvercurrentDetected:
                case ABLStates.StateDRequestedByEV:
                case ABLStates.TemperatureOutsideLimits:
                case ABLStates.UnintendedClosedContact:
                case ABLStates.UnintendedOpenedContact:
                case ABLStates.UpstreamCommunicationTimeout:
                    return ChargePointStatus.Error;

                case ABLStates.ProductionTest:
                case ABLStates.BusIdle:
                case ABLStates.EVCCSetupMode:
                    return ChargePointStatus.NotAvailable;

                case ABLStates.WaitingForEv:
                    return ChargePointStatus.Available;

                case ABLStates.EVhasThePermissionToCharge:
                case ABLStates.EVisAskingForCharging:
                    return ChargePointStatus.PluggedIn;

                case ABLStates.EVisCharged:
                    return ChargePointStatus.Charging;

                case ABLStates.EVisChargedReducedCurrentError:
                case ABLStates.EVisChargedReducedCurrentImbalance:
                    return ChargePointStatus.ChargingWithReducedCurrent;
            }

            return ChargePointStatus.Illegal;
        }

        /// <summary>
        /// Only Interrupted (pause) and Continued (resume) are accepted. Interruption is updated only
        /// when the write succeeds, so a failed write leaves the old state.
        /// </summary>
        public override void SwitchInterruptionState(InterruptionState state)
        {
            ushort value;

            switch (state)
            {
                // Any other state writes nothing; it logs and flags ValueOutOfRange against the
                // modify-state register.
                default:
                    Logger.Error($"Can't set modify state: unknown interruption state {state}");
                    this.SetError(ErrorHandler.ChargePointErrors.ValueOutOfRange, RegisterModifyState);
                    return;

                case InterruptionState.Interrupted:
                    value = RegisterValueInterruptedState;
                    break;
                case InterruptionState.Continued:
                    // This is the resume value for RegisterModifyState.
                    value = 41377;
                    break;
            }

            if (this.WriteRegister(RegisterModifyState, value))
            {
                Logger.Info($"Set new modify state to {state:G}");
                this.Interruption = state;
            }
            else
            {
                Logger.Error($"Can't set {value} to modify state.");
            }
        }

        /// <summary>
        /// Raises the duty cycle one step at a time until it converts to at least
        /// LoadCurrentLimits.Min. With a 6 A minimum, 99 converts to 0 A and is raised to 100,
        /// which converts to 6.0 A. If no value up to 1000 reaches the minimum, it returns 1001,
        /// which SetChargingCurrentSetpoint rejects as out of range.
        /// </summary>
        private ushort ForceLowerCurrentLimit(ushort dutyCycle)
        {
            if (this.LoadCurrentLimits.Min != null)
            {
                while (ConvertDutyCycleToChargeCurrent(dutyCycle) < this.LoadCurrentLimits.Min.AsAmpere)
                {
                    dutyCycle++;
                    if (dutyCycle > 1000)
                    {
                        return dutyCycle;
                    }
                }
            }

            return dutyCycle;
        }

        /// <summary>
        /// Converts the requested current to a duty cycle and raises it to the configured minimum.
        /// It then rejects results outside 80 to 1000 with ValueOutOfRange on register 20, and
        /// otherwise writes the value. For 16 A, 160 / 0.6 truncates to 266, which reads back as
        /// 15.96 A.
        /// </summary>
        public override void SetChargingCurrentSetpoint(CurrentValue setpoint)
        {
            const ushort Register = 20;
            var newChargingCurrentDutyCycle = ConvertChargeCurrentToDutyCycle(setpoint.AsAmpere);
            newChargingCurrentDutyCycle = this.ForceLowerCurrentLimit(newChargingCurrentDutyCycle);

            if (newChargingCurrentDutyCycle < 80 || newChargingCurrentDutyCycle > 1000)
            {
                Logger.Error($"ChargingCurrent out of range DutyCycle (<80 or >1000): " +
                             $"{newChargingCurrentDutyCycle} ({setpoint.ToAmpereString()})");
                this.SetError(ErrorHandler.ChargePointErrors.ValueOutOfRange, Register);
                return;
            }

            Logger.Info($"Set new ChargingCurrent to {setpoint.ToAmpereString()} " +
                        $"({newChargingCurrentDutyCycle}/1000 Dutycycle)");

            if (!this.WriteRegister(Register, newChargingCurrentDutyCycle))
            {
                Logger.Error($"Can't set ChargingCurrent");
            }
        }

        /// <summary>
        /// This is the read-path counterpart of ConvertChargeCurrentToDutyCycle. For example, 160
        /// gives 9.6 A, 900 gives 65.0 A and 960 gives 80.0 A.
        /// </summary>
        private static double ConvertDutyCycleToChargeCurrent(ushort dc)
        {
            if (dc == 0)
            {
                return 0; // duty cycle set to 0% = no charging
            }

            if (dc < 100)
            {
                return 0; // duty cycle set below 10% = no charging
            }

            double result;
            if (dc <= 850)
            {
                // 0.6 A per 1% duty cycle
                result = dc * 0.6;
            }
            else if (dc <= 960)
            {
                // [(% duty cycle) - 64] * 2.5 A
                result = (dc - 640) * 2.5;
            }
            else
            {
                // Above 960 the value falls outside both bands and reads as 0 A.
                return 0;
            }

            return (result / ABL_REGISTER_SCALE);
        }

        /// <summary>
        /// Takes amperes and works in tenths. Up to 51.0 A it uses the 0.6 band; above that it uses
        /// the 2.5 band offset by 640. For example, 60 A gives 600 / 2.5 + 640 = 880. The cast
        /// truncates, so results can round down by one step.
        /// </summary>
        private static ushort ConvertChargeCurrentToDutyCycle(double value)
        {
            value *= ABL_REGISTER_SCALE;

            ushort result;
            if (value <= 510.0)
            {
                result = (ushort)(value / 0.6);
            }
            else
            {
                result = (ushort)((value / 2.5) + 640.0);
            }

            return result;
        }

        /// <summary>
        /// Each event is overridden here and raised only through its private On method. That method
        /// copies the delegate to a local before invoking it, so an unsubscribe on another thread
        /// between the null check and the call cannot cause a null reference.
        /// </summary>
        public override event EventHandler<FaultStateEventArgs> FaultStateChanged;
        public override event EventHandler<StatusEventArgs> StatusChanged;
        public override event EventHandler<CarConnectionEventArgs> CarConnectionChanged;
        public override event EventHandler<OperatingStateEventArgs> ChargingStateChanged;
        public override event EventHandler<InterruptionStateEventArgs> InterruptionStateChanged;
        public override event EventHandler<ChargingCurrentEventArgs> ChargingCurrentSetpointChanged;
        public override event EventHandler<ChargingCurrentEventArgs> ChargingCurrentSumChanged;
        public override event EventHandler<ChargingCurrentEventArgs> ChargingCurrentHighestPhaseValueChanged;
        public override event EventHandler<ChargingCurrentEventArgs> ChargingCurrentL1Changed;
        public override event EventHandler<ChargingCurrentEventArgs> ChargingCurrentL2Changed;
        public override event EventHandler<ChargingCurrentEventArgs> ChargingCurrentL3Changed;
        public override event EventHandler<ChargingPowerEventArgs> ChargingPowerSumChanged;
        public override event EventHandler<ChargingPowerEventArgs> ChargingPowerL1Changed;
        public override event EventHandler<ChargingPowerEventArgs> ChargingPowerL2Changed;
        public override event EventHandler<ChargingPowerEventArgs> ChargingPowerL3Changed;
        public override event EventHandler<FirmwareVersionEventArgs> FirmwareVersionChanged;
        public override event EventHandler<TemperatureWarningEventArgs> TemperatureWarningChanged;

        private void OnFaultStateChanged(FaultStateEventArgs e)
        {
            EventHandler<FaultStateEventArgs> handler = this.FaultStateChanged;
            handler?.Invoke(this, e);
        }

        private void OnStatusChanged(StatusEventArgs e)
        {
            EventHandler<StatusEventArgs> handler = this.StatusChanged;
            handler?.Invoke(this, e);
        }

        private void OnCarConnectionChanged(CarConnectionEventArgs e)
        {
            EventHandler<CarConnectionEventArgs> handler = this.CarConnectionChanged;
            handler?.Invoke(this, e);
        }

        private void OnChargingStateChanged(OperatingStateEventArgs e)
        {
            EventHandler<OperatingStateEventArgs> handler = this.ChargingStateChanged;
            handler?.Invoke(this, e);
        }

        /// <summary>
        /// Raised on every full poll, even when the interruption state is unchanged.
        /// </summary>
        private void OnInterruptionStateChanged(InterruptionStateEventArgs e)
        {
            EventHandler<InterruptionStateEventArgs> handler = this.InterruptionStateChanged;
            handler?.Invoke(this, e);
        }

        private void OnChargingCurrentSetpointChanged(ChargingCurrentEventArgs e)
        {
            EventHandler<ChargingCurrentEventArgs> handler = this.ChargingCurrentSetpointChanged;
            handler?.Invoke(this, e);
        }

        private void OnChargingCurrentSumChanged(ChargingCurrentEventArgs e)
        {
            EventHandler<ChargingCurrentEventArgs> handler = this.ChargingCurrentSumChanged;
            handler?.Invoke(this, e);
        }

        private void OnChargingCurrentHighestPhaseValueChanged(ChargingCurrentEventArgs e)
        {
            EventHandler<ChargingCurrentEventArgs> handler = this.ChargingCurrentHighestPhaseValueChanged;
            handler?.Invoke(this, e);
        }

        private void OnChargingCurrentL1Changed(ChargingCurrentEventArgs e)
        {
            EventHandler<ChargingCurrentEventArgs> handler = this.ChargingCurrentL1Changed;
            handler?.Invoke(this, e);
        }

        private void OnChargingCurrentL2Changed(ChargingCurrentEventArgs e)
        {
            EventHandler<ChargingCurrentEventArgs> handler = this.ChargingCurrentL2Changed;
            handler?.Invoke(this, e);
        }

        private void OnChargingCurrentL3Changed(ChargingCurrentEventArgs e)
        {
            EventHandler<ChargingCurrentEventArgs> handler = this.ChargingCurrentL3Changed;
            handler?.Invoke(this, e);
        }

        private void OnChargingPowerSumChanged(ChargingPowerEventArgs e)
        {
            EventHandler<ChargingPowerEventArgs> handler = this.ChargingPowerSumChanged;
            handler?.Invoke(this, e);
        }

        private void OnChargingPowerL1Changed(ChargingPowerEventArgs e)
        {
            EventHandler<ChargingPowerEventArgs> handler = this.ChargingPowerL1Changed;
            handler?.Invoke(this, e);
        }

        private void OnChargingPowerL2Changed(ChargingPowerEventArgs e)
        {
            EventHandler<ChargingPowerEventArgs> handler = this.ChargingPowerL2Changed;
            handler?.Invoke(this, e);
        }

        private void OnChargingPowerL3Changed(ChargingPowerEventArgs e)
        {
            EventHandler<ChargingPowerEventArgs> handler = this.ChargingPowerL3Changed;
            handler?.Invoke(this, e);
        }

        /// <summary>
        /// Raised only from ReadRegistersDeviceId.
        /// </summary>
        private void OnFirmwareVersionChanged(FirmwareVersionEventArgs e)
        {
            EventHandler<FirmwareVersionEventArgs> handler = this.FirmwareVersionChanged;
            handler?.Invoke(this, e);
        }

        /// <summary>
        /// Raised only from ReadRegistersSystemFlags.
        /// </summary>
        private void OnTemperatureWarningChanged(TemperatureWarningEventArgs e)
        {
            EventHandler<TemperatureWarningEventArgs> handler = this.TemperatureWarningChanged;
            handler?.Invoke(this, e);
        }
    }
}
