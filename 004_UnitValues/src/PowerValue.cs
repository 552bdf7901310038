/*
 * Holds a power with the unit it was given in, watts or kilowatts, and converts by a factor of
 * 1000 when read. Ordering operators convert the right operand into the left operand's unit and
 * compare exactly, while Equals accepts a relative tolerance of 1e-5 of the left value. A power
 * can be built from a CurrentValue at a fixed 230 V, the inverse of the current type's conversion.
 */
using System;

namespace UnitValues
{
    public enum PowerUnit
    {
        Watt,
        KiloWatt
    }

    public class PowerValue
    {
        /// <summary>
        /// Phase voltage for current-to-power conversion: 10 A gives 10 * 230 = 2300 W.
        /// </summary>
        private const int VoltageOnPhase = 230;

        private double Value { get; }
        private PowerUnit Unit { get; }

        /// <summary>
        /// Equals tolerance of 1e-5 of this value in its own unit; 5 kW allows 0.00005 kW, and zero
        /// allows no gap.
        /// </summary>
        private double Difference { get; }

        public PowerValue(double value, PowerUnit unit)
        {
            Value = value;
            Unit = unit;
            Difference = Math.Abs(Value * 0.00001d);
        }

        public PowerValue(double watt) : this(watt, PowerUnit.Watt)
        {
        }

        /// <summary>
        /// Reads the current in amperes, so 500 mA becomes 0.5 * 230 = 115 W.
        /// </summary>
        public PowerValue(CurrentValue currentValue) : this((currentValue.AsAmpere * VoltageOnPhase), PowerUnit.Watt)
        {
        }

        public double AsKiloWatt =>
            Unit != PowerUnit.KiloWatt ? Value / 1000 : Value;

        public double AsWatt => Unit != PowerUnit.Watt ? Value * 1000 : Value;

        /// <summary>
        /// A null left side gives false; otherwise the right side is converted to the left side's
        /// unit and compared without tolerance.
        /// </summary>
        public static bool operator <=(PowerValue cv1, PowerValue cv2)
        {
            if (cv1 == null)
            {
                return false;
            }
            return cv1.IsLessOrEqual(cv2);
        }

        public static bool operator >=(PowerValue cv1, PowerValue cv2)
        {
            if (cv1 == null)
            {
                return false;
            }
            return !cv1.IsLess(cv2);
        }

        public static bool operator <(PowerValue cv1, PowerValue cv2)
        {
            if (cv1 == null)
            {
                return false;
            }
            return cv1.IsLess(cv2);
        }

        public static bool operator >(PowerValue cv1, PowerValue cv2)
        {
            if (cv1 == null)
            {
                return false;
            }
            return !cv1.IsLessOrEqual(cv2);
        }

        public override bool Equals(object obj)
        {
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }
            return IsEquals((PowerValue)obj);
        }

        public override int GetHashCode()
        {
            // Equals takes values within a tolerance, and in either unit, as equal, so only the sign
            // is sure to be the same for them. NaN equals only NaN.
            return double.IsNaN(Value) ? double.NaN.GetHashCode() : Math.Sign(Value);
        }

        public string ToWattString()
        {
            return $"{AsWatt} W";
        }

        public string ToKiloWattString()
        {
            return $"{AsKiloWatt} kW";
        }

        public override string ToString()
        {
            return $"{Value} {(Unit == PowerUnit.Watt ? "W" : "kW")}";
        }

        private bool IsEquals(PowerValue value)
        {
            // NaN matches only NaN; null and other types were rejected by Equals first.
            if (double.IsNaN(Value) || double.IsNaN(value.Value))
            {
                return Value.Equals(value.Value);
            }

            double compareValue = value.Value;
            if (Unit != value.Unit)
            {
                // 2 kW against 2000 W reads the other as 2000 / 1000 = 2 kW, so the difference is
                // zero.
                compareValue = Unit == PowerUnit.Watt ? value.AsWatt : value.AsKiloWatt;
            }

            return Math.Abs(Value - compareValue) <= Difference;
        }

        private bool IsLess(PowerValue value)
        {
            if (value == null)
            {
                return false;
            }

            return Value.CompareTo(Unit == PowerUnit.Watt ? value.AsWatt : value.AsKiloWatt) < 0;
        }
        private bool IsLessOrEqual(PowerValue value)
        {
            if (value == null)
            {
                return false;
            }

            // A CompareTo result below 1 means less than or equal; NaN on the left ranks below
            // every number.
            return Value.CompareTo(Unit == PowerUnit.Watt ? value.AsWatt : value.AsKiloWatt) < 1;
        }
    }
}
