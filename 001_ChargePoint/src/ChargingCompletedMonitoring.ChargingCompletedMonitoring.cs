/*
 * Decides when charging counts as completed. While a car is connected and the reported current
 * stays below a threshold for a set time, a one-shot timer elapses and ChargingCompleted is
 * raised. Current and car-connection updates start or stop that timer, and raise ChargingActive
 * whenever charging is not in its low-current wait. SetMonitoringState switches the whole check on
 * or off. The started flag and the timer calls share one lock, and the timer is disposed only when
 * this class created it.
 */
#pragma warning disable 1591

namespace ChargePoint
{
    using System;
    using global::ChargePoint.Events;
    using global::ChargePoint.Interfaces;
    using log4net;
    using UnitValues;

    public class ChargingCompletedMonitoring : IChargingCompletedMonitoring
    {
        private bool _disposed;
        private readonly ILog _logger;
        /// <summary>
        /// Starts at the enum default. Only Inactive blocks updates, and a first switch to Active
        /// from the default raises ChargingActive.
        /// </summary>
        private MonitoringOperatingState _monitoringOperatingState;
        private readonly object _timerLocker = new object();
        private CarConnection _carConnection;
        /// <summary>
        /// True between a Start and the matching Stop or elapse; every read and write after
        /// construction happens under _timerLocker.
        /// </summary>
        private bool _timerStarted;
        private readonly Timers.ITimer _monitoringTimer;
        /// <summary>
        /// True only when the three-argument constructor created the timer; it decides whether
        /// Dispose disposes the timer.
        /// </summary>
        private readonly bool _chargingCompletedTimerOwner;
        private readonly CurrentValue _chargingCompletedThreshold;
        private TimeSpan _chargingCompletedTimeSpan;

        public ChargingCompletedMonitoring(CurrentValue chargingCompletedThreshold, TimeSpan chargingCompletedTimeSpan, uint chargePointSlot)
            : this(chargingCompletedThreshold, chargingCompletedTimeSpan, new Timers.Timer(), chargePointSlot)
        {
            // Set after the chained constructor has already wired the timer.
            this._chargingCompletedTimerOwner = true;
        }

        public ChargingCompletedMonitoring(CurrentValue chargingCompletedThreshold, TimeSpan chargingCompletedTimeSpan, Timers.ITimer monitoringTimer, uint chargePointSlot)
        {
            this._logger = LogManager.GetLogger(this.GetType().FullName + "[" + chargePointSlot.ToString() + "]: ");

            this._chargingCompletedThreshold = chargingCompletedThreshold;
            this._chargingCompletedTimeSpan = chargingCompletedTimeSpan;
            // An injected timer may be null; every timer method then logs an error and does
            // nothing.
            this._monitoringTimer = monitoringTimer;

            this.InitTimer();

            this._logger.Debug($"Monitoring initialized with threshold = {this._chargingCompletedThreshold}, time = {this._chargingCompletedTimeSpan} and state = {this._monitoringOperatingState:G}.");
        }

        ~ChargingCompletedMonitoring()
        {
            this.Dispose(false);
        }

        /// <summary>
        /// Example with a threshold of 6 A and the car Connected: 2 A starts the timer (only once
        /// while it runs) and raises nothing, while 8 A stops it and raises ChargingActive. With no
        /// car connected, every value raises ChargingActive.
        /// </summary>
        public void UpdateCurrentValue(CurrentValue currentValue)
        {
            this._logger.Debug($"New current value received: {currentValue}");
            if (this._monitoringOperatingState == MonitoringOperatingState.Inactive)
            {
                this._logger.Debug("Monitoring inactive. Ignore value.");
                return;
            }

            lock (this._timerLocker)
            {
                // A value equal to the threshold counts as charging, not as low current.
                if (currentValue < this._chargingCompletedThreshold && this._carConnection == CarConnection.Connected)
                {
                    this._logger.Debug("Current below threshold");
                    this.StartTimer();
                    return;
                }

                this.StopTimer();
            }

            // Raised outside the lock on every value that does not start the wait, so listeners
            // receive repeated ChargingActive events.
            this.OnChargingCompletedStateChanged(ChargingCompletedState.ChargingActive);
        }

        public void UpdateCarConnection(CarConnection carConnection)
        {
            this._logger.Debug($"New car connection state received: {carConnection:G}");
            // Stored before the inactive check, so the latest connection is already known once
            // monitoring turns active.
            this._carConnection = carConnection;

            if (this._monitoringOperatingState == MonitoringOperatingState.Inactive)
            {
                this._logger.Debug("Monitoring inactive. Ignore value.");
                return;
            }

            // Connecting alone changes nothing; the wait starts only with the next low current
            // value.
            if (carConnection == CarConnection.Connected)
            {
                return;
            }

            lock (this._timerLocker)
            {
                this.StopTimer();
            }

            this.OnChargingCompletedStateChanged(ChargingCompletedState.ChargingActive);
        }

        /// <summary>
        /// Repeating the current state is ignored. Switching to Inactive stops the timer under the
        /// lock, and the new state is assigned last.
        /// </summary>
        public void SetMonitoringState(MonitoringOperatingState monitoringOperatingState)
        {
            this._logger.Debug($"Set monitoring state {monitoringOperatingState:G}.");
            if (this._monitoringOperatingState == monitoringOperatingState)
            {
                return;
            }

            if (monitoringOperatingState == MonitoringOperatingState.Active)
            {
                // Only the first activation from the default value signals ChargingActive;
                // reactivating from Inactive does not.
                if (this._monitoringOperatingState == default(MonitoringOperatingState))
                {
                    this.OnChargingCompletedStateChanged(ChargingCompletedState.ChargingActive);
                }
            }
            else
            {
                lock (this._timerLocker)
                {
                    this.StopTimer();
                }
            }

            this._monitoringOperatingState = monitoringOperatingState;
        }

        public event EventHandler<ChargingCompletedStateEventArgs> ChargingCompletedStateChanged;

        public void Dispose()
        {
            if (this._disposed)
            {
                return;
            }

            this._logger.Debug("Called Dispose.");
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                // release timer
                lock (this._timerLocker)
                {
                    // Detaching a new delegate with the same target and method removes the handler
                    // that InitTimer added.
                    if (this._monitoringTimer != null)
                    {
                        this._monitoringTimer.Elapsed -= new System.Timers.ElapsedEventHandler(this.TimerElapsed);
                    }

                    if (this._chargingCompletedTimerOwner)
                    {
                        this._logger.Debug("Call Timer Dispose.");
                        this._monitoringTimer?.Dispose();
                    }
                }
            }

            this._disposed = true;
        }

        /// <summary>
        /// Makes the timer one-shot (AutoReset false), with the interval taken from the time span,
        /// e.g. 5 minutes gives 300000 ms.
        /// </summary>
        private void InitTimer()
        {
            if (this._monitoringTimer == null)
            {
                this._logger.Error("Timer is null.");
                return;
            }

            lock (this._timerLocker)
            {
                if (this._timerStarted)
                {
                    this.StopTimer();
                }
            }

            this._monitoringTimer.AutoReset = false;
            this._monitoringTimer.Interval = this._chargingCompletedTimeSpan.TotalMilliseconds;
            this._monitoringTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.TimerElapsed);
        }

        private void StartTimer()
        {
            if (this._monitoringTimer == null)
            {
                this._logger.Error("Timer is null.");
                return;
            }

            if (this._timerStarted == false)
            {
                this._monitoringTimer.Start();
                this._logger.Debug("Start timer with interval " + this._chargingCompletedTimeSpan.TotalMilliseconds + ".");
                this._timerStarted = true;
            }
        }

        private void StopTimer()
        {
            if (this._monitoringTimer == null)
            {
                this._logger.Error("Timer is null.");
                return;
            }

            if (this._timerStarted)
            {
                this._monitoringTimer.Stop();
                this._logger.Debug("Timer stopped.");
                this._timerStarted = false;
            }
        }

        /// <summary>
        /// Runs on the timer's thread. The flag is checked and cleared under the lock, so an elapse
        /// that arrives after StopTimer is dropped and a later low value can start the timer again.
        /// </summary>
        private void TimerElapsed(object source, System.Timers.ElapsedEventArgs e)
        {
            this._logger.Debug($"The Elapsed event was raised at {e?.SignalTime}");

            if (this._monitoringOperatingState == MonitoringOperatingState.Inactive)
            {
                this._logger.Info($"Currently interrupted. Do not signal charging complete.");
                return;
            }

            lock (this._timerLocker)
            {
                if (this._timerStarted == false)
                {
                    return;
                }
                this._timerStarted = false;
            }

            this.OnChargingCompletedStateChanged(ChargingCompletedState.ChargingCompleted);
        }

        private void OnChargingCompletedStateChanged(ChargingCompletedState state)
        {
            this.ChargingCompletedStateChanged?.Invoke(this, new ChargingCompletedStateEventArgs(state));
        }
    }
}
