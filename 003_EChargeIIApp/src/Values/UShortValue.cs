using System;
using System.Globalization;

namespace EChargeIIApp.Values
{
    /// <summary>
    /// An unsigned 16-bit value, e.g. a current in mA (DPT 7.012).
    /// A change is sent when it differs from the last sent value by at least the threshold
    /// (0 = any change).
    /// </summary>
    public class UShortValue : ValueBase<ushort>
    {
        private readonly ushort _threshold;

        public UShortValue(ushort? value, ValueSettings settings, ushort threshold = 0)
            : base(value.HasValue, value.GetValueOrDefault(), settings)
        {
            _threshold = threshold;
        }

        protected override ushort Convert(object newVal)
        {
            return System.Convert.ToUInt16(newVal, CultureInfo.InvariantCulture);
        }

        protected override bool IsBeyondThreshold(ushort value, ushort lastSentValue)
        {
            return Math.Abs(value - lastSentValue) >= _threshold;
        }
    }
}
