/*
 * Sends the power in kilowatt as a double for DPT 9.024.
 */
using UnitValues;

namespace EChargeIIApp.Converters
{
    public class PowerValueToKnx9_024 : PowerValueToKnxValue
    {
        public override double ToKnxValue(UnitValues.PowerValue value)
        {
            return value.AsKiloWatt;
        }
    }
}
