/*
 * Holds optional lower and upper current bounds and clamps a value into them. A null bound leaves
 * that side open, so a default instance never changes a value.
 */
using UnitValues;

namespace ChargePoint
{
    public struct CurrentLimits
    {
        public CurrentLimits(CurrentValue min, CurrentValue max)
            : this()
        {
            Min = min;
            Max = max;
        }

        public CurrentValue Min { get; private set; }
        public CurrentValue Max { get; private set; }

        /// <summary>
        /// A missing bound prints as &lt;null&gt; in place of its value.
        /// </summary>
        public override string ToString()
        {
            return "["
                + (Min == null ? "<null>" : $"{Min}")
                + ".."
                + (Max == null ? "<null>" : $"{Max}")
                + "]";
        }

        /// <summary>
        /// Pushes current into min-max limits settings (if nessecary).
        /// </summary>
        /// <param name="current">[in&amp;out]Current to check</param>
        /// <returns><code>true</code> if anyting from <paramref name="current"/> has changed.</returns>
        public bool PushIntoLimits(ref CurrentValue current)
        {
            if (current == null)
            {
                return false;
            }
            if (current.IsNaN())
            {
                return false;
            }
            // Max is tested before Min, so when Min exceeds Max, a value above Max ends at Max.
            // With limits 6..16, 20 becomes 16 and 3 becomes 6, both returning true; 10 stays and
            // returns false.
            if (Max != null && current > Max)
            {
                current = Max;
                return true;
            }
            if (Min != null && current < Min)
            {
                current = Min;
                return true;
            }
            return false;
        }
    }
}
