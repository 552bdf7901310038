/*
 * Moves a slot's charging current towards a target: reductions and equal targets are applied at
 * once, increases are ramped up in fixed 500 mA steps by a repeating timer. Regulate sets the
 * target and either jumps or starts the timer; AdjustChargingCurrent runs on each tick, adds a
 * step and stops the timer once the target is reached; ErrorStateChanged pauses or resumes a
 * running ramp. The current value and ramp state are shared under one lock, and every change is
 * raised through ChargingCurrentChanged.
 */
namespace DLM
{
    using System;
    using System.Timers;

    using log4net;

    using UnitValues;

    using ChargePoint;
    using ChargePoint.Events;

    using DLM.Interfaces;

    using Timers;

    using Timer = Timers.Timer;

    public class ChargingCurrentRegulator : IChargingCurrentRegulator, IDisposable
    {
        public static readonly CurrentValue FixedStepWidth = new CurrentValue(500.0, CurrentUnit.MilliAmpere);

        private readonly ILog _logger;
        private readonly ITimer _regulationTimer;
        private readonly object _accessLock = new object();

        private CurrentValue _chargingCurrent;
        private CurrentValue _targetCurrentSetpoint;
        /// <summary>
        /// True from the start of a ramp until it reaches its target or a lower target arrives; a
        /// paused ramp keeps it true.
        /// </summary>
        private bool _isRegulationActive;

        public ChargingCurrentRegulator(uint slot, CurrentValue chargingCurrentMin, CurrentValue chargingCurrentMax, TimeSpan regulationTimeSpan)
            : this(slot, new Timer(), chargingCurrentMin, chargingCurrentMax, regulationTimeSpan)
        {
        }

        public ChargingCurrentRegulator(uint slot, ITimer timer, CurrentValue chargingCurrentMin, CurrentValue chargingCurrentMax, TimeSpan regulationTimeSpan)
        {
            _logger = LogManager.GetLogger(String.Format("{0}[{1}]: ", GetType().FullName, slot));
            if (chargingCurrentMin == null)
            {
                _logger.Error("Charging current min is null - Parameter is required to perform regulation");
                throw new ArgumentNullException();
            }
            if (chargingCurrentMax == null)
            {
                _logger.Error("Charging current max is null - Parameter is required to perform regulation");
                throw new ArgumentNullException();
            }
            if (timer == null)
            {
                _logger.Error("Timer is null - Parameter is required to perform regulation");
                throw new ArgumentNullException();
            }
            if (regulationTimeSpan == TimeSpan.Zero)
            {
                _logger.Error("regulationTimeSpan must not be zero");
                throw new InvalidOperationException();
            }
            if (chargingCurrentMax <= chargingCurrentMin)
            {
                _logger.Error(string.Format("Invalid chargingCurrent range: [{0}..{1}", chargingCurrentMin, chargingCurrentMax));
                throw new InvalidOperationException();
            }
            
            // The step interval spreads the number of 500 mA steps in the maximum over the
            // regulation time. Example: a 32 A maximum has 64 steps, so a 64 s regulation time
            // gives a 1 s interval; a ramp from a higher start takes proportionally less time.
            var stepTimeSpan = TimeSpan.FromSeconds(regulationTimeSpan.TotalSeconds / (chargingCurrentMax / FixedStepWidth));

            _regulationTimer = timer;
            _regulationTimer.Interval = stepTimeSpan.TotalMilliseconds;
            _regulationTimer.Elapsed += AdjustChargingCurrent;
            _regulationTimer.AutoReset = true;
            // The ramp starts from the minimum until the first Regulate call.
            _chargingCurrent = chargingCurrentMin;
        }

        public void Regulate(CurrentValue targetCurrentSetpoint)
        {
            ChargingCurrentEventArgs eventArgsToSend = null;
            lock (_accessLock)
            {
                _targetCurrentSetpoint = targetCurrentSetpoint;
                _logger.Debug(string.Format("New target current: {0}", _targetCurrentSetpoint));
                // A target equal to the present current also takes this path and raises an event
                // with the unchanged value.
                if (_targetCurrentSetpoint <= _chargingCurrent) // no ramp needed since targetCurrentSetpoints lower than current
                {
                    _logger.Debug("New target not larger than current setpoint. Jump.");
                    if (_isRegulationActive)
                    {
                        _logger.Debug("Stop ramp timer");
                        _regulationTimer.Stop();
                        _isRegulationActive = false;
                    }

                    _chargingCurrent = _targetCurrentSetpoint;
                    eventArgsToSend = new ChargingCurrentEventArgs(_targetCurrentSetpoint);
                }
            }
            // The event is raised after the first lock is released; the second lock section only
            // runs for increases.
            if (eventArgsToSend != null)
            {
                OnChargingCurrentChanged(eventArgsToSend);
                return;
            }

            lock (_accessLock)
            {
                // A higher target during a running ramp just moves its end point; the timer keeps
                // its pace.
                if (_isRegulationActive)
                {
                    _logger.Debug(string.Format("Ramp timer already running, currently at {0}", _chargingCurrent));
                }
                else
                {
                    _logger.Debug(string.Format("Start ramp timer, starting at {0}", _chargingCurrent));
                    _regulationTimer.Start();
                    _isRegulationActive = true;
                }
            }
        }

        public void ErrorStateChanged(InternalChargePointErrorState errorState)
        {
            lock (_accessLock)
            {
                _logger.Debug(string.Format("Received error state {0:G}", errorState));
                // Error reports while no ramp runs are ignored, so an Error does not block a later
                // Regulate from starting one.
                if (!_isRegulationActive)
                {
                    _logger.Debug("No ramp regulation active. Ignoring.");
                    return;
                }
                switch (errorState)
                {
                    case InternalChargePointErrorState.NoError:
                        _logger.Debug("Ramp regulation active. Continue ramp.");
                        // Resumes only because the pause left _isRegulationActive set; Regulate
                        // does not restart the timer while it is paused.
                        _regulationTimer.Start();
                        return;
                    case InternalChargePointErrorState.Error:
                        _logger.Debug("Ramp regulation active. Pause ramp.");
                        _regulationTimer.Stop();
                        return;
                    default:
                        // Thrown for values other than NoError and Error, such as an integer cast
                        // to the enum.
                        throw new ArgumentOutOfRangeException("errorState", errorState, null);
                }
            }
        }

        public event EventHandler<ChargingCurrentEventArgs> ChargingCurrentChanged;

        private void AdjustChargingCurrent(object sender, ElapsedEventArgs args)
        {
            lock (_accessLock)
            {
                // Example: from 6 A towards 7.2 A the steps are 6.5 A, 7.0 A and then 7.5 A, which
                // is clamped to 7.2 A and ends the ramp.
                _chargingCurrent = _chargingCurrent + FixedStepWidth;
                if (_chargingCurrent >= _targetCurrentSetpoint)
                {
                    _chargingCurrent = _targetCurrentSetpoint;
                    _regulationTimer.Stop();
                    _isRegulationActive = false;
                }
            }

            // Raised once per tick after the lock is released, including the final clamped value.
            OnChargingCurrentChanged(new ChargingCurrentEventArgs(_chargingCurrent));
        }

        protected virtual void OnChargingCurrentChanged(ChargingCurrentEventArgs chargingCurrentRegulationEventArgs)
        {
            var handler = ChargingCurrentChanged;
            if (handler != null)
            {
                handler(this, chargingCurrentRegulationEventArgs);
            }
        }

        public void Dispose()
        {
            // The timer is disposed even when it came in through the constructor.
            _regulationTimer.Stop();
            _regulationTimer.Elapsed -= AdjustChargingCurrent;
            _regulationTimer.Dispose();
        }
    }
}
