using System.Globalization;

namespace EChargeIIApp.Values
{
    /// <summary>
    /// An unsigned 32-bit value, e.g. a duration in seconds.
    /// </summary>
    public class Uint32Value : ValueBase<uint>
    {
        public Uint32Value(uint? value, ValueSettings settings)
            : base(value.HasValue, value.GetValueOrDefault(), settings)
        {
        }

        protected override uint Convert(object newVal)
        {
            return System.Convert.ToUInt32(newVal, CultureInfo.InvariantCulture);
        }
    }
}
