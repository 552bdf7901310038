/*
 * Wraps an IChargePoint so that two separate interruption requests, one for the grid and one for
 * KNX, drive a single interruption state on the wrapped point without changing its charging
 * current. Two flags under one lock record which sources are active. The wrapped point is told to
 * interrupt only when the first source arrives, and is released only when the other source is not
 * holding it. Changes that leave the wrapped point untouched are reported straight to the matching
 * subscribers, while real changes come back through the wrapped point's own
 * InterruptionStateChanged and are filtered by the flags. After every reconnect the merged state
 * is pushed to the wrapped point again.
 */
using System;
using ChargePoint.Events;
using ChargePoint.Interfaces;

namespace ChargePoint
{
    /// <summary>
    ///     Chargepoint implementation that does not change the current in grid interruption (diverter control)
    /// </summary>
    public sealed class GridInterruptableChargePoint0A : GridInterruptableChargePointBase
    {
        public GridInterruptableChargePoint0A(IChargePoint baseChargePoint)
            :base(baseChargePoint)
        {
            // This handler stays attached for the whole lifetime, so the merged state can be
            // re-sent after each reconnect. Dispose removes it before the wrapped point itself is
            // disposed.
            _base.ConnectedChanged += BaseHasNewConnectedState;
        }
        public override void Dispose()
        {
            _base.ConnectedChanged -= BaseHasNewConnectedState;
            base.Dispose();
        }

        #region Properties / Events
        /// <summary>
        /// Guards both flags and makes each flag change and wrapped-point call one step. The Switch
        /// methods raise their direct events only after releasing it.
        /// </summary>
        private readonly object _interruptionLock = new object();
        private bool _interruptedKNX;
        private bool _interruptedGrid;
        /// <summary>
        /// Counts the subscribers of both public interruption events together. The single handler
        /// on the wrapped point is attached by the first add to either event and detached when the
        /// count returns to zero, e.g. one grid and one KNX subscriber give 2 but only one
        /// attachment.
        /// </summary>
        private int _baseConnected;

        private event EventHandler<InterruptionStateEventArgs> GridInterruptionEvent;
        private event EventHandler<InterruptionStateEventArgs> KnxInterruptionEvent;

        public override event EventHandler<InterruptionStateEventArgs> GridInterruptionStateChanged
        {
            add
            {
                if (_baseConnected == 0)
                {
                    _base.InterruptionStateChanged += BaseHasNewInterruptionState;
                }
                _baseConnected++;

                GridInterruptionEvent += value;
            }
            remove
            {
                GridInterruptionEvent -= value;

                _baseConnected--;
                if (_baseConnected == 0)
                {
                    // Detaching happens only once the last subscriber of either event has gone.
                    _base.InterruptionStateChanged -= BaseHasNewInterruptionState;
                }
            }
        }
        public override event EventHandler<InterruptionStateEventArgs> InterruptionStateChanged
        {
            add
            {
                if (_baseConnected == 0)
                {
                    _base.InterruptionStateChanged += BaseHasNewInterruptionState;
                }
                _baseConnected++;

                KnxInterruptionEvent += value;
            }
            remove
            {
                KnxInterruptionEvent -= value;

                _baseConnected--;
                if (_baseConnected == 0)
                {
                    _base.InterruptionStateChanged -= BaseHasNewInterruptionState;
                }
            }
        }
        #endregion            

        public override void SwitchGridInterruptionState(InterruptionState state)
        {
            InterruptionStateEventArgs newStateEvent = null;
            lock (_interruptionLock)
            {
                switch (state)
                {
                    case InterruptionState.Interrupted:
                        // Only the first active source reaches the wrapped point. If KNX already
                        // holds it, the grid flag is just set and Interrupted goes to grid
                        // subscribers directly, because the wrapped point will not report a
                        // change.
                        if (!_interruptedGrid && !_interruptedKNX)
                        {
                            Logger.Info("Chargepoint is now interrupted by GridInterruption.");
                            _interruptedGrid = true;
                            _base.SwitchInterruptionState(state);
                        }
                        else
                        {
                            Logger.Info("Chargepoint is already interrupted.");
                            _interruptedGrid = true;
                            newStateEvent = new InterruptionStateEventArgs(InterruptionState.Interrupted);
                        }
                        break;
                    case InterruptionState.Continued:
                        // The wrapped point is released only when the grid was the sole holder.
                        // Otherwise, with KNX still active or no grid interruption to release,
                        // only the flag is cleared and Continued goes to grid subscribers
                        // directly.
                        if (_interruptedGrid && !_interruptedKNX)
                        {
                            Logger.Info("Chargepoint interruption is released.");
                            _interruptedGrid = false;
                            _base.SwitchInterruptionState(state);
                        }
                        else
                        {
                            Logger.Info("Chargepoint is still interrupted by KNX.");
                            _interruptedGrid = false;
                            newStateEvent = new InterruptionStateEventArgs(InterruptionState.Continued);
                        }
                        break;
                    default:
                        // Any other enum value throws inside the lock, and both flags stay
                        // unchanged.
                        throw new ArgumentOutOfRangeException(String.Format("Unsupported InterruptionState '{0:g}'", state));
                }
            }
            // Raised after the lock is left, so handlers run without holding _interruptionLock.
            if (newStateEvent != null)
            {
                OnGridInterruptionStateChanged(newStateEvent);
            }
        }
        public override void SwitchInterruptionState(InterruptionState state)
        {
            InterruptionStateEventArgs newStateEvent = null;
            lock (_interruptionLock)
            {
                switch (state)
                {
                    case InterruptionState.Interrupted:
                        if (!_interruptedGrid && !_interruptedKNX)
                        {
                            Logger.Info("Chargepoint is now interrupted by Knx.");
                            _interruptedKNX = true;
                            _base.SwitchInterruptionState(state);
                        }
                        else
                        {
                            Logger.Info("Chargepoint is already interrupted.");
                            _interruptedKNX = true;
                            newStateEvent = new InterruptionStateEventArgs(InterruptionState.Interrupted);
                        }
                        break;
                    case InterruptionState.Continued:
                        // Unlike the grid path, a KNX release reaches the wrapped point whenever
                        // the grid is not interrupting, even if the KNX flag was already clear.
                        if (!_interruptedGrid)
                        {
                            Logger.Info("Chargepoint interruption is released.");
                            _interruptedKNX = false;
                            _base.SwitchInterruptionState(state);
                        }
                        else
                        {
                            Logger.Info("Chargepoint is still interrupted by GridInterruption.");
                            _interruptedKNX = false;
                            newStateEvent = new InterruptionStateEventArgs(InterruptionState.Continued);
                        }
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(String.Format("Unsupported InterruptionState '{0:g}'", state));
                }
            }
            if (newStateEvent != null)
            {
                OnInterruptionStateChanged(newStateEvent);
            }
        }
        public override void SwitchOperationState(OperatingState state)
        {
            lock (_interruptionLock)
            {
                // Started is refused only while the grid interruption is active; a KNX
                // interruption alone does not block it. Every other state goes to the wrapped
                // point after the lock is released.
                if (_interruptedGrid && state.Equals(OperatingState.Started))
                {
                    Logger.Info("GridInterruption active. OperationState switch not possible.");
                    return;
                }
            }
            _base.SwitchOperationState(state);
        }


        private void BaseHasNewConnectedState(object caller, ConnectedEventArgs e)
        {
            // Only a change to Connected is acted on. Disconnects leave the flags as they are, so
            // the state is still known at the next reconnect.
            if (e.Value.Equals(ConnectedEventArgs.ConnectedState.Connected))
            {
                lock (_interruptionLock)
                {
                    // If either source is still active, the wrapped point is interrupted again.
                    // With both flags clear it is explicitly continued.
                    if (_interruptedGrid || _interruptedKNX)
                    {
                        Logger.Info("Reconnected, Interruption is restored.");
                        _base.SwitchInterruptionState(InterruptionState.Interrupted);
                    }
                    else
                    {
                        Logger.Debug("Reconnected, Interruption is released.");
                        _base.SwitchInterruptionState(InterruptionState.Continued);
                    }
                }
            }
        }
        private void BaseHasNewInterruptionState(object caller, InterruptionStateEventArgs e)
        {
            // Each subscriber group hears a base change only when the change agrees with its own
            // flag: while the flag is set it gets Interrupted but not Continued, and while it is
            // clear the reverse. Example: the grid interrupts first, the wrapped point reports
            // Interrupted, and only grid subscribers receive it, because the KNX flag is false.
            if (_interruptedKNX == e.Value.Equals(InterruptionState.Interrupted))
            {
                OnInterruptionStateChanged(e);
            }
            if (_interruptedGrid == e.Value.Equals(InterruptionState.Interrupted))
            {
                OnGridInterruptionStateChanged(e);
            }
        }

        private void OnGridInterruptionStateChanged(InterruptionStateEventArgs e)
        {
            // Copying the delegate first means a concurrent unsubscribe cannot null it between the
            // check and the call.
            var handler = GridInterruptionEvent;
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
    }
}
