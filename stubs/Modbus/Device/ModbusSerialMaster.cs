// Small replacement for the NModbus4 library (ModbusSerialMaster), which can't be had here.
using System.IO.Ports;
using Modbus.IO;

namespace Modbus.Device
{
    /// <summary>
    /// Modbus RTU or ASCII master on the serial port named by a SerialPort (PortName, BaudRate; 8N1).
    /// It opens the port itself (see SerialStream) and throws IOException if it can't; disposing it
    /// closes the port.
    /// </summary>
    public class ModbusSerialMaster : ModbusMaster
    {
        private ModbusSerialMaster(ModbusTransport transport)
            : base(transport)
        {
        }

        public static ModbusSerialMaster CreateRtu(SerialPort serialPort)
        {
            return new ModbusSerialMaster(new ModbusRtuTransport(serialPort));
        }

        public static ModbusSerialMaster CreateAscii(SerialPort serialPort)
        {
            return new ModbusSerialMaster(new ModbusAsciiTransport(serialPort));
        }
    }
}
