/*
 * Sends the current as milliampere in an unsigned 16-bit number for DPT 7.012. If Convert.ToUInt16
 * throws, for example for 70000 mA, the method returns null instead.
 */
using System;
using UnitValues;

namespace EChargeIIApp.Converters
{
    public class CurrentValueToKnx7_012 : CurrentValueToKnxValue
    {
        public override object ToKnxValue(UnitValues.CurrentValue value)
        {
            try
            {
                return Convert.ToUInt16(value.AsMilliAmpere);
            }
            catch(System.Exception)
            {
                
                 return null;  
            }
            
        }
    }
}
