/*
 * Turns raw smart meter readings into a worst phase current, forwards it to an available current
 * calculator, and re-raises the calculator's and the heartbeat monitor's events as its own.
 * Configure must run first: it picks the one- or three-phase determinator, stores the monitor and
 * calculator, and subscribes to their events. Readings that arrive before Start are reduced and
 * cached but produce neither a heartbeat nor a calculation; Start begins monitoring and replays
 * the cached value. After Start, each usable reading first notifies a heartbeat, which can raise a
 * life state event, and then triggers a calculation.
 */
using System;
using DLM.Events;
using DLM.Interfaces;
using log4net;
using UnitValues;

namespace DLM
{
    public class SmartMeterManager : ISmartMeterManager
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof (SmartMeterManager).FullName);
        /// <summary>
        /// Chosen by Configure from the phase count. It stays null until then, and
        /// CurrentValueChanged treats null as not configured.
        /// </summary>
        private WorstPhaseDeterminator _worstPhaseDeterminator;
        private ISmartMeterMonitoring _smartMeterMonitoring;
        private IAvailableCurrentCalculator _availableCurrentCalculator;
        /// <summary>
        /// Latest worst phase current, kept even before Start so that Start can replay it; null
        /// until the first usable reading.
        /// </summary>
        private CurrentValue _lastCurrentValue;
        /// <summary>
        /// Set by Start; until then readings are only cached.
        /// </summary>
        private bool _started;

        public void Configure(
            SmartMeterPhases numUsedPhases,
            TimeSpan timeout,
            CurrentValue protectionPathFuse,
            CurrentValue loadReserve)
        {
            // Builds the default monitor and calculator and wires everything through the other
            // overload before the timeout is applied, so an invalid phase count throws before the
            // timeout is touched.
            Configure(numUsedPhases, new SmartMeterMonitoring(), new AvailableCurrentCalculator(protectionPathFuse, loadReserve));
            try
            {
                _smartMeterMonitoring.Configure(timeout);
            }
            catch (ArgumentException e)
            {
                // The original exception becomes the inner exception, and "timeout" is passed as
                // the message.
                throw new ArgumentOutOfRangeException("timeout", e);
            }
        }

        /// <summary>
        /// Uses the monitor and calculator exactly as passed in, so other implementations can be
        /// supplied. It must run before Start, CurrentValueChanged or UpdateChargePointsCurrentSum.
        /// </summary>
        public void Configure(SmartMeterPhases numUsedPhases, ISmartMeterMonitoring monitoring, IAvailableCurrentCalculator calculator)
        {
            _smartMeterMonitoring = monitoring;
            _availableCurrentCalculator = calculator;
            // Only One and Three are accepted. Any other value cast to the enum throws after both
            // collaborators are already stored but before any event is subscribed.
            switch (numUsedPhases)
            {
                case SmartMeterPhases.One:
                    Logger.Info("Enable one-phase mode");
                    _worstPhaseDeterminator = new WorstPhaseDeterminatorOnePhase();
                    break;
                case SmartMeterPhases.Three:
                    Logger.Info("Enable three-phases mode");
                    _worstPhaseDeterminator = new WorstPhaseDeterminatorThreePhases();
                    break;
                default:
                    throw new ArgumentOutOfRangeException("numUsedPhases", numUsedPhases, null);
            }

            // These subscriptions are what let this manager re-raise the collaborators' events
            // with itself as sender.
            _smartMeterMonitoring.SmartMeterLifeStateChanged += OnSmartMeterLifeStateChanged;
            _availableCurrentCalculator.AvailableBaseCurrentChanged += OnAvailableBaseCurrentChanged;
        }

        /// <summary>
        /// Requires Configure first, because it uses both the monitor and the calculator.
        /// </summary>
        public void Start()
        {
            _started = true;
            _smartMeterMonitoring.StartMonitoring();
            // Replays a reading that arrived before Start, so the calculator gets a value without
            // waiting for the next reading; no heartbeat is sent for this replay.
            if (_lastCurrentValue != null)
            {
                _availableCurrentCalculator.Calculate(_lastCurrentValue);
            }
        }

        public void CurrentValueChanged(SmartMeterReading reading)
        {
            if (_worstPhaseDeterminator == null)
            {
                Logger.Fatal("No mode configured.");
                throw new InvalidOperationException("SmartMeterManager not configured");
            }

            // For example, in three-phase mode a reading of 10 A, 12 A and 9 A gives 12 A.
            var worstPhaseCurrentValue = _worstPhaseDeterminator.DetermineWorstPhaseCurrent(reading);
            // Null means the determinator rejected the reading. Nothing is cached, no heartbeat is
            // sent and no calculation runs, so such readings do not keep the meter alive.
            if (worstPhaseCurrentValue == null)
            {
                Logger.Error("Unable to determine worst phase current. Not eventing");
                return;
            }
            _lastCurrentValue = worstPhaseCurrentValue;

            // no events before this point are expected from instances not started yet
            if (!_started)
            {
                return;
            }

            // The heartbeat goes first: if the meter was last reported dead or was never checked,
            // the monitor raises Alive synchronously, so subscribers see the life state change
            // before the calculation for this reading.
            SendSmartMeterHeartbeat();
            _availableCurrentCalculator.Calculate(worstPhaseCurrentValue);
        }

        public event EventHandler<AvailableBaseCurrentEventArgs> AvailableBaseCurrentChanged;
        public event EventHandler<SmartMeterLifeStateEventArgs> SmartMeterLifeStateChanged;

        public void UpdateChargePointsCurrentSum(
            CurrentValue currentSum,
            ActiveChargePoints contributingChargePoints)
        {
            // Only the calculator is checked here, so this works after Configure even before
            // Start.
            if (_availableCurrentCalculator == null)
            {
                Logger.Fatal("Not configured yet.");
                throw new InvalidOperationException("SmartMeterManager not configured");
            }
            _availableCurrentCalculator.UpdateChargePointsCurrentSum(currentSum, contributingChargePoints);
        }

        /// <summary>
        /// Requires Configure to have run. It detaches both handlers and disposes the monitor; the
        /// calculator is left as it is.
        /// </summary>
        public void Dispose()
        {
            _availableCurrentCalculator.AvailableBaseCurrentChanged -= OnAvailableBaseCurrentChanged;
            _smartMeterMonitoring.SmartMeterLifeStateChanged -= OnSmartMeterLifeStateChanged;
            _smartMeterMonitoring.Dispose();
        }

        /// <summary>
        /// Re-raises the calculator's event with this manager as sender and the same arguments
        /// object.
        /// </summary>
        protected virtual void OnAvailableBaseCurrentChanged(object sender, AvailableBaseCurrentEventArgs args)
        {
            Logger.Debug(string.Format("Send available base current {0}", args.Value));
            if (AvailableBaseCurrentChanged != null) AvailableBaseCurrentChanged(this, args);
        }

        protected virtual void OnSmartMeterLifeStateChanged(object sender, SmartMeterLifeStateEventArgs args)
        {
            Logger.Debug(string.Format("Send smart meter life state {0}", args.Value));
            if (SmartMeterLifeStateChanged != null) SmartMeterLifeStateChanged(this, args);
        }

        /// <summary>
        /// Each usable reading after Start counts as one heartbeat for the monitor.
        /// </summary>
        private void SendSmartMeterHeartbeat()
        {
            Logger.Debug("Send heartbeat");
            _smartMeterMonitoring.NotifyHeartbeat();
        }
    }
}
