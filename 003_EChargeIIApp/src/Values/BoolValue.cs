/*
 * Parses received objects into bool with the invariant culture. A null initial value leaves the
 * value undefined, and ValueBase.SetValue turns conversion failures into Undefined.
 */
using System.Globalization;

namespace EChargeIIApp.Values
{
    /// <summary>
    /// A bool value (DPT 1.x).
    /// </summary>
    public class BoolValue : ValueBase<bool>
    {
        public BoolValue(bool? value, ValueSettings settings)
            : base(value.HasValue, value.GetValueOrDefault(), settings)
        {
        }

        protected override bool Convert(object newVal)
        {
            return System.Convert.ToBoolean(newVal, CultureInfo.InvariantCulture);
        }
    }
}
