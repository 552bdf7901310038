// Small replacement for the NModbus4 library (Modbus RTU framing), which can't be had here.
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;

namespace Modbus.IO
{
    /// <summary>
    /// Modbus RTU framing: slave address, PDU, CRC16 (low byte first). The frame length follows from
    /// the function code (02, 03, 04, 06, 16 and exception replies).
    /// </summary>
    internal class ModbusRtuTransport : ModbusTransport
    {
        /// <summary>
        /// As in the ASCII transport, only PortName and BaudRate are read from serialPort and the
        /// port is opened here. NModbus4 instead uses the given SerialPort, already opened by the
        /// caller, with all its settings.
        /// </summary>
        internal ModbusRtuTransport(SerialPort serialPort)
            : base(new SerialStream(serialPort.PortName, serialPort.BaudRate), serialPort)
        {
        }

        internal override void WriteFrame(byte[] frame, bool response)
        {
            ushort crc = Crc16(frame);
            var message = new byte[frame.Length + 2];
            frame.CopyTo(message, 0);
            message[frame.Length] = (byte)crc;
            message[frame.Length + 1] = (byte)(crc >> 8);
            this.Stream.Write(message, 0, message.Length);
        }

        internal override byte[] ReadFrame(bool response)
        {
            var frame = new List<byte>(this.ReadBytes(2));
            byte functionCode = frame[1];
            if (response && (functionCode & 0x80) != 0)
            {
                frame.AddRange(this.ReadBytes(1));
            }
            else if (response && functionCode <= 4)
            {
                frame.AddRange(this.ReadBytes(1));
                frame.AddRange(this.ReadBytes(frame[2]));
            }
            else if (!response && (functionCode == 15 || functionCode == 16))
            {
                frame.AddRange(this.ReadBytes(5));
                frame.AddRange(this.ReadBytes(frame[6]));
            }
            else if (functionCode <= 6 || functionCode == 15 || functionCode == 16)
            {
                frame.AddRange(this.ReadBytes(4));
            }
            else
            {
                // Function code 23 (read/write multiple registers) ends here as an IOException,
                // unlike NModbus4, whose RTU framing handles that code.
                throw new IOException($"Function code {functionCode} not supported.");
            }

            byte[] crc = this.ReadBytes(2);
            Check(Crc16(frame), crc[0] | crc[1] << 8, "CRC");
            return frame.ToArray();
        }

        internal override void DiscardInBuffer()
        {
            ((SerialStream)this.Stream).DiscardInBuffer();
        }

        private static ushort Crc16(IEnumerable<byte> frame)
        {
            ushort crc = 0xFFFF;
            foreach (byte b in frame)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++)
                {
                    crc = (crc & 1) != 0 ? (ushort)(crc >> 1 ^ 0xA001) : (ushort)(crc >> 1);
                }
            }

            return crc;
        }
    }
}
