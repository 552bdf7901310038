/*
 * Sends the current as milliampere for DPT 9.021, with no range check.
 */
using UnitValues;

namespace EChargeIIApp.Converters
{
    public class CurrentValueToKnx9_021 : CurrentValueToKnxValue
    {
        public override object ToKnxValue(UnitValues.CurrentValue value)
        {
            return value.AsMilliAmpere;
        }
    }
}
