/*
 * Sends the power in watt as a double for DPT 14.056.
 */
using UnitValues;

namespace EChargeIIApp.Converters
{
    public class PowerValueToKnx14_056 : PowerValueToKnxValue
    {
        public override double ToKnxValue(UnitValues.PowerValue value)
        {
            return value.AsWatt;
        }
    }
}
