/*
 * Holds an electric current as a number plus the unit it was given in, amperes or milliamperes,
 * and converts by a factor of 1000 when read. Ordering operators convert the right operand into
 * the left operand's unit and compare exactly, while Equals allows a relative tolerance of 1e-5 of
 * the left value. Sums, differences and quotients come back in amperes as new instances. A current
 * can also be built from a PowerValue by dividing watts by a fixed 230 V.
 */
using System;

namespace UnitValues
{
    public enum CurrentUnit
    {
        Ampere,
        MilliAmpere
    }

    public class CurrentValue : IComparable
    {
        /// <summary>
        /// Phase voltage in volts for power-to-current conversion: 2300 W gives 2300 / 230 = 10 A.
        /// </summary>
        private const int VoltageOnPhase = 230;

        private double Value { get; }
        private CurrentUnit Unit { get; }

        /// <summary>
        /// Gap allowed by Equals, 1e-5 of this value's magnitude in its own unit: 2 A allows
        /// 0.00002 A, and zero allows none.
        /// </summary>
        private double Difference { get; }

        public CurrentValue(double value, CurrentUnit unit)
        {
            Value = value;
            Unit = unit;
            Difference = Math.Abs(Value * 0.00001d);
        }

        public CurrentValue(double ampere) : this(ampere, CurrentUnit.Ampere)
        {
        }

        /// <summary>
        /// Reads the power in watts whatever unit it was stored in, so 2.3 kW also yields 10 A.
        /// </summary>
        public CurrentValue(PowerValue powerValue) : this((powerValue.AsWatt / VoltageOnPhase), CurrentUnit.Ampere)
        {
        }

        public double AsMilliAmpere =>
            Unit != CurrentUnit.MilliAmpere ? Value * 1000 : Value;

        public double AsAmpere => Unit != CurrentUnit.Ampere ? Value / 1000 : Value;

        /// <summary>
        /// A null left side gives false for all four comparisons; otherwise the right side is
        /// converted into the left side's unit and compared without the Equals tolerance.
        /// </summary>
        public static bool operator <=(CurrentValue cv1, CurrentValue cv2)
        {
            if (cv1 == null)
            {
                return false;
            }
            return cv1.IsLessOrEqual(cv2);
        }

        public static bool operator >=(CurrentValue cv1, CurrentValue cv2)
        {
            if (cv1 == null)
            {
                return false;
            }
            return !cv1.IsLess(cv2);
        }

        public static bool operator <(CurrentValue cv1, CurrentValue cv2)
        {
            if (cv1 == null)
            {
                return false;
            }
            return cv1.IsLess(cv2);
        }

        public static bool operator >(CurrentValue cv1, CurrentValue cv2)
        {
            if (cv1 == null)
            {
                return false;
            }
            return !cv1.IsLessOrEqual(cv2);
        }

        public static CurrentValue operator +(CurrentValue cv1, CurrentValue cv2)
        {
            if (cv1 == null || cv2 == null)
            {
                return null;
            }
            return new CurrentValue(cv1.AsAmpere + cv2.AsAmpere, CurrentUnit.Ampere);
        }

        public static CurrentValue operator -(CurrentValue cv1, CurrentValue cv2)
        {
            if (cv1 == null || cv2 == null)
            {
                return null;
            }
            return new CurrentValue(cv1.AsAmpere - cv2.AsAmpere, CurrentUnit.Ampere);
        }

        /// <summary>
        /// The int is widened to double, so a zero divisor gives an infinite or NaN current instead
        /// of an exception.
        /// </summary>
        public static CurrentValue operator /(CurrentValue cv1, int divisor)
        {
            if (cv1 == null)
            {
                return null;
            }
            return new CurrentValue(cv1.AsAmpere / divisor, CurrentUnit.Ampere);
        }

        /// <summary>
        /// Unitless ratio with both sides in milliamperes: 500 mA / 2 A is 500 / 2000 = 0.25.
        /// </summary>
        public static double operator /(CurrentValue cv1, CurrentValue cv2)
        {
            if (cv1 == null || cv2 == null)
            {
                return double.NaN;
            }
            return cv1.AsMilliAmpere / cv2.AsMilliAmpere;
        }

        /// <summary>
        /// On equal values cv1 is returned; a null cv1 makes the comparison false, so cv2 is
        /// returned.
        /// </summary>
        public static CurrentValue Min(CurrentValue cv1, CurrentValue cv2)
        {
            return cv1 <= cv2 ? cv1 : cv2;
        }

        public static CurrentValue Max(CurrentValue cv1, CurrentValue cv2)
        {
            return cv1 >= cv2 ? cv1 : cv2;
        }

        public override bool Equals(object obj)
        {
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }
            return IsEquals((CurrentValue)obj);
        }

        public override int GetHashCode()
        {
            // Equals takes values within a tolerance, and in either unit, as equal, so only the sign
            // is sure to be the same for them. NaN equals only NaN.
            return double.IsNaN(Value) ? double.NaN.GetHashCode() : Math.Sign(Value);
        }

        /// <summary>
        /// Orders by milliamperes with exact comparison; null sorts before any value, and any other
        /// type throws.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj == null) return 1;

            if (obj is CurrentValue otherValue)
            {
                return AsMilliAmpere.CompareTo(otherValue.AsMilliAmpere);
            }
            throw new ArgumentException("Object is not a CurrentValue");
        }

        public string ToAmpereString()
        {
            return $"{AsAmpere} A";
        }

        public string ToMilliAmpereString()
        {
            return $"{AsMilliAmpere} mA";
        }

        /// <summary>
        /// Prints the stored number in its original unit, unlike the two methods above, which
        /// convert first.
        /// </summary>
        public override string ToString()
        {
            return $"{Value} {(Unit == CurrentUnit.MilliAmpere ? "mA" : "A")}";
        }

        private bool IsEquals(CurrentValue value)
        {
            if (value == null)
            {
                return false;
            }

            // NaN matches only NaN, since a tolerance test involving NaN would always be false.
            if (double.IsNaN(Value) || double.IsNaN(value.Value))
            {
                return Value.Equals(value.Value);
            }

            double compareValue = value.Value;
            if (Unit != value.Unit)
            {
                // Brings the other value into this value's unit: 1.5 A against 1500 mA compares
                // 1.5 with 1.5.
                compareValue = Unit == CurrentUnit.Ampere ? value.AsAmpere : value.AsMilliAmpere;
            }

            return Math.Abs(Value - compareValue) <= Difference;
        }

        private bool IsLess(CurrentValue value)
        {
            if (value == null)
            {
                return false;
            }

            // double.CompareTo ranks NaN below every number, so a NaN left side counts as less.
            return Value.CompareTo(Unit == CurrentUnit.Ampere ? value.AsAmpere : value.AsMilliAmpere) < 0;
        }
        private bool IsLessOrEqual(CurrentValue value)
        {
            if (value == null)
            {
                return false;
            }

            return Value.CompareTo(Unit == CurrentUnit.Ampere ? value.AsAmpere : value.AsMilliAmpere) < 1;
        }

        public bool IsNaN()
        {
            return double.IsNaN(Value);
        }

        /// <summary>
        /// Floors to a 100 mA step in the stored unit: 1.27 A becomes floor(12.7) / 10 = 1.2 A,
        /// 1270 mA becomes 1200 mA, and -1.27 A becomes -1.3 A.
        /// </summary>
        public CurrentValue Round100mADown()
        {
            if (Unit == CurrentUnit.Ampere)
            {
                return new CurrentValue(Math.Floor(Value *10) / 10, CurrentUnit.Ampere);
            }
            return new CurrentValue(Math.Floor(Value / 100) * 100, CurrentUnit.MilliAmpere);
        }
    }  
}
