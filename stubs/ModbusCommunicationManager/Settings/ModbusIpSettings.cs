// Small replacement for the maker's Modbus communication library (ModbusIpSettings), which can't be had here.
using System.Net;

namespace ModbusCommunicationManager.Settings
{
    /// <summary>
    /// Where and how a TCP master connects.
    /// </summary>
    public class ModbusIpSettings
    {
        /// <param name="address">Station address.</param>
        /// <param name="forceExclusive">Not used here: every TCP master has its own connection.</param>
        /// <param name="timeout">Connect, read and write timeout in s.</param>
        /// <param name="port">TCP port.</param>
        public ModbusIpSettings(IPAddress address, bool forceExclusive, int timeout, int port)
        {
            this.Address = address;
            this.Timeout = timeout;
            this.Port = port;
        }

        public IPAddress Address { get; }

        public int Timeout { get; }

        public int Port { get; }
    }
}
