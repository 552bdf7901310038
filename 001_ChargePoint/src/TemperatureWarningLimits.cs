/*
 * Holds a lower and an upper temperature warning bound. They are set explicitly, as one shared
 * value, or as an offset below the upper bound.
 */
using UnitValues;

namespace ChargePoint
{
    public class TemperatureWarningLimits
    {
        public TemperatureWarningLimits(TemperatureValue min, TemperatureValue max)
        {
            Min = min;
            Max = max;
        }
        public TemperatureWarningLimits(TemperatureValue warningTemp)
        {
            Min = warningTemp;
            Max = warningTemp;
        }
        public TemperatureWarningLimits(double minOffset, TemperatureValue max)
        {
            // Example: max 60 with minOffset 5 gives Min 55, in the units of max.
            Min = max - minOffset;
            Max = max;
        }

        public TemperatureValue Min { get; private set; }
        public TemperatureValue Max { get; private set; }
    }
}
