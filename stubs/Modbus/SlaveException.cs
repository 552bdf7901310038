// Small replacement for the NModbus4 library (SlaveException), which can't be had here.
using System;

namespace Modbus
{
    /// <summary>
    /// The slave answered with a Modbus exception reply; the link itself works.
    /// </summary>
    public class SlaveException : Exception
    {
        public SlaveException(byte functionCode, byte slaveExceptionCode)
            : base($"Exception of type 'Modbus.SlaveException' was thrown. Function Code: {functionCode}, Exception Code: {slaveExceptionCode}.")
        {
            this.FunctionCode = functionCode;
            this.SlaveExceptionCode = slaveExceptionCode;
        }

        /// <summary>
        /// Function code of the reply (request function code + 0x80).
        /// </summary>
        public byte FunctionCode { get; }

        /// <summary>
        /// Modbus exception code, e.g. 2 = illegal data address.
        /// </summary>
        public byte SlaveExceptionCode { get; }
    }
}
