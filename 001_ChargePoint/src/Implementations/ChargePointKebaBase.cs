/*
 * Drives a charge point over Modbus on IP. It opens the connection, probes which of two register
 * layouts the device answers to, and then schedules periodic read jobs. Those jobs turn pairs of
 * 16-bit holding registers into status, current, power, energy, fault, serial, firmware and tag
 * events. Which jobs get scheduled depends on which events have subscribers when SetupPolling
 * runs, so handlers must be attached before that call. Writes set the current setpoint, the
 * interruption state and the connector unlock, and a lock shared between the setpoint write and
 * the setpoint poll lets a write suppress the next few polls. Failures are sorted into two kinds:
 * connection losses go to ConnectionErrorOccurred, and per-register communication faults go to
 * SetError.
 */
namespace ChargePoint.Implementations
{
    using System;
    using System.IO;

    using global::ChargePoint.Events;
    using global::ChargePoint.Exceptions;
    using global::ChargePoint.Interfaces;
    using ModbusCommunicationManager.Settings;
    using UnitValues;

    using Schedulers;

    /// <summary>
    /// Inherited members used here include modbusMaster, modbusCommManager, ClientId, Connected,
    /// Interruption, Logger and SetError. This class supplies the connection setup, the register
    /// map, the polling jobs and the write commands on top of them.
    /// </summary>
    public class ChargePointKebaBase : ChargePoint
    {
        /// <summary>
        /// Address and port that ReInitModbusConnection uses each time it builds a new master.
        /// </summary>
        private readonly IPConfig _ipConfig;
        private readonly IScheduler _scheduler;
        /// <summary>
        /// True only when a constructor created the scheduler itself. Dispose then disposes it; an
        /// injected scheduler stays false here and is left to whoever passed it in.
        /// </summary>
        private readonly bool _schedulerOwner;

        /// <summary>
        /// Register layout found by probing. It decides whether the firmware version is read from
        /// register 1013 (V101) or from 1018 (V102).
        /// </summary>
        internal enum ProtocolVersion
        {
            V101,
            V102
        };

        /// <summary>
        /// Null until a probe succeeds. Every reconnect resets it to null, so ReadFirmwareVersion
        /// probes again against the new connection.
        /// </summary>
        private ProtocolVersion? _modbusProtocolVersion;

        /// <summary>
        /// Last car connection handed to charging-completed monitoring. It is null before the first
        /// successful status read, so the first reading is always forwarded.
        /// </summary>
        private CarConnection? _lastCarConnection;

        /// <summary>
        /// Guards the two counters below and is shared by SetChargingCurrentSetpoint and
        /// ReadChargingCurrent. The delay is how many setpoint polls to skip after a write: 3 once
        /// SetupPolling schedules the setpoint poll, otherwise 0, so nothing is skipped. The count
        /// is how many skips remain.
        /// </summary>
        private readonly object _chargingCurrentPollingLock = new object();
        private uint _chargingCurrentPollingDelay = 0;
        private uint _chargingCurrentPollingDelayCount = 0;

        /// <summary>
        /// Creates and owns a scheduler built from the slot number, so Dispose will dispose it.
        /// </summary>
        public ChargePointKebaBase(uint slot, IPConfig ipConfig, byte clientId, CurrentLimits loadCurrentLimits, ErrorCallbacks errorCallbackFuncs)
            : base(slot, (ModbusIndividualAddress)clientId, loadCurrentLimits, errorCallbackFuncs)
        {
            this._ipConfig = ipConfig;
            this._schedulerOwner = true;
            this._scheduler = new Scheduler(slot);
        }

        /// <summary>
        /// Same as above, and also passes charging-completed monitoring to the base, which consumes
        /// the forwarded car connection and highest phase current.
        /// </summary>
        public ChargePointKebaBase(uint slot, IPConfig ipConfig, byte clientId, CurrentLimits loadCurrentLimits, ErrorCallbacks errorCallbackFuncs, IChargingCompletedMonitoring chargingCompletedMonitoring)
            : base(slot, (ModbusIndividualAddress)clientId, loadCurrentLimits, errorCallbackFuncs, chargingCompletedMonitoring)
        {
            this._ipConfig = ipConfig;
            this._schedulerOwner = true;
            this._scheduler = new Scheduler(slot);
        }

        /// <summary>
        /// Uses the given scheduler without taking ownership; Dispose will not dispose it.
        /// </summary>
        public ChargePointKebaBase(uint slot, IPConfig ipConfig, byte clientId, CurrentLimits loadCurrentLimits, IScheduler scheduler, ErrorCallbacks errorCallbackFuncs)
            : base(slot, (ModbusIndividualAddress)clientId, loadCurrentLimits, errorCallbackFuncs)
        {
            this._ipConfig = ipConfig;
            this._scheduler = scheduler;
        }

        /// <summary>
        /// Injected, not-owned scheduler plus charging-completed monitoring.
        /// </summary>
        public ChargePointKebaBase(uint slot, IPConfig ipConfig, byte clientId, CurrentLimits loadCurrentLimits, IScheduler scheduler, ErrorCallbacks errorCallbackFuncs, IChargingCompletedMonitoring chargingCompletedMonitoring)
            : base(slot, (ModbusIndividualAddress)clientId, loadCurrentLimits, errorCallbackFuncs, chargingCompletedMonitoring)
        {
            this._ipConfig = ipConfig;
            this._scheduler = scheduler;
        }

        /// <summary>
        /// Passes the connecting timer to the base; the scheduler is injected and not owned.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("StyleCop.CSharp.NamingRules", "SA1305:FieldNamesMustNotUseHungarianNotation", Justification = "Reviewed. Suppression is OK here.")]
        public ChargePointKebaBase(uint slot, IPConfig ipConfig, byte clientId, CurrentLimits loadCurrentLimits, IScheduler scheduler, ErrorCallbacks errorCallbackFuncs, Timers.ITimer connectingTimer)
            : base(slot, (ModbusIndividualAddress)clientId, loadCurrentLimits, errorCallbackFuncs, connectingTimer)
        {
            this._ipConfig = ipConfig;
            this._scheduler = scheduler;
        }

        protected override void CheckModbusConnection()
        {
        }

        /// <summary>
        /// Disposes any previous master before building a new one, so each instance holds at most
        /// one connection. Clearing the protocol version makes the next firmware read probe the
        /// layout again.
        /// </summary>
        protected override void ReInitModbusConnection()
        {
            if (this.modbusMaster != null)
            {
                this.modbusMaster.Dispose();
                this.modbusMaster = null;
            }

            this._modbusProtocolVersion = null;

            // Any exception from the connection manager is rethrown as not reachable, with the
            // original kept as inner exception. A null master is reported the same way below, so
            // callers only need to handle one exception type.
            try
            {
                this.modbusMaster = this.modbusCommManager.CreateModbusIP(new ModbusIpSettings(this._ipConfig.Address, false, 3, this._ipConfig.Port));
            }
            catch (Exception e)
            {
                throw new ChargePointNotReachableException("Connecting to charge point failed", e);
            }

            if (this.modbusMaster == null)
            {
                throw new ChargePointNotReachableException("ModbusMaster instance is null");
            }
        }

        /// <summary>
        /// Tries the V102 register first and falls back to the V101 register. Both reads run
        /// without error reporting and use the base class's DebugLogReadException handler, so an
        /// absent register does not raise a fault. If neither answers, the exception propagates to
        /// the caller.
        /// </summary>
        protected override void CheckChargePointAvailability()
        {
            this.Logger.Debug("Modbus protocol version unknown, checking for v1.02 first, then v1.01");

            // Check for available protocol version first using register 1018 and check for v1.02
            if (this.ReadUint32Register(1018, this.DebugLogReadException, false) != null)
            {
                this._modbusProtocolVersion = ProtocolVersion.V102;
                this.Logger.Info("Modbus protocol version v1.02 found");
            }
            else
            {
                // Check for register 1013 for v1.01
                if (this.ReadUint32Register(1013, this.DebugLogReadException, false) != null)
                {
                    this._modbusProtocolVersion = ProtocolVersion.V101;
                    this.Logger.Info("Modbus protocol version v1.01 found");
                }
                else
                {
                    throw new ChargePointNotIdentifiableException("Charge point not identifiable");
                }
            }
        }

        /// <summary>
        /// Each job is added only if its event has a subscriber at this moment, so handlers
        /// attached later are never polled for. The status job is the only one added
        /// unconditionally, and it runs every second.
        /// </summary>
        protected override void SetupPolling()
        {
            if (this.ChargingCurrentSetpointChanged != null)
            {
                // With the setpoint poll every 5 s, a delay of 3 skips about 15 s of read-backs
                // after each write.
                this._chargingCurrentPollingDelay = 3u;
                this._scheduler.Add(this.ReadChargingCurrent, TimeSpan.FromSeconds(5));
            }

            this._scheduler.Add(this.ReadChargePointStatus, TimeSpan.FromSeconds(1));

            // One job feeds all of these events: the per-phase, sum and highest-phase currents,
            // the per-phase and total power, and charging-completed monitoring. Any single
            // subscriber therefore schedules it.
            if (this.ChargingCurrentSumChanged != null ||
                this.ChargingCurrentHighestPhaseValueChanged != null ||
                this.ChargingCurrentL1Changed != null ||
                this.ChargingCurrentL2Changed != null ||
                this.ChargingCurrentL3Changed != null ||
                this.IsChargingCompletedMonitoringAvailable ||
                this.ChargingPowerL1Changed != null ||
                this.ChargingPowerL2Changed != null ||
                this.ChargingPowerL3Changed != null ||
                this.ChargingPowerSumChanged != null)
            {
                this._scheduler.Add(this.ReadCurrentRegisters, TimeSpan.FromSeconds(5));
            }

            if (this.SerialNumberChanged != null)
            {
                // Serial number and firmware version rarely change, so these jobs run every 60 s
                // instead of 5 s.
                this._scheduler.Add(this.ReadSerialNumber, TimeSpan.FromSeconds(60));
            }

            if (this.FirmwareVersionChanged != null)
            {
                this._scheduler.Add(this.ReadFirmwareVersion, TimeSpan.FromSeconds(60));
            }

            if (this.EnergyConsumptionLastChargeChanged != null)
            {
                this._scheduler.Add(this.ReadChargedEnergyCurrent, TimeSpan.FromSeconds(5));
            }

            if (this.TotalEnergyConsumptionChanged != null)
            {
                this._scheduler.Add(this.ReadTotalEnergyConsumption, TimeSpan.FromSeconds(5));
            }

            if (this.FaultStateChanged != null)
            {
                this._scheduler.Add(this.ReadFaultRegisters, TimeSpan.FromSeconds(5));
            }

            if (this.RFIDTagChanged != null)
            {
                this._scheduler.Add(this.ReadRFIDRegisters, TimeSpan.FromSeconds(5));
            }
        }

        protected override void StartPolling()
        {
            this.Logger.Debug("Start polling");
            // Start and Stop act only on the scheduler; the jobs themselves come from
            // SetupPolling.
            this._scheduler.Start();
        }

        protected override void StopPolling()
        {
            this.Logger.Debug("Stop polling");
            this._scheduler?.Stop();
        }

        /// <summary>
        /// The scheduler is disposed only when this instance created it. The master is disposed and
        /// cleared whenever disposing is true, before the base class releases its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (this._schedulerOwner)
                {
                    this._scheduler?.Dispose();
                }

                this.modbusMaster?.Dispose();
                this.modbusMaster = null;
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// InvalidOperationException, TimeoutException and any IOException count as a lost
        /// connection, except an IOException whose message contains "Unexpected byte count".
        /// Everything else, including that IOException, becomes a communication fault tied to the
        /// register.
        /// </summary>
        private void HandleReadExceptionWithErrorReporting(ushort register, Exception ex)
        {
            if ((ex is InvalidOperationException) ||
                (ex is TimeoutException) ||
                ((ex is IOException) && !ex.Message.Contains("Unexpected byte count")))
            {
                // Connection error
                this.Logger.Error(string.Format("Connection problem during read register {0}: {1}", register, ex.Message));
                this.ConnectionErrorOccurred();
            }
            else
            {
                // Other exceptions (read problems)
                this.Logger.Error(string.Format("Can't read register {0}: {1}", register, ex.Message));
                this.SetError(ErrorHandler.ChargePointErrors.ChargePointCommunicationFault, register);
            }
        }

        /// <summary>
        /// Same classification as above, but read problems are only logged at debug level and set
        /// no error. Probing uses this handler because an absent register is expected there.
        /// </summary>
        private void HandleReadExceptionWithoutErrorReporting(ushort register, Exception ex)
        {
            if ((ex is InvalidOperationException) ||
                (ex is TimeoutException) ||
                ((ex is IOException) && !ex.Message.Contains("Unexpected byte count")))
            {
                // Connection error
                this.Logger.Error(string.Format("Connection problem during read register {0}: {1}", register, ex.Message));
                this.ConnectionErrorOccurred();
            }
            else
            {
                // Other exceptions (read problems)
                this.Logger.Debug(string.Format("Can't read register {0}: {1}", register, ex.Message));
            }
        }

        /// <summary>
        /// Reads two consecutive holding registers and joins them high word first. For example,
        /// words 0x0001 and 0x86A0 give 0x000186A0 = 100000. A null or wrong-length response is
        /// thrown inside the try, so it reaches the same callback as transport errors. On success
        /// with errorReporting, the register's error is cleared. Any failure returns null, which
        /// every caller checks for.
        /// </summary>
        private uint? ReadUint32Register(
            ushort register,
            OnReadException onReadExceptionCallback,
            bool errorReporting = true)
        {
            try
            {
                var data = this.modbusMaster.ReadHoldingRegisters((byte)this.ClientId, register, 2);

                if (data == null || data.Length != 2)
                {
                    throw new InvalidResponseLengthException(2, (uint?)data?.Length);
                }

                if (errorReporting)
                {
                    this.SetError(ErrorHandler.ChargePointErrors.NoChargePointError, register);
                }

                return ((uint)data[0] << 16) | data[1];
            }
            catch (Exception ex)
            {
                onReadExceptionCallback(register, ex);
                return null;
            }
        }

        /// <summary>
        /// Returns true when the write went through or hit the tolerated echo mismatch, and clears
        /// any error on that register. When not connected, it logs and returns false without
        /// touching the bus.
        /// </summary>
        private bool WriteRegister(ushort register, ushort value)
        {
            if (!this.Connected)
            {
                this.Logger.Error(string.Format("Ignoring write to register {0}, because we are not connected.", register));
                return false;
            }

            try
            {
                this.modbusMaster.WriteSingleRegister((byte)this.ClientId, register, value);
            }
            catch (IOException e) when (e.Message.StartsWith("Unexpected start address in response. Expected ") && e.Message.EndsWith(", received 1024."))
            {
                // Swallow exception from NModbus4 library, which occurs when charge station forgets to
                // echo "StartingAddress" in response
                // "Unexpected start address in response. Expected 5014, received 1024."
            }
            catch (Exception ex)
            {
                // Any other IOException lands here as a connection error.
                if ((ex is InvalidOperationException) ||
                    (ex is TimeoutException) ||
                    (ex is IOException))
                {
                    // Connection error
                    this.Logger.Error(string.Format("Connection problem during write register {0}", register));
                    this.ConnectionErrorOccurred();
                }
                else
                {
                    // Other exceptions (write problems)
                    this.Logger.Error(string.Format("Can't write register {0}: {1}", register, ex));
                    this.SetError(ErrorHandler.ChargePointErrors.ChargePointCommunicationFault, register);
                }

                return false;
            }

            this.SetError(ErrorHandler.ChargePointErrors.NoChargePointError, register);
            return true;
        }

        /// <summary>
        /// Maps the charging-state register, using the cable state only for state 2. State 2 with
        /// cable state 7 gives PluggedIn; with cable state 5 it gives Available, even though
        /// ReadChargePointStatus reports the car as connected. State 1 is Available only while
        /// Interruption is Continued. Values above 5 give Illegal.
        /// </summary>
        private ChargePointStatus ParseChargePointStatus(uint chargingState, uint cableState)
        {
            switch (chargingState)
            {
                case 0:
                    return ChargePointStatus.Startup;
                case 1:
                    return this.Interruption != InterruptionState.Continued ? ChargePointStatus.Interrupted : ChargePointStatus.Available;
                case 2:
                    return cableState != 7 ? ChargePointStatus.Available : ChargePointStatus.PluggedIn;
                case 3:
                    return ChargePointStatus.Charging;
                case 4:
                    return ChargePointStatus.Error;
                case 5:
                    return ChargePointStatus.Interrupted;
                default:
                    return ChargePointStatus.Illegal;
            }
        }

        /// <summary>
        /// Runs every second and reads charging state (1000) and cable state (1004). If either read
        /// fails, nothing is raised this cycle. Events are raised on every poll, not only on
        /// change, in this order: car connection, interruption, status, charging state.
        /// </summary>
        private void ReadChargePointStatus()
        {
            var chargingState = this.ReadUint32Register(1000, this.HandleReadExceptionWithErrorReporting);
            if (chargingState == null)
            {
                // Can't read charging state (handled in ReadUint32Register)
                return;
            }

            var cableState = this.ReadUint32Register(1004, this.HandleReadExceptionWithErrorReporting);
            if (cableState == null)
            {
                // Can't read cable state (handled in ReadUint32Register)
                return;
            }

            // Cable states 5 and 7 both count as connected; any other value counts as
            // disconnected.
            var carConnection = (cableState == 5 || cableState == 7) ? CarConnection.Connected : CarConnection.Disconnected;

            this.OnCarConnectionChanged(new CarConnectionEventArgs(carConnection));

            var status = this.ParseChargePointStatus(chargingState.Value, cableState.Value);

            // While an interruption is active, a reported state between Available and Interrupted in
            // enum order is not accepted as a real resume. Register 5014 is written with 0 to stay
            // paused, and the status is still reported below.
            if (this.Interruption == InterruptionState.Interrupted && status > ChargePointStatus.Available && status < ChargePointStatus.Interrupted)
            {
                if (this.WriteRegister(5014, (ushort)0))
                {
                    this.Logger.Info($"Ignore new state {status} on active interruption and reset interrupt state.");
                }
                else
                {
                    this.Logger.Error("Can't reset interrupt state on active interruption.");
                }
            }

            // Carries the instance's current Interruption value, which this method never changes.
            this.OnInterruptionStateChanged(new InterruptionStateEventArgs(this.Interruption));

            this.OnStatusChanged(new StatusEventArgs(status));

            // Only the three charging statuses count as started. Everything else, including
            // Interrupted and Error, counts as stopped.
            var operatingState = status == ChargePointStatus.Charging || status == ChargePointStatus.ChargingAndVentilation || status == ChargePointStatus.ChargingWithReducedCurrent;

            this.OnChargingStateChanged(new OperatingStateEventArgs(operatingState ? OperatingState.Started : OperatingState.Stopped));

            // Unlike the event raised above, monitoring receives the car connection only when it
            // differs from the last one forwarded.
            if (!this._lastCarConnection.HasValue || this._lastCarConnection.Value != carConnection)
            {
                this._lastCarConnection = carConnection;
                this.ForwardCarConnectionToChargingCompletedMonitoring(carConnection);
            }
        }

        /// <summary>
        /// A skip count left by SetChargingCurrentSetpoint uses up this poll without reading.
        /// Otherwise register 1100 is read in mA. A non-zero value outside the configured load
        /// limits is pushed into them and written back as a new setpoint.
        /// </summary>
        private void ReadChargingCurrent()
        {
            CurrentValue retCurrentValue = null;

            lock (this._chargingCurrentPollingLock)
            {
                if (this._chargingCurrentPollingDelayCount > 0)
                {
                    this._chargingCurrentPollingDelayCount--;
                    return;
                }

                var retChargingCurrentValue = this.ReadUint32Register(1100, this.HandleReadExceptionWithErrorReporting);

                if (retChargingCurrentValue != null)
                {
                    var currentValue = new CurrentValue((double)retChargingCurrentValue.Value, CurrentUnit.MilliAmpere);

                    var correctedValue = currentValue;

                    // Zero is neither corrected nor reported, so retCurrentValue stays null and no
                    // event follows.
                    if (retChargingCurrentValue.Value != 0)
                    {
                        // PushIntoLimits moves correctedValue into range and returns true when it
                        // had to. The write then takes the same lock again; this succeeds because
                        // Monitor locks are re-entrant on the same thread. The write also resets
                        // the skip count.
                        if (this.LoadCurrentLimits.PushIntoLimits(ref correctedValue))
                        {
                            this.Logger.Info(string.Format("Enforcing CurrentSetpoint to ETS ChargeCurrent limit {0}.", correctedValue));
                            this.SetChargingCurrentSetpoint(correctedValue);
                        }

                        // The event below carries the value as read, not the corrected one.
                        retCurrentValue = currentValue;
                    }
                }
            }

            // Raised outside the lock, so handlers cannot hold up a concurrent setpoint write.
            if (retCurrentValue != null)
            {
                // set initial retChargingCurrentValue for charging completed monitoring
                this.OnChargingCurrentSetpointChanged(new ChargingCurrentEventArgs(retCurrentValue));
            }
        }

        /// <summary>
        /// Reads total power (1020) and the phase currents L1, L2 and L3 (1008, 1010, 1012) in mA.
        /// A phase whose read fails is left out of the highest and sum values. Per-phase power is
        /// the total power shared in proportion to each phase current, so it needs both the total
        /// power and that phase's current.
        /// </summary>
        private void ReadCurrentRegisters()
        {
            uint? highestCurrent = null;
            uint? sumCurrent = null;

            PowerValue retPowerSumValue = null;
            var retPowerSumRegister = this.ReadUint32Register(1020, this.HandleReadExceptionWithErrorReporting);
            if (retPowerSumRegister != null)
            {
                // The raw value is divided by 1000 and taken as watts, so 11000000 gives 11000 W.
                retPowerSumValue = new PowerValue((double)retPowerSumRegister / 1000, PowerUnit.Watt);
                this.OnChargingPowerSumChanged(new ChargingPowerEventArgs(retPowerSumValue));
            }

            var retCurrentL1Register = this.ReadUint32Register(1008, this.HandleReadExceptionWithErrorReporting);
            if (retCurrentL1Register != null)
            {
                this.OnChargingCurrentL1Changed(new ChargingCurrentEventArgs(new CurrentValue((double)retCurrentL1Register.Value, CurrentUnit.MilliAmpere)));
                // L1 seeds both the running maximum and the sum. Later phases extend them, or seed
                // them if L1 failed.
                highestCurrent = sumCurrent = retCurrentL1Register;
            }

            var retCurrentL2Register = this.ReadUint32Register(1010, this.HandleReadExceptionWithErrorReporting);
            if (retCurrentL2Register != null)
            {
                this.OnChargingCurrentL2Changed(new ChargingCurrentEventArgs(new CurrentValue((double)retCurrentL2Register.Value, CurrentUnit.MilliAmpere)));

                // Keeps the larger of the running maximum and L2, or L2 alone when L1 failed.
                highestCurrent = highestCurrent.HasValue ? (highestCurrent < retCurrentL2Register ? retCurrentL2Register : highestCurrent) : retCurrentL2Register;
                sumCurrent = !sumCurrent.HasValue ? retCurrentL2Register : sumCurrent + retCurrentL2Register;
            }

            var retCurrentL3Register = this.ReadUint32Register(1012, this.HandleReadExceptionWithErrorReporting);
            if (retCurrentL3Register != null)
            {
                this.OnChargingCurrentL3Changed(new ChargingCurrentEventArgs(new CurrentValue((double)retCurrentL3Register.Value, CurrentUnit.MilliAmpere)));

                highestCurrent = highestCurrent.HasValue ? (highestCurrent < retCurrentL3Register ? retCurrentL3Register : highestCurrent) : retCurrentL3Register;
                sumCurrent = !sumCurrent.HasValue ? retCurrentL3Register : sumCurrent + retCurrentL3Register;
            }

            if (highestCurrent != null)
            {
                var retCurrentValue = new CurrentValue((double)highestCurrent, CurrentUnit.MilliAmpere);
                this.OnChargingCurrentHighestPhaseValueChanged(new ChargingCurrentEventArgs(retCurrentValue));
                // Charging-completed monitoring receives the highest phase current.
                this.ForwardChargingCurrentToChargingCompletedMonitoring(retCurrentValue);
            }

            if (retCurrentL1Register != null && retPowerSumValue != null && sumCurrent != null)
            {
                // With L1 8000, L2 8000 and L3 16000 mA, the sum is 32000. At a total of 11000 W,
                // L1 gets 0.25 × 11000 = 2750 W. A zero sum gives factor 0, so 0 W, instead of a
                // division by zero. The sum covers only the phases that were read.
                var factor = sumCurrent == 0 ? 0 : (double)retCurrentL1Register.Value / sumCurrent.Value;
                var power = retPowerSumValue.AsWatt * factor;

                this.OnChargingPowerL1Changed(new ChargingPowerEventArgs(new PowerValue(power, PowerUnit.Watt)));
            }

            if (retCurrentL2Register != null && retPowerSumValue != null && sumCurrent != null)
            {
                var factor = sumCurrent == 0 ? 0 : (double)retCurrentL2Register.Value / sumCurrent.Value;
                var power = retPowerSumValue.AsWatt * factor;

                this.OnChargingPowerL2Changed(new ChargingPowerEventArgs(new PowerValue(power, PowerUnit.Watt)));
            }

            if (retCurrentL3Register != null && retPowerSumValue != null && sumCurrent != null)
            {
                var factor = sumCurrent == 0 ? 0 : (double)retCurrentL3Register.Value / sumCurrent.Value;
                var power = retPowerSumValue.AsWatt * factor;

                this.OnChargingPowerL3Changed(new ChargingPowerEventArgs(new PowerValue(power, PowerUnit.Watt)));
            }

            // The sum event is raised last, after every per-phase event.
            if (sumCurrent != null)
            {
                var retCurrentValue = new CurrentValue((double)sumCurrent, CurrentUnit.MilliAmpere);
                this.OnChargingCurrentSumChanged(new ChargingCurrentEventArgs(retCurrentValue));
            }
        }

        private void ReadSerialNumber()
        {
            // The serial number register's value is reported as its decimal text.
            var retRegister = this.ReadUint32Register(1014, this.HandleReadExceptionWithErrorReporting);
            if (retRegister == null)
            {
                return;
            }

            this.OnSerialNumberChanged(new SerialNumberEventArgs(retRegister.Value.ToString()));
        }

        /// <summary>
        /// Picks the firmware register by protocol version and probes first when the version is
        /// unknown, as after a reconnect. The V102 probe reports nothing on failure, but the V101
        /// probe does. If both fail, the version stays null, so the next run probes again.
        /// </summary>
        private void ReadFirmwareVersion()
        {
            uint? retRegister = null;

            if (this._modbusProtocolVersion == null)
            {
                // Modbus protocol version is unset. No read attempts occurred yet.
                // Again try to figure out right modbus protocol version!

                this.Logger.Debug("Modbus protocol version unknown, checking for v1.02 first, then v1.01");

                retRegister = this.ReadUint32Register(1018, this.HandleReadExceptionWithoutErrorReporting, false);

                if (retRegister != null)
                {
                    this._modbusProtocolVersion = ProtocolVersion.V102;

                    this.Logger.Debug("Modbus protocol version v1.02 found");

                    // Clears errors on both candidate registers, since an earlier failed probe may
                    // have set one of them.
                    this.SetError(ErrorHandler.ChargePointErrors.NoChargePointError, 1013);
                    this.SetError(ErrorHandler.ChargePointErrors.NoChargePointError, 1018);
                }
                else
                {
                    retRegister = this.ReadUint32Register(1013, this.HandleReadExceptionWithErrorReporting, true);

                    if (retRegister != null)
                    {
                        this._modbusProtocolVersion = ProtocolVersion.V101;
                        this.Logger.Debug("Modbus protocol version v1.01 found");

                        this.SetError(ErrorHandler.ChargePointErrors.NoChargePointError, 1013);
                        this.SetError(ErrorHandler.ChargePointErrors.NoChargePointError, 1018);
                    }
                    else
                    {
                        // Set ReadError for v1.01 because we don't intend to check v1.02 register for update anymore
                        this.Logger.Debug("No compatible Modbus protocol version found");
                        // Only 1013 is marked faulty. The V102 register's error stays as it was,
                        // because its probe did not report.
                        this.SetError(ErrorHandler.ChargePointErrors.ChargePointCommunicationFault, 1013);
                    }
                }
            }
            else if (this._modbusProtocolVersion == ProtocolVersion.V101)
            {
                // Modbus protocol version v1.01 -> read register 1013
                retRegister = this.ReadUint32Register(1013, this.HandleReadExceptionWithErrorReporting, true);
            }
            else if (this._modbusProtocolVersion == ProtocolVersion.V102)
            {
                // Modbus protocol version v1.02 -> read register 1018
                retRegister = this.ReadUint32Register(1018, this.HandleReadExceptionWithErrorReporting, true);
            }

            if (retRegister == null)
            {
                return;
            }

            var retUInt32 = retRegister.Value;

            // The top three bytes are major, minor and patch, and the low byte is dropped. For
            // example, 0x01020300 gives "1.2.3".
            var majorVersion = (retUInt32 >> 24) & 0xFF;
            var minorVersion = (retUInt32 >> 16) & 0xFF;
            var patchVersion = (retUInt32 >> 8) & 0xFF;

            var retString = majorVersion + "." + minorVersion + "." + patchVersion;

            this.OnFirmwareVersionChanged(new FirmwareVersionEventArgs(new FirmwareVersion(retString)));
        }

        private void ReadChargedEnergyCurrent()
        {
            var retRegister = this.ReadUint32Register(1502, this.HandleReadExceptionWithErrorReporting);
            if (retRegister != null)
            {
                // The raw value is in tenths of a watt-hour, so 12345 becomes 1234.5 Wh.
                var energyValue = new EnergyValue(retRegister.Value * 0.1, EnergyUnit.WattHour);

                this.OnEnergyConsumptionLastChargeChanged(new EnergyConsumptionEventArgs(energyValue));
            }
        }

        private void ReadTotalEnergyConsumption()
        {
            var retRegister = this.ReadUint32Register(1036, this.HandleReadExceptionWithErrorReporting);
            if (retRegister != null)
            {
                // Same scaling as the last-charge energy, applied to register 1036.
                var energyValue = new EnergyValue(retRegister.Value * 0.1, EnergyUnit.WattHour);

                this.OnTotalEnergyConsumptionChanged(new EnergyConsumptionEventArgs(energyValue));
            }
        }

        /// <summary>
        /// The raw fault register becomes the fault code, with the other fields zero. A value of 0
        /// clears the internal error state; any other value sets it.
        /// </summary>
        private void ReadFaultRegisters()
        {
            var retRegister = this.ReadUint32Register(1006, this.HandleReadExceptionWithErrorReporting);
            if (retRegister == null)
            {
                return;
            }

            // NOTE: Keba reports fault states only (no corrective maintenance advice)!
            var faultState = new FaultState(retRegister.Value, 0, 0, 0);
            this.OnFaultStateChanged(new FaultStateEventArgs(faultState));
            this.SetInternalError(retRegister == 0 ? InternalChargePointErrorState.NoError : InternalChargePointErrorState.Error);
        }

        private void ReadRFIDRegisters()
        {
            var retRegister = this.ReadUint32Register(1500, this.HandleReadExceptionWithErrorReporting);
            if (retRegister == null)
            {
                return;
            }

            // The raw 32-bit register value is passed on unchanged as the tag.
            this.OnRfidTagChanged(new RFIDEventArgs(retRegister.Value));
        }

        /// <summary>
        /// Writes the numeric value of the target InterruptionState to register 5014. Interruption
        /// is updated only if the write succeeded, so a failed write leaves the previous state for
        /// ReadChargePointStatus to act on.
        /// </summary>
        private void EnableDisableChargingStation(bool state)
        {
            this.Logger.Info((state ? "Enable" : "Disable") + " charge point");

            if (this.WriteRegister(5014, (ushort)(state ? InterruptionState.Continued : InterruptionState.Interrupted)))
            {
                this.Interruption = state ? InterruptionState.Continued : InterruptionState.Interrupted;
            }
            else
            {
                this.Logger.Error("Can't " + (state ? "enable" : "disable") + " charge point");
            }
        }

        public override void UnlockCarConnection()
        {
            this.Logger.Info("Unlock car connection");
            // Unlocking is a write of 0 to register 5012; a failure is only logged.
            if (!this.WriteRegister(5012, 0))
            {
                this.Logger.Error("Can't unlock car connection");
            }
        }

        public override void SwitchInterruptionState(InterruptionState state)
        {
            // Any state other than Continued disables the charge point.
            this.EnableDisableChargingStation(state == InterruptionState.Continued);
        }

        public override void SetChargingCurrentSetpoint(CurrentValue setpoint)
        {
            // Values outside 6000–63000 mA are rejected with a range error on 5004, and nothing is
            // written. The upper bound also keeps the ushort cast below its 65535 limit.
            if (setpoint.AsMilliAmpere < 6000 || setpoint.AsMilliAmpere > 63000)
            {
                this.Logger.Error("ChargingCurrent out of range (<6000mA or >63000mA): " + setpoint);
                this.SetError(ErrorHandler.ChargePointErrors.ValueOutOfRange, 5004);
                return;
            }

            CurrentValue retChargingCurrentValue = null;

            // The skip count is set before the write and under the poll's lock, so no read-back
            // can slip in between. It is set even if the write then fails.
            lock (this._chargingCurrentPollingLock)
            {
                // suppress next <chargingCurrentPollingDelay> polling accesses after setting	
                this._chargingCurrentPollingDelayCount = this._chargingCurrentPollingDelay;

                this.Logger.Info("Set new ChargingCurrent to " + setpoint);
                if (this.WriteRegister(5004, (ushort)setpoint.AsMilliAmpere))
                {
                    retChargingCurrentValue = setpoint;
                }
                else
                {
                    this.Logger.Error("Can't set ChargingCurrent");
                }
            }

            // The event fires only after a successful write, and outside the lock.
            if (retChargingCurrentValue != null)
            {
                this.OnChargingCurrentSetpointChanged(new ChargingCurrentEventArgs(retChargingCurrentValue));
            }
        }

        /// <summary>
        /// These events are raised through the private On helpers below, and SetupPolling checks
        /// them for subscribers when it decides which jobs to add.
        /// </summary>
        public override event EventHandler<FaultStateEventArgs> FaultStateChanged;
        public override event EventHandler<InterruptionStateEventArgs> InterruptionStateChanged;
        public override event EventHandler<StatusEventArgs> StatusChanged;
        public override event EventHandler<CarConnectionEventArgs> CarConnectionChanged;
        public override event EventHandler<OperatingStateEventArgs> ChargingStateChanged;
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
        public override event EventHandler<EnergyConsumptionEventArgs> EnergyConsumptionLastChargeChanged;
        public override event EventHandler<EnergyConsumptionEventArgs> TotalEnergyConsumptionChanged;
        public override event EventHandler<SerialNumberEventArgs> SerialNumberChanged;
        public override event EventHandler<FirmwareVersionEventArgs> FirmwareVersionChanged;
        public override event EventHandler<RFIDEventArgs> RFIDTagChanged;

        /// <summary>
        /// Each helper raises its event synchronously on the calling thread, and does nothing when
        /// there are no subscribers.
        /// </summary>
        private void OnFaultStateChanged(FaultStateEventArgs e)
        {
            this.FaultStateChanged?.Invoke(this, e);
        }

        private void OnInterruptionStateChanged(InterruptionStateEventArgs e)
        {
            this.InterruptionStateChanged?.Invoke(this, e);
        }

        private void OnStatusChanged(StatusEventArgs e)
        {
            this.StatusChanged?.Invoke(this, e);
        }

        private void OnCarConnectionChanged(CarConnectionEventArgs e)
        {
            this.CarConnectionChanged?.Invoke(this, e);
        }

        private void OnChargingStateChanged(OperatingStateEventArgs e)
        {
            this.ChargingStateChanged?.Invoke(this, e);
        }

        private void OnChargingCurrentSetpointChanged(ChargingCurrentEventArgs e)
        {
            this.ChargingCurrentSetpointChanged?.Invoke(this, e);
        }

        private void OnChargingCurrentSumChanged(ChargingCurrentEventArgs e)
        {
            this.ChargingCurrentSumChanged?.Invoke(this, e);
        }

        private void OnChargingCurrentHighestPhaseValueChanged(ChargingCurrentEventArgs e)
        {
            this.ChargingCurrentHighestPhaseValueChanged?.Invoke(this, e);
        }

        private void OnChargingCurrentL1Changed(ChargingCurrentEventArgs e)
        {
            this.ChargingCurrentL1Changed?.Invoke(this, e);
        }

        private void OnChargingCurrentL2Changed(ChargingCurrentEventArgs e)
        {
            this.ChargingCurrentL2Changed?.Invoke(this, e);
        }

        private void OnChargingCurrentL3Changed(ChargingCurrentEventArgs e)
        {
            this.ChargingCurrentL3Changed?.Invoke(this, e);
        }

        /// <summary>
        /// The power events are raised only from ReadCurrentRegisters, and the per-phase ones only
        /// when the total power was read.
        /// </summary>
        private void OnChargingPowerSumChanged(ChargingPowerEventArgs e)
        {
            this.ChargingPowerSumChanged?.Invoke(this, e);
        }
        private void OnChargingPowerL1Changed(ChargingPowerEventArgs e)
        {
            this.ChargingPowerL1Changed?.Invoke(this, e);
        }
        private void OnChargingPowerL2Changed(ChargingPowerEventArgs e)
        {
            this.ChargingPowerL2Changed?.Invoke(this, e);
        }
        private void OnChargingPowerL3Changed(ChargingPowerEventArgs e)
        {
            this.ChargingPowerL3Changed?.Invoke(this, e);
        }

        /// <summary>
        /// Raised from ReadChargedEnergyCurrent on every successful 5 s poll.
        /// </summary>
        private void OnEnergyConsumptionLastChargeChanged(EnergyConsumptionEventArgs e)
        {
            this.EnergyConsumptionLastChargeChanged?.Invoke(this, e);
        }

        private void OnTotalEnergyConsumptionChanged(EnergyConsumptionEventArgs e)
        {
            this.TotalEnergyConsumptionChanged?.Invoke(this, e);
        }

        private void OnSerialNumberChanged(SerialNumberEventArgs e)
        {
            this.SerialNumberChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Raised from ReadFirmwareVersion once a version register has been read.
        /// </summary>
        private void OnFirmwareVersionChanged(FirmwareVersionEventArgs e)
        {
            this.FirmwareVersionChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Raised from ReadRFIDRegisters on every successful read, whether or not the tag changed.
        /// </summary>
        private void OnRfidTagChanged(RFIDEventArgs e)
        {
            this.RFIDTagChanged?.Invoke(this, e);
        }
    }
}
