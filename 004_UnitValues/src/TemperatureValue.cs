/*
 * Holds a temperature in degrees Celsius, the only unit, so AsDegCelsius returns the stored number
 * unchanged. Ordering operators compare exactly, while Equals allows a gap of 1e-5 of the left
 * value. Sums and differences, with another temperature or a plain number, return new Celsius
 * instances. Unlike the other value types there is no constructor that fills in a default unit.
 */
using System;

namespace UnitValues
{
    public enum TemperatureUnit
    {
        DegCelsius,
    }
    public class TemperatureValue
    {
        private double Value { get; }
        private TemperatureUnit Unit { get; }
        /// <summary>
        /// Tolerance scales with the value: 100 °C allows 0.001, while 0 °C allows no gap, so at
        /// zero only exact equality holds.
        /// </summary>
        private double Difference { get; }

        public TemperatureValue(double value, TemperatureUnit unit)
        {
            Value = value;
            Unit = unit;
            Difference = Math.Abs(Value * 0.00001d);
        }

        public double AsDegCelsius => Value;

        /// <summary>
        /// A null left side gives false for all four comparisons; otherwise the raw numbers are
        /// compared without tolerance.
        /// </summary>
        public static bool operator <=(TemperatureValue cv1, TemperatureValue cv2)
        {
            if (cv1 == null)
            {
                return false;
            }
            return cv1.IsLessOrEqual(cv2);
        }

        public static bool operator >=(TemperatureValue cv1, TemperatureValue cv2)
        {
            if (cv1 == null)
            {
                return false;
            }
            return !cv1.IsLess(cv2);
        }

        public static bool operator <(TemperatureValue cv1, TemperatureValue cv2)
        {
            if (cv1 == null)
            {
                return false;
            }
            return cv1.IsLess(cv2);
        }

        public static bool operator >(TemperatureValue cv1, TemperatureValue cv2)
        {
            if (cv1 == null)
            {
                return false;
            }
            return !cv1.IsLessOrEqual(cv2);
        }

        /// <summary>
        /// Adds the raw Celsius numbers; a null on either side gives null.
        /// </summary>
        public static TemperatureValue operator +(TemperatureValue tv1, TemperatureValue tv2)
        {
            if (tv1 == null || tv2 == null)
            {
                return null;
            }
            return new TemperatureValue(tv1.AsDegCelsius + tv2.AsDegCelsius, TemperatureUnit.DegCelsius);
        }

        public static TemperatureValue operator -(TemperatureValue tv1, TemperatureValue tv2)
        {
            if (tv1 == null || tv2 == null)
            {
                return null;
            }
            return new TemperatureValue(tv1.AsDegCelsius - tv2.AsDegCelsius, TemperatureUnit.DegCelsius);
        }

        /// <summary>
        /// Subtracts a plain number of degrees: 21.5 °C - 2.0 gives 19.5 °C; a null temperature
        /// gives null.
        /// </summary>
        public static TemperatureValue operator -(TemperatureValue tv1, double value)
        {
            if (tv1 == null)
            {
                return null;
            }
            return new TemperatureValue(tv1.AsDegCelsius - value, TemperatureUnit.DegCelsius);
        }

        /// <summary>
        /// Same result as the double overload; an int argument binds here.
        /// </summary>
        public static TemperatureValue operator -(TemperatureValue tv1, int value)
        {
            if (tv1 == null)
            {
                return null;
            }
            return new TemperatureValue(tv1.AsDegCelsius - value, TemperatureUnit.DegCelsius);
        }

        public override bool Equals(object obj)
        {
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }
            return IsEquals((TemperatureValue)obj);
        }

        public override int GetHashCode()
        {
            // Equals takes values within a tolerance as equal, so only the sign is sure to be the
            // same for them. NaN equals only NaN.
            return double.IsNaN(Value) ? double.NaN.GetHashCode() : Math.Sign(Value);
        }

        /// <summary>
        /// The number is formatted with the current culture, as interpolation does by default.
        /// </summary>
        public string ToDegCelsiusString()
        {
            return $"{AsDegCelsius} °C";
        }

        public override string ToString()
        {
            return ToDegCelsiusString();
        }

        private bool IsEquals(TemperatureValue value)
        {
            // NaN matches only NaN; null and other types were rejected by Equals first.
            if (double.IsNaN(Value) || double.IsNaN(value.Value))
            {
                return Value.Equals(value.Value);
            }

            // With a single unit no conversion is needed before the tolerance test.
            double compareValue = value.Value;
            
            return Math.Abs(Value - compareValue) <= Difference;
        }

        private bool IsLess(TemperatureValue value)
        {
            if (value == null)
            {
                return false;
            }

            // double.CompareTo ranks NaN below every number, so a NaN left side counts as less.
            return Value.CompareTo(value.AsDegCelsius) < 0;
        }
        private bool IsLessOrEqual(TemperatureValue value)
        {
            if (value == null)
            {
                return false;
            }

            return Value.CompareTo(value.AsDegCelsius) < 1;
        }
    }

}
