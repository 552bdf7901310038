// Small replacement for the NModbus4 library (ModbusSerialSlave), which can't be had here.
using System;
using System.IO.Ports;
using System.Threading;
using Modbus.IO;

namespace Modbus.Device
{
    /// <summary>
    /// Modbus RTU or ASCII slave on the serial port named by a SerialPort (PortName, BaudRate; 8N1),
    /// opened as by <see cref="ModbusSerialMaster"/>.
    /// </summary>
    public class ModbusSerialSlave : ModbusSlave
    {
        private readonly ModbusTransport _transport;

        private bool _disposed;

        private ModbusSerialSlave(ModbusTransport transport)
        {
            this._transport = transport;
        }

        public static ModbusSerialSlave CreateRtu(SerialPort serialPort)
        {
            return new ModbusSerialSlave(new ModbusRtuTransport(serialPort));
        }

        public static ModbusSerialSlave CreateAscii(SerialPort serialPort)
        {
            return new ModbusSerialSlave(new ModbusAsciiTransport(serialPort));
        }

        public override void Listen()
        {
            while (!this._disposed)
            {
                try
                {
                    this.HandleRequest(this._transport);
                }
                catch (Exception) when (!this._disposed)
                {
                    // A broken frame: start again with an empty buffer.
                    Thread.Sleep(100);
                    this._transport.DiscardInBuffer();
                }
            }
        }

        public override void Dispose()
        {
            this._disposed = true;
            this._transport.Dispose();
        }
    }
}
