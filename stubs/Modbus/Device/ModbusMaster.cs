// Small replacement for the NModbus4 library (ModbusMaster), which can't be had here.
using System.Collections;
using System.Linq;
using Modbus.IO;

namespace Modbus.Device
{
    /// <summary>
    /// Builds the requests of function codes 02, 03, 04, 06 and 16 and checks their replies.
    /// </summary>
    public abstract class ModbusMaster : IModbusMaster
    {
        internal ModbusMaster(ModbusTransport transport)
        {
            this.Transport = transport;
        }

        public ModbusTransport Transport { get; }

        /// <summary>
        /// NModbus4 throws ArgumentException when numberOfPoints lies outside 1 to 125 (1 to 2000
        /// for ReadInputs, and 1 to 123 values for WriteMultipleRegisters). This stub checks no
        /// count and sends whatever it is given, including 0.
        /// </summary>
        public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            return this.ReadRegisters(3, slaveAddress, startAddress, numberOfPoints);
        }

        public ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            return this.ReadRegisters(4, slaveAddress, startAddress, numberOfPoints);
        }

        public bool[] ReadInputs(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            byte[] response = this.Read(2, slaveAddress, startAddress, numberOfPoints, (numberOfPoints + 7) / 8);
            return new BitArray(response.Skip(3).ToArray()).Cast<bool>().Take(numberOfPoints).ToArray();
        }

        public void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value)
        {
            this.Transport.UnicastMessage(
                Frame(slaveAddress, 6, registerAddress, value),
                response =>
                {
                    ModbusTransport.Check(6, response.Length, "response length");
                    ModbusTransport.Check(registerAddress, Word(response, 2), "start address in response");
                    ModbusTransport.Check(value, Word(response, 4), "data in response");
                });
        }

        public void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data)
        {
            byte[] values = data.SelectMany(v => new[] { (byte)(v >> 8), (byte)v }).ToArray();
            byte[] request = Frame(slaveAddress, 16, startAddress, (ushort)data.Length)
                .Concat(new[] { (byte)values.Length }).Concat(values).ToArray();
            this.Transport.UnicastMessage(
                request,
                response =>
                {
                    ModbusTransport.Check(6, response.Length, "response length");
                    ModbusTransport.Check(startAddress, Word(response, 2), "start address in response");
                    ModbusTransport.Check(data.Length, Word(response, 4), "number of points in response");
                });
        }

        public void Dispose()
        {
            this.Transport.Dispose();
        }

        internal static byte[] Frame(byte slaveAddress, byte functionCode, ushort word1, ushort word2)
        {
            return new[] { slaveAddress, functionCode, (byte)(word1 >> 8), (byte)word1, (byte)(word2 >> 8), (byte)word2 };
        }

        internal static ushort Word(byte[] frame, int index)
        {
            return (ushort)(frame[index] << 8 | frame[index + 1]);
        }

        private ushort[] ReadRegisters(byte functionCode, byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            byte[] response = this.Read(functionCode, slaveAddress, startAddress, numberOfPoints, numberOfPoints * 2);
            return Enumerable.Range(0, numberOfPoints).Select(i => Word(response, 3 + 2 * i)).ToArray();
        }

        private byte[] Read(byte functionCode, byte slaveAddress, ushort startAddress, ushort numberOfPoints, int byteCount)
        {
            return this.Transport.UnicastMessage(
                Frame(slaveAddress, functionCode, startAddress, numberOfPoints),
                response =>
                {
                    ModbusTransport.Check(byteCount, response.Length > 2 ? response[2] : -1, "byte count");
                    ModbusTransport.Check(3 + byteCount, response.Length, "response length");
                });
        }
    }
}
