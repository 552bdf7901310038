/*
 * Contract for a yes/no test on one charge point's minimum current, setpoint and allowance.
 */
using DLM.Events;
using UnitValues;

namespace DLM.Interfaces
{
    public interface IOvercurrentProtectionModeConditionEvaluator
    {
        bool Evaluate(
            CurrentValue minCurrentValue,
            CurrentValue chargingCurrentSetpoint,
            Allowance chargepointAllowance);
    }
}
