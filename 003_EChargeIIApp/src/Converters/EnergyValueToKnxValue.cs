/*
 * Base for converters that turn an EnergyValue into the int sent on KNX.
 */
using UnitValues;

namespace EChargeIIApp.Converters
{
    public abstract class EnergyValueToKnxValue
    {
        public abstract int ToKnxValue(UnitValues.EnergyValue value);
    }
}
