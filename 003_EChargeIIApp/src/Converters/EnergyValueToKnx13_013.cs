/*
 * Sends energy as kilowatt-hours through Convert.ToInt32 for DPT 13.013, so no resolution finer
 * than one kilowatt-hour remains.
 */
using System;
using UnitValues;

namespace EChargeIIApp.Converters
{
    public class EnergyValueToKnx13_013 : EnergyValueToKnxValue
    {
        public override int ToKnxValue(UnitValues.EnergyValue value)
        {
            return Convert.ToInt32(value.AsKiloWattHour);
        }
    }
}
