/*
 * Contract that picks the current to use from a requested setpoint and four boolean conditions,
 * and returns the chosen value.
 */
using UnitValues;

namespace DLM.Interfaces
{
    public interface ICurrentSetpointSelector
    {
        CurrentValue Select(
            CurrentValue chargingCurrentSetpoint,
            bool peakConsumerActive,
            bool smartMeterError,
            bool chargePointAllowed,
            bool overcurrentWarningActive);
    }
}
