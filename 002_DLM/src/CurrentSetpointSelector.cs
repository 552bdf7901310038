/*
 * Chooses the charging current setpoint for one charge point slot. The requested setpoint passes
 * through unchanged unless one of the blocking conditions holds, in which case the configured
 * minimum is returned instead.
 */
namespace DLM
{
    using System;
    using DLM.Interfaces;
    using log4net;
    using UnitValues;

    /// <summary>
    /// Implements ICurrentSetpointSelector
    /// </summary>
    public class CurrentSetpointSelector : ICurrentSetpointSelector
    {
        private readonly ILog _logger;
        private readonly CurrentValue _minChargingCurrent;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="minChargingCurrent">Minimum allowed charging current setpoint (never null)</param>
        /// <param name="slot">Charge point slot number</param>
        public CurrentSetpointSelector(CurrentValue minChargingCurrent, uint slot)
        {
            // A null minimum is rejected here, so Select can return it without any further check.
            _minChargingCurrent = minChargingCurrent ?? throw new ArgumentNullException();
            _logger = LogManager.GetLogger($"{GetType().FullName}[{slot}]: ");
        }

        /// <inheritdoc/>
        public CurrentValue Select(CurrentValue chargingCurrentSetpoint, bool peakConsumerActive, bool smartMeterError, bool chargePointAllowed, bool overcurrentWarningActive)
        {
            if (chargingCurrentSetpoint == null)
            {
                _logger.Error("Required Parameter is null - cannot perform selection");
                throw new ArgumentNullException();
            }

            // A single condition is enough to force the minimum. For example, if the charge point
            // is allowed but smartMeterError is true, a requested 16 A still yields the minimum.
            if (!chargePointAllowed || peakConsumerActive || smartMeterError || overcurrentWarningActive)
            {
                return _minChargingCurrent;
            }

            return chargingCurrentSetpoint;
        }
    }
}
