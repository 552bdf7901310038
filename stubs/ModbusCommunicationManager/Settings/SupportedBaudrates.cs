// Small replacement for the maker's Modbus communication library (SupportedBaudrates), which can't be had here.
namespace ModbusCommunicationManager.Settings
{
    /// <summary>
    /// Baud rates of the serial port; the value is the baud rate.
    /// </summary>
    public enum SupportedBaudrates
    {
        Baudrate2400 = 2400,
        Baudrate19200 = 19200,
        Baudrate38400 = 38400
    }
}
