using System;
using ChargePoint;
using ChargePoint.Events;
using DLM.Events;
using DLM.Interfaces;
using log4net;
using Timers;
using UnitValues;

namespace DLM
{
    /// <summary>
    /// Implements the control loop for each charge point
    /// </summary>
    public class ChargePointControlLoop : IChargePointControlLoop, IDisposable
    {
        /// <summary>
        /// Configures the control loop.
        /// 
        /// Sets up logging.
        /// Instantiates the interruption manager and the charging current manager
        /// with custom delay timer. This is needed cause for unit tests
        /// it is need to speed up the process, so an altered time factor is needed.
        /// </summary>
        /// <param name="slot">number of slot this loop is created for</param>
        /// <param name="minLimit">assumed minimum current of applied limiting, see ChargingCurrentManager</param>
        /// <param name="maxLimit">assumed maximum current of applied limiting, see ChargingCurrentManager</param>
        /// <param name="timeScalingRatio">altered times factor, see InterruptionManager</param>
        public void Configure(uint slot, CurrentValue minLimit, CurrentValue maxLimit, double timeScalingRatio)
        {
            // The control delay is 120 s nominal and is scaled with the same ratio as the
            // interruption delay.
            Configure(slot, new InterruptionManager(slot, new Timers.Timer(), timeScalingRatio),
                new ChargingCurrentManager(slot, minLimit, maxLimit, TimeSpan.FromSeconds(120 / timeScalingRatio)));
        }

        /// <summary>
        /// Configures the control loop for testing purposes.
        /// 
        /// Sets up logging.
        /// Strong dependency injection.
        /// </summary>
        /// <param name="slot">number of slot this loop is created for</param>
        /// <param name="interruptionManager">manages interruption setting, see InterruptionManager </param>
        /// <param name="chargingCurrentManager">manages the charging current, see ChargingCurrentManager</param>
        public void Configure(uint slot, IInterruptionManager interruptionManager,
            IChargingCurrentManager chargingCurrentManager)
        {
            _logger = LogManager.GetLogger($@"{GetType().FullName}[{slot}]: ");
            _slot = slot;
            _interruptionManager = interruptionManager;
            // The Store handlers are attached at configure time and stay attached while the loop
            // is stopped, so Start can replay the latest values.
            _interruptionManager.InterruptionStateChanged += StoreInterruption;
            _chargingCurrentManager = chargingCurrentManager;
            _chargingCurrentManager.ChargingCurrentChanged += StoreChargingCurrent;
        }

        /// <summary>
        /// Starts the loop.
        /// ChargingCurrentChanged and InterruptionStateChanged are immediately updated with the last
        /// values after the start was executed. During running the events are triggered immediately.
        /// Starting twice does not open more channels.
        /// </summary>
        /// <throws cref="InvalidOperationException">loop not configured yet</throws>
        public void Start()
        {
            lock (_accessLock)
            {
                if (_isStarted)
                {
                    return;
                }
                if (_chargingCurrentManager == null || _interruptionManager == null)
                {
                    throw new InvalidOperationException("Not configured yet");
                }
                // Subscribing under the lock together with the _isStarted flag keeps repeated
                // Start calls from adding duplicate forwarding handlers.
                _interruptionManager.InterruptionStateChanged += ForwardInterruption;
                _chargingCurrentManager.ChargingCurrentChanged += ForwardChargingCurrent;
                _isStarted = true;
            }

            // The cached values are replayed outside the lock. An event arriving between
            // subscription and replay can be delivered before the older cached value.
            if (_actualInterruption != null)
            {
                ForwardInterruption(this, new ChargingInterruptionStateEventArgs(_actualInterruption.Value));
            }

            if (_actualCurrentValue != null)
            {
                ForwardChargingCurrent(this, new ChargingCurrentEventArgs(_actualCurrentValue));
            }
        }

        /// <summary>
        /// Stops the loop.
        /// The charging current manager is informed that charging is no longer allowed,
        /// afterwards no more events are forwarded.
        /// Further stops has no effect
        /// </summary>
        public void Stop()
        {
            // Allowance is withdrawn before unsubscribing, so the resulting current change is
            // still forwarded to listeners.
            _chargingCurrentManager?.ChargePointAllowanceChanged(Allowance.NotAllowed);

            lock (_accessLock)
            {
                _isStarted = false;
                if (_interruptionManager != null)
                {
                    _interruptionManager.InterruptionStateChanged -= ForwardInterruption;
                }
                if (_chargingCurrentManager != null)
                {
                    _chargingCurrentManager.ChargingCurrentChanged -= ForwardChargingCurrent;
                }
            }
        }

        public event EventHandler<ChargingCurrentEventArgs> ChargingCurrentChanged;
        public event EventHandler<ChargingInterruptionStateEventArgs> InterruptionStateChanged;

        public void KnxInterrupt(ChargePoint.InterruptionState interruption)
        {
            if (_interruptionManager == null)
            {
                _logger.Warn($"Configure not called yet. Ignore value '{interruption:G}'");
                return;
            }
            _interruptionManager.KnxInterrupt(interruption);
        }

        public void ErrorStateChanged(InternalChargePointErrorState value)
        {
            if (_chargingCurrentManager == null)
            {
                _logger.Warn($"Configure not called yet. Ignore value '{value:G}'");
                return;
            }
            _chargingCurrentManager.ErrorStateChanged(value);
        }

        public void OvercurrentWarning(OvercurrentState overcurrentState)
        {
            if (_interruptionManager == null || _chargingCurrentManager == null)
            {
                _logger.Warn($"Configure not called yet. Ignore value '{overcurrentState:G}'");
                return;
            }
            // Both managers receive the same warning: one handles the delayed interruption, the
            // other adjusts the current.
            _interruptionManager.OvercurrentWarning(overcurrentState);
            _chargingCurrentManager.OvercurrentWarning(overcurrentState);
        }

        public void ChargePointChargingCurrentChanged(CurrentValue currentValue)
        {
            if (_chargingCurrentManager == null)
            {
                _logger.Warn($"Configure not called yet. Ignore value '{currentValue}'");
                return;
            }
            _chargingCurrentManager.ChargePointChargingCurrentChanged(currentValue);
        }

        public void PeakConsumerActiveChanged(bool isConsumerActive)
        {
            if (_chargingCurrentManager == null)
            {
                _logger.Warn($"Configure not called yet. Ignore value '{isConsumerActive}'");
                return;
            }
            _chargingCurrentManager.PeakConsumerActiveChanged(isConsumerActive);
        }

        public void SmartMeterErrorStateChanged(bool hasError)
        {
            if (_chargingCurrentManager == null)
            {
                _logger.Warn($"Configure not called yet. Ignore value '{hasError}'");
                return;
            }
            _chargingCurrentManager.SmartMeterErrorStateChanged(hasError);
        }

        public void ChargePointAllowanceChanged(Allowance allowance)
        {
            if (_chargingCurrentManager == null)
            {
                _logger.Warn($"Configure not called yet. Ignore value '{allowance:G}'");
                return;
            }
            _chargingCurrentManager.ChargePointAllowanceChanged(allowance);
        }
        protected virtual void OnChargingCurrentChanged(ChargingCurrentEventArgs args)
        {
            // The slot number is used as the event sender, so nothing is raised until Configure
            // has set it.
            if (_slot == null)
            {
                _logger.Warn($"Configured is not called yet. Ignore value '{args.Value}");
                return;
            }
            ChargingCurrentChanged?.Invoke(_slot.Value, args);
        }

        protected virtual void OnInterruptionStateChanged(ChargingInterruptionStateEventArgs args)
        {
            if (_slot == null)
            {
                _logger.Warn($"Configured is not called yet. Ignore value '{args.Value:G}");
                return;
            }
            InterruptionStateChanged?.Invoke(_slot.Value, args);
        }

        private void ForwardChargingCurrent(object sender, ChargingCurrentEventArgs args)
        {
            OnChargingCurrentChanged(args);
        }

        private void ForwardInterruption(object sender, ChargingInterruptionStateEventArgs args)
        {
            OnInterruptionStateChanged(args);
        }

        private void StoreChargingCurrent(object sender, ChargingCurrentEventArgs args)
        {
            _actualCurrentValue = args.Value;
        }

        private void StoreInterruption(object sender, ChargingInterruptionStateEventArgs args)
        {
            _actualInterruption = args.Value;
        }

        public void Dispose()
        {
            // Stop runs first so that allowance is withdrawn while the managers still exist. The
            // managers are then nulled, so later calls only log warnings.
            Stop();
            if (_interruptionManager != null)
            {
                _interruptionManager.InterruptionStateChanged -= StoreInterruption;
                _interruptionManager.Dispose();
                _interruptionManager = null;
            }
            if (_chargingCurrentManager != null)
            {
                _chargingCurrentManager.ChargingCurrentChanged -= StoreChargingCurrent;
                _chargingCurrentManager.Dispose();
                _chargingCurrentManager = null;
            }
        }

        private ILog _logger = LogManager.GetLogger($"{typeof(ChargePointControlLoop).FullName}[<unknown>]: ");

        private readonly object _accessLock = new object();
        private uint? _slot;
        private IInterruptionManager _interruptionManager;
        private IChargingCurrentManager _chargingCurrentManager;
        private bool _isStarted;

        private CurrentValue _actualCurrentValue;
        /// <summary>
        /// Null until the first interruption event, so Start replays only values actually received.
        /// </summary>
        private InterruptionState? _actualInterruption;
    }
}
