// Small replacement for the maker's Modbus communication library (ModbusSerialSettings), which can't be had here.
namespace ModbusCommunicationManager.Settings
{
    /// <summary>
    /// How the serial port is used (8N1).
    /// </summary>
    public class ModbusSerialSettings
    {
        /// <param name="forceExclusive">Not used here: the port is always held by the one shared master.</param>
        /// <param name="timeout">Read and write timeout in s.</param>
        /// <param name="baudrate">Baud rate.</param>
        public ModbusSerialSettings(bool forceExclusive, int timeout, SupportedBaudrates baudrate)
        {
            this.Timeout = timeout;
            this.Baudrate = baudrate;
        }

        public int Timeout { get; }

        public SupportedBaudrates Baudrate { get; }
    }
}
