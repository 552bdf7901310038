using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using EChargeIIApp;
using IIscAppLoaderInterfaces;
using Modbus.Data;
using Modbus.Device;
using Xunit;

namespace EChargeII.Tests.App
{
    /// <summary>
    /// Runs the app as the host does (new IscApp, Init with this connector, Run, OnValueReceived,
    /// Exit) against Keba charge points served over Modbus TCP on 127.0.0.x; records what the app
    /// writes.
    /// </summary>
    internal sealed class AppRun : IIscAppConnector, IDisposable
    {
        /// <summary>
        /// ETS number parameters; missing ones read 0.
        /// </summary>
        public readonly Dictionary<uint, int> Params = new Dictionary<uint, int>();

        public readonly Dictionary<uint, IPAddress> Ips = new Dictionary<uint, IPAddress>();

        /// <summary>
        /// Linked COs; a value answers the app's read request.
        /// </summary>
        public readonly Dictionary<uint, object> Linked = new Dictionary<uint, object>();

        public readonly List<uint> Reads = new List<uint>();

        public readonly List<int> Leds = new List<int>();

        private readonly List<KeyValuePair<uint, object>> _writes = new List<KeyValuePair<uint, object>>();
        private readonly List<ModbusTcpSlave> _slaves = new List<ModbusTcpSlave>();
        private readonly List<ushort[]> _deviceWrites = new List<ushort[]>();
        private uint _reqCounter;

        public IscApp App { get; private set; }

        /// <summary>
        /// One Keba slot (6-16 A, Modbus id 1) per device; the devices are started with StartDevice.
        /// </summary>
        public AppRun(int slots = 1, int p1 = 0)
        {
            Params[1] = p1;
            Params[2] = slots;
            for (uint k = 0; k < slots; k++)
            {
                Params[27 + 30 * k] = 4;
                Params[28 + 30 * k] = 1;
                Params[38 + 30 * k] = 1;
                Params[39 + 30 * k] = 6;
                Params[40 + 30 * k] = 16;
                Ips[1 + k] = IPAddress.Parse($"127.0.0.{k + 1}");
                Params[31 + 30 * k] = FreePort(Ips[1 + k]);
            }
        }

        /// <summary>
        /// A Keba device for slot k (0-based): charging, car plugged in, 10 A per phase, setpoint
        /// read-back 10 A until a setpoint is written; identify registers only when identifiable.
        /// </summary>
        public DataStore StartDevice(uint k = 0, bool identifiable = true)
        {
            var store = new DataStore();
            for (ushort a = 1000; a < 1104; a++)
            {
                store.HoldingRegisters[a] = 0;
            }
            for (ushort a = 1500; a < 1504; a++)
            {
                store.HoldingRegisters[a] = 0;
            }
            SetU32(store, 1018, 0x01020300);
            SetU32(store, 1000, 3);
            SetU32(store, 1004, 7);
            SetU32(store, 1008, 10000);
            SetU32(store, 1010, 10000);
            SetU32(store, 1012, 10000);
            SetU32(store, 1014, 12345);
            SetU32(store, 1100, 10000);
            if (!identifiable)
            {
                store.HoldingRegisters.Remove(1013);
                store.HoldingRegisters.Remove(1018);
            }
            store.HoldingRegistersWritten += (address, values) =>
            {
                if (address == 5004)
                {
                    // The station's setpoint read-back follows the setpoint written.
                    store.HoldingRegisters[1101] = values[0];
                }
                lock (_deviceWrites)
                {
                    _deviceWrites.Add(new[] { (ushort)k, address }.Concat(values).ToArray());
                    Monitor.PulseAll(_deviceWrites);
                }
            };

            var listener = new TcpListener(Ips[1 + k], Params[31 + 30 * k]);
            var slave = ModbusTcpSlave.CreateTcp(listener);
            slave.DataStores[1] = store;
            listener.Start();
            new Thread(slave.Listen) { IsBackground = true }.Start();
            _slaves.Add(slave);
            return store;
        }

        public static void SetU32(DataStore store, ushort address, uint value)
        {
            lock (store.SyncRoot)
            {
                store.HoldingRegisters[address] = (ushort)(value >> 16);
                store.HoldingRegisters[(ushort)(address + 1)] = (ushort)value;
            }
        }

        public void Link(params uint[] cos)
        {
            foreach (var co in cos)
            {
                Linked[co] = null;
            }
        }

        public void Start()
        {
            App = new IscApp();
            App.Init(this);
            App.Run();
        }

        /// <summary>
        /// Links the COs, starts the device of slot 0 and then the app.
        /// </summary>
        public void StartWithDevice(params uint[] cos)
        {
            Link(cos);
            StartDevice();
            Start();
        }

        public void Send(uint co, object value)
        {
            App.OnValueReceived(co, value, ++_reqCounter);
        }

        /// <summary>
        /// The values written to the CO so far.
        /// </summary>
        public List<object> Written(uint co)
        {
            lock (_writes)
            {
                return _writes.Where(w => w.Key == co).Select(w => w.Value).ToList();
            }
        }

        /// <summary>
        /// Waits until the app wrote the value to the CO (after the first skip writes to it).
        /// </summary>
        public void WaitWrite(uint co, object value, int skip = 0, int timeoutMs = 8000)
        {
            Assert.True(WaitUntil(_writes, () => Written(co).Skip(skip).Contains(value), timeoutMs),
                        $"CO {co}: {value} not written; written: {string.Join(", ", Written(co))}");
        }

        /// <summary>
        /// Waits until the device of slot k got the values written from the address.
        /// </summary>
        public void WaitDeviceWrite(ushort address, ushort value, uint k = 0, int timeoutMs = 8000)
        {
            Assert.True(WaitUntil(_deviceWrites, () => DeviceWrites(address, k).Contains(value), timeoutMs),
                        $"register {address}: {value} not written; written: {string.Join(", ", DeviceWrites(address, k))}");
        }

        public List<ushort> DeviceWrites(ushort address, uint k = 0)
        {
            lock (_deviceWrites)
            {
                return _deviceWrites.Where(w => w[0] == k && w[1] == address).Select(w => w[2]).ToList();
            }
        }

        public void WaitLed(int code)
        {
            Assert.True(WaitUntil(_writes, () => Leds.Contains(code), 8000), $"LED {code} not set; set: {string.Join(", ", Leds)}");
        }

        public void Dispose()
        {
            App?.Exit();
            _slaves.ForEach(s => s.Dispose());
        }

        void IIscAppConnector.WriteValue(uint coId, object value)
        {
            lock (_writes)
            {
                _writes.Add(new KeyValuePair<uint, object>(coId, value));
                Monitor.PulseAll(_writes);
            }
        }

        bool IIscAppConnector.IsCoActive(uint coId)
        {
            return Linked.ContainsKey(coId);
        }

        void IIscAppConnector.SetRunLedCode(int code)
        {
            lock (_writes)
            {
                Leds.Add(code);
                Monitor.PulseAll(_writes);
            }
        }

        int IIscAppConnector.ReadNumberParameter(uint number)
        {
            int value;
            return Params.TryGetValue(number, out value) ? value : 0;
        }

        IPAddress IIscAppConnector.ReadIpParameter(uint number)
        {
            IPAddress value;
            return Ips.TryGetValue(number, out value) ? value : IPAddress.Any;
        }

        void IIscAppConnector.RequestValueRead(uint coId)
        {
            Reads.Add(coId);
            if (Linked[coId] != null)
            {
                Send(coId, Linked[coId]);
            }
        }

        private static bool WaitUntil(object syncRoot, Func<bool> condition, int timeoutMs)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            lock (syncRoot)
            {
                while (!condition())
                {
                    var left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                    {
                        return false;
                    }
                    Monitor.Wait(syncRoot, left);
                }
            }
            return true;
        }

        private static int FreePort(IPAddress address)
        {
            var listener = new TcpListener(address, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
