/*
 * Merges a KNX interruption flag and a delayed overcurrent flag into a single
 * interrupted/continued state, raising InterruptionStateChanged on the first evaluation and on
 * every later change. An Active overcurrent warning starts a one-shot delay timer, and only its
 * expiry sets the overcurrent flag. An Inactive warning stops the timer and clears the flag at
 * once. The flags and the last state are guarded by _accessLock, because timer expiry arrives
 * through the timer's Elapsed callback rather than through a caller.
 */
using System;
using System.Timers;
using DLM.Events;
using DLM.Interfaces;
using log4net;
using Timers;
using ElapsedEventArgs = System.Timers.ElapsedEventArgs;

namespace DLM
{
    /// <summary>
    /// Interruption is active when knx sets interruption or overcurrent is active.
    /// Overcurrent gets active 10s after over-current is detected; inactive immediately.
    /// 
    /// </summary>
    public class InterruptionManager : IInterruptionManager, IDisposable
    {
        /// <summary>
        /// create instance with delay timer. This is needed because 
        /// for tests and faster execution we need a scaling factor for a non conventional 
        /// time. This time is overcurrent delay.
        /// </summary>
        public InterruptionManager(uint slot, ITimer delayTimer, double timeScalingRatio)
        {
            _logger = LogManager.GetLogger($@"{GetType().FullName}[{slot}]: ");
            _delayTimer = delayTimer;
            // The 10 s delay is divided by the scaling ratio: a ratio of 1 gives 10000 ms, and a
            // ratio of 10 gives 1000 ms.
            delayTimer.Interval = TimeSpan.FromSeconds(10 / timeScalingRatio).TotalMilliseconds;
            // A one-shot timer fires once per Start and then reports Enabled false, which is what
            // the Active branch checks.
            delayTimer.AutoReset = false;
            delayTimer.Elapsed += DelayExpired;
        }

        public void Dispose()
        {
            _delayTimer.Stop();
            _delayTimer.Elapsed -= DelayExpired;
        }

        public void KnxInterrupt(ChargePoint.InterruptionState interruption)
        {
            lock (_accessLock)
            {
                _knxInterruption = interruption == ChargePoint.InterruptionState.Interrupted;
            }
            EvaluateInterruption();
        }

        public void OvercurrentWarning(OvercurrentState overcurrentState)
        {
            var needsEvaluation = false;
            lock (_accessLock)
            {
                switch (overcurrentState)
                {
                    case OvercurrentState.Inactive:
                        // Stopping the timer cancels a pending delay, so an overcurrent that ends
                        // before the delay expires never causes an interruption.
                        _delayTimer.Stop();
                        _overCurrent = false;
                        needsEvaluation = true;
                        break;
                    case OvercurrentState.Active:
                        // A repeated Active warning while the delay is pending does not restart
                        // it, so the delay counts from the first Active warning.
                        if (_delayTimer.Enabled)
                        {
                            return;
                        }
                        // Starting the timer changes no flag, so nothing is evaluated now; the
                        // state can change only when DelayExpired runs.
                        _delayTimer.Start();
                        break;
                    default:
                        // Any value other than Active or Inactive throws, leaving the flags and
                        // the timer as they were.
                        throw new ArgumentOutOfRangeException(nameof(overcurrentState), overcurrentState, null);
                }
            }

            if (needsEvaluation)
            {
                EvaluateInterruption();
            }
        }

        public event EventHandler<ChargingInterruptionStateEventArgs> InterruptionStateChanged;
        protected virtual void OnInterruptionStateChanged(ChargingInterruptionStateEventArgs chargingInterruptionStateEventArgs)
        {
            InterruptionStateChanged?.Invoke(this, chargingInterruptionStateEventArgs);
        }

        private static string Bool2Interrupted(bool interrupted)
        {
            return $"{(interrupted ? "" : "Not-")}Interrupted";
        }

        /// <summary>
        /// evaluates whether the interruption state changed
        /// </summary>
        private void EvaluateInterruption()
        {
            ChargingInterruptionStateEventArgs args = null;
            lock (_accessLock)
            {
                // The result is interrupted if either source is set; clearing one source keeps the
                // interruption while the other is still set.
                bool newState = _knxInterruption || _overCurrent;

                // While no state has been stored, the first evaluation always raises an event,
                // even when the result is Continued.
                if (!_lastInterruptionState.HasValue || newState!=_lastInterruptionState)
                {
                    _logger.Debug($"Interruption state changed. KNX:{Bool2Interrupted(_knxInterruption)} OR OverCurrent:" + 
                             $"{Bool2Interrupted(_overCurrent)} => {Bool2Interrupted(newState)}");
                    _lastInterruptionState = newState;
                    args = new ChargingInterruptionStateEventArgs(newState ?
                        ChargePoint.InterruptionState.Interrupted
                        : ChargePoint.InterruptionState.Continued);
                }
            }
            // The event is raised after the lock is released, so handlers do not run while the
            // lock is held.
            if (args != null)
            {
                OnInterruptionStateChanged(args);
            }
        }

        private void DelayExpired(object unused, ElapsedEventArgs args)
        {
            lock (_accessLock)
            {
                // Expiry only sets the flag; the timer is not restarted, so the flag stays set
                // until an Inactive warning arrives.
                _overCurrent = true;
            }
            EvaluateInterruption();
        }

        private readonly ILog _logger;

        private readonly object _accessLock = new object();
        private bool _knxInterruption;
        private bool _overCurrent = false; 
        /// <summary>
        /// Stays null until the first evaluation, which lets EvaluateInterruption report the
        /// initial state.
        /// </summary>
        private bool? _lastInterruptionState = null;
        private ITimer _delayTimer;
    }
}
