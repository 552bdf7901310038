// Small replacement for a charge point with a Modbus interface (device stand-in), which can't be had here.
using System;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Modbus.Data;
using Modbus.Device;

namespace ModbusDevice
{
    /// <summary>
    /// Plain Modbus slave: <c>ModbusDevice.exe &lt;register-file&gt; tcp [&lt;host&gt;:]&lt;port&gt;</c> or
    /// <c>… rtu|ascii &lt;serial-port&gt; &lt;baud&gt;</c>. Reads <c>set &lt;unit&gt; hr|ir|di &lt;addr&gt; &lt;v&gt; …</c>
    /// lines from stdin while it runs.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            bool tcp = args.Length == 3 && args[1] == "tcp";
            bool serial = args.Length == 4 && (args[1] == "rtu" || args[1] == "ascii");
            if (!tcp && !serial)
            {
                Console.Error.WriteLine("usage: ModbusDevice.exe <register-file> tcp [<host>:]<port>");
                Console.Error.WriteLine("       ModbusDevice.exe <register-file> rtu|ascii <serial-port> <baud>");
                return 2;
            }

            try
            {
                ModbusSlave slave = tcp ? CreateTcp(args[2]) : CreateSerial(args[1], args[2], int.Parse(args[3]));
                RegisterFile.Load(args[0], slave.DataStores);
                var listening = new Thread(() => Listen(slave));
                listening.Start();
                Console.Error.WriteLine($"ModbusDevice: {args[0]} on {string.Join(" ", args.Skip(1))}, units {string.Join(", ", slave.DataStores.Keys)}");

                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    Set(line, slave);
                }

                listening.Join();
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"ModbusDevice: {e.Message}");
                return 1;
            }
        }

        private static void Listen(ModbusSlave slave)
        {
            try
            {
                slave.Listen();
            }
            catch (Exception e)
            {
                // E.g. the other end of the pty pair is gone.
                Console.Error.WriteLine($"ModbusDevice: {e.Message}");
                Environment.Exit(1);
            }
        }

        private static ModbusSlave CreateTcp(string endpoint)
        {
            int colon = endpoint.LastIndexOf(':');
            IPAddress host = colon < 0 ? IPAddress.Loopback : IPAddress.Parse(endpoint.Substring(0, colon));
            var listener = new TcpListener(host, int.Parse(endpoint.Substring(colon + 1)));
            listener.Start();
            return ModbusTcpSlave.CreateTcp(listener);
        }

        private static ModbusSlave CreateSerial(string framing, string portName, int baudRate)
        {
            var serialPort = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One);
            return framing == "rtu" ? (ModbusSlave)ModbusSerialSlave.CreateRtu(serialPort) : ModbusSerialSlave.CreateAscii(serialPort);
        }

        private static void Set(string line, ModbusSlave slave)
        {
            string[] tokens = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length == 0)
            {
                return;
            }

            DataStore store;
            try
            {
                if (tokens[0] != "set" || tokens.Length < 5 || !slave.DataStores.TryGetValue(checked((byte)RegisterFile.Number(tokens[1])), out store))
                {
                    throw new FormatException("expected 'set <unit> hr|ir|di <addr> <v> ...' with a unit of the register file");
                }

                lock (store.SyncRoot)
                {
                    RegisterFile.SetValues(store, tokens.Skip(2).ToArray());
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"ModbusDevice: {e.Message}");
            }
        }
    }
}
