/*
 * Wraps an IChargePoint so that a grid interruption throttles charging to 6 A instead of stopping
 * it, while a KNX interruption is passed to the wrapped point as a real interruption. On a grid
 * interruption, the wrapped point's load current limits are saved and replaced with 6 A and the
 * saved Max, and any known setpoint above 6 A is cut to 6 A. On release, the saved limits and the
 * intended setpoint are put back. _targetChargingCurrentSetpoint holds the intended value
 * throughout; it is fed by callers and by setpoint changes the wrapped point reports. The
 * reconnect handler re-applies both the KNX state and the current rule, and the Switch and Set
 * methods raise their own events only after leaving the lock.
 */
using System;
using ChargePoint.Events;
using ChargePoint.Interfaces;
using UnitValues;

namespace ChargePoint
{
    /// <summary>
    ///     Chargepoint implementation for chargepoint that does change the current to the level of NonInterruptionCurrent on GridInteruption
    /// </summary>
    public sealed class GridInterruptableChargePoint6A : GridInterruptableChargePointBase
    {
        /// <summary>
        /// The fixed 6 A level, used as the throttled setpoint and as the first argument of the
        /// limits applied during a grid interruption. Every current comparison below is made
        /// against it.
        /// </summary>
        private static readonly CurrentValue INTERRUPTION_CURRENT = new CurrentValue(6d, CurrentUnit.Ampere);

        /// <summary>
        /// When true, releasing a grid interruption resumes at 6 A instead of the setpoint held
        /// before. Example: intended 16 A, interrupted to 6 A, released to 16 A when false and to 6
        /// A when true.
        /// </summary>
        private readonly bool _interruptionResetsToCurrent6A;

        private readonly object _interruptionLock = new object(); // Lock mutex to serialize threads access to charging current
        private bool _interruptedGrid;
        private bool _interruptedKNX;
        /// <summary>
        /// Counts the subscribers of InterruptionStateChanged. The wrapped point's handler is
        /// attached on the first add and detached when the count drops back to zero.
        /// </summary>
        private int _knxSubscribers;

        /// <summary>
        /// Null until a setpoint is set here or reported by the wrapped point. Null is treated as
        /// unknown, and the wrapped point's setpoint is then left untouched on interrupt and on
        /// release.
        /// </summary>
        private UnitValues.CurrentValue _targetChargingCurrentSetpoint; // Intented charging Current
        private CurrentLimits _lastCurrentLimits;   // current limits stored while chargepoint is interrupted to restore after

        /// <summary>
        ///     Instantiate new Chargepoint with interruption behaviour
        /// </summary>
        /// <param name="baseChargePoint">hosted Chargepoint</param>
        /// <param name="interruptionResetsToCurrent6A">
        ///     if ChargepointCurrent is smaller for an interruption situation should 
        ///     be kept as is (false) or should it be changed to CurrentValue6A (true)
        /// </param>
        public GridInterruptableChargePoint6A(IChargePoint baseChargePoint, Boolean interruptionResetsToCurrent6A = false)
            : base(baseChargePoint)
        {
            // Seeded from the wrapped point, so a release without a preceding interruption writes
            // back the limits it already had rather than null.
            _lastCurrentLimits = _base.LoadCurrentLimits;
            // Both handlers stay attached until Dispose. The setpoint handler keeps
            // _targetChargingCurrentSetpoint in step with changes made on the wrapped point
            // itself.
            _base.ChargingCurrentSetpointChanged += BaseHasNewChargingCurrentSetpoint;
            _base.ConnectedChanged += BaseHasNewConnectedState;
            _interruptionResetsToCurrent6A = interruptionResetsToCurrent6A;
        }
        public override void Dispose()
        {
            _base.ConnectedChanged -= BaseHasNewConnectedState;
            _base.ChargingCurrentSetpointChanged -= BaseHasNewChargingCurrentSetpoint;
            base.Dispose();
        }

        #region Properties / Events

        private event EventHandler<ChargingCurrentEventArgs> ChargingCurrentSetpointEvent;
        private event EventHandler<InterruptionStateEventArgs> KnxInterruptionEvent;
        /// <summary>
        /// A plain event with no link to the wrapped point. Only SwitchGridInterruptionState raises
        /// it.
        /// </summary>
        public override event EventHandler<InterruptionStateEventArgs> GridInterruptionStateChanged;

        public override event EventHandler<InterruptionStateEventArgs> InterruptionStateChanged
        {
            add
            {
                if (_knxSubscribers == 0)
                {
                    _base.InterruptionStateChanged += BaseHasNewKnxInterruptionState;
                }
                _knxSubscribers++;
                KnxInterruptionEvent += value;
            }
            remove
            {
                KnxInterruptionEvent -= value;
                _knxSubscribers--;
                if (_knxSubscribers == 0)
                {
                    _base.InterruptionStateChanged -= BaseHasNewKnxInterruptionState;
                }
            }
        }

        /// <summary>
        /// Subscribers are held here rather than on the wrapped point. They see only setpoints
        /// passed on by BaseHasNewChargingCurrentSetpoint or announced by
        /// SetChargingCurrentSetpoint during an interruption, so a reported value of 6 A or less
        /// while interrupted is not forwarded.
        /// </summary>
        public override event EventHandler<ChargingCurrentEventArgs> ChargingCurrentSetpointChanged
        {
            add
            {
                ChargingCurrentSetpointEvent += value;
            }
            remove
            {
                ChargingCurrentSetpointEvent -= value;
            }
        }

        #endregion

        public override void SwitchGridInterruptionState(InterruptionState state)
        {
            InterruptionStateEventArgs e = null;
            lock (_interruptionLock)
            {
                switch (state)
                {
                    case InterruptionState.Interrupted:
                        if (!_interruptedGrid)
                        {
                            // Saved only on the first Interrupted, so a repeated Interrupted keeps
                            // the limits from before the interruption instead of the 6 A ones set
                            // below.
                            _lastCurrentLimits = _base.LoadCurrentLimits;
                        }
                        _interruptedGrid = true;
                        _base.LoadCurrentLimits = new CurrentLimits(INTERRUPTION_CURRENT, _lastCurrentLimits.Max);
                        // The setpoint is lowered only when the intended value is known and above
                        // 6 A. A target of 6 A or less, or no target, leaves the wrapped point's
                        // setpoint as it is.
                        if (_targetChargingCurrentSetpoint != null && _targetChargingCurrentSetpoint > INTERRUPTION_CURRENT)
                        {
                            Logger.Info("Switching ChargingCurrentSetpoint to 6A.");
                            _base.SetChargingCurrentSetpoint(INTERRUPTION_CURRENT);
                        }
                        else
                        {
                            Logger.Info("Don't touch ChargingCurrentSetpoint because user defined value is unknown (the chargepoint isn't charging).");
                        }
                        e = new InterruptionStateEventArgs(InterruptionState.Interrupted);
                        break;
                    case InterruptionState.Continued:
                        _interruptedGrid = false;
                        // Restores the limits saved on the first interruption, or those seeded by
                        // the constructor if no interruption happened.
                        _base.LoadCurrentLimits = _lastCurrentLimits;
                        String logMsgAddition = "Switching ChargingCurrentSetpoint back to value prior interruption";
                        if (_interruptionResetsToCurrent6A)
                        {
                            logMsgAddition = "Switching ChargingCurrentSetpoint back to interruption limit value";
                            _targetChargingCurrentSetpoint = INTERRUPTION_CURRENT;
                        }
                        // With the reset flag set, the target is already 6 A here, so the wrapped
                        // point is always written in that case.
                        if (_targetChargingCurrentSetpoint != null)
                        {
                            Logger.Info(String.Format("{0} ({1}).", logMsgAddition, _targetChargingCurrentSetpoint));
                            _base.SetChargingCurrentSetpoint(_targetChargingCurrentSetpoint);
                        }
                        else
                        {
                            Logger.Info("Don't touch ChargingCurrentSetpoint because user defined value is unknown (the chargepoint isn't charging).");
                        }
                        e = new InterruptionStateEventArgs(InterruptionState.Continued);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(String.Format("Unsupported InterruptionState '{0:g}'", state));
                }
            }
            // Raised on every valid call, including a repeated Interrupted or a Continued without
            // a prior interruption. The default case throws before reaching this line.
            OnGridInterruptionStateChanged(e);
        }
        public override void SwitchInterruptionState(InterruptionState state)
        {
            InterruptionStateEventArgs e = null;
            lock (_interruptionLock)
            {
                switch (state)
                {
                    case InterruptionState.Interrupted:
                        Logger.Info("Chargepoint is now interrupted by Knx.");
                        _interruptedKNX = true;
                        // KNX interruptions are not merged with the grid state: each call goes
                        // straight to the wrapped point. The flag matters only for reconnects and
                        // for filtering the wrapped point's own interruption events.
                        _base.SwitchInterruptionState(state);
                        e = new InterruptionStateEventArgs(state);
                        break;
                    case InterruptionState.Continued:
                        Logger.Info("Chargepoint KNX interruption is released.");
                        _interruptedKNX = false;
                        _base.SwitchInterruptionState(state);
                        e = new InterruptionStateEventArgs(state);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(String.Format("Unsupported InterruptionState '{0:g}'", state));
                }
            }
            // Raised here on every valid call, whether or not the wrapped point also reports the
            // change through BaseHasNewKnxInterruptionState.
            OnInterruptionStateChanged(e);
        }
        public override void SetChargingCurrentSetpoint(CurrentValue setpoint)
        {
            ChargingCurrentEventArgs newSetpointEvent = null;
            lock (_interruptionLock)
            {
                // The target is recorded even while interrupted, so the release step can apply it
                // later.
                _targetChargingCurrentSetpoint = setpoint;

                if (!_interruptedGrid)
                {
                    _base.SetChargingCurrentSetpoint(setpoint);
                }
                else
                {
                    Logger.Info(String.Format("Currently interrupted, ChargingCurrentSetpoint will be set after interruption to {0}", setpoint));
                    // While interrupted, the wrapped point keeps 6 A and does not get the new
                    // value, so subscribers are told here. Outside an interruption, they hear of
                    // it only through the wrapped point's own setpoint event.
                    newSetpointEvent = new ChargingCurrentEventArgs(setpoint);
                }
            }
            if (newSetpointEvent != null)
            {
                OnChargingCurrentSetpointChanged(newSetpointEvent);
            }
        }

        private void BaseHasNewChargingCurrentSetpoint(object Caller, ChargingCurrentEventArgs e)
        {
            Boolean eventIt = false;
            lock (_interruptionLock)
            {
                if (!_interruptedGrid)
                {
                    // Outside an interruption, every reported value becomes the new target and is
                    // forwarded.
                    _targetChargingCurrentSetpoint = e.Value;
                    eventIt = true;
                }
                else if (e.Value > INTERRUPTION_CURRENT)
                {
                    // Example: during an interruption, 16 A set on the charge point itself becomes
                    // the target, and the wrapped point is forced back to 6 A. Reported values of
                    // 6 A or less are dropped without updating the target and without an event.
                    Logger.Info(String.Format("ChargingCurrentSetpoint was changed on chargepoint. Reset to 6A. Will set setpoint after interruption to new value ({0})", e.Value));
                    _targetChargingCurrentSetpoint = e.Value;
                    _base.SetChargingCurrentSetpoint(INTERRUPTION_CURRENT);
                    eventIt = true;
                }
            }
            if (eventIt)
            {
                OnChargingCurrentSetpointChanged(e);
            }
        }
        private void BaseHasNewConnectedState(object caller, ConnectedEventArgs e)
        {
            if (e.Value.Equals(ConnectedEventArgs.ConnectedState.Connected))
            {
                lock (_interruptionLock)
                {
                    // The KNX state is re-sent first, then the current rule is applied again.
                    if (_interruptedKNX)
                    {
                        Logger.Info("Reconnected, KNX Interruption is restored.");
                        _base.SwitchInterruptionState(InterruptionState.Interrupted);
                    }
                    else
                    {
                        Logger.Debug("Reconnected, KNX Interruption is released.");
                        _base.SwitchInterruptionState(InterruptionState.Continued);
                    }
                    if (_interruptedGrid)
                    {
                        // While grid-interrupted, only a target above 6 A is pushed down to 6 A.
                        // Without a grid interruption, a known target is written back as it is.
                        if (_targetChargingCurrentSetpoint != null && _targetChargingCurrentSetpoint > INTERRUPTION_CURRENT)
                        {
                            Logger.Debug("Chargepoint reconnected, reset to 6A.");
                            _base.SetChargingCurrentSetpoint(INTERRUPTION_CURRENT);
                        }
                    }
                    else if (_targetChargingCurrentSetpoint != null)
                    {
                        Logger.Debug(String.Format("Chargepoint reconnected, setting ChargingCurrentSetpoint to the pre-interrupted value {0}.", _targetChargingCurrentSetpoint));
                        _base.SetChargingCurrentSetpoint(_targetChargingCurrentSetpoint);
                    }
                }
            }
        }
        private void BaseHasNewKnxInterruptionState(object caller, InterruptionStateEventArgs e)
        {
            // Only base changes that agree with the KNX flag are forwarded: Interrupted while the
            // flag is set, Continued while it is clear.
            if (_interruptedKNX == e.Value.Equals(InterruptionState.Interrupted))
            {
                OnInterruptionStateChanged(e);
            }
        }

        private void OnGridInterruptionStateChanged(InterruptionStateEventArgs e)
        {
            var handler = GridInterruptionStateChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }
        private void OnInterruptionStateChanged(InterruptionStateEventArgs e)
        {
            var handler = KnxInterruptionEvent;
            if (handler != null)
            {
                handler(this, e);
            }
        }
        private void OnChargingCurrentSetpointChanged(ChargingCurrentEventArgs e)
        {
            var handler = ChargingCurrentSetpointEvent;
            if (handler != null)
            {
                handler(this, e);
            }
        }
    }
}
