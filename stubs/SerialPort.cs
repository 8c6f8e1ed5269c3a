// Stand-in for the NETMF System.IO.Ports serial port: only the members that src/ calls. Each port
// name is wired to its far end (Host.Board): what the program writes goes to that end at once, and
// what the end sends waits in the port's input buffer, which raises DataReceived on a thread of
// the port's own, again while bytes remain after a handler returns.
using System;
using System.Collections.Generic;
using System.Threading;

namespace System.IO.Ports
{
    /// <summary>
    /// Imitates the NETMF serial port. Each write goes straight to the far end that Host.Board
    /// wires to the port's name. Bytes from that end wait in a queue for Read, and a background
    /// thread raises DataReceived while bytes remain.
    /// </summary>
    public enum Parity
    {
        None = 0,
        Odd,
        Even,
        Mark,
        Space
    }

    public enum StopBits
    {
        None = 0,
        One,
        Two,
        OnePointFive
    }

    public class SerialDataReceivedEventArgs : EventArgs
    {
    }

    public class SerialErrorReceivedEventArgs : EventArgs
    {
    }

    public delegate void SerialDataReceivedEventHandler(object sender, SerialDataReceivedEventArgs e);
    public delegate void SerialErrorReceivedEventHandler(object sender, SerialErrorReceivedEventArgs e);

    public class SerialPort
    {
        static readonly Dictionary<string, SerialPort> ports = new Dictionary<string, SerialPort>();

        public readonly string PortName;
        public readonly int BaudRate;
        public int ReadTimeout = Timeout.Infinite;
        public int WriteTimeout = Timeout.Infinite;

        public event SerialDataReceivedEventHandler DataReceived;
        public event SerialErrorReceivedEventHandler ErrorReceived;

        readonly Queue<byte> input = new Queue<byte>();
        readonly object inputLock = new object();
        Thread eventThread;
        bool isOpen;

        /// <summary>
        /// This stub ignores parity, data bits and stop bits, unlike a real port, which sets its
        /// line framing from them.
        /// </summary>
        public SerialPort(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits)
        {
            PortName = portName;
            BaudRate = baudRate;
            lock (ports)
            {
                ports[portName] = this;
            }
        }

        public bool IsOpen
        {
            get { return isOpen; }
        }

        public void Open()
        {
            isOpen = true;
            if (eventThread == null)
            {
                eventThread = new Thread(RaiseDataReceived);
                eventThread.IsBackground = true;
                eventThread.Name = PortName;
                eventThread.Start();
            }
            Host.Board.FarEndOf(PortName);
        }

        public void Close()
        {
            isOpen = false;
        }

        public int BytesToRead
        {
            get
            {
                lock (inputLock)
                {
                    return input.Count;
                }
            }
        }

        /// <summary>
        /// Waits up to ReadTimeout for a first byte, then returns what is there, up to count.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            if (offset + count > buffer.Length)
                throw new ArgumentException("count");
            lock (inputLock)
            {
                if (input.Count == 0 && count > 0)
                {
                    if (ReadTimeout == Timeout.Infinite)
                        while (input.Count == 0)
                            Monitor.Wait(inputLock);
                    else
                        Monitor.Wait(inputLock, ReadTimeout);
                }
                int n = 0;
                while (n < count && input.Count > 0)
                    buffer[offset + n++] = input.Dequeue();
                return n;
            }
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            if (!isOpen)
                throw new InvalidOperationException(PortName + " is not open");
            byte[] data = new byte[count];
            Array.Copy(buffer, offset, data, 0, count);
            Host.IFarEnd end = Host.Board.FarEndOf(PortName);
            if (end != null)
                end.FromProgram(data);
        }

        public void DiscardInBuffer()
        {
            lock (inputLock)
            {
                input.Clear();
            }
        }

        /// <summary>
        /// This stub has an empty body because Write hands bytes to the far end at once. A real
        /// port drops bytes still waiting to be sent.
        /// </summary>
        public void DiscardOutBuffer()
        {
        }

        public void Flush()
        {
        }

        /// <summary>Bytes from the far end; lost while the port is closed.</summary>
        internal void Receive(byte[] data)
        {
            if (!isOpen)
                return;
            lock (inputLock)
            {
                foreach (byte b in data)
                    input.Enqueue(b);
                Monitor.PulseAll(inputLock);
            }
        }

        /// <summary>The port of that name that the program made, or null.</summary>
        internal static SerialPort Named(string portName)
        {
            lock (ports)
            {
                SerialPort port;
                return ports.TryGetValue(portName, out port) ? port : null;
            }
        }

        void RaiseDataReceived()
        {
            while (true)
            {
                lock (inputLock)
                {
                    while (input.Count == 0)
                        Monitor.Wait(inputLock);
                }
                SerialDataReceivedEventHandler handlers = DataReceived;
                if (handlers == null)
                {
                    Thread.Sleep(20);
                    continue;
                }
                int before = BytesToRead;
                try
                {
                    handlers(this, new SerialDataReceivedEventArgs());
                }
                catch (Exception ex)
                {
                    Microsoft.SPOT.Debug.Print(PortName + " DataReceived handler threw: " + ex);
                }
                if (BytesToRead >= before)
                    Thread.Sleep(20);
            }
        }
    }
}
