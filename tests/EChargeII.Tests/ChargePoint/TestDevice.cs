using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ChargePoint;
using ChargePoint.Interfaces;
using ErrorHandler;
using Modbus.Data;
using Modbus.Device;
using ModbusCommunicationManager;
using UnitValues;
using Xunit;

namespace EChargeII.Tests.ChargePoint
{
    /// <summary>
    /// A charge point stand-in in the test process: a Modbus slave on 127.0.0.1 (TCP) or on one end
    /// of a socat pty pair (serial), with one register table per unit id, recording every write.
    /// </summary>
    internal sealed class TestDevice : IDisposable
    {
        private readonly ModbusSlave _slave;
        private readonly Process _socat;
        private readonly List<Tuple<byte, ushort, ushort[]>> _writes = new List<Tuple<byte, ushort, ushort[]>>();
        private readonly List<Tuple<byte, ushort, ushort, int>> _mirrors = new List<Tuple<byte, ushort, ushort, int>>();

        private TestDevice(ModbusSlave slave, Process socat, byte[] units)
        {
            _slave = slave;
            _socat = socat;
            foreach (byte unit in units)
            {
                var store = new DataStore();
                store.HoldingRegistersWritten += (address, values) => OnWritten(unit, store, address, values);
                _slave.DataStores[unit] = store;
            }

            new Thread(() =>
            {
                try
                {
                    _slave.Listen();
                }
                catch (Exception)
                {
                    // Disposed while listening.
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Port of a TCP device.
        /// </summary>
        public int Port { get; private set; }

        /// <summary>
        /// The pty end the driver side opens (serial device).
        /// </summary>
        public string MasterPortName { get; private set; }

        public IPConfig IpConfig => new IPConfig { Address = IPAddress.Loopback, Port = Port };

        /// <summary>
        /// Modbus TCP slave on 127.0.0.1; port 0 takes a free one.
        /// </summary>
        public static TestDevice Tcp(int port, params byte[] units)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            return new TestDevice(ModbusTcpSlave.CreateTcp(listener), null, units) { Port = ((IPEndPoint)listener.LocalEndpoint).Port };
        }

        /// <summary>
        /// Modbus RTU or ASCII slave on a new socat pty pair (8N1 at the given baud rate).
        /// </summary>
        public static TestDevice Serial(bool ascii, int baudrate, params byte[] units)
        {
            string name = "/tmp/cp-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={name}A pty,raw,echo=0,link={name}B") { UseShellExecute = false });
            if (!Wait.Until(() => File.Exists(name + "A") && File.Exists(name + "B")))
            {
                socat.Kill();
                throw new InvalidOperationException("socat did not create the pty pair");
            }

            try
            {
                // The slave opens the port named here itself.
                var port = new SerialPort(name + "B", baudrate, Parity.None, 8, StopBits.One);
                var slave = ascii ? ModbusSerialSlave.CreateAscii(port) : ModbusSerialSlave.CreateRtu(port);
                return new TestDevice(slave, socat, units) { MasterPortName = name + "A" };
            }
            catch
            {
                socat.Kill();
                throw;
            }
        }

        /// <summary>
        /// Free TCP port on 127.0.0.1 with nothing listening.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Connects a driver and checks what the families report alike: no error, then status
        /// Charging, 10 A on L1 and the firmware. connected runs right after connecting.
        /// </summary>
        public static void AssertConnectsCharging(IChargePoint cp, IModbusCommunicationManager manager, ErrorRecorder errors, string firmware, Action connected = null)
        {
            ChargePointStatus? status = null;
            CurrentValue currentL1 = null;
            string version = null;
            cp.StatusChanged += (s, e) => status = e.Value;
            cp.ChargingCurrentL1Changed += (s, e) => currentL1 = e.Value;
            cp.FirmwareVersionChanged += (s, e) => version = e.Value.Value;

            cp.InitModbusConnection(manager);
            cp.StartConnecting();

            connected?.Invoke();
            Assert.Equal(ChargePointErrors.NoChargePointError, errors.Last(0));
            Assert.True(Wait.Until(() => status != null && currentL1 != null && version != null));
            Assert.Equal(ChargePointStatus.Charging, status);
            Assert.Equal(10, currentL1.AsAmpere, 6);
            Assert.Equal(firmware, version);
        }

        /// <summary>
        /// Sets holding registers from the address on.
        /// </summary>
        public TestDevice Hr(byte unit, ushort address, params ushort[] values)
        {
            return Set(unit, s => s.HoldingRegisters, address, values);
        }

        public TestDevice Ir(byte unit, ushort address, params ushort[] values)
        {
            return Set(unit, s => s.InputRegisters, address, values);
        }

        public TestDevice Di(byte unit, ushort address, bool value)
        {
            DataStore store = _slave.DataStores[unit];
            lock (store.SyncRoot)
            {
                store.InputDiscretes[address] = value;
            }

            return this;
        }

        /// <summary>
        /// A holding write at from… also lands at to… (a read-back that follows the setpoint).
        /// </summary>
        public TestDevice Mirror(byte unit, ushort from, ushort to, int count)
        {
            lock (_mirrors)
            {
                _mirrors.Add(Tuple.Create(unit, from, to, count));
            }

            return this;
        }

        /// <summary>
        /// All values written to the register (single or first of a block), oldest first.
        /// </summary>
        public List<ushort[]> Writes(byte unit, ushort address)
        {
            lock (_writes)
            {
                return _writes.Where(w => w.Item1 == unit && w.Item2 == address).Select(w => w.Item3).ToList();
            }
        }

        public ushort[] LastWrite(byte unit, ushort address)
        {
            return Writes(unit, address).LastOrDefault();
        }

        public void Dispose()
        {
            _slave.Dispose();
            if (_socat != null)
            {
                _socat.Kill();
                _socat.WaitForExit();
                _socat.Dispose();
                File.Delete(MasterPortName);
                File.Delete(MasterPortName.Substring(0, MasterPortName.Length - 1) + "B");
            }
        }

        private TestDevice Set<T>(byte unit, Func<DataStore, Dictionary<ushort, T>> table, ushort address, T[] values)
        {
            DataStore store = _slave.DataStores[unit];
            lock (store.SyncRoot)
            {
                for (int i = 0; i < values.Length; i++)
                {
                    table(store)[(ushort)(address + i)] = values[i];
                }
            }

            return this;
        }

        private void OnWritten(byte unit, DataStore store, ushort address, ushort[] values)
        {
            lock (_writes)
            {
                _writes.Add(Tuple.Create(unit, address, values));
            }

            lock (_mirrors)
            {
                foreach (var mirror in _mirrors.Where(m => m.Item1 == unit && m.Item2 == address))
                {
                    for (int i = 0; i < Math.Min(mirror.Item4, values.Length); i++)
                    {
                        store.HoldingRegisters[(ushort)(mirror.Item3 + i)] = values[i];
                    }
                }
            }
        }
    }
}
