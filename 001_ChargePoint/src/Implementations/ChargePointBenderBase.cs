/*
 * Drives a charge point over a Modbus TCP connection: it opens the connection from an IP
 * configuration, adds periodic read tasks to a scheduler for each group of events that has
 * subscribers, and turns raw holding-register values into typed current, power, energy, time,
 * fault, status and firmware events. All reads go through ReadRegisters16, which ReadRegisters32
 * and ReadRegisters build on. A successful read or write clears the error for its register through
 * SetError. A failed one either records a communication fault the same way or, for connection-type
 * exceptions, calls ConnectionErrorOccurred. The charging current setpoint in register 0x03e8 is
 * shared by the setpoint polling task, SetChargingCurrentSetpoint and SwitchInterruptionState
 * under one lock. Interruption writes 0 A there and keeps the previous setpoint in
 * _chargeCurrentSetpoint so that continuing can write it back.
 */
using System;
using System.IO;
using ChargePoint.Exceptions;
using ChargePoint.Events;
using ChargePoint.Interfaces;
using ErrorHandler;
using ModbusCommunicationManager.Settings;
using Schedulers;
using Timers;
using UnitValues;

namespace ChargePoint.Implementations
{
    /// <summary>
    /// This is the interface to a bender charge point over a modbus TCP connection.
    /// </summary>
    public class ChargePointBenderBase : ChargePoint
    {
        /// <summary>
        /// Address and port used each time ReInitModbusConnection builds a new Modbus IP
        /// connection.
        /// </summary>
        private readonly IPConfig _ipConfig;

        /// <summary>
        /// Scheduler to run the read tasks.
        /// </summary>
        protected readonly IScheduler _scheduler;

        /// <summary>
        /// Owner implies that <see cref="ChargePointBender"/> is responsible for disposing the scheduler.
        /// </summary>
        private readonly bool _schedulerOwner = false;

        /// <summary>
        /// Last set charging current setpoint.
        /// </summary>
        private CurrentValue _chargeCurrentSetpoint;

        /// <summary>
        /// Lock object for setpoint operations.
        /// </summary>
        private readonly object _hemsLock = new object();

        /// <summary>
        /// Previous charging parameters, to be able to detect state changes.
        /// </summary>
        private CarConnection? _lastCarConnectionState;
        /// <summary>
        /// Stays null until the first status read, so that read always forwards the car connection
        /// to the charging completed monitoring. After that, forwarding happens only when the
        /// connection or charging flag differs from these stored values.
        /// </summary>
        private bool? _lastChargingState;
        
        /// <summary>
        /// Create a ChargePoint instance for ChargePointBender.
        /// </summary>
        /// <param name="slot">Charge point slot.</param>
        /// <param name="ipConfig">IP address and port of the charge point.</param>
        /// <param name="loadCurrentLimits">Maximum charge current supplied by ETS configuration.</param>
        /// <param name="errorCallbackFuncs">Delegates for error management.</param>
        public ChargePointBenderBase(uint slot, IPConfig ipConfig, byte clientId, CurrentLimits loadCurrentLimits, ErrorCallbacks errorCallbackFuncs) :
            base(slot, (ModbusIndividualAddress) clientId, loadCurrentLimits, errorCallbackFuncs)
        {
            // The two constructors without a scheduler argument create their own Scheduler for the
            // slot and mark it as owned, so Dispose will dispose it.
            _ipConfig = ipConfig;
            // Only these two constructors set this flag, and Dispose reads it.
            _schedulerOwner = true;
            _scheduler = new Scheduler(slot);
        }

        /// <summary>
        /// Create a ChargePoint instance for ChargePointBender.
        /// </summary>
        /// <param name="slot">Charge point slot.</param>
        /// <param name="ipConfig">IP address and port of the charge point.</param>
        /// <param name="loadCurrentLimits">Maximum charge current supplied by ETS configuration.</param>
        /// <param name="errorCallbackFuncs">Delegates for error management.</param>
        /// <param name="chargingCompletedMonitoring">Monitoring of charging completed state.</param>
        public ChargePointBenderBase(uint slot, IPConfig ipConfig, byte clientId, CurrentLimits loadCurrentLimits, ErrorCallbacks errorCallbackFuncs, IChargingCompletedMonitoring chargingCompletedMonitoring) :
            base(slot, (ModbusIndividualAddress)clientId, loadCurrentLimits, errorCallbackFuncs, chargingCompletedMonitoring)
        {
            _ipConfig = ipConfig;
            _schedulerOwner = true;
            _scheduler = new Scheduler(slot);
        }

        /// <summary>
        /// Uses a scheduler supplied by the caller; _schedulerOwner stays false, so Dispose leaves
        /// this scheduler running and undisposed.
        /// </summary>
        public ChargePointBenderBase(uint slot, IPConfig ipConfig, byte clientId, CurrentLimits loadCurrentLimits, IScheduler scheduler, ErrorCallbacks errorCallbackFuncs) :
            base(slot, (ModbusIndividualAddress) clientId, loadCurrentLimits, errorCallbackFuncs)
        {
            _ipConfig = ipConfig;
            _scheduler = scheduler;
        }

        /// <summary>
        /// Same as the injected-scheduler constructor above, but also passes a charging completed
        /// monitoring to the base class.
        /// </summary>
        public ChargePointBenderBase(uint slot, IPConfig ipConfig, byte clientId, CurrentLimits loadCurrentLimits, IScheduler scheduler, ErrorCallbacks errorCallbackFuncs, IChargingCompletedMonitoring chargingCompletedMonitoring) :
            base(slot, (ModbusIndividualAddress)clientId, loadCurrentLimits, errorCallbackFuncs, chargingCompletedMonitoring)
        {
            _ipConfig = ipConfig;
            _scheduler = scheduler;
        }

        /// <summary>
        /// Injected-scheduler variant that hands a connecting timer to the base class instead of a
        /// monitoring object.
        /// </summary>
        public ChargePointBenderBase(uint slot, IPConfig ipConfig, byte clientId, CurrentLimits loadCurrentLimits, IScheduler scheduler, ErrorCallbacks errorCallbackFuncs, ITimer connectingTimer) :
            base(slot, (ModbusIndividualAddress)clientId, loadCurrentLimits, errorCallbackFuncs, connectingTimer)
        {
            _ipConfig = ipConfig;
            _scheduler = scheduler;
        }

        /// <summary>
        /// Do nothing.
        /// </summary>
        protected override void CheckModbusConnection()
        {
        }

        /// <summary>
        /// Dispose the previous <see cref="ModbusCommunicationManager.ModbusIP"/> instance and create a new one.
        /// </summary>
        protected override void ReInitModbusConnection()
        {
            // Releases the old connection before a new one is created, so reconnecting does not
            // keep two open masters.
            if (modbusMaster != null)
            {
                modbusMaster.Dispose();
                modbusMaster = null;
            }

            try
            {
                // Any exception from creating the connection is wrapped, so callers only need to
                // handle ChargePointNotReachableException for both a thrown error and a null
                // result.
                modbusMaster = modbusCommManager.CreateModbusIP(new ModbusIpSettings(_ipConfig.Address, false, 3, _ipConfig.Port));
            }
            catch (Exception e)
            {
                throw new ChargePointNotReachableException("Connecting to charge point failed", e);
            }
            if (modbusMaster == null)
            {
                throw new ChargePointNotReachableException("ModbusMaster instance is null");
            }
        }

        /// <summary>
        /// Check if this is actually a Bender ChargePoint.
        /// </summary>
        protected override void CheckChargePointAvailability()
        {
            // Only checks that a 32-bit read starting at register 100 returns a value; its content
            // is not compared. The failure callback here is DebugLogReadException rather than
            // HandleReadException.
            var product = ReadRegisters(100, DebugLogReadException);
            if (product == null)
            {
                throw new ChargePointNotIdentifiableException("Charge point not identifiable");
            }
        }

        protected override void SetupPolling()
        {
            // The setpoint read task is always added. The read tasks below are added only for
            // events that already have subscribers when this runs, so a handler attached later
            // does not start its polling.
            _scheduler.Add(ReadChargingCurrentSetpoint,
                TimeSpan.FromSeconds(5)); /* Maximum/Set current (read back) */

            if (ChargingPowerL1Changed != null || ChargingPowerL2Changed != null || ChargingPowerL3Changed != null || ChargingPowerSumChanged != null)
            {
                _scheduler.Add(ReadPowerRegisters, TimeSpan.FromSeconds(5));
            }

            if (ChargingEnergyL1Changed != null || ChargingEnergyL2Changed != null || ChargingEnergyL3Changed != null || ChargingEnergySumChanged != null)
            {
                _scheduler.Add(ReadEnergyRegisters, TimeSpan.FromSeconds(5));
            }

            // Current registers are also polled when charging completed monitoring is available,
            // because ReadCurrentRegisters forwards the highest phase current to it.
            if (ChargingCurrentSumChanged != null || ChargingCurrentHighestPhaseValueChanged != null || ChargingCurrentL1Changed != null || ChargingCurrentL2Changed != null || ChargingCurrentL3Changed != null || IsChargingCompletedMonitoringAvailable)
            {
                _scheduler.Add(ReadCurrentRegisters, TimeSpan.FromSeconds(5));
            }

            if (FirmwareVersionChanged != null)
            {
                _scheduler.Add(ReadCurrentFirmwareVersion, TimeSpan.FromSeconds(60));
            }

            if (EnergyConsumptionLastChargeChanged != null)
            {
                _scheduler.Add(ReadChargedEnergyCurrent, TimeSpan.FromSeconds(5));
            }

            if (TimeStampStartChargingChanged != null || LastChargingDurationChanged != null || TimeStampEndChargingChanged != null)
            {
                _scheduler.Add(ReadSessionTimeRegisters, TimeSpan.FromSeconds(5));
            }

            if (FaultStateChanged != null)
            {
                _scheduler.Add(ReadFaultRegisters, TimeSpan.FromSeconds(5));
            }

            // Status is the only group polled every second. It also feeds the charging completed
            // monitoring, so it is added even without status subscribers when that monitoring is
            // available.
            if (StatusChanged != null || ChargingStateChanged != null || CarConnectionChanged != null || IsChargingCompletedMonitoringAvailable || InterruptionStateChanged != null)
            {
                _scheduler.Add(ReadChargePointStatus, TimeSpan.FromSeconds(1));
            }
        }

        protected override void StartPolling()
        {
            Logger.Debug("Start polling");
            // Runs the tasks added in SetupPolling.
            _scheduler.Start();
        }

        protected override void StopPolling()
        {
            Logger.Debug("Stop polling");
            // Unlike StartPolling, tolerates a null scheduler.
            _scheduler?.Stop();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // If the scheduler is owned, dispose it here.
                if (_schedulerOwner)
                {
                    // An injected scheduler is left to its owner and is not disposed here.
                    _scheduler?.Dispose();
                }
                // If modbus master exists, dispose it here.
                modbusMaster?.Dispose();
                // Cleared so that a later ReInitModbusConnection does not dispose the same master
                // twice.
                modbusMaster = null;
            }

            // Called for both disposing and finalizer paths, after this class has released its own
            // resources.
            base.Dispose(disposing);
        }

        /// <summary>
        /// Default failure callback for the polling reads. It sorts exceptions into connection
        /// problems, which trigger ConnectionErrorOccurred, and protocol-level failures, which set
        /// a communication fault for the register.
        /// </summary>
        protected void HandleReadException(ushort register, Exception ex)
        {
            // An IOException whose message contains "Unexpected byte count" is treated as a bad
            // response rather than a lost connection, so it sets a fault instead of reconnecting.
            // InvalidResponseLengthException from ReadRegisters16 also takes the fault branch
            // unless it derives from one of the listed types.
            if (ex is InvalidOperationException ||
                ex is TimeoutException ||
                ex is IOException && !ex.Message.Contains("Unexpected byte count"))
            {
                Logger.Error($"Connection problem during read register {register}: {ex.Message}");
                ConnectionErrorOccurred();
            }
            else
            {
                Logger.Error($"Can't read {register}: {ex.Message}");
                SetError(ChargePointErrors.ChargePointCommunicationFault, register, ModbusDirection.Reading);
            }
        }

        /// <summary>
        /// Reads len 16-bit holding registers. It returns the data only when exactly len words
        /// arrive. Otherwise, and on any exception, it hands the register and exception to the
        /// callback and returns null.
        /// </summary>
        protected ushort[] ReadRegisters16(ushort register, ushort len, OnReadException onReadExceptionCallback)
        {
            try
            {
                var data = modbusMaster.ReadHoldingRegisters((byte)ClientId, register, len);
                if (data == null || data.Length != len)
                {
                    // Thrown inside the try, so a short or missing response reaches the same catch
                    // and callback as a transport error.
                    throw new InvalidResponseLengthException((uint)len, (uint?)data?.Length);
                }

                // A successful read clears any earlier error for this register, with the reading
                // bit set by SetError.
                SetError(ChargePointErrors.NoChargePointError, register, ModbusDirection.Reading);

                return data;
            }
            catch (Exception ex)
            {
                onReadExceptionCallback(register, ex);
                return null;
            }
        }

        /// <summary>
        /// Reads len 32-bit values as 2 × len consecutive 16-bit registers, first word high and
        /// second word low. For example, words 0x0001 and 0x86A0 give 0x000186A0 = 100000.
        /// </summary>
        protected uint[] ReadRegisters32(ushort register, ushort len, OnReadException onReadExceptionCallback)
        {
            var data16 = ReadRegisters16(register, (ushort) (len * 2), onReadExceptionCallback);
            // The length test repeats the check ReadRegisters16 already made; null means the
            // callback has already handled the failure.
            if (data16 == null || data16.Length != (len * 2))
            {
                return null;
            }

            uint[] data32 = new uint[len];
            for (int i = 0; i < data16.Length; i += 2)
            {
                data32[i / 2] = (uint)data16[i] << 16;
                data32[i / 2] |= data16[i + 1];
            }

            return data32;
        }

        /// <summary>
        /// Reads a single 32-bit value, two registers starting at registerStartAddress. It returns
        /// null when the read failed.
        /// </summary>
        protected uint? ReadRegisters(ushort registerStartAddress, OnReadException onReadExceptionCallback)
        {
            var data32 = ReadRegisters32(registerStartAddress, 1, onReadExceptionCallback);
            if (data32 == null)
            {
                return null;
            }

            return data32[0];
        }

        /// <summary>
        /// Writes one holding register and returns true only on success. When the charge point is
        /// not connected it logs and returns false without touching the bus.
        /// </summary>
        private bool WriteRegister(ushort register, ushort value)
        {
            if (!Connected)
            {
                Logger.Error($"Ignoring write to register {register}, because we are not connected.");
                return false;
            }

            try
            {
                modbusMaster.WriteSingleRegister((byte)ClientId, register, value);
            }
            catch (Exception ex)
            {
                // On writes every IOException counts as a connection problem; there is no
                // "Unexpected byte count" exception as in HandleReadException.
                if (ex is InvalidOperationException ||
                    ex is TimeoutException ||
                    ex is IOException)
                {
                    Logger.Error($"Connection problem during write register {register}: {ex.Message}");
                    ConnectionErrorOccurred();
                }
                else
                {
                    Logger.Error($"Can't write register {register}: {ex.Message}");
                    // Write failures are reported with the ChargePointCommunicationFault code; the direction
                    // bit passed to SetError is what separates them from reads.
                    SetError(ChargePointErrors.ChargePointCommunicationFault, register, ModbusDirection.Writing);
                }

                return false;
            }

            // Success clears the write error for this register.
            SetError(ChargePointErrors.NoChargePointError, register, ModbusDirection.Writing);

            return true;
        }

        /// <summary>
        /// Reads three 32-bit phase currents in mA from 0x00d4. A phase equal to uint.MaxValue is
        /// reported as NaN and left out of the highest-phase and sum results. Example: L1 = 6000,
        /// L2 = uint.MaxValue, L3 = 7000 gives L2 = NaN, highest 7000 mA and sum 13000 mA.
        /// </summary>
        private void ReadCurrentRegisters()
        {
            var data = ReadRegisters32(0x00d4, 3, HandleReadException);
            if (data == null)
            {
                return;
            }
            uint? max = null;
            uint? sum = null;
            if (data[0] != uint.MaxValue)
            {
                max = data[0];
                sum = data[0];
                OnChargingCurrentL1Changed(new ChargingCurrentEventArgs(new CurrentValue(data[0], CurrentUnit.MilliAmpere)));
            }
            else
            {
                OnChargingCurrentL1Changed(new ChargingCurrentEventArgs(new CurrentValue(double.NaN, CurrentUnit.MilliAmpere)));
            }

            if (data[1] != uint.MaxValue)
            {
                if (max.HasValue)
                {
                    max = data[1] > max ? data[1] : max;
                }
                else
                {
                    max = data[1];
                }
                // If sum is still null, the lifted addition gives null, and ?? falls back to this
                // phase alone. Otherwise this phase is added to the running total.
                sum = sum + data[1] ?? data[1];
                OnChargingCurrentL2Changed(new ChargingCurrentEventArgs(new CurrentValue(data[1], CurrentUnit.MilliAmpere)));
            }
            else
            {
                OnChargingCurrentL2Changed(new ChargingCurrentEventArgs(new CurrentValue(double.NaN, CurrentUnit.MilliAmpere)));
            }

            if (data[2] != uint.MaxValue)
            {
                if (max.HasValue)
                {
                    max = data[2] > max ? data[2] : max;
                }
                else
                {
                    max = data[2];
                }
                sum = sum + data[2] ?? data[2];
                OnChargingCurrentL3Changed(new ChargingCurrentEventArgs(new CurrentValue(data[2], CurrentUnit.MilliAmpere)));
            }
            else
            {
                OnChargingCurrentL3Changed(new ChargingCurrentEventArgs(new CurrentValue(double.NaN, CurrentUnit.MilliAmpere)));
            }

            // max stays null only if all three phases were uint.MaxValue. In that case both the
            // highest-phase and sum events carry NaN.
            if (max == null)
            {
                OnChargingCurrentHighestPhaseValueChanged(new ChargingCurrentEventArgs(new CurrentValue(double.NaN, CurrentUnit.MilliAmpere)));
            }
            else
            {
                CurrentValue current = new CurrentValue(max.Value, CurrentUnit.MilliAmpere);
                OnChargingCurrentHighestPhaseValueChanged(new ChargingCurrentEventArgs(current));
                // Only a real highest-phase value is forwarded to the monitoring; the all-invalid
                // case forwards nothing.
                ForwardChargingCurrentToChargingCompletedMonitoring(current);
            }

            if (sum == null)
            {
                OnChargingCurrentSumChanged(new ChargingCurrentEventArgs(new CurrentValue(double.NaN, CurrentUnit.MilliAmpere)));
            }
            else
            {
                CurrentValue current = new CurrentValue(sum.Value, CurrentUnit.MilliAmpere);
                OnChargingCurrentSumChanged(new ChargingCurrentEventArgs(current));
            }
        }

        /// <summary>
        /// Polls the setpoint register 0x03e8 in whole amperes, keeps _chargeCurrentSetpoint in
        /// step with it and enforces the interruption and the load current limits. The setpoint
        /// event is raised after the lock is released.
        /// </summary>
        private void ReadChargingCurrentSetpoint()
        {
            CurrentValue spEvent = null;

            // Lock access to the hemsLock to avoid write collisions of the setpoints via modbus or ETS.
            // Reading the setpoint register updates the server data, so we may cause a setpoint jitter for ETS.
            lock (_hemsLock)
            {
                var setpoint1 = ReadRegisters16(0x03e8, 1, HandleReadException);
                if (setpoint1 != null)
                {
                    ushort setpoint = setpoint1[0];
                    var sp = new CurrentValue(setpoint, CurrentUnit.Ampere);

                    // While interrupted, a nonzero register value means someone wrote a new
                    // setpoint. It is clamped, stored for later restoring, and the register is
                    // forced back to 0.
                    if (Interruption == InterruptionState.Interrupted)
                    {
                        // If we didn't block the charging current by HEMS before, set current limit to 0 and backup
                        // current setpoint to restore it on unblocking and reset charging current limit to prevent
                        // the box from electric shock while plugging the connector
                        if (setpoint != 0)
                        {
                            if (LoadCurrentLimits.PushIntoLimits(ref sp))
                            {
                                Logger.Info($"Limiting CurrentSetpoint to ETS ChargeCurrent limit {sp}.");
                            }

                            _chargeCurrentSetpoint = sp;
                            Logger.Info(
                                $"Storing '{_chargeCurrentSetpoint}' as new value and set interruption state.");

                            // Set charging current to 0 A to block the charge point
                            SetHemsCurrentLimit(0);
                        }

                        // While interrupted, the event reports the stored setpoint rather than the
                        // 0 in the register. If nothing has been stored yet, this is null and no
                        // event is raised.
                        spEvent = _chargeCurrentSetpoint;
                    }
                    else
                    {
                        // Get charging current limit by ETS
                        spEvent = sp;

                        // A register value of 0 is not clamped and is stored as it is.
                        if (setpoint != 0)
                        {
                            if (LoadCurrentLimits.PushIntoLimits(ref sp))
                            {
                                Logger.Info($"Enforcing CurrentSetpoint to ETS ChargeCurrent limit {sp}.");
                                // Writes the clamped value back to the device.
                                // SetChargingCurrentSetpoint takes _hemsLock again, which works
                                // because C# lock is re-entrant on the same thread.
                                SetChargingCurrentSetpoint(sp);
                            }
                        }
                        _chargeCurrentSetpoint = sp;
                    }
                }
            }

            if (spEvent != null)
            {
                OnChargingCurrentSetpointChanged(new ChargingCurrentEventArgs(spEvent));
            }
        }

        /// <summary>
        /// Register 100 is read as one 32-bit value. Each of its four bytes, from the top byte
        /// down, becomes one character of the version string. A value with bytes B3 B2 B1 B0 yields
        /// the four-character string of those code points in that order.
        /// </summary>
        private void ReadCurrentFirmwareVersion()
        {
            var versionNum = ReadRegisters(100, HandleReadException);
            if (versionNum == null)
            {
                return;
            }
            char minorVersion = (char)((versionNum & 0x00ff0000) >> 16);
            char releaseVersion = (char)((versionNum & 0x0000ff00) >> 8);
            char buildVersion = (char)(versionNum & 0x000000ff);
            ushort gab = (ushort)((versionNum & 0xff000000) >> 24);
            var version = Char.ConvertFromUtf32(gab);
            version += Char.ConvertFromUtf32((minorVersion));
            version += Char.ConvertFromUtf32((releaseVersion));
            version += Char.ConvertFromUtf32((buildVersion));
            var fw = new FirmwareVersion(version);
            OnFirmwareVersionChanged(new FirmwareVersionEventArgs(fw));
        }

        /// <summary>
        /// Reads three 32-bit phase energies in Wh from 0x00c8. Unlike current and power, a phase
        /// equal to uint.MaxValue is reported as 0 Wh and adds 0 to the sum, so the sum event is
        /// always a number.
        /// </summary>
        private void ReadEnergyRegisters()
        {
            var data = ReadRegisters32(0x00c8, 3, HandleReadException);
            if (data == null)
            {
                return;
            }

            var energyL1 = data[0] == uint.MaxValue ? 0 : data[0];
            var sum = energyL1;
            OnChargingEnergyL1Changed(new ChargingEnergyEventArgs(new EnergyValue(energyL1, EnergyUnit.WattHour)));

            var energyL2 = data[1] == uint.MaxValue ? 0 : data[1];
            sum += energyL2;
            OnChargingEnergyL2Changed(new ChargingEnergyEventArgs(new EnergyValue(energyL2, EnergyUnit.WattHour)));

            var energyL3 = data[2] == uint.MaxValue ? 0 : data[2];
            sum += energyL3;
            OnChargingEnergyL3Changed(new ChargingEnergyEventArgs(new EnergyValue(energyL3, EnergyUnit.WattHour)));

            OnChargingEnergySumChanged(new ChargingEnergyEventArgs(new EnergyValue(sum, EnergyUnit.WattHour)));
        }

        /// <summary>
        /// A single 16-bit register, so the reported energy is at most 65535 Wh.
        /// </summary>
        private void ReadChargedEnergyCurrent()
        {
            var data = ReadRegisters16(0x2c1, 1, HandleReadException);
            if (data != null)
            {
                EnergyValue value = new EnergyValue(data[0], EnergyUnit.WattHour);
                OnEnergyConsumptionLastChargeChanged(new EnergyConsumptionEventArgs(value));
            }
        }

        /// <summary>
        /// Reads three 32-bit phase powers in W from 0x00ce. It uses the same uint.MaxValue-to-NaN
        /// rule and sum logic as ReadCurrentRegisters but has no highest-phase value.
        /// </summary>
        private void ReadPowerRegisters()
        {
            var data = ReadRegisters32(0x00ce, 3, HandleReadException);
            if (data == null)
            {
                return;
            }

            uint? sum = null;
            if (data[0] != uint.MaxValue)
            {
                sum = data[0];
                OnChargingPowerL1Changed(new ChargingPowerEventArgs(new PowerValue(data[0], PowerUnit.Watt)));
            }
            else
            {
                OnChargingPowerL1Changed(new ChargingPowerEventArgs(new PowerValue(double.NaN, PowerUnit.Watt)));
            }
            if (data[1] != uint.MaxValue)
            {
                sum = sum + data[1] ?? data[1];
                OnChargingPowerL2Changed(new ChargingPowerEventArgs(new PowerValue(data[1], PowerUnit.Watt)));
            }
            else
            {
                OnChargingPowerL2Changed(new ChargingPowerEventArgs(new PowerValue(double.NaN, PowerUnit.Watt)));
            }
            if (data[2] != uint.MaxValue)
            {
                sum = sum + data[2] ?? data[2];
                OnChargingPowerL3Changed(new ChargingPowerEventArgs(new PowerValue(data[2], PowerUnit.Watt)));
            }
            else
            {
                OnChargingPowerL3Changed(new ChargingPowerEventArgs(new PowerValue(double.NaN, PowerUnit.Watt)));
            }
            if (sum == null)
            {
                OnChargingPowerSumChanged(new ChargingPowerEventArgs(new PowerValue(double.NaN, PowerUnit.Watt)));
            }
            else
            {
                OnChargingPowerSumChanged(new ChargingPowerEventArgs(new PowerValue(sum.Value, PowerUnit.Watt)));
            }
        }

        /// <summary>
        /// Decodes six BCD digits from the low 24 bits as hhmmss. Example: 0x123045 gives ss = 5 +
        /// 4·10 = 45, mm = 0 + 3·10 = 30 and hh = 2 + 1·10 = 12, which is 12:30:45. Bits above bit
        /// 23 are ignored.
        /// </summary>
        private static TimeSpan BcdIntToTimeSpan(int bcd)
        {
            int ss = (bcd >> 0) & 0x0f;
            ss += ((bcd >> 4) & 0x0f) * 10;

            int mm = (bcd >> 8) & 0x0f;
            mm += ((bcd >> 12) & 0x0f) * 10;

            int hh = (bcd >> 16) & 0x0f;
            hh += ((bcd >> 20) & 0x0f) * 10;

            return new TimeSpan(hh, mm, ss);
        }

        /// <summary>
        /// Five consecutive registers: two words holding the start time of day, one word holding
        /// the duration in seconds, and two words holding the end time of day.
        /// </summary>
        private void ReadSessionTimeRegisters()
        {
            var data = ReadRegisters16(0x02c3, 5, HandleReadException);
            if (data == null)
            {
                return;
            }

            // The first word is shifted into the high half. For example, data[0] = 0x0012 and
            // data[1] = 0x3045 give 0x00123045, which is 12:30:45.
            TimeSpan start = BcdIntToTimeSpan((data[0] << 16) | (data[1]));
            // A 16-bit count of seconds, so the duration is at most 65535 s (18:12:15). For
            // example, 5400 gives 1:30:00.
            TimeSpan duration = TimeSpan.FromSeconds(data[2]);
            TimeSpan end = BcdIntToTimeSpan((data[3] << 16) | (data[4]));

            OnTimeStampStartChargingChanged(new TimeSpanEventArgs(start));
            OnLastChargingDurationChanged(new TimeSpanEventArgs(duration));
            OnTimeStampEndChargingChanged(new TimeSpanEventArgs(end));
        }

        /// <summary>
        /// Reverses the four bytes of a 32-bit value; for example, 0x11223344 becomes 0x44332211.
        /// </summary>
        private static uint SwapEndianess(uint value)
        {
            return ((value & 0x000000ff) << 24) |
                   ((value & 0xff000000) >> 24) |
                   ((value & 0x0000ff00) << 8) |
                   ((value & 0x00ff0000) >> 8);
        }

        /// <summary>
        /// Reads four 32-bit fault words, eight registers from 0x0069. Any nonzero word sets the
        /// internal error state, and all zero clears it. The fault event is raised on every
        /// successful read, even when nothing changed.
        /// </summary>
        private void ReadFaultRegisters()
        {
            var data = ReadRegisters32(0x0069, 4, HandleReadException);
            if (data == null)
            {
                return;
            }

            if (data[0] != 0 || data[1] != 0 || data[2] != 0 || data[3] != 0)
            {
                SetInternalError(InternalChargePointErrorState.Error);
            }
            else
            {
                SetInternalError(InternalChargePointErrorState.NoError);
            }

            // FaultState receives the words in reverse register order, each with its bytes
            // swapped.
            var faultState = new FaultState(SwapEndianess(data[3]), SwapEndianess(data[2]), SwapEndianess(data[1]), SwapEndianess(data[0]));
            OnFaultStateChanged(new FaultStateEventArgs(faultState));
        }

        /// <summary>
        /// Codes 1 to 4 map to their normal status only while Interruption is Continued; in any
        /// other interruption state they all become Interrupted. Code 5 is Error whatever the
        /// interruption state, and every other code is Illegal.
        /// </summary>
        private ChargePointStatus ParseChargePointStatus(uint state)
        {
            switch (state)
            {
                case 0x0001:
                    if (Interruption == InterruptionState.Continued)
                    {
                        return ChargePointStatus.Available;
                    }
                    else
                    {
                        return ChargePointStatus.Interrupted;
                    }

                case 0x0002:
                    if (Interruption == InterruptionState.Continued)
                    {
                        return ChargePointStatus.PluggedIn;
                    }
                    else
                    {
                        return ChargePointStatus.Interrupted;
                    }

                case 0x0003:
                    if (Interruption == InterruptionState.Continued)
                    {
                        return ChargePointStatus.Charging;
                    }
                    else
                    {
                        return ChargePointStatus.Interrupted;
                    }

                case 0x0004:
                    if (Interruption == InterruptionState.Continued)
                    {
                        return ChargePointStatus.ChargingAndVentilation;
                    }
                    else
                    {
                        return ChargePointStatus.Interrupted;
                    }

                case 0x5:
                    return ChargePointStatus.Error;

                default:
                    return ChargePointStatus.Illegal;
            }
        }

        /// <summary>
        /// Codes 1 to 4 are the same ones ParseChargePointStatus accepts. Any other code gives
        /// null, meaning unknown.
        /// </summary>
        private CarConnection? ParseCarConnection(ushort state)
        {
            switch (state)
            {
                case 0x0001:
                    return CarConnection.Disconnected;

                case 0x0002:
                case 0x0003:
                case 0x0004:
                    return CarConnection.Connected;

                default:
                    return null;
            }
        }

        /// <summary>
        /// Runs every second when scheduled. It reads status register 0x007a and raises car
        /// connection, interruption, status and charging-state events on every successful read.
        /// Only the forwarding to the charging completed monitoring is limited to changes.
        /// </summary>
        private void ReadChargePointStatus()
        {
            var state = ReadRegisters16(0x007a, 1, HandleReadException);
            if (state == null)
            {
                return;
            }

            var status = ParseChargePointStatus(state[0]);

            var carConnection = ParseCarConnection(state[0]);
            if (carConnection != null)
            {
                // No car connection event is raised for an unknown code.
                OnCarConnectionChanged(
                    new CarConnectionEventArgs((CarConnection) carConnection));
            }

            // Reports the interruption state held by this object, which only
            // SwitchInterruptionState changes; the device is not asked for it.
            OnInterruptionStateChanged(new InterruptionStateEventArgs(Interruption));
            OnStatusChanged(new StatusEventArgs(status));

            // Only Charging and ChargingAndVentilation count as charging, so while interrupted the
            // charging state is always Stopped.
            var charging = status == ChargePointStatus.Charging || status == ChargePointStatus.ChargingAndVentilation;

            OnChargingStateChanged(new OperatingStateEventArgs(charging
                ? OperatingState.Started
                : OperatingState.Stopped));

            // Forward the car connection to the monitoring only if the state changed
            if (!_lastChargingState.HasValue || _lastCarConnectionState != carConnection || _lastChargingState != charging)
            {
                _lastCarConnectionState = carConnection;
                _lastChargingState = charging;

                // An unknown code (null) is forwarded as the enum's default zero value.
                ForwardCarConnectionToChargingCompletedMonitoring(carConnection.GetValueOrDefault());
            }
        }

        /// <summary>
        /// Chooses whether SetError sets bit 15 of the error id.
        /// </summary>
        private enum ModbusDirection
        {
            Reading = 0,
            Writing = 1
        }

        /// <summary>
        /// Makes the error id from the register address, with bit 15 set for reads. Example: a
        /// failed read of 0x007a is reported as 0x807a, and a failed write of 0x03e8 as 0x03e8.
        /// </summary>
        private void SetError(ErrorHandler.ChargePointErrors error, ushort id, ModbusDirection direction)
        {
            if (direction == ModbusDirection.Reading)
            {
                id |= 0x8000;
            }

            base.SetError(error, id);
        }

        /// <summary>
        /// Fills _chargeCurrentSetpoint from the device, clamped to the load current limits. It
        /// returns false when the read fails, leaving the field null.
        /// </summary>
        private bool InitializeChargingCurrentSetpoint()
        {
            var setpoint1 = ReadRegisters16(0x03e8, 1, HandleReadException);
            if (setpoint1 != null)
            {
                var setpoint = setpoint1[0];
                _chargeCurrentSetpoint = new CurrentValue(setpoint, CurrentUnit.Ampere);
                if (LoadCurrentLimits.PushIntoLimits(ref _chargeCurrentSetpoint))
                {
                    Logger.Info($"Limiting CurrentSetpoint to ETS ChargeCurrent limit {_chargeCurrentSetpoint}.");
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Overridden events with their own backing fields in this class; they are raised only
        /// through the private On methods below.
        /// </summary>
        public override event EventHandler<InterruptionStateEventArgs> InterruptionStateChanged;
        public override event EventHandler<FaultStateEventArgs> FaultStateChanged;

        public override event EventHandler<StatusEventArgs> StatusChanged;
        public override event EventHandler<CarConnectionEventArgs> CarConnectionChanged;
        public override event EventHandler<OperatingStateEventArgs> ChargingStateChanged;

        /// <summary>
        /// Starts or ends an interruption by writing the setpoint register. Interruption changes
        /// only after a successful write, so a failed write leaves the previous state and only
        /// logs.
        /// </summary>
        public override void SwitchInterruptionState(InterruptionState state)
        {
            if (!Connected)
            {
                Logger.Error("Can't set interruption, chargepoint is not connected");
                return;
            }

            lock (_hemsLock)
            {
                // Get setpoint at least once before the first interruption state switching
                if (_chargeCurrentSetpoint == null)
                {
                    // Without a stored setpoint, a later Continued could not restore the current,
                    // so the switch is abandoned when the setpoint cannot be read.
                    if (!InitializeChargingCurrentSetpoint())
                    {
                        return;
                    }
                }

                if (state.Equals(InterruptionState.Interrupted))
                {
                    // Set charging current to 0 A to block the charge point
                    if (SetHemsCurrentLimit(0))
                    {
                        Interruption = InterruptionState.Interrupted;
                    }
                    else
                    {
                        Logger.Error($"Can't enable interruption");
                    }
                }
                else
                {
                    // Restore charging current limit to turn the charge point on
                    if (SetHemsCurrentLimit((ushort) _chargeCurrentSetpoint.AsAmpere))
                    {
                        Interruption = InterruptionState.Continued;
                    }
                    else
                    {
                        Logger.Error("Can't disable interruption");
                    }
                }
            }
        }

        /// <summary>
        /// Register 0x03e8 is the same one the setpoint poll and InitializeChargingCurrentSetpoint
        /// read, in whole amperes. It returns false when WriteRegister fails or the charge point is
        /// not connected.
        /// </summary>
        private bool SetHemsCurrentLimit(ushort setpoint)
        {
            return WriteRegister(0x03e8, setpoint);
        }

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

        public override event EventHandler<ChargingEnergyEventArgs> ChargingEnergySumChanged;
        public override event EventHandler<ChargingEnergyEventArgs> ChargingEnergyL1Changed;
        public override event EventHandler<ChargingEnergyEventArgs> ChargingEnergyL2Changed;
        public override event EventHandler<ChargingEnergyEventArgs> ChargingEnergyL3Changed;
        public override event EventHandler<EnergyConsumptionEventArgs> EnergyConsumptionLastChargeChanged;

        public override event EventHandler<TimeSpanEventArgs> TimeStampStartChargingChanged;    // Start of the last charging (time of day)
        public override event EventHandler<TimeSpanEventArgs> TimeStampEndChargingChanged;               // End of the last charging (time of day)
        public override event EventHandler<TimeSpanEventArgs> LastChargingDurationChanged;   // Duration of the last charging in seconds

        /// <summary>
        /// Accepts only 0 to 65535 A. Out-of-range values set ValueOutOfRange on register 0x03e8
        /// with the write direction and change nothing.
        /// </summary>
        public override void SetChargingCurrentSetpoint(CurrentValue setpoint)
        {
            if (setpoint.AsAmpere < UInt16.MinValue || setpoint.AsAmpere > UInt16.MaxValue)
            {
                Logger.Error($"ChargingCurrent out of range (<{UInt16.MinValue} or >{UInt16.MaxValue}): {setpoint.ToAmpereString()}");
                SetError(ChargePointErrors.ValueOutOfRange, 0x03e8, ModbusDirection.Writing);
                return;
            }

            lock (_hemsLock)
            {
                Logger.Info($"Set new ChargingCurrent to {setpoint.ToAmpereString()}");
                // Stored before the interruption check, so while interrupted the new value is kept
                // and written when SwitchInterruptionState continues.
                _chargeCurrentSetpoint = setpoint;

                if (Interruption == InterruptionState.Interrupted)
                {
                    Logger.Info("ChargePoint is currently interrupted, new ChargingCurrent is deferred.");
                    return;
                }

                // The return value is ignored, so a failed write only shows through the logging
                // and error state in WriteRegister, while _chargeCurrentSetpoint already holds the
                // new value.
                SetHemsCurrentLimit((ushort) _chargeCurrentSetpoint.AsAmpere);
            }
        }

        public override event EventHandler<FirmwareVersionEventArgs> FirmwareVersionChanged;       // Firmware version

        /// <summary>
        /// Each On method raises its event on the calling thread, the scheduler's read task for
        /// polled values. A null check covers the case of no subscribers, and an exception from a
        /// handler propagates back into that task.
        /// </summary>
        private void OnInterruptionStateChanged(InterruptionStateEventArgs e)
        {
            InterruptionStateChanged?.Invoke(this, e);
        }

        private void OnFaultStateChanged(FaultStateEventArgs e)
        {
            FaultStateChanged?.Invoke(this, e);
        }

        private void OnStatusChanged(StatusEventArgs e)
        {
            StatusChanged?.Invoke(this, e);
        }

        private void OnCarConnectionChanged(CarConnectionEventArgs e)
        {
            CarConnectionChanged?.Invoke(this, e);
        }

        private void OnChargingStateChanged(OperatingStateEventArgs e)
        {
            ChargingStateChanged?.Invoke(this, e);
        }

        private void OnChargingCurrentSetpointChanged(ChargingCurrentEventArgs e)
        {
            ChargingCurrentSetpointChanged?.Invoke(this, e);
        }

        private void OnChargingCurrentSumChanged(ChargingCurrentEventArgs e)
        {
            ChargingCurrentSumChanged?.Invoke(this, e);
        }

        private void OnChargingCurrentHighestPhaseValueChanged(ChargingCurrentEventArgs e)
        {
            ChargingCurrentHighestPhaseValueChanged?.Invoke(this, e);
        }

        private void OnChargingCurrentL1Changed(ChargingCurrentEventArgs e)
        {
            ChargingCurrentL1Changed?.Invoke(this, e);
        }

        private void OnChargingCurrentL2Changed(ChargingCurrentEventArgs e)
        {
            ChargingCurrentL2Changed?.Invoke(this, e);
        }

        private void OnChargingCurrentL3Changed(ChargingCurrentEventArgs e)
        {
            ChargingCurrentL3Changed?.Invoke(this, e);
        }

        private void OnChargingPowerSumChanged(ChargingPowerEventArgs e)
        {
            ChargingPowerSumChanged?.Invoke(this, e);
        }

        private void OnChargingPowerL1Changed(ChargingPowerEventArgs e)
        {
            ChargingPowerL1Changed?.Invoke(this, e);
        }

        private void OnChargingPowerL2Changed(ChargingPowerEventArgs e)
        {
            ChargingPowerL2Changed?.Invoke(this, e);
        }

        private void OnChargingPowerL3Changed(ChargingPowerEventArgs e)
        {
            ChargingPowerL3Changed?.Invoke(this, e);
        }

        private void OnChargingEnergySumChanged(ChargingEnergyEventArgs e)
        {
            ChargingEnergySumChanged?.Invoke(this, e);
        }

        private void OnChargingEnergyL1Changed(ChargingEnergyEventArgs e)
        {
            ChargingEnergyL1Changed?.Invoke(this, e);
        }

        private void OnChargingEnergyL2Changed(ChargingEnergyEventArgs e)
        {
            ChargingEnergyL2Changed?.Invoke(this, e);
        }

        private void OnChargingEnergyL3Changed(ChargingEnergyEventArgs e)
        {
            ChargingEnergyL3Changed?.Invoke(this, e);
        }

        private void OnEnergyConsumptionLastChargeChanged(EnergyConsumptionEventArgs e)
        {
            EnergyConsumptionLastChargeChanged?.Invoke(this, e);
        }

        private void OnTimeStampStartChargingChanged(TimeSpanEventArgs e)
        {
            TimeStampStartChargingChanged?.Invoke(this, e);
        }

        private void OnTimeStampEndChargingChanged(TimeSpanEventArgs e)
        {
            TimeStampEndChargingChanged?.Invoke(this, e);
        }

        private void OnLastChargingDurationChanged(TimeSpanEventArgs e)
        {
            LastChargingDurationChanged?.Invoke(this, e);
        }

        private void OnFirmwareVersionChanged(FirmwareVersionEventArgs e)
        {
            FirmwareVersionChanged?.Invoke(this, e);
        }
    }
}
