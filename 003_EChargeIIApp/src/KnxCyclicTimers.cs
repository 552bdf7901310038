using System;
using EChargeIIApp.ETSConfiguration;
using Timers;

namespace EChargeIIApp
{
    /// <summary>
    /// The timers of the cyclic sending behaviours (errors, current/power/energy, temperature).
    /// A timer exists only for a cyclic sending type with an interval above 0; it fires once until
    /// a value that uses it switches it to repeat.
    /// </summary>
    public class KnxCyclicTimers
    {
        private readonly Func<SendingBehaviorType, ITimer> _createTimer;

        public KnxCyclicTimers(Func<SendingBehaviorType, ITimer> createTimer)
        {
            _createTimer = createTimer;
        }

        /// <summary>
        /// Null until configured, and for OnChange.
        /// </summary>
        public ITimer FaultTimer { get; private set; }

        public ITimer CurrentPowerTimer { get; private set; }

        public ITimer TemperatureTimer { get; private set; }

        /// <summary>
        /// Creates the timers; the intervals are in seconds.
        /// </summary>
        public void Configure(SendingBehaviors sendingBehaviors)
        {
            FaultTimer = CreateTimer(sendingBehaviors, SendingBehaviorType.Error);
            CurrentPowerTimer = CreateTimer(sendingBehaviors, SendingBehaviorType.CurrentPowerEnergy);
            TemperatureTimer = CreateTimer(sendingBehaviors, SendingBehaviorType.Temperature);
        }

        public void Start()
        {
            FaultTimer?.Start();
            CurrentPowerTimer?.Start();
            TemperatureTimer?.Start();
        }

        /// <summary>
        /// Stops all timers.
        /// </summary>
        public void ResetAllTimers()
        {
            FaultTimer?.Stop();
            CurrentPowerTimer?.Stop();
            TemperatureTimer?.Stop();
        }

        private ITimer CreateTimer(SendingBehaviors sendingBehaviors, SendingBehaviorType type)
        {
            var sendingBehavior = sendingBehaviors.Type[type];
            if (sendingBehavior.SendingType == EtsConfiguration.CoSendingType.OnChange || sendingBehavior.Interval == 0)
            {
                return null;
            }

            var timer = _createTimer(type);
            timer.Interval = sendingBehavior.Interval * 1000.0;
            timer.AutoReset = false;
            return timer;
        }
    }
}
