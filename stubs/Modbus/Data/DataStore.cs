// Small replacement for the NModbus4 library (DataStore, slave side), which can't be had here.
using System;
using System.Collections.Generic;

namespace Modbus.Data
{
    /// <summary>
    /// Register tables of one slave unit, keyed by 0-based Modbus address; an address without an
    /// entry is outside the table. Lock <see cref="SyncRoot"/> to change values while the slave runs.
    /// </summary>
    public class DataStore
    {
        public Dictionary<ushort, ushort> HoldingRegisters { get; } = new Dictionary<ushort, ushort>();

        public Dictionary<ushort, ushort> InputRegisters { get; } = new Dictionary<ushort, ushort>();

        public Dictionary<ushort, bool> InputDiscretes { get; } = new Dictionary<ushort, bool>();

        public object SyncRoot { get; } = new object();

        /// <summary>
        /// Raised under the lock after a master wrote holding registers (start address, values).
        /// </summary>
        public event Action<ushort, ushort[]> HoldingRegistersWritten;

        internal void WriteHoldingRegisters(ushort startAddress, ushort[] values)
        {
            for (int i = 0; i < values.Length; i++)
            {
                this.HoldingRegisters[(ushort)(startAddress + i)] = values[i];
            }

            this.HoldingRegistersWritten?.Invoke(startAddress, values);
        }
    }
}
