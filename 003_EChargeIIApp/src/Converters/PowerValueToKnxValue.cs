/*
 * Base for converters that turn a PowerValue into the double sent on KNX.
 */
using UnitValues;

namespace EChargeIIApp.Converters
{
    public abstract class PowerValueToKnxValue
    {
        public abstract double ToKnxValue(UnitValues.PowerValue value);
    }
}
