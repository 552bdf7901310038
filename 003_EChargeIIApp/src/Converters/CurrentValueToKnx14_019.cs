/*
 * Sends the current in ampere for DPT 14.019, returned as an object.
 */
using UnitValues;

namespace EChargeIIApp.Converters
{
    public class CurrentValueToKnx14_019 : CurrentValueToKnxValue
    {
        public override object ToKnxValue(UnitValues.CurrentValue value)
        {
            return value.AsAmpere;
        }
    }
}
