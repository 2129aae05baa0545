// Stand-in for System.IO.Ports.SerialPort: there is no serial hardware here, and Mono's
// SerialPort cannot open a pseudo-terminal on this kernel (its line-signal call fails with
// ENOTTY) and never raises DataReceived. It holds only what Form1 calls. Open opens the port name
// as a file, the path of a pseudo-terminal such as stubs/device.py makes; a background thread
// reads what arrives, keeps it for BytesToRead, ReadByte and Read, and raises DataReceived after
// each arrival, as the Windows SerialPort does from its own thread. A pseudo-terminal has no
// baud rate, so the one given is not applied.
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace System.IO.Ports
{
    /// <summary>
    /// These arguments carry no EventType, unlike the library's SerialDataReceivedEventArgs, which
    /// reports Chars or Eof.
    /// </summary>
    public class SerialDataReceivedEventArgs : EventArgs { }

    public delegate void SerialDataReceivedEventHandler(object sender, SerialDataReceivedEventArgs e);

    public class SerialPort
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd
        {
            public int fd;
            public short events;
            public short revents;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int open(string path, int flags);
        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr write(int fd, ref byte buffer, IntPtr count);
        [DllImport("libc", SetLastError = true)]
        private static extern int poll(ref PollFd fds, UIntPtr count, int timeout);
        [DllImport("libc")]
        private static extern int close(int fd);

        private const int O_RDWR = 2, O_NOCTTY = 0x100, POLLIN = 1, POLLOUT = 4, EINTR = 4, EAGAIN = 11;

        private readonly string portName;
        private readonly Queue<byte> received = new Queue<byte>();
        // The descriptor is closed under this lock, so the reading thread never reads a closed one.
        private readonly object descriptorLock = new object();
        private int descriptor = -1;

        public SerialPort(string portName, int baudRate)
        {
            this.portName = portName;
        }

        public event SerialDataReceivedEventHandler DataReceived;

        /// <summary>
        /// Any value is accepted here, while the library's setter throws
        /// ArgumentOutOfRangeException for a negative value other than -1.
        /// </summary>
        public int ReadTimeout { get; set; } = -1;

        public int WriteTimeout { get; set; } = -1;

        /// <summary>
        /// This count is given even while the port is closed, whereas the library's BytesToRead
        /// throws InvalidOperationException when the port is not open.
        /// </summary>
        public int BytesToRead
        {
            get { lock (received) return received.Count; }
        }

        /// <summary>
        /// Calling Open on an open port here opens a second descriptor and reader, whereas the
        /// library's Open throws InvalidOperationException.
        /// </summary>
        public void Open()
        {
            int opened = open(portName, O_RDWR | O_NOCTTY);
            if (opened == -1) throw new IOException("The port '" + portName + "' cannot be opened: errno " + Marshal.GetLastWin32Error());
            descriptor = opened;
            new Thread(() => ReadLoop(opened)) { IsBackground = true }.Start();
        }

        public void Close()
        {
            lock (descriptorLock)
            {
                if (descriptor != -1) close(descriptor);
                descriptor = -1;
            }
        }

        private void ReadLoop(int opened)
        {
            byte[] buffer = new byte[4096];
            while (true)
            {
                PollFd wanted = new PollFd { fd = opened, events = POLLIN };
                poll(ref wanted, (UIntPtr)1, 50);
                int count;
                lock (descriptorLock)
                {
                    if (descriptor != opened) return;
                    if ((wanted.revents & POLLIN) == 0) continue;
                    count = (int)read(opened, buffer, (IntPtr)buffer.Length);
                }
                if (count <= 0)
                {
                    int error = Marshal.GetLastWin32Error();
                    if (count == -1 && (error == EINTR || error == EAGAIN)) continue;
                    return;
                }
                lock (received)
                {
                    for (int i = 0; i < count; i++) received.Enqueue(buffer[i]);
                    Monitor.PulseAll(received);
                }
                DataReceived?.Invoke(this, new SerialDataReceivedEventArgs());
            }
        }

        public int ReadByte()
        {
            byte[] one = new byte[1];
            Read(one, 0, 1);
            return one[0];
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            if (descriptor == -1) throw new InvalidOperationException("The port is closed.");
            lock (received)
            {
                DateTime deadline = DateTime.UtcNow.AddMilliseconds(ReadTimeout);
                while (received.Count == 0)
                {
                    int left = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                    if (ReadTimeout != -1 && left <= 0) throw new TimeoutException("The operation has timed out.");
                    Monitor.Wait(received, ReadTimeout == -1 ? -1 : left);
                }
                int taken = 0;
                while (taken < count && received.Count > 0) buffer[offset + taken++] = received.Dequeue();
                return taken;
            }
        }

        public void Write(string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            Write(bytes, 0, bytes.Length);
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                int opened = descriptor;
                if (opened == -1) throw new InvalidOperationException("The port is closed.");
                PollFd wanted = new PollFd { fd = opened, events = POLLOUT };
                if (poll(ref wanted, (UIntPtr)1, WriteTimeout) == 0) throw new TimeoutException("The write timed out.");
                int written = (int)write(opened, ref buffer[offset], (IntPtr)count);
                if (written == -1)
                {
                    int error = Marshal.GetLastWin32Error();
                    if (error == EINTR || error == EAGAIN) continue;
                    throw new IOException("The write to '" + portName + "' failed: errno " + error);
                }
                offset += written;
                count -= written;
            }
        }
    }
}
