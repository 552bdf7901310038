// Small replacement for the NModbus4 library (ModbusIpMaster), which can't be had here.
using System.Net.Sockets;
using Modbus.IO;

namespace Modbus.Device
{
    /// <summary>
    /// Modbus TCP master on a connected TcpClient; disposing it closes the connection.
    /// </summary>
    public class ModbusIpMaster : ModbusMaster
    {
        private ModbusIpMaster(ModbusTransport transport)
            : base(transport)
        {
        }

        public static ModbusIpMaster CreateIp(TcpClient tcpClient)
        {
            return new ModbusIpMaster(new ModbusIpTransport(tcpClient));
        }
    }
}
