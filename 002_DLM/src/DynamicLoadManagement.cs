/*
 * Acts as the hub of load management: external readings enter through the public methods, are
 * dropped when equal to the last reading stored for that slot, and are passed on to the meter
 * manager, current sum calculator, overcurrent protection, peak consumption manager, allowance
 * determinators, control loops and error delayors. Events from those components are routed into
 * other components by the private Forward handlers, and per-slot results are raised again as this
 * class's own events. Slots are the keys of the control loop dictionary given to the constructor,
 * and the determinator and error delayor dictionaries are indexed with those same keys. Start must
 * be called after construction to start the meter manager and the loops, and Dispose detaches the
 * subscriptions made in the constructor.
 */
using System;
using System.Collections.Generic;
using ChargePoint;
using ChargePoint.Events;
using DLM.Events;
using DLM.Interfaces;
using log4net;
using UnitValues;

namespace DLM
{
    /// <summary>
    /// Main class for dynamic load management.
    /// Implements the solution collecting the required information and serving the DLM concept.
    /// </summary>
    public class DynamicLoadManagement : IDynamicLoadManagement
    {
        /// <summary>
        /// Central logger.
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger(typeof(DynamicLoadManagement).FullName);

        /// <summary>
        /// Shared components that receive forwarded readings and whose events are routed by the
        /// handlers below; all are set once by the constructor.
        /// </summary>
        private readonly ISmartMeterManager _smartMeterManager;
        private readonly ICurrentSumCalculator _currentSumCalculator;
        private readonly IOvercurrentProtectionManager _overcurrentProtectionManager;
        private readonly IPeakConsumptionManager _peakConsumptionManager;
        private readonly IChargingCurrentDistributor _chargingCurrentDistributor;
        /// <summary>
        /// Per-slot components keyed by slot number. The control loop keys define the known slots:
        /// the caches below are seeded from them, and the constructor and Dispose index the other
        /// two dictionaries with those keys.
        /// </summary>
        private readonly Dictionary<uint, IChargePointControlLoop> _chargePointControlLoops;
        private readonly Dictionary<uint, IChargePointAllowedDeterminator> _chargePointAllowedDeterminators;
        private readonly Dictionary<uint, IChargePointErrorDelayor> _chargePointErrorDelayors;

        /// <summary>
        /// Last setpoint and interruption state raised outward per slot; an outward event is only
        /// raised when the new value differs from the one stored here.
        /// </summary>
        private readonly Dictionary<uint, CurrentValue> _currentSetpoints = new Dictionary<uint, CurrentValue>();
        private readonly Dictionary<uint, InterruptionState?> _interruptions = new Dictionary<uint, InterruptionState?>();

        /// <summary>
        /// Last input received per slot through the public reading methods. Each method returns
        /// early when the new reading equals the stored one, so downstream components see only
        /// changes.
        /// </summary>
        private readonly Dictionary<uint, CurrentValue> _lastChargingSetpointReading = new Dictionary<uint, CurrentValue>();
        private readonly Dictionary<uint, CurrentValue> _lastChargingCurrentReading = new Dictionary<uint, CurrentValue>();
        private readonly Dictionary<uint, InterruptionState?> _lastInterruptionReading = new Dictionary<uint, InterruptionState?>();
        private readonly Dictionary<uint, ChargePointStatus?> _lastChargePointStateReading = new Dictionary<uint, ChargePointStatus?>();
        private readonly Dictionary<uint, InternalChargePointErrorState?> _lastErrorStateReading = new Dictionary<uint, InternalChargePointErrorState?>();
        private readonly Dictionary<uint, ChargingCompletedState?> _lastChargingCompletedState = new Dictionary<uint, ChargingCompletedState?>();

        /// <summary>
        /// Emitted when smart meter life state changes.
        /// </summary>
        public event EventHandler<SmartMeterLifeStateEventArgs> SmartMeterLifeStateChanged;

        /// <summary>
        /// Emitted when current values are managed by DLM InstallationLimit.
        /// </summary>
        public event EventHandler<InvalidCurrentEventArgs> InvalidCurrentChanged;

        /// <summary>
        /// Emitted when there is new setpoint for charge point.
        /// </summary>
        public event EventHandler<ChargingCurrentEventArgs> ChargingCurrentSetpointChanged;

        /// <summary>
        /// Emitted when there is new interruption state for charge point.
        /// </summary>
        public event EventHandler<ChargingInterruptionStateEventArgs> ChargingInterruptionStateChanged;

        /// <summary>
        /// Emitted when there is new general overcurrent state.
        /// </summary>
        public event EventHandler<OvercurrentEventArgs> OvercurrentStateChanged;

        /// <summary>
        /// Receives components built elsewhere and wires them together. Dispose later disposes the
        /// meter manager, the overcurrent, peak and distributor components, the control loops and
        /// the error delayors passed here.
        /// </summary>
        public DynamicLoadManagement(
            ISmartMeterManager smartMeterManager,
            ICurrentSumCalculator currentSumCalculator,
            IOvercurrentProtectionManager overcurrentProtectionManager,
            IPeakConsumptionManager peakConsumptionManager,
            IChargingCurrentDistributor chargingCurrentDistributor,
            Dictionary<uint, IChargePointControlLoop> controlLoops,
            Dictionary<uint, IChargePointAllowedDeterminator> chargePointAllowedDeterminators,
            Dictionary<uint, IChargePointErrorDelayor> chargePointErrorDelayors)
        {
            _smartMeterManager = smartMeterManager;
            _currentSumCalculator = currentSumCalculator;
            _overcurrentProtectionManager = overcurrentProtectionManager;
            _peakConsumptionManager = peakConsumptionManager;
            _chargingCurrentDistributor = chargingCurrentDistributor;
            _chargePointControlLoops = controlLoops;
            _chargePointAllowedDeterminators = chargePointAllowedDeterminators;
            _chargePointErrorDelayors = chargePointErrorDelayors;

            // Seeds every per-slot cache for each control loop key, so a slot that is missing from
            // controlLoops is unknown to all reading methods.
            foreach (KeyValuePair<uint, IChargePointControlLoop> o in _chargePointControlLoops)
            {
                _currentSetpoints.Add(o.Key, null);
                _interruptions.Add(o.Key, null);

                // Current readings start as a NaN value rather than null, so the null check in the
                // reading methods passes and the first comparison is done by CurrentValue.Equals.
                _lastChargingSetpointReading.Add(o.Key, new CurrentValue(Double.NaN, CurrentUnit.MilliAmpere));
                _lastChargingCurrentReading.Add(o.Key, new CurrentValue(Double.NaN, CurrentUnit.MilliAmpere));
                // Nullable state caches start empty, so HasValue is false and the first reading of
                // each kind for a slot is always forwarded.
                _lastInterruptionReading.Add(o.Key, null);
                _lastChargePointStateReading.Add(o.Key, null);
                _lastErrorStateReading.Add(o.Key, null);
                _lastChargingCompletedState.Add(o.Key, null);
            }

            // Forward outgoing events and commands
            _smartMeterManager.AvailableBaseCurrentChanged += ForwardAvailableCurrent;
            _smartMeterManager.SmartMeterLifeStateChanged += ForwardSmartMeterLifeState;
            _currentSumCalculator.ChargingCurrentSumChanged += ForwardCurrentSum;
            _currentSumCalculator.InvalidCurrentChanged += ForwardInvalidCurrent;
            // Overcurrent and peak consumer changes fan out to every control loop, while
            // distributor setpoints go only to the loop named by the event's sender.
            _overcurrentProtectionManager.OvercurrentChanged += ForwardOvercurrentToChargePointControlLoops;
            _peakConsumptionManager.PeakConsumerActivityChanged += ForwardPeakConsumerActivityToChargePointControlLoops;
            _chargingCurrentDistributor.ChargingCurrentChanged += ForwardChargingCurrentSetpointToChargePointControlLoops;

            // Delayed errors reach the allowance determinator and the current sum calculator of
            // the sending slot through ForwardDelayedError.
            foreach (KeyValuePair<uint, IChargePointErrorDelayor> item in _chargePointErrorDelayors)
            {
                _chargePointErrorDelayors[item.Key].DelayedErrorStateChanged += ForwardDelayedError;
            }

            // Route forwarding
            foreach (KeyValuePair<uint, IChargePointControlLoop> item in _chargePointControlLoops)
            {
                // Loop outputs are filtered against _currentSetpoints and _interruptions before
                // being raised outward.
                item.Value.InterruptionStateChanged += ForwardInterruptionToChargePoint;
                item.Value.ChargingCurrentChanged += ForwardChargingCurrentSetpointToChargePoint;
                // The determinator dictionary must contain every control loop key; a missing one
                // throws KeyNotFoundException here and stops construction.
                _chargePointAllowedDeterminators[item.Key].ChargePointAllowedStateChanged += ForwardAllowance;
            }
        }

        /// <summary>
        /// Disposes the class.
        /// </summary>
        public void Dispose()
        {
            // Remove connections
            _smartMeterManager.AvailableBaseCurrentChanged -= ForwardAvailableCurrent;
            _smartMeterManager.SmartMeterLifeStateChanged -= ForwardSmartMeterLifeState;
            // The handlers are detached before disposal, so nothing the meter manager raises while
            // being disposed reaches this class.
            _smartMeterManager.Dispose();

            _currentSumCalculator.ChargingCurrentSumChanged -= ForwardCurrentSum;
            _currentSumCalculator.InvalidCurrentChanged -= ForwardInvalidCurrent;

            _overcurrentProtectionManager.OvercurrentChanged -= ForwardOvercurrentToChargePointControlLoops;
            _overcurrentProtectionManager.Dispose();

            _peakConsumptionManager.PeakConsumerActivityChanged -= ForwardPeakConsumerActivityToChargePointControlLoops;
            _peakConsumptionManager.Dispose();

            _chargingCurrentDistributor.ChargingCurrentChanged -= ForwardChargingCurrentSetpointToChargePointControlLoops;
            _chargingCurrentDistributor.Dispose();

            // Each loop is stopped first, then its handlers are removed, then it is disposed; the
            // slot's delayor and determinator are detached in the same pass.
            foreach (KeyValuePair<uint, IChargePointControlLoop> item in _chargePointControlLoops)
            {
                item.Value.Stop();
                item.Value.InterruptionStateChanged -= ForwardInterruptionToChargePoint;
                item.Value.ChargingCurrentChanged -= ForwardChargingCurrentSetpointToChargePoint;
                item.Value.Dispose();

                _chargePointErrorDelayors[item.Key].DelayedErrorStateChanged -= ForwardDelayedError;
                _chargePointErrorDelayors[item.Key].Dispose();

                _chargePointAllowedDeterminators[item.Key].ChargePointAllowedStateChanged -= ForwardAllowance;
            }
        }

        /// <summary>
        /// Called by external event source to notify about a new grid interruption state.
        /// </summary>
        /// <param name="state">state</param>
        public void GridInterruptionChanged(InterruptionState state)
        {
            // The same flag goes to every determinator, so a grid interruption affects all slots
            // at once.
            foreach (KeyValuePair<uint, IChargePointAllowedDeterminator> cpItem in _chargePointAllowedDeterminators)
            {
                // Only Interrupted counts as a grid interruption. Every other state
                // clears it for all slots.
                bool hasInterruption = state == InterruptionState.Interrupted;
                cpItem.Value.EvuInterruptionStateChanged(hasInterruption);
            }
        }

        /// <summary>
        /// Called by external event source to notify about a single meter reading update.
        /// </summary>
        /// <param name="value">value measured at the grid connection</param>
        public void SmartMeterCurrentValueChanged(SmartMeterReading value)
        {
            // The reading reaches the meter manager first, then the peak consumption manager is
            // signalled. With its lock inactive, the state machine marks a reading as received and
            // recomputes its state as inactive, which ends a peak phase whose lock has run out.
            _smartMeterManager.CurrentValueChanged(value);
            _peakConsumptionManager.SignalSmartMeterReading();
        }

        /// <summary>
        /// Starts the DLM.
        /// </summary>
        public void Start()
        {
            // The meter manager is started before any control loop.
            _smartMeterManager.Start();

            foreach (var item in _chargePointControlLoops)
            {
                item.Value.Start();
            }
        }

        /// <summary>
        /// Called by external event source to notify about a new (KNX) interruption state for a slot.
        /// </summary>
        /// <param name="slot">wallbox slot</param>
        /// <param name="interruptionState">new interruption state</param>
        /// <returns>false if slot is unknown;  true otherwise</returns>
        public bool InterruptionChanged(uint slot, InterruptionState interruptionState)
        {
            // An unknown slot makes the indexer throw KeyNotFoundException, which becomes the
            // false return. KNX interruptions go straight to the control loop, while
            // InterruptionReadingChanged feeds the determinator instead.
            try
            {
                _chargePointControlLoops[slot].KnxInterrupt(interruptionState);
            }
            catch (KeyNotFoundException)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Called by external event source to notify about the current status of the configured setpoint.
        /// </summary>
        /// <param name="slot">wallbox slot</param>
        /// <param name="value">value of the configured setpoint</param>
        public void ChargingCurrentSetpointReadingChanged(uint slot, CurrentValue value)
        {
            // The slot must be a configured one, as this lookup throws KeyNotFoundException
            // otherwise. The reading is stored before forwarding, so if overcurrent protection
            // throws, a repeat of the same value is still dropped.
            if (_lastChargingSetpointReading[slot] != null && _lastChargingSetpointReading[slot].Equals(value))
            {
                return;
            }
            _lastChargingSetpointReading[slot] = value;

            try
            {
                _overcurrentProtectionManager.ChargingCurrentSetpointReadingChanged(slot, value);
            }
            catch (ArgumentOutOfRangeException e)
            {
                // Only ArgumentOutOfRangeException is caught and logged here; any other exception
                // reaches the caller.
                Logger.Fatal($"Failed for slot {slot}: {e.Message}");
            }
        }

        /// <summary>
        /// Called by external event source to notify about the current charging current.
        /// </summary>
        /// <param name="slot">wallbox slot</param>
        /// <param name="value">channel device current consumption</param>
        public void ChargingCurrentReadingChanged(uint slot, CurrentValue value)
        {
            // A null reading stays null. It is stored, and because the null check then skips the
            // comparison, every further null is forwarded again.
            value = value?.Round100mADown();    // Round precision of input to prevent permanent forwards

            if (_lastChargingCurrentReading[slot] != null && _lastChargingCurrentReading[slot].Equals(value))
            {
                return;
            }
            _lastChargingCurrentReading[slot] = value;

            try
            {
                // Readings feed the current sum calculator, whose sum event is handled by
                // ForwardCurrentSum and updates both the meter manager and overcurrent protection.
                _currentSumCalculator.ChargingCurrentChanged(slot, value);
            }
            catch (ArgumentOutOfRangeException e)
            {
                Logger.Fatal($"Failed for slot {slot}: {e.Message}");
            }
        }

        /// <summary>
        /// Called by external event source to notify about the current charge point error state reading.
        /// </summary>
        /// <param name="slot">wallbox slot</param>
        /// <param name="value">current error state</param>
        public void ErrorStateChanged(uint slot, InternalChargePointErrorState value)
        {
            // The first error reading for a slot always passes, because the cache starts as null;
            // later ones pass only when they differ.
            if (_lastErrorStateReading[slot].HasValue)
            {
                if (_lastErrorStateReading[slot].Equals(value))
                {
                    return;
                }
            }
            _lastErrorStateReading[slot] = value;

            try
            {
                // The loop gets the raw state at once, while the delayor's delayed state reaches
                // the determinator and the sum calculator later through ForwardDelayedError.
                _chargePointControlLoops[slot].ErrorStateChanged(value);
                _chargePointErrorDelayors[slot].ChargePointErrorChanged(value);
            }
            catch (KeyNotFoundException e)
            {
                Logger.Fatal($"Failed for slot {slot}: {e.Message}");
            }
        }

        /// <summary>
        /// Called by external event source to notify about the current (KNX) interruption state reading.
        /// </summary>
        /// <param name="slot">wallbox slot</param>
        /// <param name="isInterrupted">is interrupted</param>
        public void InterruptionReadingChanged(uint slot, InterruptionState isInterrupted)
        {
            if (_lastInterruptionReading[slot].HasValue)
            {
                if (_lastInterruptionReading[slot].Equals(isInterrupted))
                {
                    return;
                }
            }
            _lastInterruptionReading[slot] = isInterrupted;

            try
            {
                // This KNX reading only affects allowance, whose outcome comes back through
                // ForwardAllowance.
                _chargePointAllowedDeterminators[slot].InterruptionStateChanged(isInterrupted);
            }
            catch (KeyNotFoundException e)
            {
                Logger.Fatal($"Failed for slot {slot}: {e.Message}");
            }
        }

        /// <summary>
        /// Called by external event source to notify about the current charge point charging state reading.
        /// </summary>
        /// <param name="slot">wallbox slot</param>
        /// <param name="chargePointState">current evse status</param>
        public void ChargePointStateReadingChanged(uint slot, ChargePointStatus chargePointState)
        {
            if (_lastChargePointStateReading[slot].HasValue)
            {
                if (_lastChargePointStateReading[slot].Equals(chargePointState))
                {
                    return;
                }
            }
            _lastChargePointStateReading[slot] = chargePointState;

            try
            {
                // The charge point status only goes to the allowance determinator, whose allowance
                // event is handled by ForwardAllowance.
                _chargePointAllowedDeterminators[slot].ChargePointStateChanged(chargePointState);
            }
            catch (KeyNotFoundException e)
            {
                Logger.Fatal($"Failed for slot {slot}: {e.Message}");
            }
        }

        /// <summary>
        /// Called by external event source to notify about the current charging completed state reading.
        /// </summary>
        /// <param name="slot">wallbox slot</param>
        /// <param name="chargingCompletedState">current charging completed state</param>
        public void ChargingCompletedStateChanged(uint slot, ChargingCompletedState chargingCompletedState)
        {
            if (_lastChargingCompletedState[slot].HasValue)
            {
                if (_lastChargingCompletedState[slot].Equals(chargingCompletedState))
                {
                    return;
                }
            }
            _lastChargingCompletedState[slot] = chargingCompletedState;

            try
            {
                // Both the determinator and the sum calculator need the completed state; the
                // determinator is called first, so an exception from it means the sum calculator
                // is not told.
                _chargePointAllowedDeterminators[slot].ChargingCompletedStateChanged(chargingCompletedState);
                _currentSumCalculator.ChargingCompletedChanged(slot, chargingCompletedState);
            }
            catch (KeyNotFoundException e)
            {
                Logger.Fatal($"Failed for slot {slot}: {e.Message}");
            }
        }

        /// <summary>
        /// Called by external event source to signal peak consumer activity.
        /// </summary>
        public void SignalPeakConsumerActivity()
        {
            // Each call stops and restarts the lock timer and sets the lock, so activity is
            // reported as active at once. It stays active until the timer elapses, 20 s unless
            // configured otherwise, and then until the next meter reading arrives.
            _peakConsumptionManager.SignalPeakConsumerActivity();
        }

        private void ForwardAvailableCurrent(object unused, AvailableBaseCurrentEventArgs args)
        {
            Logger.Debug($"Forward available base current: {args.Value}");
            // Overcurrent protection receives the new base current before the distributor.
            _overcurrentProtectionManager.AvailableBaseCurrentChanged(args.Value);
            _chargingCurrentDistributor.AvailableBaseCurrentChanged(args.Value);
        }

        private void ForwardSmartMeterLifeState(object unused, SmartMeterLifeStateEventArgs args)
        {
            Logger.Debug($"Forward smart meter life state: {args.Value:G}");
            // The outward event is raised before the control loops learn whether the meter is
            // dead.
            OnSmartMeterLifeStateChanged(args);

            foreach (KeyValuePair<uint, IChargePointControlLoop> o in _chargePointControlLoops)
            {
                o.Value.SmartMeterErrorStateChanged(args.IsDead());
            }
        }

        private void ForwardCurrentSum(object unused, ChargingCurrentSumEventArgs args)
        {
            Logger.Debug($"Forward current sum: {args.Value}");
            // The sum goes back to the meter manager together with the contributing charge points,
            // and also to overcurrent protection.
            _smartMeterManager.UpdateChargePointsCurrentSum(args.Value, args.ContributingChargePoints);
            _overcurrentProtectionManager.UpdateChargePointsCurrentSum(args.Value);
        }

        private void ForwardInvalidCurrent(object sender, InvalidCurrentEventArgs args)
        {
            // The calculator sends the slot as a boxed uint; any other sender type makes this cast
            // throw InvalidCastException.
            uint slot = (uint) sender;
            Logger.Debug($"Forward invalid current slot {slot}: {args.Value:G}");
            _chargePointAllowedDeterminators[slot].InvalidCurrentStateChanged(args.Value);
            // Raised again with the slot, not this, as the sender, so subscribers must read the
            // sender as a uint.
            OnInvalidCurrentChanged(slot, args);
        }

        private void ForwardOvercurrentToChargePointControlLoops(object unused, OvercurrentEventArgs args)
        {
            Logger.Debug($"Forward overcurrent: {args.Value:G}");

            foreach (KeyValuePair<uint, IChargePointControlLoop> o in _chargePointControlLoops)
            {
                // Every loop gets the same warning, and the outward event follows only after all
                // loops have been told.
                o.Value.OvercurrentWarning(args.Value);
            }

            OnOvercurrentStateChanged(args);
        }

        private void ForwardPeakConsumerActivityToChargePointControlLoops(object unused, PeakConsumerActivityEventArgs args)
        {
            Logger.Debug($"Forward peak consumer activity: {args.Value:G}");

            foreach (KeyValuePair<uint, IChargePointControlLoop> o in _chargePointControlLoops)
            {
                // PeakConsumptionManager raises only when the activity changes, so the loops see
                // each transition once.
                o.Value.PeakConsumerActiveChanged(args.IsActive());
            }
        }

        private void ForwardChargingCurrentSetpointToChargePointControlLoops(object sender, ChargingCurrentEventArgs args)
        {
            uint slot = (uint) sender;
            Logger.Debug($"Forward new setpoint to control loop slot {slot}: {args.Value}");

            try
            {
                // The distributor's value only feeds the loop; what is raised outward is decided
                // by the loop's own ChargingCurrentChanged in
                // ForwardChargingCurrentSetpointToChargePoint.
                _chargePointControlLoops[slot].ChargePointChargingCurrentChanged(args.Value);
            }
            catch (ArgumentOutOfRangeException e)
            {
                Logger.Fatal($"Failed for slot {slot}: {e.Message}");
            }
        }

        private void ForwardChargingCurrentSetpointToChargePoint(object sender, ChargingCurrentEventArgs args)
        {
            uint slot = (uint) sender;

            // Stored setpoints start as null for each slot. Only a changed value is stored and
            // raised: a loop reporting 16 A twice in a row raises the event once.
            if (args.Value.Equals(_currentSetpoints[slot]))
            {
                Logger.Debug($"Setpoint unchanged for charge point slot {slot}: {args.Value}");
            }
            else
            {
                _currentSetpoints[slot] = args.Value;
                Logger.Debug($"Forward new setpoint to charge point slot {slot}: {args.Value}");
                OnChargingCurrentSetpointChanged(slot, args);
            }
        }

        private void ForwardInterruptionToChargePoint(object sender, ChargingInterruptionStateEventArgs args)
        {
            uint slot = (uint) sender;

            // Same change filter as for setpoints, kept per slot in _interruptions.
            if (args.Value.Equals(_interruptions[slot]))
            {
                Logger.Debug($"Interruption unchanged for charge point slot {slot}: {args.Value:G}");
            }
            else
            {
                _interruptions[slot] = args.Value;
                Logger.Debug($"Forward new interruption to charge point slot {slot}: {args.Value:G}");
                OnChargingInterruptionStateChanged(slot, args);
            }
        }

        private void ForwardAllowance(object sender, ChargePointAllowedEventArgs args)
        {
            uint slot = (uint) sender;

            Logger.Debug($"Forward allowance slot {slot}: {args.Value:G}");
            // The control loop is updated outside the try block, before overcurrent protection and
            // the distributor. An ArgumentOutOfRangeException from overcurrent protection means
            // the distributor is not told.
            _chargePointControlLoops[slot].ChargePointAllowanceChanged(args.Value);

            try
            {
                _overcurrentProtectionManager.ChargePointAllowanceChanged(slot, args.Value);
                _chargingCurrentDistributor.ChargePointAllowanceChanged(slot, args.Value);
            }
            catch (ArgumentOutOfRangeException e)
            {
                Logger.Fatal($"Failed for slot {slot}: {e.Message}");
            }
        }

        private void ForwardDelayedError(object sender, DelayedErrorStateEventArgs args)
        {
            uint slot = (uint) sender;

            Logger.Debug($"Forward delayed charge point error slot {slot}: {args.Value:G}");
            // The determinator gets the delayed state before the current sum calculator; only the
            // second call is inside the try block.
            _chargePointAllowedDeterminators[slot].ChargePointErrorStateChanged(args.Value);
            try
            {
                _currentSumCalculator.ChargePointErrorStateChanged(slot, args.Value);
            }
            catch (ArgumentOutOfRangeException e)
            {
                Logger.Fatal($"Failed for slot {slot}: {e.Message}");
            }
        }

        protected virtual void OnSmartMeterLifeStateChanged(SmartMeterLifeStateEventArgs args)
        {
            // Meter life state and overcurrent events use this as the sender, while the per-slot
            // events below use the slot number instead.
            SmartMeterLifeStateChanged?.Invoke(this, args);
        }

        protected virtual void OnInvalidCurrentChanged(uint slot, InvalidCurrentEventArgs args)
        {
            InvalidCurrentChanged?.Invoke(slot, args);
        }

        protected virtual void OnChargingCurrentSetpointChanged(uint slot, ChargingCurrentEventArgs args)
        {
            ChargingCurrentSetpointChanged?.Invoke(slot, args);
        }

        protected virtual void OnChargingInterruptionStateChanged(uint slot, ChargingInterruptionStateEventArgs args)
        {
            ChargingInterruptionStateChanged?.Invoke(slot, args);
        }

        protected virtual void OnOvercurrentStateChanged(OvercurrentEventArgs args)
        {
            OvercurrentStateChanged?.Invoke(this, args);
        }
    }
}
