// Small replacement for the maker's Modbus communication library (ModbusCommunicationManager), which can't be had here.
using System;
using System.IO.Ports;
using System.Net.Sockets;
using Modbus.Device;
using ModbusCommunicationManager.Settings;

namespace ModbusCommunicationManager
{
    /// <summary>
    /// Hands out a new TCP master per call and one shared master on the serial port. The serial port
    /// is opened by the first serial master request (8N1), not by the constructor; later requests must
    /// use the same framing and baud rate.
    /// </summary>
    public class ModbusCommunicationManager : IModbusCommunicationManager
    {
        private readonly object _syncLock = new object();

        private readonly string _serialPortName;

        private ModbusSerialMaster _serialMaster;

        private bool _serialAscii;

        private SupportedBaudrates _serialBaudrate;

        public ModbusCommunicationManager(string serialPortName)
        {
            this._serialPortName = serialPortName;
        }

        public IModbusMaster CreateModbusIP(ModbusIpSettings settings)
        {
            var client = new TcpClient();
            try
            {
                IAsyncResult connect = client.BeginConnect(settings.Address, settings.Port, null, null);
                if (!connect.AsyncWaitHandle.WaitOne(settings.Timeout * 1000))
                {
                    throw new TimeoutException($"Connecting to {settings.Address}:{settings.Port} timed out.");
                }

                client.EndConnect(connect);
            }
            catch
            {
                client.Close();
                throw;
            }

            ModbusIpMaster master = ModbusIpMaster.CreateIp(client);
            master.Transport.ReadTimeout = settings.Timeout * 1000;
            master.Transport.WriteTimeout = settings.Timeout * 1000;
            return master;
        }

        public IModbusMaster GetModbusRtu(ModbusSerialSettings settings)
        {
            return this.GetSerialMaster(settings, false);
        }

        public IModbusMaster GetModbusAscii(ModbusSerialSettings settings)
        {
            return this.GetSerialMaster(settings, true);
        }

        public void Dispose()
        {
            lock (this._syncLock)
            {
                // Disposing the master closes the serial port.
                this._serialMaster?.Dispose();
                this._serialMaster = null;
            }
        }

        private IModbusMaster GetSerialMaster(ModbusSerialSettings settings, bool ascii)
        {
            lock (this._syncLock)
            {
                if (this._serialMaster == null)
                {
                    try
                    {
                        var serialPort = new SerialPort(this._serialPortName, (int)settings.Baudrate, Parity.None, 8, StopBits.One);
                        this._serialMaster = ascii ? ModbusSerialMaster.CreateAscii(serialPort) : ModbusSerialMaster.CreateRtu(serialPort);
                    }
                    catch (Exception e)
                    {
                        throw new EChargeSerialPortDefectException($"Serial port '{this._serialPortName}' can't be opened: {e.Message}", e);
                    }

                    this._serialMaster.Transport.ReadTimeout = settings.Timeout * 1000;
                    this._serialMaster.Transport.WriteTimeout = settings.Timeout * 1000;
                    this._serialAscii = ascii;
                    this._serialBaudrate = settings.Baudrate;
                }
                else if (this._serialAscii != ascii || this._serialBaudrate != settings.Baudrate)
                {
                    throw new InvalidOperationException(
                        $"Serial port '{this._serialPortName}' is already used with {(this._serialAscii ? "ASCII" : "RTU")} at {(int)this._serialBaudrate} baud.");
                }

                return this._serialMaster;
            }
        }
    }
}
