// Small replacement for the NModbus4 library (serial port access), which can't be had here.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Modbus.IO
{
    /// <summary>
    /// A serial port (8N1, raw) opened through libc, with read and write timeouts. Mono's SerialPort
    /// can't open a pseudo terminal such as one end of a socat pty pair (it sets DTR through an
    /// ioctl that a pty refuses), so the serial transports open the port themselves.
    /// </summary>
    internal class SerialStream : Stream
    {
        private const int OpenReadWriteNoControllingTerminal = 0x2 | 0x100;

        private const short PollIn = 1;

        private const int FlushInput = 0;

        private const int Interrupted = 4;

        private const uint TwoStopBits = 0x40, EnableReceiver = 0x80, IgnoreModemLines = 0x800;

        private int _fd;

        public SerialStream(string portName, int baudRate)
        {
            this._fd = Call(() => open(portName, OpenReadWriteNoControllingTerminal));
            var termios = new byte[256];
            try
            {
                Call(() => tcgetattr(this._fd, termios));
                cfmakeraw(termios);
                uint cflag = BitConverter.ToUInt32(termios, 8) & ~TwoStopBits | EnableReceiver | IgnoreModemLines;
                BitConverter.GetBytes(cflag).CopyTo(termios, 8);
                Call(() => cfsetspeed(termios, (uint)baudRate));
                Call(() => tcsetattr(this._fd, 0, termios));
            }
            catch
            {
                close(this._fd);
                throw;
            }
        }

        public override bool CanRead => true;

        public override bool CanSeek => false;

        public override bool CanWrite => true;

        public override bool CanTimeout => true;

        public override int ReadTimeout { get; set; } = -1;

        /// <summary>
        /// Kept for the transport; writes of a few bytes don't wait here.
        /// </summary>
        public override int WriteTimeout { get; set; } = -1;

        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public void DiscardInBuffer()
        {
            int fd = this.CheckOpen();
            Call(() => tcflush(fd, FlushInput));
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            var pollFd = new PollFd { Fd = this.CheckOpen(), Events = PollIn };
            if (Call(() => poll(ref pollFd, 1, this.ReadTimeout)) == 0)
            {
                throw new TimeoutException("The operation has timed out.");
            }

            var data = new byte[count];
            int received = Call(() => (int)read(pollFd.Fd, data, (IntPtr)count));
            Array.Copy(data, 0, buffer, offset, received);
            return received;
        }

        /// <summary>
        /// WriteTimeout plays no part in this loop, which blocks in write until every byte is
        /// taken. SerialPort, in contrast, throws TimeoutException once its WriteTimeout has
        /// passed.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                var data = new byte[count];
                Array.Copy(buffer, offset, data, 0, count);
                int fd = this.CheckOpen(), length = count;
                int written = Call(() => (int)write(fd, data, (IntPtr)length));
                offset += written;
                count -= written;
            }
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (this._fd >= 0)
            {
                close(this._fd);
                this._fd = -1;
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Runs a libc call, again when a signal interrupted it (Mono's GC uses signals); throws IOException on failure.
        /// </summary>
        private static int Call(Func<int> call)
        {
            while (true)
            {
                int result = call();
                if (result >= 0)
                {
                    return result;
                }

                int errno = Marshal.GetLastWin32Error();
                if (errno != Interrupted)
                {
                    throw new IOException(Marshal.PtrToStringAnsi(strerror(errno)));
                }
            }
        }

        private int CheckOpen()
        {
            if (this._fd < 0)
            {
                throw new ObjectDisposedException(nameof(SerialStream));
            }

            return this._fd;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int open(string path, int flags);

        [DllImport("libc", SetLastError = true)]
        private static extern int close(int fd);

        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr read(int fd, byte[] buffer, IntPtr count);

        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr write(int fd, byte[] buffer, IntPtr count);

        [DllImport("libc", SetLastError = true)]
        private static extern int poll(ref PollFd fds, uint count, int timeout);

        [DllImport("libc", SetLastError = true)]
        private static extern int tcgetattr(int fd, byte[] termios);

        [DllImport("libc", SetLastError = true)]
        private static extern void cfmakeraw(byte[] termios);

        [DllImport("libc", SetLastError = true)]
        private static extern int cfsetspeed(byte[] termios, uint speed);

        [DllImport("libc", SetLastError = true)]
        private static extern int tcsetattr(int fd, int when, byte[] termios);

        [DllImport("libc", SetLastError = true)]
        private static extern int tcflush(int fd, int queue);

        [DllImport("libc")]
        private static extern IntPtr strerror(int errno);

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd
        {
            public int Fd;

            public short Events;

            public short Revents;
        }
    }
}
