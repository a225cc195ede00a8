// Stand-in for System.IO.Ports.SerialPort, built only off Windows: Mono's Open fails on a
// pseudo-terminal and Mono never raises DataReceived. The port is opened as a device file
// (a relative name resolves in the working directory); the line settings are kept but not
// applied, the pseudo-terminal that plays the hub being raw already. A reader thread keeps
// what arrives, and DataReceived is raised on an event thread of its own.
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Mono.Unix;
using Mono.Unix.Native;

namespace System.IO.Ports
{
    public class SerialPort
    {
        readonly List<byte> received = new List<byte>();
        readonly AutoResetEvent dataArrived = new AutoResetEvent(false);
        UnixStream stream;
        Thread reader;

        public string PortName { get; set; }
        public int BaudRate { get; set; } = 9600;
        public Parity Parity { get; set; }
        public StopBits StopBits { get; set; } = StopBits.One;
        public int DataBits { get; set; } = 8;
        public Encoding Encoding { get; set; } = Encoding.ASCII;
        public Handshake Handshake { get; set; }
        public bool RtsEnable { get; set; }
        public bool DtrEnable { get; set; }
        public string NewLine { get; set; } = "\n";

        public event SerialDataReceivedEventHandler DataReceived;

        public bool IsOpen => stream != null;

        public int BytesToRead
        {
            get { lock (received) return received.Count; }
        }

        public void Open()
        {
            if (IsOpen) throw new InvalidOperationException("The port is already open.");
            int fd = Syscall.open(PortName, OpenFlags.O_RDWR | OpenFlags.O_NOCTTY);
            if (fd < 0) throw new IOException("The port '" + PortName + "' does not exist.");
            lock (received) received.Clear();
            var opened = new UnixStream(fd, true);
            stream = opened;
            reader = new Thread(() => Read(opened)) { IsBackground = true, Name = "SerialPort reader" };
            reader.Start();
            new Thread(() => RaiseEvents(opened)) { IsBackground = true, Name = "SerialPort events" }.Start();
        }

        public void Close()
        {
            UnixStream closing = stream;
            if (closing == null) return;
            stream = null;
            reader.Join();
            closing.Close();
            dataArrived.Set();
            lock (received) Monitor.PulseAll(received);
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            UnixStream writing = stream ?? throw new InvalidOperationException("The port is closed.");
            writing.Write(buffer, offset, count);
        }

        public string ReadLine()
        {
            byte[] newLine = Encoding.GetBytes(NewLine);
            lock (received)
            {
                int end;
                // A line already in the buffer is returned even after Close, whereas .NET's
                // ReadLine throws InvalidOperationException on a closed port before reading.
                while ((end = IndexOf(newLine)) < 0)
                {
                    if (!IsOpen) throw new InvalidOperationException("The port is closed.");
                    Monitor.Wait(received);
                }
                string line = Encoding.GetString(received.GetRange(0, end).ToArray());
                received.RemoveRange(0, end + newLine.Length);
                return line;
            }
        }

        /// <summary>
        /// Returns what is buffered even when the port is closed, whereas .NET throws
        /// InvalidOperationException.
        /// </summary>
        public string ReadExisting()
        {
            lock (received)
            {
                string existing = Encoding.GetString(received.ToArray());
                received.Clear();
                return existing;
            }
        }

        int IndexOf(byte[] pattern)
        {
            for (int i = 0; i + pattern.Length <= received.Count; i++)
            {
                int j = 0;
                while (j < pattern.Length && received[i + j] == pattern[j]) j++;
                if (j == pattern.Length) return i;
            }
            return -1;
        }

        // Polls so that Close ends it; it stops quietly when the device goes away.
        void Read(UnixStream opened)
        {
            var fds = new[] { new Pollfd { fd = opened.Handle, events = PollEvents.POLLIN } };
            var chunk = new byte[4096];
            try
            {
                while (stream == opened)
                {
                    if (Syscall.poll(fds, 100) <= 0) continue;
                    if ((fds[0].revents & PollEvents.POLLIN) == 0) break;
                    int count = opened.Read(chunk, 0, chunk.Length);
                    if (count <= 0) break;
                    lock (received)
                    {
                        received.AddRange(new ArraySegment<byte>(chunk, 0, count));
                        Monitor.PulseAll(received);
                    }
                    dataArrived.Set();
                }
            }
            catch
            {
            }
        }

        void RaiseEvents(UnixStream opened)
        {
            while (true)
            {
                dataArrived.WaitOne();
                if (stream != opened) return;
                // The handler gets null event args here, while .NET passes
                // SerialDataReceivedEventArgs.
                if (BytesToRead > 0) DataReceived?.Invoke(this, null);
            }
        }
    }
}
