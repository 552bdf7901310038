/*
 * Holds an energy amount with the unit it was given in, watt-hours or kilowatt-hours, and converts
 * by a factor of 1000 when read. Ordering operators convert the right operand to the left
 * operand's unit and compare exactly, while Equals accepts a relative tolerance of 1e-5 of the
 * left value. Unlike the current type it offers no arithmetic and no IComparable.
 */
using System;

namespace UnitValues
{
    public enum EnergyUnit
    {
        WattHour,
        KiloWattHour
    }

    public class EnergyValue
    {
        private double Value { get; }
        private EnergyUnit Unit { get; }

        /// <summary>
        /// Equals tolerance of 1e-5 of this value in its own unit, so 2 kWh allows 0.00002 kWh and
        /// zero allows no gap.
        /// </summary>
        private double Difference { get; }

        public EnergyValue(double value, EnergyUnit unit)
        {
            Value = value;
            Unit = unit;
            Difference = Math.Abs(Value * 0.00001d);
        }

        public EnergyValue(double wattHour) : this(wattHour, EnergyUnit.WattHour)
        {
        }

        public double AsKiloWattHour =>
            Unit != EnergyUnit.KiloWattHour ? Value / 1000 : Value;

        public double AsWattHour => Unit != EnergyUnit.WattHour ? Value * 1000 : Value;

        /// <summary>
        /// A null left side gives false; otherwise the right side is converted to the left side's
        /// unit and compared without tolerance.
        /// </summary>
        public static bool operator <=(EnergyValue cv1, EnergyValue cv2)
        {
            if (cv1 == null)
            {
                return false;
            }
            return cv1.IsLessOrEqual(cv2);
        }

        public static bool operator >=(EnergyValue cv1, EnergyValue cv2)
        {
            if (cv1 == null)
            {
                return false;
            }
            return !cv1.IsLess(cv2);
        }

        public static bool operator <(EnergyValue cv1, EnergyValue cv2)
        {
            if (cv1 == null)
            {
                return false;
            }
            return cv1.IsLess(cv2);
        }

        public static bool operator >(EnergyValue cv1, EnergyValue cv2)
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
            return IsEquals((EnergyValue)obj);
        }

        public override int GetHashCode()
        {
            // Equals takes values within a tolerance, and in either unit, as equal, so only the sign
            // is sure to be the same for them. NaN equals only NaN.
            return double.IsNaN(Value) ? double.NaN.GetHashCode() : Math.Sign(Value);
        }

        public string ToWattHourString()
        {
            return $"{AsWattHour} Wh";
        }

        public string ToKiloWattHourString()
        {
            return $"{AsKiloWattHour} kWh";
        }

        public override string ToString()
        {
            // Shows the number in its stored unit; the two string methods above convert first.
            return $"{Value} {(Unit == EnergyUnit.WattHour ? "Wh" : "kWh")}";
        }

        private bool IsEquals(EnergyValue value)
        {
            // Equals has already rejected null and other types before this runs; NaN matches only
            // NaN.
            if (double.IsNaN(Value) || double.IsNaN(value.Value))
            {
                return Value.Equals(value.Value);
            }

            double compareValue = value.Value;
            if (Unit != value.Unit)
            {
                // 1 kWh against 1000 Wh reads the other as 1000 / 1000 = 1 kWh, a zero difference,
                // so they are equal.
                compareValue = Unit == EnergyUnit.WattHour ? value.AsWattHour : value.AsKiloWattHour;
            }

            return Math.Abs(Value - compareValue) <= Difference;
        }

        private bool IsLess(EnergyValue value)
        {
            if (value == null)
            {
                return false;
            }

            // double.CompareTo puts NaN below every number, so NaN on the left counts as less.
            return Value.CompareTo(Unit == EnergyUnit.WattHour ? value.AsWattHour : value.AsKiloWattHour) < 0;
        }
        private bool IsLessOrEqual(EnergyValue value)
        {
            if (value == null)
            {
                return false;
            }

            return Value.CompareTo(Unit == EnergyUnit.WattHour ? value.AsWattHour : value.AsKiloWattHour) < 1;
        }
    }
}
