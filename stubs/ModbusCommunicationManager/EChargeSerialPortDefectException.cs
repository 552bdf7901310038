// Small replacement for the maker's Modbus communication library (EChargeSerialPortDefectException), which can't be had here.
using System;

namespace ModbusCommunicationManager
{
    /// <summary>
    /// The serial port can't be opened.
    /// </summary>
    public class EChargeSerialPortDefectException : Exception
    {
        public EChargeSerialPortDefectException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
