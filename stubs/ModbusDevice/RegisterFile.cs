// Small replacement for a charge point's Modbus register map (device stand-in), which can't be had here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Modbus.Data;

namespace ModbusDevice
{
    /// <summary>
    /// Reads a register file: <c>unit &lt;id&gt;</c>, then <c>hr|ir|di &lt;addr&gt; &lt;v&gt; …</c> (consecutive addresses)
    /// and <c>mirror &lt;from&gt; &lt;to&gt; &lt;count&gt;</c> (a holding write at from… also lands at to…);
    /// numbers decimal or 0x hex, <c>#</c> starts a comment. Every holding write is printed as
    /// <c>WRITE &lt;unit&gt; &lt;addr&gt; &lt;values&gt;</c>.
    /// </summary>
    internal static class RegisterFile
    {
        public static void Load(string path, IDictionary<byte, DataStore> stores)
        {
            DataStore store = null;
            int lineNumber = 0;
            foreach (string line in File.ReadLines(path))
            {
                lineNumber++;
                string[] tokens = line.Split('#')[0].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    if (tokens.Length == 0)
                    {
                        continue;
                    }

                    if (tokens[0] == "unit" && tokens.Length == 2)
                    {
                        store = AddUnit(checked((byte)Number(tokens[1])), stores);
                    }
                    else if (tokens[0] == "mirror" && tokens.Length == 4)
                    {
                        AddMirror(store, Number(tokens[1]), Number(tokens[2]), Number(tokens[3]));
                    }
                    else
                    {
                        SetValues(store, tokens);
                    }
                }
                catch (Exception e)
                {
                    throw new FormatException($"{path}:{lineNumber}: {e.Message}", e);
                }
            }
        }

        /// <summary>
        /// Sets values from <c>hr|ir|di &lt;addr&gt; &lt;v&gt; …</c>.
        /// </summary>
        public static void SetValues(DataStore store, string[] tokens)
        {
            if (store == null || tokens.Length < 3)
            {
                throw new FormatException("expected 'unit <id>' first, then 'hr|ir|di <addr> <v> ...'");
            }

            ushort address = Number(tokens[1]);
            ushort[] values = tokens.Skip(2).Select(Number).ToArray();
            for (int i = 0; i < values.Length; i++)
            {
                var at = (ushort)(address + i);
                switch (tokens[0])
                {
                    case "hr":
                        store.HoldingRegisters[at] = values[i];
                        break;
                    case "ir":
                        store.InputRegisters[at] = values[i];
                        break;
                    case "di":
                        store.InputDiscretes[at] = values[i] != 0;
                        break;
                    default:
                        throw new FormatException($"unknown table '{tokens[0]}'");
                }
            }
        }

        private static DataStore AddUnit(byte unit, IDictionary<byte, DataStore> stores)
        {
            var store = new DataStore();
            store.HoldingRegistersWritten += (address, values) => Console.WriteLine($"WRITE {unit} {address} {string.Join(" ", values)}");
            stores.Add(unit, store);
            return store;
        }

        private static void AddMirror(DataStore store, ushort from, ushort to, ushort count)
        {
            store.HoldingRegistersWritten += (address, values) =>
            {
                for (int i = 0; i < values.Length; i++)
                {
                    int offset = address + i - from;
                    if (offset >= 0 && offset < count)
                    {
                        store.HoldingRegisters[(ushort)(to + offset)] = values[i];
                    }
                }
            };
        }

        internal static ushort Number(string text)
        {
            return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? Convert.ToUInt16(text.Substring(2), 16) : ushort.Parse(text);
        }
    }
}
