#region

using System;
using System.Threading;
using ChargePoint.Events;
using ChargePoint.Exceptions;
using ChargePoint.Interfaces;
using ErrorHandler;
using Schedulers;
using Timers;
using UnitValues;
using log4net;
using err = ErrorHandler.ChargePointErrors;

#endregion

namespace ChargePoint.Implementations
{
	/// <summary>
	/// Diese Klasse beschreibt die Stöhr-Wallbox.
	/// 
	/// Stöhr Wallbox: (File: "Modbus_Auszug.pdf")
	/// ---------------------------------------------------------------
	/// Funktionalität Webserver:
	/// Device ID muss auf 0 gesetzt werden. Es wird die Abfrage auf Device ID 0 nicht unterstützt. Die maximale Anzahl von Aufzählungen für die Funktion 03 und Funktion
	/// 04 muss auf 3 gesetzt werden.
	/// Es wird nur Funktion 06 für Schreibzugriffe unterstützt. Sollen also mehrere Register geschrieben werden, müssen je ein Zugriff pro Register erfolgen.
	/// ---------------------------------------------------------------
	/// Register-Adressen:
	/// - 130 (13000): System mode (read/write)
	///		-> Symbol: 'chargepoint.operatingMode'
	///		-> off (nicht erreichbar; 'chargepoint = lost')
	///		-> on (MODUS_NORMAL; 'chargepoint = found')
	///		-- bei 'Wallbox-Dienst' = verriegelt wird Wert 3 gesetz 'operatingMode = (3, 0)'
	///	- 131 (13100): System state (only read)
	///		-> Symbol: 'chargepoint.status'
	///		-> available -> (0, 0, 0, 0) or (1, 0, 0, 0)
	///		-> awaiting car -> (0, 0, 0, 1) or (1, 0, 0, 1)
	///		-> car connected -> (0, 0, 1, 1) or (1, 0, 1, 1)
	///		-> charging -> (0, 1, 1, 1) or (1, 1, 1, 1)
	///		-> no data / invalid data
	///	- 132 (13200): System fault (write to clear)
	///		-> Symbol: Stoehr.messageCode
	///		-> no data / invalid data
	///	- 140 (14000): Charging current setpoint (read only?!)
	///		-> Symbol: 'chargepoint.chargingCurrentSetpoint'
	///	- 141 (14100): Maximal allowed charge current setpoint (read only?!)
	///	- 142 (14200): Charge current state (read only?!)
	///	- 143 (14300): Device type (read only?!)
	///	- 144 (14400): Device rating current
	///	- 152 (15200): MID – Total in Wh (read only?!)
	///	- 158 (15800): Software version, temperature (read only?!)
	///	- 161 (16100): Software revision (read only?!)
	///	
	/// Stundenwerte:
	/// - 130 (13000): Systemmode (read/write) => AUS(0) od. AN(1)
	/// - 131 (13100): Systemstatus (read) => AUS(0) od. VERFÜGBAR(1) od. FAHRZEUG(2) od. LADEN(3)
	/// - 132 (13200): Systemfehler (write to clear)
	/// - 140 (14000): Ladestromsollwert (read only)
	/// - 141 (14100): Max. zulässiger Ladestromsollwert (read only)
	/// - 142 (14200): Ladezustand (read only): 0?!
	/// - 143 (14300): Gerätetyp (read only): 16(3_phasen)/32(1_phasen)
	/// - 144 (14400): Gerätenennstrom
	/// - 152 (15200): MID kumulierte CT-Daten (read only)
	/// - 158 (15800): Software-Version / Temperatur (read only)
	/// - 161 (16100): Software-Revision (read only)
	/// - (4): AUS(0) / AN(1) -> Wallbox-Dienst
	/// - (6): 0 od. 6 - 32
	/// </summary>
	public sealed class ChargePointStoehr : ChargePoint
	{
		#region Events



		#endregion

		#region Nested Types

		/// <summary>
		/// Decides whether SetError sets bit 15 of the error id.
		/// </summary>
		private enum ModbusDirection
		{
			Reading,
			Writing
		}

		#endregion

		#region Constant Values

		/// <summary>
		/// This value is used as the initial setpoint and as the highest-phase value while charging
		/// is stopped.
		/// </summary>
		private static readonly CurrentValue ZeroCurrent = new CurrentValue(0, CurrentUnit.Ampere);

		#endregion

		#region Variables

		private readonly IScheduler _scheduler;
		/// <summary>
		/// Only the instance that created the scheduler disposes it. The other constructors leave
		/// this false.
		/// </summary>
		private readonly bool       _schedulerOwner;
		private readonly object _interruptLock = new object();

		// flags
		private bool            _cpIsLocked;
		/// <summary>
		/// The setpoint and the charging state are guarded by
		/// _chargingCurrentChangedSimulationLock, so the simulated highest-phase event sees a
		/// consistent pair.
		/// </summary>
		private CurrentValue    _chargingCurrentSetpoint = ZeroCurrent;
		private OperatingState  _chargingState;

		/// <summary>
		/// This stays null unless someone subscribed to ChargingCurrentHighestPhaseValueChanged
		/// before SetupPolling ran.
		/// </summary>
		private Action                          _simulateChargingCurrentSetpointAsHighestPhaseAction;
		private readonly object                 _chargingCurrentChangedSimulationLock = new object();

		#endregion

		public ChargePointStoehr(uint slot, byte clientId, CurrentLimits loadCurrentLimits, ErrorCallbacks errorCallbackFuncs)
			:      base(slot, (ModbusIndividualAddress) clientId, loadCurrentLimits, errorCallbackFuncs, new ChargePointStoehr_ChargingCompletedMonitoringDummy())
		{
			_schedulerOwner = true;
			_scheduler = new Scheduler(slot);
		}

		public ChargePointStoehr(uint slot, byte clientId, CurrentLimits loadCurrentLimits, IScheduler scheduler, ErrorCallbacks errorCallbackFuncs)
			:      base(slot, (ModbusIndividualAddress) clientId, loadCurrentLimits, errorCallbackFuncs, new ChargePointStoehr_ChargingCompletedMonitoringDummy())
		{
			// a refernce to the scheduler, if we have one already
			_scheduler = scheduler;
		}

		public ChargePointStoehr(uint slot, byte clientId, CurrentLimits loadCurrentLimits, IScheduler scheduler, ErrorCallbacks errorCallbackFuncs, ITimer connectingTimer)
			: base(slot, (ModbusIndividualAddress) clientId, loadCurrentLimits, errorCallbackFuncs, connectingTimer)
		{
			_scheduler = scheduler;
		}

		public ChargePointStoehr(uint slot, byte clientId, CurrentLimits loadCurrentLimits, IScheduler scheduler, ErrorCallbacks errorCallbackFuncs, IChargingCompletedMonitoring chargingCompletedMonitoring)
			:      base(slot, (ModbusIndividualAddress) clientId, loadCurrentLimits, errorCallbackFuncs, chargingCompletedMonitoring)
		{
			_scheduler = scheduler;
		}

		protected override void CheckModbusConnection()
		{
			// The link is exclusive, runs at 2400 baud and has a 3-unit timeout.
			modbusMaster = modbusCommManager.GetModbusRtu(new ModbusCommunicationManager.Settings.ModbusSerialSettings(forceExclusive: true, timeout: 3, baudrate: ModbusCommunicationManager.Settings.SupportedBaudrates.Baudrate2400));

            // A missing master is reported as an exception, so the caller treats the charge point
            // as unreachable.
            if (modbusMaster == null)
            {
			    throw new NullReferenceException("ModbusMaster instance is null");
            }
		}

		protected override void ReInitModbusConnection()
		{
			// NOP
		}

		/// <summary>
		/// This probe runs with a single retry so it fails fast. The using block puts the old retry
		/// count back whether the probe returns or throws.
		/// </summary>
		protected override void CheckChargePointAvailability()
		{
			// Set Retries of Master-Transport to 1
			var originalRetries = modbusMaster.Transport.Retries;
			modbusMaster.Transport.Retries = 1;

			// Use using to restore old value. (Syntax copied from ChargePointPhoenix)
			using (new DoSomethingOnDispose(() =>
				{
					// Reset Retries
					modbusMaster.Transport.Retries = originalRetries;
				}))
			{
				// Write Charging Current default value (6A)
				if (!WriteDefaultChargeCurrent(true))
					throw new ChargePointNotReachableException("Charge point not reachable (Writing default current failed)");

				// A read skipped because the station is locked or interrupted counts as the locked
				// station's timeout.
				var isTimeoutException = _cpIsLocked || Interruption == InterruptionState.Interrupted;

				// Read charing Current (6A)
				if (ReadRegisters(1, 1, (register, ex) =>
				{
					//Check if Timeout-Exception -> Not Reachable
					if (ex is TimeoutException)
					{
						isTimeoutException = true;
						return;
					}

					// Report exception
					DebugLogReadException(register, ex);
				}) != null)
					return; // Success reading info table

				// Read failed: if it is not a timeout-exception -> not identifyable
				if(!isTimeoutException)
					throw new ChargePointNotIdentifiableException("Charge point not identifiable");

				// OK; System found -> Interrupt state
				_cpIsLocked = true;
			}
		}

		/// <summary>
		/// Each poll is only scheduled when its events have subscribers, so subscriptions must
		/// exist before this runs. The interruption poll always runs.
		/// </summary>
		protected override void SetupPolling()
		{
			if (FirmwareVersionChanged != null)
				_scheduler.Add(ReadFirmwareVersion, TimeSpan.FromSeconds(60));

			if (ChargingCurrentSetpointChanged != null || ChargingCurrentHighestPhaseValueChanged != null)
				_scheduler.Add(ReadChargingCurrentSetpoint, TimeSpan.FromSeconds(5));

			if (StatusChanged != null || ChargingStateChanged != null || CarConnectionChanged != null || ChargingCurrentHighestPhaseValueChanged != null)
				_scheduler.Add(ReadChargePointStatus, TimeSpan.FromSeconds(1));

			_scheduler.Add(ReadInterruptionState, TimeSpan.FromSeconds(1));

			// the simulated ChargingCurrentHighestPhaseValueChanged
			if (ChargingCurrentHighestPhaseValueChanged != null)
			{
				// Assigned only here, so the simulated event needs the subscription to exist at
				// setup time.
				_simulateChargingCurrentSetpointAsHighestPhaseAction = SimulateChargingCurrentSetpointAsHighestPhase;
			}
		}

		/// <summary>
		/// The device does not report per-phase current. The setpoint is forwarded while charging
		/// and zero otherwise. The caller must hold _chargingCurrentChangedSimulationLock.
		/// </summary>
		private void SimulateChargingCurrentSetpointAsHighestPhase()
		{
			// Note: The CP is unable to let us know which phases are really beeing drawn, so
			//       we're simulating this event, by sending it the other way while charging
			switch (_chargingState)
			{
				case OperatingState.Stopped:
					Logger.Debug($"{_chargingState:G}: Forward {ZeroCurrent.ToAmpereString()} as highest phase");
					OnChargingCurrentHighestPhaseValueChanged(new ChargingCurrentEventArgs(ZeroCurrent));
					return;

				case OperatingState.Started:
					Logger.Debug($"{_chargingState:G}: Forward {_chargingCurrentSetpoint.ToAmpereString()} as highest phase");
					OnChargingCurrentHighestPhaseValueChanged(new ChargingCurrentEventArgs(_chargingCurrentSetpoint));
					return;

				default:
					// Only Started and Stopped are handled. Any other OperatingState throws.
					throw new ArgumentOutOfRangeException();
			}
		}

		protected override void StartPolling()
		{
			Logger.Debug("Start polling");
			_scheduler.Start();
		}

		protected override void StopPolling()
		{
			Logger.Debug("Stop polling");
			// The null check allows StopPolling to run when no scheduler was passed in.
			_scheduler?.Stop();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// GIVE THE BALL BACK!
				if (_schedulerOwner)
				{
					((IDisposable) _scheduler)?.Dispose();
				}

				// We don't need it anymore
				modbusMaster = null;
			}

			base.Dispose(disposing);
		}

		private void HandleReadException(ushort register, Exception ex)
		{
			// Check if timeout-exception
			if (ex is TimeoutException)
			{
				Logger.Error($"Timeout reading register {register}");
				ConnectionErrorOccurred();
				return;
			}

			Logger.Error($"Can't read register {register}: {ex.Message}");
			SetError(err.ChargePointCommunicationFault, register, ModbusDirection.Reading);
		}

		/// <summary>
		/// Returns null when the device is interrupted or locked, or on any error. Errors go to the
		/// callback, never to the caller.
		/// </summary>
		private ushort[] ReadRegisters(ushort register, ushort len, OnReadException onReadExceptionCallback)
		{
			try
			{
				// Get Data from CP
				ushort[] readRegisterValues;
				// The lock keeps an interruption write from running between the lock check and the
				// request.
				lock (_interruptLock)
				{
					//Abort if CP is locked
					if (Interruption == InterruptionState.Interrupted || _cpIsLocked)
					{
						Logger.Debug($"Currently Interrupted - skip ReadRegister with register address: {register} with len: {len}");
						return null;
					}

					// Do Modbus-Request
					readRegisterValues = modbusMaster.ReadHoldingRegisters((byte) ClientId, register, len);
				}

				// Check Modbus-Result
				if (readRegisterValues == null || readRegisterValues.Length != len)
				{
					throw new InvalidResponseLengthException((uint) len, (uint?) readRegisterValues?.Length);
				}

				// Success
				SetError(err.NoChargePointError, register, ModbusDirection.Reading);
				return readRegisterValues;

				// Treat error as exception
			}
			catch (Exception e)
			{
				// Report error
				onReadExceptionCallback(register, e);
			}

			return null;
		}

        /// <summary>
        /// Ignores the interruption lock and reports nothing on failure. It is used to read the
        /// lock register itself, with no retries.
        /// </summary>
        private ushort[] SimpleReadRegisters(ushort register, ushort len)
        {
            // Set Retries to 0
            var originalRetries = modbusMaster.Transport.Retries;
            modbusMaster.Transport.Retries = 0;

            // Use using to restore old value
            using (new DoSomethingOnDispose(() =>
            {
                // Restore retries
                modbusMaster.Transport.Retries = originalRetries;
            }))
            {
                // Do ReadRequest and don't log errors
                try
                {
                    // Request
                    var responseWithDefaultChargingCurrent = modbusMaster.ReadHoldingRegisters((byte)ClientId, register, len);

					// Validate
					if (responseWithDefaultChargingCurrent == null || responseWithDefaultChargingCurrent.Length != len)
					{
						return null;
					}

                    //Result
                    return responseWithDefaultChargingCurrent;
                }

                // Do not throw or log exception
                catch (Exception)
                {
                    // Not reachable
                    return null;
                }

            }

        }

        /// <summary>
        /// When forced, the write skips the Connected check and swallows errors without touching
        /// the error state. A success still clears the error, though.
        /// </summary>
        private bool WriteRegister(ushort register, ushort value, bool forceAnNoError = false)
		{
			// Abort if no connection and no forced command
			if (!Connected && forceAnNoError == false)
			{
				Logger.Error($"Ignoring write to register {register}, because we are not connected.");
				return false;
			}

			// Write to charge point
			try
			{
				modbusMaster.WriteSingleRegister((byte) ClientId, register, value);
			}

			// Handle errors
			catch (TimeoutException)
			{
				if (forceAnNoError == false)
				{
					Logger.Error($"Timeout writing register {register}");
					ConnectionErrorOccurred();
				}
				return false;
			}
			catch (Exception ex)
			{
				if (forceAnNoError == false)
				{
					Logger.Error($"Can't write register {register}: {ex}");
					SetError(err.ChargePointCommunicationFault, register, ModbusDirection.Writing);
				}
				return false;
			}

			// Success
			SetError(err.NoChargePointError, register, ModbusDirection.Writing);
			return true;
		}

		//
		// Read-methods
		//

		private void ReadFirmwareVersion()
		{
			//Register: 61 (= 16100)
			var register = (ushort)1;

			// Do Modbus-Request
			var readRegisterValues = ReadRegisters(register, 1, HandleReadException);

			if (readRegisterValues == null)
				return;

			// Convert firmwareversion-bytes to readable string
			var firstNumber = readRegisterValues[0] / 10;
			var secondNumber = readRegisterValues[0] % 10;

			var firmwareString = firstNumber + "." + secondNumber;
			OnFirmwareVersionChanged(new FirmwareVersionEventArgs(new FirmwareVersion(firmwareString)));
		}

		/// <summary>
		/// While interrupted, the interruption is written again on every poll. Otherwise the lock
		/// state is read from register 4, where any non-zero value means locked.
		/// </summary>
		private void ReadInterruptionState()
		{
			lock (_interruptLock)
			{
				// Interruptionsstate is set by TWM -> read and ignore state
				if (Interruption == InterruptionState.Interrupted)
				{
					// Try to write again 
					if (!WriteInterruption(true))
					{
						Logger.Error("Can't restore interruption state");
					}
					else
					{
						_cpIsLocked = true;
					}
				}

				// Normal State
				else
				{
					var read = SimpleReadRegisters(4, 1);
					// A failed read leaves the lock flag unchanged.
					if (read != null)
					{
						_cpIsLocked = read[0] != 0;
					}
				}
			}
			// Send Event with changed interruptionstate
			OnInterruptionStateChanged(new InterruptionStateEventArgs(Interruption));
		}

		private ChargePointStatus ParseChargePointStatus(ushort state)
		{
			// Raw values other than 1 to 4 map to Illegal, and so does 0.
			switch (state)
			{
				case 1: // Zustand 1
					return ChargePointStatus.Available;
				case 2: // Zustand 2
					return ChargePointStatus.PluggedIn;
				case 3: // Zustand 3
					return ChargePointStatus.Charging;
				case 4: // Zustand 4
					return ChargePointStatus.ChargingAndVentilation;
				default:
					return ChargePointStatus.Illegal;
			}
		}

		private void EventChargingState(ChargePointStatus state)
		{
			// Translate ChargingState
			var chargingState = state >= ChargePointStatus.ManualStartupRequired && state < ChargePointStatus.Interrupted
				? OperatingState.Started
				: OperatingState.Stopped;
			lock (_chargingCurrentChangedSimulationLock)
			{
				_chargingState = chargingState;

				// update the hightest phase current
				_simulateChargingCurrentSetpointAsHighestPhaseAction?.Invoke();
			}

			// notify the listeners
			OnChargingStateChanged(new OperatingStateEventArgs(chargingState));
		}

		private void EventChargingCurrentSetpoint(CurrentValue chargingCurrentSetpoint)
		{
			lock (_chargingCurrentChangedSimulationLock)
			{
				_chargingCurrentSetpoint = chargingCurrentSetpoint;

				// update the hightest phase current
				_simulateChargingCurrentSetpointAsHighestPhaseAction?.Invoke();
			}

			// notify the listeners
			OnChargingCurrentSetpointChanged(new ChargingCurrentEventArgs(chargingCurrentSetpoint));
		}

		/// <summary>
		///
		///  Diese Methode liest den aktuellen Ladezustand aus. Nutzt es folgende Register
		/// - 131 Zustand des Wallbox-Systems
		/// </summary>
		private void ReadChargePointStatus()
		{
			// While locked, the device is not read. Interrupted is reported and the charging state
			// goes to Stopped.
			if (_cpIsLocked)
			{
				OnStatusChanged(new StatusEventArgs(ChargePointStatus.Interrupted));
				// Send Event with changed OperatingStateEventArgs
				EventChargingState(ChargePointStatus.Interrupted);
				return;
			}

			// Register fuer aktuellen Ladezustand
			// -------------------------------------
			// 2(13100) Zustand des Wallbox-Systems 131 -> RegResponseNr
			// => 0: Ladesystem abgemeldet
			// => 1: Ladesystem angemeldet
			// => 2: Car connected (+12V am CP-Pin)
			// => 3: Ladung (+9V am CP-Pin)

			ushort register = 2;

			// Do Modbus-Request
			var readRegisterValues = ReadRegisters(register, 1, HandleReadException);

			if (readRegisterValues == null)
				return;

			var chargePointStatus = ParseChargePointStatus(readRegisterValues[0]);
			// The check relies on enum order. Everything from PluggedIn up to Interrupted, but not
			// Interrupted itself, counts as connected.
			var carConnectionValue = chargePointStatus >= ChargePointStatus.PluggedIn &&
			                         chargePointStatus < ChargePointStatus.Interrupted
				// Directly before and during charging
				? CarConnection.Connected
				: CarConnection.Disconnected;
			OnCarConnectionChanged(new CarConnectionEventArgs(carConnectionValue));
			OnStatusChanged(new StatusEventArgs(chargePointStatus));
			// Send Event with changed OperatingStateEventArgs
			EventChargingState(chargePointStatus);
		}

		/// <summary>
		/// Sets CP-Error using curtom coding ((message << 1) + direction");
		/// </summary>
		private void SetError(err error, ushort id, ModbusDirection direction)
		{
			if (direction == ModbusDirection.Reading)
			{
				// Reads set bit 15. For example, a read error on register 3 gives id 32771.
				id |= 1 << 15;
			}
			base.SetError.Invoke(error, id);
		}

		/// <summary>
		/// Liest den aktuellen Ladestromsollwert der Stöhr-Wallbox aus.
		/// </summary>
		/// Abfragefrequenz: 5 Sekunden
		private void ReadChargingCurrentSetpoint()
		{
			//  Ladestromregister: 30 (= 14000)
			ushort register = 3;

			// Do Modbus-Request
			var readRegisterValues = ReadRegisters(register, 1, HandleReadException);

			if (readRegisterValues == null)
				return;

			// Create Unit
			var currentReceived = new CurrentValue(readRegisterValues[0], CurrentUnit.Ampere);

            //Create Copy
            var currentLimited = currentReceived;

		    // Apply Current Setting-Limits (if limit setting is higher than CP capabilities)
            if (LoadCurrentLimits.PushIntoLimits(ref currentLimited))
            {
                base.Logger.Info($"Enforcing CurrentSetpoint to ETS ChargeCurrent limit {currentLimited}.");

                // Overwrite Currentsetpoint
                SetChargingCurrentSetpoint(currentLimited);
            }

            // Send Event with changed ChargingCurrentEventArgs
		    EventChargingCurrentSetpoint(currentReceived);
		}

		/// <summary>
		/// Setzt den Interrupt-Status unabhängig vom übergebenen OperatingState
		/// </summary>
		/// <param name="state">Interrupt-Status</param>
		public override void SwitchInterruptionState(InterruptionState state)
		{
			// The state and the lock flag only change after a successful write. A failure leaves
			// both as they were.
			lock (_interruptLock)
			{
				// Get interrupted state as bool
				var interrupted = state == InterruptionState.Interrupted;

				// try write interruption-state
				if (WriteInterruption(interrupted))
				{
					Interruption = state;
					_cpIsLocked = interrupted;
					return;
				}

				Logger.Error("Can't set interruption state");
			}
		}

		/// <summary>
		/// Sets the interruption-state using Modbus
		/// </summary>
		/// <param name="interrupted">True for Interrupted</param>
		/// <returns>True, if successfully sent</returns>
		private bool WriteInterruption(bool interrupted)
		{
			var currentState = (ushort) (interrupted ? 1 : 0);
			return WriteRegister(4, currentState);
		}


		/// <summary>
		/// Ladestromsollwert immer wieder konstant schreiben.
		/// </summary>
		private bool WriteDefaultChargeCurrent(bool force = false)
		{
			// The minimum load limit is always written to register 6, truncated to whole amperes.
			return WriteRegister(6, (ushort) LoadCurrentLimits.Min.AsAmpere, force);
		}

		/// <summary>
		/// Sets the charging-current-setpoint
		/// </summary>
		/// <param name="setpoint">New setpoint</param>
		public override void SetChargingCurrentSetpoint(CurrentValue setpoint)
		{
			//Register 30 (= 1400)
			ushort register = 3;

			// Check for input-range
			if (setpoint.AsAmpere < 6 || setpoint.AsAmpere > 32)
			{
                // Not allowed -> cancel
				Logger.Error("ChargingCurrent out of range (<6 or >32): " + setpoint.ToAmpereString());
				SetError(err.ValueOutOfRange, register, ModbusDirection.Writing);
				return;
			}

			// Write new setpoint
			Logger.Info("Set new ChargingCurrent to " + setpoint.ToAmpereString());
			// The value is truncated to whole amperes. The write result is not checked here.
			WriteRegister(register, (ushort) setpoint.AsAmpere);
		}

        //
        // Events
        //
        
        #region Implementation of IChargePoint

        /// <summary>
		/// Connection-status changed
		/// </summary>
		public override event EventHandler<StatusEventArgs> StatusChanged;

        /// <summary>
        /// Car connected or disconnected
        /// </summary>
        public override event EventHandler<CarConnectionEventArgs> CarConnectionChanged;

        /// <summary>
        /// CP state (charging, stopping...) changed
        /// </summary>
        public override event EventHandler<OperatingStateEventArgs> ChargingStateChanged;

        /// <summary>
        ///     If the limited charging current setpoint has changed
        /// </summary>
        public override event EventHandler<ChargingCurrentEventArgs> ChargingCurrentSetpointChanged;

        /// <summary>
        /// The firmware-version number read from the CP
        /// </summary>
        public override event EventHandler<FirmwareVersionEventArgs> FirmwareVersionChanged;

        /// <summary>
        /// CP interruption-status changed
        /// </summary>
        public override event EventHandler<InterruptionStateEventArgs> InterruptionStateChanged;

        /// <summary>
        /// Getting exact current-setpoints for each phase is not possible, so we're using the ETS maximum
        ///  (this is pretty accurate)
        /// </summary>
        public override event EventHandler<ChargingCurrentEventArgs> ChargingCurrentHighestPhaseValueChanged;

        private void OnInterruptionStateChanged(InterruptionStateEventArgs e)
        {
            InterruptionStateChanged?.Invoke(this, e);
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

        private void OnFirmwareVersionChanged(FirmwareVersionEventArgs e)
        {
            FirmwareVersionChanged?.Invoke(this, e);
        }

        private void OnChargingCurrentHighestPhaseValueChanged(ChargingCurrentEventArgs e)
        {
            ChargingCurrentHighestPhaseValueChanged?.Invoke(this, e);
        }
        #endregion

    }
}
