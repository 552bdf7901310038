// Small replacement for the NModbus4 library (Modbus ASCII framing), which can't be had here.
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;

namespace Modbus.IO
{
    /// <summary>
    /// Modbus ASCII framing: ':', slave address, PDU and LRC as hex digits, CR LF.
    /// </summary>
    internal class ModbusAsciiTransport : ModbusTransport
    {
        /// <summary>
        /// Only the port name and baud rate are taken from serialPort, and the port is opened here.
        /// NModbus4 instead works on the SerialPort itself, which the caller has opened, and uses
        /// that port's parity, stop bits and timeouts.
        /// </summary>
        internal ModbusAsciiTransport(SerialPort serialPort)
            : base(new SerialStream(serialPort.PortName, serialPort.BaudRate), serialPort)
        {
        }

        internal override void WriteFrame(byte[] frame, bool response)
        {
            string text = ":" + string.Concat(frame.Concat(new[] { Lrc(frame) }).Select(b => b.ToString("X2"))) + "\r\n";
            byte[] message = Encoding.ASCII.GetBytes(text);
            this.Stream.Write(message, 0, message.Length);
        }

        internal override byte[] ReadFrame(bool response)
        {
            while (this.ReadBytes(1)[0] != ':')
            {
            }

            var text = new StringBuilder();
            for (char c = (char)this.ReadBytes(1)[0]; c != '\n'; c = (char)this.ReadBytes(1)[0])
            {
                text.Append(c);
            }

            string hex = text.ToString().TrimEnd('\r');
            if (hex.Length < 6 || hex.Length % 2 != 0 || !hex.All(Uri.IsHexDigit))
            {
                throw new IOException($"Invalid ASCII frame ':{hex}'.");
            }

            byte[] bytes = Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray();
            byte[] frame = bytes.Take(bytes.Length - 1).ToArray();
            Check(Lrc(frame), bytes[bytes.Length - 1], "LRC");
            return frame;
        }

        internal override void DiscardInBuffer()
        {
            ((SerialStream)this.Stream).DiscardInBuffer();
        }

        private static byte Lrc(byte[] frame)
        {
            return (byte)-frame.Sum(b => b);
        }
    }
}
