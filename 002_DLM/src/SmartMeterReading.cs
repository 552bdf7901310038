/*
 * Holds one smart meter reading as up to three phase currents. A null phase means the reading has
 * no value for that phase, and all three null is a status-only reading. Equality and hashing
 * compare the three phases by value.
 */
using UnitValues;

namespace DLM
{
    public class SmartMeterReading
    {
        public CurrentValue CurrentL1 { get; set; }
        public CurrentValue CurrentL2 { get; set; }
        public CurrentValue CurrentL3 { get; set; }

        public override string ToString()
        {
            // Each present phase appends "Lx: value, ", and the last two characters are then
            // dropped. For example, with L1 and L3 set the result is "L1: <L1>, L3: <L3>".
            string result = "";
            // All phases null gives the fixed text SmartMeterStatus.
            if (CurrentL1 == null && CurrentL2 == null && CurrentL3 == null)
            {
                result = "SmartMeterStatus";
            }
            else
            {
                if (CurrentL1 != null)
                {
                    result = string.Format("L1: {0}, ", CurrentL1);
                }
                if (CurrentL2 != null)
                {
                    result += string.Format("L2: {0}, ", CurrentL2);
                }
                if (CurrentL3 != null)
                {
                    result += string.Format("L3: {0}, ", CurrentL3);
                }
                result = result.Substring(0, result.Length - 2);
            }
            return result;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            // Requires an exact type match, so an instance of a derived class never equals a
            // SmartMeterReading.
            if (obj.GetType() != typeof (SmartMeterReading)) return false;
            return Equals((SmartMeterReading) obj);
        }

        /// <summary>
        /// Expects a non-null argument; the object overload filters out null before calling it.
        /// Each phase is compared with the static Equals, which treats two nulls as equal.
        /// </summary>
        public bool Equals(SmartMeterReading other)
        {
            return Equals(CurrentL1, other.CurrentL1) && Equals(CurrentL2, other.CurrentL2) && Equals(CurrentL3, other.CurrentL3);
        }

        public override int GetHashCode()
        {
            // unchecked lets the multiply by 397 wrap on overflow instead of throwing, and a null
            // phase counts as 0. The hash follows the current property values, so it changes if a
            // phase is reassigned.
            unchecked
            {
                int result = (CurrentL1 != null ? CurrentL1.GetHashCode() : 0);
                result = (result*397) ^ (CurrentL2 != null ? CurrentL2.GetHashCode() : 0);
                result = (result*397) ^ (CurrentL3 != null ? CurrentL3.GetHashCode() : 0);
                return result;
            }
        }
    }
}
