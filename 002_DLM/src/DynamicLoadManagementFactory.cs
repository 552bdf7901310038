/*
 * Collects DLM configuration through chained setter calls and then assembles a
 * DynamicLoadManagement from new instances of the generic type arguments. Values stay in fields
 * until Build, which configures each component in turn. Build logs every configuration failure
 * rather than stopping at the first, then throws a single InvalidOperationException if any step
 * failed. The per-slot limits dictionary is shared: it feeds the overcurrent protection manager,
 * the current distributor and, per slot, one control loop, allowed determinator and error delayor.
 * The time scaling ratio shortens the smart meter timeout and the peak consumption period, and it
 * is passed on to the per-slot components.
 */
namespace DLM
{
    using System;
    using System.Collections.Generic;

    using DLM.Interfaces;

    using log4net;

    using UnitValues;

    /// <summary>
    /// Factory for creation of DLM component.
    /// It is intended to configure a DLM and build it in one chain.
    /// </summary>
    /// <typeparam name="TSmartMeterManager">Smart meter manager implementation</typeparam>
    /// <typeparam name="TCurrentSumCalculator">Current sum calculator implementation</typeparam>
    /// <typeparam name="TOvercurrentProtectionManager">Overcurrent protection manager implementation</typeparam>
    /// <typeparam name="TPeakConsumptionManager">Peak consumption manager implementation</typeparam>
    /// <typeparam name="TChargingCurrentDistributor">Charging current distributor implementation</typeparam>
    /// <typeparam name="TChargePointControlLoop">Charge point control loop implementation</typeparam>
    /// <typeparam name="TChargePointAllowedDeterminator">Charge point allowed determinator implementation</typeparam>
    /// <typeparam name="TChargePointErrorDelayor">Charge point error delayor</typeparam>
    public class DynamicLoadManagementFactory<TSmartMeterManager, TCurrentSumCalculator, TOvercurrentProtectionManager, TPeakConsumptionManager, TChargingCurrentDistributor, TChargePointControlLoop, TChargePointAllowedDeterminator, TChargePointErrorDelayor> : IDynamicLoadManagementFactory
        where TSmartMeterManager : ISmartMeterManager, new()
        where TCurrentSumCalculator : ICurrentSumCalculator, new()
        where TOvercurrentProtectionManager : IOvercurrentProtectionManager, new()
        where TPeakConsumptionManager : IPeakConsumptionManager, new()
        where TChargingCurrentDistributor : IChargingCurrentDistributor, new()
        where TChargePointControlLoop : IChargePointControlLoop, new()
        where TChargePointAllowedDeterminator : IChargePointAllowedDeterminator, new()
        where TChargePointErrorDelayor : IChargePointErrorDelayor, new()
    {
        /// <summary>
        /// Implementations must not support min less than 6A
        /// </summary>
        private static readonly CurrentValue AllowedMinChargingCurrent = new CurrentValue(6, CurrentUnit.Ampere);

        /// <summary>
        /// Implementations must not require an implementation supporting more than 32A
        /// </summary>
        private static readonly CurrentValue AllowedMaxChargingCurrent = new CurrentValue(32, CurrentUnit.Ampere);

        private readonly ILog _logger;

        /// <summary>
        /// Keyed by slot number and read by several components in Build. Each slot may be added
        /// only once.
        /// </summary>
        private readonly Dictionary<uint, ChargePoint.CurrentLimits> _chargingCurrentLimitsPerSlot = new Dictionary<uint, ChargePoint.CurrentLimits>();

        private SmartMeterPhases _numUsedPhases;
        private CurrentValue _protectionPathFuse;
        private CurrentValue _loadReserve;
        /// <summary>
        /// Stays zero if the monitoring timeout is never set; Build still passes it to the smart
        /// meter manager.
        /// </summary>
        private TimeSpan _timeout = TimeSpan.Zero;
        
        /// <summary>
        /// Null means no prioritized slot, and Build then configures the distributor without
        /// priority.
        /// </summary>
        private uint? _prioritizedChargePointSlot;
        /// <summary>
        /// A value of 1 means real time. Any other value divides durations, so a ratio of 10 turns
        /// the 20 s peak consumption period into 2 s.
        /// </summary>
        private double _timeScalingRatio = 1;
        
        /// <summary>
        /// Constructor
        /// </summary>
        public DynamicLoadManagementFactory()
        {
            _logger = LogManager.GetLogger("DynamicLoadManagementFactory");
            _logger.Info(GetType().FullName);
        }

        /// <inheritdoc/>
        public IDynamicLoadManagementFactory WithNumPhases(SmartMeterPhases numUsedPhases)
        {
            // The D format writes the enum as its numeric value.
            _logger.Info($"DLM phases: {numUsedPhases:D}");
            _numUsedPhases = numUsedPhases;
            return this;
        }

        /// <inheritdoc/>
        public IDynamicLoadManagementFactory WithFuse(CurrentValue protectionPathFuse)
        {
            _logger.Info($"DLM fuse: {protectionPathFuse}");
            _protectionPathFuse = protectionPathFuse;
            return this;
        }

        /// <inheritdoc/>
        public IDynamicLoadManagementFactory WithLoadReserve(CurrentValue loadReserve)
        {
            _logger.Info($"DLM load reserve: {loadReserve}");
            _loadReserve = loadReserve;
            return this;
        }

        /// <inheritdoc/>
        public IDynamicLoadManagementFactory WithMonitoringTimeout(TimeSpan timeout)
        {
            _logger.Info($"DLM monitoring timeout: {timeout}");
            _timeout = timeout;
            return this;
        }

        /// <inheritdoc/>
        public IDynamicLoadManagementFactory WithChargingCurrentLimits(uint slot, ChargePoint.CurrentLimits limits)
        {
            _logger.Info($"Current limits slot {slot}: {limits}");
            // Dictionary.Add throws ArgumentException if the same slot is configured twice.
            _chargingCurrentLimitsPerSlot.Add(slot, limits);
            return this;
        }

        /// <inheritdoc/>
        public IDynamicLoadManagementFactory WithPrioritizedChargePoint(uint slot)
        {
            _logger.Info($"Prioritized charge point slot: {slot}");
            _prioritizedChargePointSlot = slot;
            return this;
        }

        /// <inheritdoc/>
        public IDynamicLoadManagementFactory WithTimeScalingRatio(double ratio)
        {
            _logger.Info($"Time scaling ration set to 1:{ratio}");
            _timeScalingRatio = ratio;
            return this;
        }

        /// <inheritdoc/>
        public IDynamicLoadManagement Build()
        {
            // Gathers the outcome of every check, so one Build call logs all configuration errors
            // before the single throw at the end.
            var configurationValid = true;
            var smartMeterManager = new TSmartMeterManager();
            try
            {
                // The timeout is divided only when the ratio is not exactly 1. For example, 30 s
                // with ratio 10 becomes 3 s. A ratio of 0 makes the division non-finite;
                // TimeSpan.FromMilliseconds then throws, and the catch below marks the
                // configuration invalid.
                var timeout = _timeScalingRatio.Equals(1) ? _timeout : TimeSpan.FromMilliseconds(_timeout.TotalMilliseconds / _timeScalingRatio);
                smartMeterManager.Configure(_numUsedPhases, timeout , _protectionPathFuse, _loadReserve);
            }
            catch (Exception e)
            {
                _logger.Error("Invalid configuration: " + e.Message);
                configurationValid = false;
            }

            var overcurrentProtectionManager = new TOvercurrentProtectionManager();
            try
            {
                // Receives the same per-slot limits dictionary. An empty dictionary already fails
                // here, and the count check below logs that failure again.
                overcurrentProtectionManager.Configure(_chargingCurrentLimitsPerSlot);
            }
            catch (Exception e)
            {
                _logger.Error("Invalid configuration: " + e.Message);
                configurationValid = false;
            }

            var peakConsumerManager = new TPeakConsumptionManager();
            // The peak consumption period is 20 s at real time, divided by the ratio. This call is
            // not wrapped in a try, so its exceptions leave Build directly instead of being
            // collected.
            peakConsumerManager.Configure(TimeSpan.FromSeconds(20.0 / _timeScalingRatio));

            var chargingCurrentDistributor = new TChargingCurrentDistributor();
            if (_prioritizedChargePointSlot != null)
            {
                chargingCurrentDistributor.ConfigureWithPrio(_chargingCurrentLimitsPerSlot, _prioritizedChargePointSlot.Value);
            }
            else
            {
                chargingCurrentDistributor.ConfigureWithoutPrio(_chargingCurrentLimitsPerSlot);
            }

            var chargePointControlLoops = new Dictionary<uint, IChargePointControlLoop>();
            var chargePointAllowedDeterminators = new Dictionary<uint, IChargePointAllowedDeterminator>();
            var chargePointErrorDelayors = new Dictionary<uint, IChargePointErrorDelayor>();
            // Without slots there is nothing to control, so the configuration is marked invalid
            // and no per-slot components are created.
            if (_chargingCurrentLimitsPerSlot.Count == 0)
            {
                _logger.Error("Invalid configuration: No charge point charging current limits");
                configurationValid = false;
            }
            else
            {
                foreach (var chargingCurrentLimits in _chargingCurrentLimitsPerSlot)
                {
                    try
                    {
                        // Created before the range checks. A slot that fails them is skipped with
                        // continue and gets no control loop, determinator or delayor.
                        var controlLoop = new TChargePointControlLoop();
                        // The comparison is strict, so a 6 A minimum passes and 5 A fails.
                        if (chargingCurrentLimits.Value.Min < AllowedMinChargingCurrent)
                        {
                            _logger.Error($"Invalid configuration: Slot {chargingCurrentLimits.Key} - Min charging limit not allowed: {chargingCurrentLimits.Value.Min}");
                            configurationValid = false;
                            continue;
                        }

                        // Likewise, a 32 A maximum passes and 33 A fails.
                        if (chargingCurrentLimits.Value.Max > AllowedMaxChargingCurrent)
                        {
                            _logger.Error($"Invalid configuration: Slot {chargingCurrentLimits.Key} - Max charging limit not allowed: {chargingCurrentLimits.Value.Max}");
                            configurationValid = false;
                            continue;
                        }

                        // Only limits that passed both checks reach the control loop, together
                        // with the scaling ratio.
                        controlLoop.Configure(chargingCurrentLimits.Key, chargingCurrentLimits.Value.Min, chargingCurrentLimits.Value.Max, _timeScalingRatio);
                        chargePointControlLoops.Add(chargingCurrentLimits.Key, controlLoop);

                        var allowedDeterminator = new TChargePointAllowedDeterminator();
                        allowedDeterminator.Configure(chargingCurrentLimits.Key);
                        chargePointAllowedDeterminators.Add(chargingCurrentLimits.Key, allowedDeterminator);

                        var errorDelayor = new TChargePointErrorDelayor();
                        errorDelayor.Configure(chargingCurrentLimits.Key, _timeScalingRatio);
                        chargePointErrorDelayors.Add(chargingCurrentLimits.Key, errorDelayor);
                    }
                    catch (Exception e)
                    {
                        // Any exception from configuring one slot is logged with that slot number,
                        // and the loop continues with the next slot.
                        _logger.Error($"Invalid configuration (Control loop slot {chargingCurrentLimits.Key}): " + e.Message);
                        configurationValid = false;
                    }
                }
            }

            // Throwing here ensures that no DynamicLoadManagement is built from a partially valid
            // configuration.
            if (!configurationValid)
            {
                throw new InvalidOperationException("Configuration invalid");
            }

            // Needs no configuration, so it is created only after validation succeeds.
            var currentSumCalculator = new TCurrentSumCalculator();

            return new DynamicLoadManagement(
                smartMeterManager,
                currentSumCalculator,
                overcurrentProtectionManager,
                peakConsumerManager,
                chargingCurrentDistributor,
                chargePointControlLoops,
                chargePointAllowedDeterminators,
                chargePointErrorDelayors);
        }
    }
}
