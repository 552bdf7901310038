using System;
using System.Globalization;

namespace EChargeIIApp.Values
{
    /// <summary>
    /// A floating point value, e.g. a current, power or temperature.
    /// A change is sent when it differs from the last sent value by at least the threshold
    /// (0 = any change).
    /// </summary>
    public class DoubleValue : ValueBase<double>
    {
        private readonly double _threshold;

        public DoubleValue(double? value, ValueSettings settings, double threshold = 0)
            : base(value.HasValue, value.GetValueOrDefault(), settings)
        {
            _threshold = threshold;
        }

        protected override double Convert(object newVal)
        {
            return System.Convert.ToDouble(newVal, CultureInfo.InvariantCulture);
        }

        protected override bool IsBeyondThreshold(double value, double lastSentValue)
        {
            return Math.Abs(value - lastSentValue) >= _threshold;
        }
    }
}
