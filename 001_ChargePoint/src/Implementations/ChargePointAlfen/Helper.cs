/*
 * Converts arrays of 16-bit Modbus registers into IEEE floating-point numbers, with the first
 * register holding the most significant word.
 */
using System;

namespace ChargePoint.Implementations.ChargePointAlfen
{
    public class Helper
    {
        /// <summary>
        /// Needs exactly two registers, otherwise returns NaN; on a little-endian host {0x4120,
        /// 0x0000} becomes bytes 00 00 20 41 and so 10.0.
        /// </summary>
        public static float FromRegistryValueToFloat(ushort[] registerValue)
        {
            if (registerValue.Length != 2)
            {
                return float.NaN;
            }
            var data = new byte[4];
            Buffer.BlockCopy(BitConverter.GetBytes(registerValue[1]), 0, data, 0, 2);
            Buffer.BlockCopy(BitConverter.GetBytes(registerValue[0]), 0, data, 2, 2);
            return BitConverter.ToSingle(data, 0);
        }

        /// <summary>
        /// Needs exactly four registers, otherwise returns NaN; they are copied in reverse so
        /// registerValue[0] ends up as the top 16 bits of the double.
        /// </summary>
        public static double FromRegistryValueToDouble(ushort[] registerValue)
        {
            if (registerValue.Length != 4)
            {
                return double.NaN;
            }
            var data = new byte[8];
            Buffer.BlockCopy(BitConverter.GetBytes(registerValue[3]), 0, data, 0, 2);
            Buffer.BlockCopy(BitConverter.GetBytes(registerValue[2]), 0, data, 2, 2);
            Buffer.BlockCopy(BitConverter.GetBytes(registerValue[1]), 0, data, 4, 2);
            Buffer.BlockCopy(BitConverter.GetBytes(registerValue[0]), 0, data, 6, 2);
            return BitConverter.ToDouble(data, 0);
        }
    }
}
