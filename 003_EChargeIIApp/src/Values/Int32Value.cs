using System;
using System.Globalization;

namespace EChargeIIApp.Values
{
    /// <summary>
    /// A signed 32-bit value, e.g. an energy (DPT 13.x).
    /// A change is sent when it differs from the last sent value by at least the threshold
    /// (0 = any change).
    /// </summary>
    public class Int32Value : ValueBase<int>
    {
        private readonly int _threshold;

        public Int32Value(int? value, ValueSettings settings, int threshold = 0)
            : base(value.HasValue, value.GetValueOrDefault(), settings)
        {
            _threshold = threshold;
        }

        protected override int Convert(object newVal)
        {
            return System.Convert.ToInt32(newVal, CultureInfo.InvariantCulture);
        }

        protected override bool IsBeyondThreshold(int value, int lastSentValue)
        {
            return Math.Abs((long)value - lastSentValue) >= _threshold;
        }
    }
}
