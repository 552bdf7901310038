using System;
using DLM.Events;
using DLM.Interfaces;
using UnitValues;

namespace DLM
{
    /// <summary>
    /// Calculates the overcurrent state. 
    /// Because the Knx-Lib is not capable of changing this currentSum without changing the 
    /// group-object ID of the pwm values it is needed to calculate overcurrent in the DLM.
    /// </summary>
    public class OvercurrentDeterminator : IOvercurrentDeterminator
    {
        public OvercurrentState Evaluate(OvercurrentProtectionMode mode, CurrentValue baseCurrent,
            CurrentValue chargePointReadingSum)
        {
            // Overcurrent is how far the measured sum exceeds the base current. Example: 33 A
            // measured against 32 A gives 1 A, which is not above Threshold1A; 33.5 A would be.
            var overcurrent = chargePointReadingSum - baseCurrent;
            // The comparison is strict, so an excess exactly equal to the threshold stays
            // Inactive.
            if (overcurrent > GetThreshold(mode))
            {
                return OvercurrentState.Active;
            }
            return OvercurrentState.Inactive;
        }

        private static CurrentValue GetThreshold(OvercurrentProtectionMode mode)
        {
            switch (mode)
            {
                case OvercurrentProtectionMode.Threshold1A:
                    return Threshold1A;
                case OvercurrentProtectionMode.Threshold10A:
                    return Threshold10A;
                default:
                    throw new ArgumentOutOfRangeException(nameof(mode), mode, null);
            }
        }
        private static readonly CurrentValue Threshold1A = new CurrentValue(1.0, CurrentUnit.Ampere);
        private static readonly CurrentValue Threshold10A = new CurrentValue(10.0, CurrentUnit.Ampere);
    }
}
