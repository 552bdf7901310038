/*
 * Base for converters that turn a received KNX object value into a CurrentValue.
 */
using UnitValues;

namespace EChargeIIApp.Converters
{
    public abstract class KnxValueToCurrentValue
    {
        public abstract UnitValues.CurrentValue FromKnxValue(object value);
    }
}
