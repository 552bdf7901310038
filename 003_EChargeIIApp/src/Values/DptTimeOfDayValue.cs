/*
 * Received objects must already be boxed DptTimeOfDay values. Anything else throws
 * InvalidCastException on unboxing, which ValueBase.SetValue turns into Undefined.
 */
using IIscAppLoaderInterfaces;

namespace EChargeIIApp.Values
{
    /// <summary>
    /// A KNX time of day (DPT 10.001).
    /// </summary>
    public class DptTimeOfDayValue : ValueBase<DptTimeOfDay>
    {
        public DptTimeOfDayValue(DptTimeOfDay? value, ValueSettings settings)
            : base(value.HasValue, value.GetValueOrDefault(), settings)
        {
        }

        protected override DptTimeOfDay Convert(object newVal)
        {
            return (DptTimeOfDay)newVal;
        }
    }
}
