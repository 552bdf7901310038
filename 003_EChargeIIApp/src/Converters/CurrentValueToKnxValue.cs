/*
 * Base for converters that turn a CurrentValue into the object written to KNX.
 */
using UnitValues;

namespace EChargeIIApp.Converters
{
    public abstract class CurrentValueToKnxValue
    {
        public abstract object ToKnxValue(UnitValues.CurrentValue value);
    }
}
