// Small replacement for the NModbus4 library (ModbusTransport), which can't be had here.
using System;
using System.IO;
using System.Net.Sockets;

namespace Modbus.IO
{
    /// <summary>
    /// Carries Modbus frames (slave address + PDU) over a stream. The master side sends one request
    /// at a time and resends it up to <see cref="Retries"/> times on a timeout or a bad reply; the
    /// slave side reads requests and writes replies with the same framing.
    /// </summary>
    public abstract class ModbusTransport : IDisposable
    {
        private readonly object _syncLock = new object();

        private readonly IDisposable _connection;

        private bool _disposed;

        internal ModbusTransport(Stream stream, IDisposable connection)
        {
            this.Stream = stream;
            this._connection = connection;
        }

        /// <summary>
        /// Number of times a request is sent again after a timeout or a bad reply.
        /// </summary>
        public int Retries { get; set; } = 3;

        /// <summary>
        /// Read timeout in ms.
        /// </summary>
        public int ReadTimeout
        {
            get { return this.Stream.ReadTimeout; }
            set { this.Stream.ReadTimeout = value; }
        }

        /// <summary>
        /// Write timeout in ms.
        /// </summary>
        public int WriteTimeout
        {
            get { return this.Stream.WriteTimeout; }
            set { this.Stream.WriteTimeout = value; }
        }

        protected Stream Stream { get; }

        public void Dispose()
        {
            // Not under the lock: a request waiting for its reply fails at once instead of holding Dispose up.
            this._disposed = true;
            this.Stream.Dispose();
            this._connection.Dispose();
        }

        internal static void Check(int expected, int received, string what)
        {
            if (expected != received)
            {
                throw new IOException($"Unexpected {what}. Expected {expected}, received {received}.");
            }
        }

        /// <summary>
        /// Sends a request frame and returns the validated reply frame.
        /// </summary>
        internal byte[] UnicastMessage(byte[] request, Action<byte[]> validate)
        {
            int attempt = 1;
            while (true)
            {
                try
                {
                    lock (this._syncLock)
                    {
                        if (this._disposed)
                        {
                            throw new ObjectDisposedException(this.GetType().Name);
                        }

                        this.DiscardInBuffer();
                        this.WriteFrame(request, false);
                        byte[] response = this.ReadFrame(true);
                        if (response.Length >= 3 && response[1] == (request[1] | 0x80))
                        {
                            throw new SlaveException(response[1], response[2]);
                        }

                        Check(request[1], response[1], "function code in response");
                        Check(request[0], response[0], "slave address in response");
                        validate(response);
                        return response;
                    }
                }
                catch (Exception e) when ((e is TimeoutException || e is IOException) && attempt++ <= this.Retries)
                {
                }
            }
        }

        /// <summary>
        /// Writes a frame; a request (response = false) gets a new transaction id where the framing has one.
        /// </summary>
        internal abstract void WriteFrame(byte[] frame, bool response);

        /// <summary>
        /// Reads a reply (response = true) or a request frame.
        /// </summary>
        internal abstract byte[] ReadFrame(bool response);

        internal virtual void DiscardInBuffer()
        {
        }

        /// <summary>
        /// Reads exactly count bytes; a read timeout becomes a TimeoutException.
        /// </summary>
        protected byte[] ReadBytes(int count)
        {
            var buffer = new byte[count];
            int offset = 0;
            while (offset < count)
            {
                int read;
                try
                {
                    read = this.Stream.Read(buffer, offset, count - offset);
                }
                catch (IOException e) when (e.InnerException is SocketException s &&
                                            (s.SocketErrorCode == SocketError.TimedOut || s.SocketErrorCode == SocketError.WouldBlock))
                {
                    throw new TimeoutException(e.Message, e);
                }

                if (read == 0)
                {
                    throw new IOException("Read resulted in 0 bytes returned.");
                }

                offset += read;
            }

            return buffer;
        }
    }
}
