/*
 * Reads a KNX value as a double and wraps it in a CurrentValue with the unit fixed at
 * construction. For example, 16000 with MilliAmpere represents 16 A.
 */
using System;
using UnitValues;

namespace EChargeIIApp.Converters
{
    public class KnxCurrentValueToCurrentValue : KnxValueToCurrentValue
    {
        private readonly UnitValues.CurrentUnit _unit;

        public KnxCurrentValueToCurrentValue(UnitValues.CurrentUnit unit)
        {
            _unit = unit;
        }

        public override UnitValues.CurrentValue FromKnxValue(object value)
        {
            return new UnitValues.CurrentValue(Convert.ToDouble(value), _unit);
        }
    }
}
