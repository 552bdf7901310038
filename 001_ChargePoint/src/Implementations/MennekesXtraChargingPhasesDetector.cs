using System;
using log4net;
using UnitValues;

namespace ChargePoint.Implementations
{
	/// <summary>
	/// Estimates how many phases a car draws by dividing the summed measured current by the last
	/// setpoint. It only moves up freely; a step down is taken only while the fallback counter for
	/// the current phase count is still running.
	/// </summary>
	public class MennekesXtraChargingPhasesDetector
	{
		/// <summary>
		/// With a 10 A setpoint, a sum of 12 A or more gives a factor of at least 1.2, which counts
		/// as two phases.
		/// </summary>
		private const double FACTOR_TWO_PHASES = 1.2;
		/// <summary>
		/// With a 10 A setpoint, a sum of 22 A or more gives a factor of at least 2.2, which counts
		/// as three phases.
		/// </summary>
		private const double FACTOR_THREE_PHASES = 2.2;

		/// <summary>
		/// Both values are counted in Detect calls, that is, in polling cycles.
		/// </summary>
		private readonly uint _setpointDelay, _fallbackPeriod;

		private UnitValues.CurrentValue _chargingCurrentSetpoint;
		private uint _delayCounter;
		private uint _fallbackCounterP2, _fallbackCounterP3;

		private ILog Logger { get; }

		public uint Phases { get; private set; }

		public MennekesXtraChargingPhasesDetector(ILog logger, uint setpointDelay, uint fallbackPeriod)
		{
			Logger = logger;
			_setpointDelay = setpointDelay;
			_fallbackPeriod = fallbackPeriod;
			// The detector starts on one phase and Reset returns it there.
			Phases = 1;
		}

		public void Reset()
		{
			// This only logs when the count actually changes. The setpoint is cleared, so detection
			// waits for the next setpoint and its delay.
			if (Phases != 1)
			{
				Logger.Info("ChargingPhasesDetector reset to 1 Phases");
				Phases = 1;
			}
			_chargingCurrentSetpoint = null;
		}

		public void Detect(CurrentValue currentSum)
		{
			// Return early if no charging current setpoint was set since reset
			if (ReferenceEquals(_chargingCurrentSetpoint, null))
			{
				Logger.Debug("ChargingPhasesDetector skipped, because there was no current setpoint set since reset");
				return;
			}

			// Return early (with reduced detection delay) if there still a polling cycle to wait for
			if (_delayCounter != 0)
			{
				_delayCounter--;
				Logger.Debug($"ChargingPhasesDetector skipped, because of the polling cycle delay (which is now {_delayCounter})");
				return;
			}

			// Fallback counter
			if (_fallbackCounterP3 > 0)
				_fallbackCounterP3--;

			if (_fallbackCounterP2 > 0)
				_fallbackCounterP2--;

			// Calculate factor by using CurrentSum / CurrentSetpoint
			var factor = currentSum / _chargingCurrentSetpoint;

			// If factor bigger than FACTOR_THREE_PHASES -> set 3 phase and set fallbackP3 to setpoint
			if (factor >= FACTOR_THREE_PHASES)
			{
				// Going up from one phase straight to three opens both fallback windows, so the
				// count can later step down through two phases to one.
				if (Phases != 3)
				{
					_fallbackCounterP3 = _fallbackPeriod;
					Logger.Info($"ChargingPhasesDetector is now on 3 Phases. Detected 3 Phases (Factor = {factor}).");
				}

				if (Phases == 1)
				{
					_fallbackCounterP2 = _fallbackPeriod;
				}

				Phases = 3;
			}
			// Else if bigger than FACTOR_TWO_PHASES
			else if (factor >= FACTOR_TWO_PHASES)
			{
				// Within the three-phase window, a two-phase reading steps down to two phases. The
				// two-phase counter is not restarted here.
				if (Phases == 3
				    && _fallbackCounterP3 > 0)
				{
					Phases = 2;
					Logger.Info($"ChargingPhasesDetector is now on {Phases} Phases. Detected 2 Phases, falling back from 3 Phases (Factor = {factor}).");
					return;
				}

				// Once the three-phase window has run out, a lower reading never takes the count
				// down from three.
				if (Phases == 3
				    && _fallbackCounterP3 == 0)
				{
					Logger.Debug($"ChargingPhasesDetector is still on {Phases} Phases. Detected 2 Phases, but not falling back from 3 Phases (Factor = {factor}).");
					return;
				}

				// A two-phase reading while already on two phases changes nothing.
				if (Phases == 1)
				{
					Phases = 2;
					_fallbackCounterP2 = _fallbackPeriod;
					Logger.Info($"ChargingPhasesDetector is now on {Phases} Phases. Detected 2 Phases (Factor = {factor}).");
				}
			}
			// Else set 1 Phase
			else
			{
				// Check if map to fallback value
				if (Phases == 3
				    && _fallbackCounterP3 > 0)
				{
					Phases = 2;
					Logger.Info($"ChargingPhasesDetector is now on {Phases} Phases. Detected 1 Phases, falling back from 3 Phases. (Factor = {factor}).");
				}

				if (Phases == 2
				    && _fallbackCounterP2 > 0)
				{
					Phases = 1;
					Logger.Info($"ChargingPhasesDetector is now on {Phases} Phases. Detected 1 Phases, falling back from 2 Phases. (Factor = {factor}).");
				}

				if (Phases != 1)
				{
					Logger.Debug($"ChargingPhasesDetector is still on {Phases} Phases. Detected 1 Phases, but not falling back from {Phases} Phases. (Factor = {factor}).");
				}
			}
		}

		public void NewCurrentSetpoint(CurrentValue current)
		{
			// Fall Back if current setpoint is lower
			if (ReferenceEquals(_chargingCurrentSetpoint, null) || current < _chargingCurrentSetpoint)
			{
				Logger.Debug($"ChargingPhasesDetector delaying detection by {_setpointDelay} polling cycles");
				_delayCounter = _setpointDelay;
			}

			// Only if value changed
			if (ReferenceEquals(_chargingCurrentSetpoint, null) || !_chargingCurrentSetpoint.Equals(current))
			{
				_chargingCurrentSetpoint = current;
				Logger.Debug($"ChargingPhasesDetector has new currentSetpoint ({_chargingCurrentSetpoint})");
			}
		}
	}
}
