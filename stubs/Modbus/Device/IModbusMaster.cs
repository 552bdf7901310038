// Small replacement for the NModbus4 library (IModbusMaster), which can't be had here.
using System;
using Modbus.IO;

namespace Modbus.Device
{
    /// <summary>
    /// Modbus master: one request at a time, retried as <see cref="ModbusTransport.Retries"/> says.
    /// </summary>
    public interface IModbusMaster : IDisposable
    {
        /// <summary>
        /// Transport of the master (retries and timeouts).
        /// </summary>
        ModbusTransport Transport { get; }

        /// <summary>
        /// Reads holding registers (function code 03).
        /// </summary>
        ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);

        /// <summary>
        /// Reads input registers (function code 04).
        /// </summary>
        ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);

        /// <summary>
        /// Reads discrete inputs (function code 02).
        /// </summary>
        bool[] ReadInputs(byte slaveAddress, ushort startAddress, ushort numberOfPoints);

        /// <summary>
        /// Writes one holding register (function code 06).
        /// </summary>
        void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value);

        /// <summary>
        /// Writes consecutive holding registers (function code 16).
        /// </summary>
        void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data);
    }
}
