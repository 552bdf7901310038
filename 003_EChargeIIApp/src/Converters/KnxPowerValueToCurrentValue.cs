/*
 * Reads a KNX value as a double in the power unit fixed at construction, wraps it in a PowerValue,
 * and hands that to the CurrentValue(PowerValue) constructor to get a current.
 */
using System;
using UnitValues;

namespace EChargeIIApp.Converters
{
    public class KnxPowerValueToCurrentValue : KnxValueToCurrentValue
    {
        private readonly UnitValues.PowerUnit _unit;

        public KnxPowerValueToCurrentValue(UnitValues.PowerUnit unit)
        {
            _unit = unit;
        }

        public override UnitValues.CurrentValue FromKnxValue(object value)
        {
            return new UnitValues.CurrentValue(new UnitValues.PowerValue(Convert.ToDouble(value), _unit));
        }
    }
}
