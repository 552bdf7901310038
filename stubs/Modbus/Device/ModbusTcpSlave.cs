// Small replacement for the NModbus4 library (ModbusTcpSlave), which can't be had here.
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using Modbus.IO;

namespace Modbus.Device
{
    /// <summary>
    /// Modbus TCP slave: accepts connections on a TcpListener, each served on its own thread.
    /// </summary>
    public class ModbusTcpSlave : ModbusSlave
    {
        private readonly TcpListener _listener;

        private readonly List<TcpClient> _clients = new List<TcpClient>();

        private bool _disposed;

        private ModbusTcpSlave(TcpListener listener)
        {
            this._listener = listener;
        }

        public static ModbusTcpSlave CreateTcp(TcpListener tcpListener)
        {
            return new ModbusTcpSlave(tcpListener);
        }

        public override void Listen()
        {
            this._listener.Start();
            while (!this._disposed)
            {
                TcpClient client;
                try
                {
                    client = this._listener.AcceptTcpClient();
                }
                catch (Exception) when (this._disposed)
                {
                    return;
                }

                lock (this._clients)
                {
                    this._clients.Add(client);
                }

                new Thread(() => this.Serve(client)) { IsBackground = true }.Start();
            }
        }

        public override void Dispose()
        {
            this._disposed = true;
            this._listener.Stop();
            lock (this._clients)
            {
                this._clients.ForEach(c => c.Close());
            }
        }

        private void Serve(TcpClient client)
        {
            using (var transport = new ModbusIpTransport(client))
            {
                try
                {
                    while (true)
                    {
                        this.HandleRequest(transport);
                    }
                }
                catch (Exception)
                {
                    // The master closed the connection (or sent garbage): drop it.
                }
            }

            lock (this._clients)
            {
                this._clients.Remove(client);
            }
        }
    }
}
