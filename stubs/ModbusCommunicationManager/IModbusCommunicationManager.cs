// Small replacement for the maker's Modbus communication library (IModbusCommunicationManager), which can't be had here.
using System;
using Modbus.Device;
using ModbusCommunicationManager.Settings;

namespace ModbusCommunicationManager
{
    /// <summary>
    /// Owns the serial port and hands out Modbus masters.
    /// </summary>
    public interface IModbusCommunicationManager : IDisposable
    {
        /// <summary>
        /// Connects a new TCP master at once; the caller owns and disposes it. Throws if the station can't be reached.
        /// </summary>
        IModbusMaster CreateModbusIP(ModbusIpSettings settings);

        /// <summary>
        /// The shared RTU master on the serial port; the caller must not dispose it.
        /// </summary>
        IModbusMaster GetModbusRtu(ModbusSerialSettings settings);

        /// <summary>
        /// The shared ASCII master on the serial port; the caller must not dispose it.
        /// </summary>
        IModbusMaster GetModbusAscii(ModbusSerialSettings settings);
    }
}
