// Small replacement for the NModbus4 library (Modbus TCP framing), which can't be had here.
using System.IO;
using System.Net.Sockets;

namespace Modbus.IO
{
    /// <summary>
    /// Modbus TCP framing: MBAP header (transaction id, protocol id 0, length) before slave address and PDU.
    /// </summary>
    internal class ModbusIpTransport : ModbusTransport
    {
        private ushort _transactionId;

        internal ModbusIpTransport(TcpClient client)
            : base(client.GetStream(), client)
        {
        }

        internal override void WriteFrame(byte[] frame, bool response)
        {
            if (!response)
            {
                this._transactionId++;
            }

            var message = new byte[6 + frame.Length];
            message[0] = (byte)(this._transactionId >> 8);
            message[1] = (byte)this._transactionId;
            message[4] = (byte)(frame.Length >> 8);
            message[5] = (byte)frame.Length;
            frame.CopyTo(message, 6);
            this.Stream.Write(message, 0, message.Length);
        }

        internal override byte[] ReadFrame(bool response)
        {
            while (true)
            {
                byte[] header = this.ReadBytes(6);
                byte[] frame = this.ReadBytes(header[4] << 8 | header[5]);
                var transactionId = (ushort)(header[0] << 8 | header[1]);
                if (!response)
                {
                    this._transactionId = transactionId;
                }
                else if (transactionId < this._transactionId)
                {
                    // A late reply to an earlier, already retried request.
                    continue;
                }
                else
                {
                    Check(this._transactionId, transactionId, "transaction id in response");
                }

                if (frame.Length < 2)
                {
                    throw new IOException("Frame too short.");
                }

                return frame;
            }
        }
    }
}
