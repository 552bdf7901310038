using System.Globalization;

namespace EChargeIIApp.Values
{
    /// <summary>
    /// A byte value, e.g. the charge point status.
    /// </summary>
    public class ByteValue : ValueBase<byte>
    {
        public ByteValue(byte? value, ValueSettings settings)
            : base(value.HasValue, value.GetValueOrDefault(), settings)
        {
        }

        protected override byte Convert(object newVal)
        {
            return System.Convert.ToByte(newVal, CultureInfo.InvariantCulture);
        }
    }
}
