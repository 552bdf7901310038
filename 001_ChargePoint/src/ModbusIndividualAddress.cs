/*
 * Wraps a Modbus unit address checked to lie in 1 to 255. It converts implicitly to byte and from
 * int.
 */
using System;

namespace ChargePoint
{
    public class ModbusIndividualAddress
    {
        /// <summary>
        /// Static readonly fields are initialized in textual order, so Min and Max are set before
        /// AlfenEve runs the range check.
        /// </summary>
        public static readonly byte Min = 1;
        public static readonly byte Max = 255;
        /// <summary>
        /// Socket unit of a single-socket Alfen station (the station part is unit 200).
        /// </summary>
        public static readonly ModbusIndividualAddress AlfenEve = new ModbusIndividualAddress(1);

        private byte _value;
        public byte Value { get { return _value; } }
        public ModbusIndividualAddress(byte value)
        {
            // For a byte argument only 0 fails, since Max equals the byte maximum.
            if (value< Min || value > Max)
            {
                throw new ArgumentOutOfRangeException("value", value, String.Format("value {0} is not in allowed range {1} to {2}", value, Min, Max));
            }
            _value = value;
        }
        public ModbusIndividualAddress(Int32 value)
        {
            // The check runs before the cast, so 256 throws instead of wrapping to 0.
            if (value < Min || value > Max)
            {
                throw new ArgumentOutOfRangeException("value", value, String.Format("value {0} is not in allowed range {1} to {2}", value, Min, Max));
            }
            _value = (byte)value;
        }

        public static implicit operator byte(ModbusIndividualAddress addr)
        {
            return addr.Value;
        }
        /// <summary>
        /// Throws ArgumentOutOfRangeException for values outside 1 to 255, e.g. 0 or 300.
        /// </summary>
        public static implicit operator ModbusIndividualAddress(int rawValue)
        {
            return new ModbusIndividualAddress(rawValue);
        }

        #region object overloads

        public override string ToString()
        {
            return String.Format("SlaveAddr: {0}", Value);
        }

        #endregion
    }
}
