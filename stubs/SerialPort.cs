// Stand-in for System.IO.Ports.SerialPort, compiled into both programs in place of Mono's
// (whose SerialPort never raises DataReceived and cannot open a pseudo-terminal).
// Only the members that the two Form1 call. The port name is a terminal device file
// (the device stand-in's pseudo-terminal); a thread of each opening reads it and raises
// DataReceived. BaudRate and BreakState have nothing to act on here and keep their value.
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace System.IO.Ports
{
    public class SerialDataReceivedEventArgs : EventArgs { }
    public class SerialErrorReceivedEventArgs : EventArgs { }

    public delegate void SerialDataReceivedEventHandler(object sender, SerialDataReceivedEventArgs e);
    public delegate void SerialErrorReceivedEventHandler(object sender, SerialErrorReceivedEventArgs e);

    public class SerialPort : Component
    {
        // One opening of the device file, read by its own thread until Close marks it closed
        class Link
        {
            public int Fd;
            public bool Closed;
        }

        const int O_RDWR = 2, O_NOCTTY = 0x100, POLLIN = 1, EINTR = 4, EACCES = 13;

        [StructLayout(LayoutKind.Sequential)]
        struct PollFd { public int fd; public short events; public short revents; }

        [DllImport("libc", SetLastError = true)] static extern int open(string path, int flags);
        [DllImport("libc", SetLastError = true)] static extern int close(int fd);
        [DllImport("libc", SetLastError = true)] static extern IntPtr read(int fd, byte[] buf, IntPtr count);
        [DllImport("libc", SetLastError = true)] static extern IntPtr write(int fd, byte[] buf, IntPtr count);
        [DllImport("libc", SetLastError = true)] static extern int poll([In, Out] PollFd[] fds, uint nfds, int timeout);

        readonly List<byte> received = new List<byte>();
        Link link;

        public event SerialDataReceivedEventHandler DataReceived;
#pragma warning disable 67 // nothing here reports line errors
        public event SerialErrorReceivedEventHandler ErrorReceived;
#pragma warning restore 67

        public SerialPort(IContainer container)
        {
            if (container != null)
                container.Add(this);
            PortName = "COM1";
            BaudRate = 9600;
        }

        public static string[] GetPortNames()
        {
            return Directory.GetFiles("/dev", "tty*")
                .Where(p => p.StartsWith("/dev/ttyS") || p.StartsWith("/dev/ttyUSB") || p.StartsWith("/dev/ttyACM"))
                .OrderBy(p => p).ToArray();
        }

        public string PortName { get; set; }
        public int BaudRate { get; set; }
        public bool BreakState { get; set; }
        public bool IsOpen { get { return link != null; } }

        public void Open()
        {
            if (link != null)
                throw new InvalidOperationException("The port is already open.");
            int fd = open(PortName, O_RDWR | O_NOCTTY);
            if (fd < 0)
            {
                int errno = Marshal.GetLastWin32Error();
                if (errno == EACCES)
                    throw new UnauthorizedAccessException("Access to the port '" + PortName + "' is denied.");
                throw new IOException("The port '" + PortName + "' could not be opened (errno " + errno + ").");
            }
            lock (received)
                received.Clear();
            Link opened = new Link { Fd = fd };
            link = opened;
            new Thread(() => ReadLoop(opened)) { IsBackground = true, Name = "SerialPort " + PortName }.Start();
        }

        // Close only marks the link: its reader closes the file when it next wakes, so a Close
        // from inside DataReceived returns at once and the old reader takes no byte after it.
        public void Close()
        {
            Link closing = link;
            if (closing == null)
                return;
            lock (closing)
                closing.Closed = true;
            link = null;
        }

        protected override void Dispose(bool disposing)
        {
            Close();
            base.Dispose(disposing);
        }

        void ReadLoop(Link reading)
        {
            byte[] chunk = new byte[4096];
            PollFd[] fds = { new PollFd { fd = reading.Fd, events = POLLIN } };
            while (true)
            {
                int ready = poll(fds, 1, 50);
                int n = 0;
                lock (reading)
                {
                    if (reading.Closed)
                        break;
                    if (ready > 0)
                    {
                        n = (int)read(reading.Fd, chunk, (IntPtr)chunk.Length);
                        if (n <= 0)
                            break; // the other end has gone
                        lock (received)
                            received.AddRange(chunk.Take(n));
                    }
                }
                SerialDataReceivedEventHandler handler = DataReceived;
                if (n > 0 && handler != null)
                    handler(this, new SerialDataReceivedEventArgs());
            }
            close(reading.Fd);
        }

        Link OpenLink()
        {
            Link current = link;
            if (current == null)
                throw new InvalidOperationException("The port is closed.");
            return current;
        }

        public int BytesToRead
        {
            get
            {
                OpenLink();
                lock (received)
                    return received.Count;
            }
        }

        public int ReadByte()
        {
            OpenLink();
            lock (received)
            {
                // With nothing buffered, this stub returns -1 at once, unlike the real SerialPort,
                // whose ReadByte waits for a byte until ReadTimeout, which by default never
                // expires.
                if (received.Count == 0)
                    return -1;
                byte b = received[0];
                received.RemoveAt(0);
                return b;
            }
        }

        public string ReadExisting()
        {
            OpenLink();
            lock (received)
            {
                string text = Encoding.ASCII.GetString(received.ToArray());
                received.Clear();
                return text;
            }
        }

        public void DiscardInBuffer()
        {
            OpenLink();
            lock (received)
                received.Clear();
        }

        public void DiscardOutBuffer()
        {
            OpenLink(); // writes go out at once: nothing waits to be sent
        }

        public void Write(string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            Write(bytes, 0, bytes.Length);
        }

        public void Write(char[] buffer, int offset, int count)
        {
            Write(new string(buffer, offset, count));
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            Link current = OpenLink();
            byte[] rest = new byte[count];
            Array.Copy(buffer, offset, rest, 0, count);
            while (rest.Length > 0)
            {
                int n = (int)write(current.Fd, rest, (IntPtr)rest.Length);
                if (n < 0 && Marshal.GetLastWin32Error() == EINTR)
                    continue;
                if (n < 0)
                    throw new IOException("Write to '" + PortName + "' failed (errno " + Marshal.GetLastWin32Error() + ").");
                rest = rest.Skip(n).ToArray();
            }
        }
    }
}
