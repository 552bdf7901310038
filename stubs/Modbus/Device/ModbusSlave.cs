// Small replacement for the NModbus4 library (ModbusSlave), which can't be had here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Modbus.Data;
using Modbus.IO;

namespace Modbus.Device
{
    /// <summary>
    /// Modbus slave serving one <see cref="DataStore"/> per unit id with function codes 02, 03, 04,
    /// 06 and 16. Requests to other units get no answer; a read outside the table gets exception 02,
    /// another function code exception 01.
    /// </summary>
    public abstract class ModbusSlave : IDisposable
    {
        public IDictionary<byte, DataStore> DataStores { get; } = new Dictionary<byte, DataStore>();

        /// <summary>
        /// Serves requests until disposed.
        /// </summary>
        public abstract void Listen();

        public abstract void Dispose();

        /// <summary>
        /// Reads one request and answers it.
        /// </summary>
        internal void HandleRequest(ModbusTransport transport)
        {
            byte[] request = transport.ReadFrame(false);
            byte[] response = this.Answer(request);
            if (response != null)
            {
                transport.WriteFrame(response, true);
            }
        }

        private byte[] Answer(byte[] request)
        {
            DataStore store;
            if (!this.DataStores.TryGetValue(request[0], out store))
            {
                return null;
            }

            byte functionCode = request[1];
            ushort address = ModbusMaster.Word(request, 2);
            ushort count = ModbusMaster.Word(request, 4);
            IEnumerable<ushort> addresses = Enumerable.Range(address, count).Select(a => (ushort)a);
            lock (store.SyncRoot)
            {
                switch (functionCode)
                {
                    case 2:
                        if (!addresses.All(store.InputDiscretes.ContainsKey))
                        {
                            return ExceptionReply(request, 2);
                        }

                        var bytes = new byte[(count + 7) / 8];
                        new BitArray(addresses.Select(a => store.InputDiscretes[a]).ToArray()).CopyTo(bytes, 0);
                        return Reply(request, bytes);
                    case 3:
                    case 4:
                        Dictionary<ushort, ushort> table = functionCode == 3 ? store.HoldingRegisters : store.InputRegisters;
                        if (!addresses.All(table.ContainsKey))
                        {
                            return ExceptionReply(request, 2);
                        }

                        return Reply(request, addresses.SelectMany(a => new[] { (byte)(table[a] >> 8), (byte)table[a] }).ToArray());
                    case 6:
                        store.WriteHoldingRegisters(address, new[] { count });
                        return request;
                    case 16:
                        store.WriteHoldingRegisters(address, Enumerable.Range(0, count).Select(i => ModbusMaster.Word(request, 7 + 2 * i)).ToArray());
                        return request.Take(6).ToArray();
                    // Coil codes 01, 05 and 15 end up here and get exception 01, although
                    // NModbus4's slave serves them.
                    default:
                        return ExceptionReply(request, 1);
                }
            }
        }

        private static byte[] Reply(byte[] request, byte[] data)
        {
            return new[] { request[0], request[1], (byte)data.Length }.Concat(data).ToArray();
        }

        private static byte[] ExceptionReply(byte[] request, byte exceptionCode)
        {
            return new[] { request[0], (byte)(request[1] | 0x80), exceptionCode };
        }
    }
}
