/*
 * Sends energy as watt-hours through Convert.ToInt32 for DPT 13.010; that call throws beyond the
 * int range.
 */
using System;
using UnitValues;

namespace EChargeIIApp.Converters
{
    public class EnergyValueToKnx13_010 : EnergyValueToKnxValue
    {
        public override int ToKnxValue(UnitValues.EnergyValue value)
        {
            return Convert.ToInt32(value.AsWattHour);
        }
    }
}
