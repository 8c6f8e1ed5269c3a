// Stand-in plumbing for the serial instruments: a device answers on a thread of its own, after a
// short delay and in order, never inside the Write that asked. Also the operator's console on
// COM1: standard input and output, raw bytes both ways, except that a typed line reaches the port
// ending CR LF, as the operator's terminal sends it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace Host
{
    public abstract class SerialDevice : IFarEnd
    {
        readonly string portName;
        readonly Queue<KeyValuePair<DateTime, byte[]>> outbox = new Queue<KeyValuePair<DateTime, byte[]>>();
        readonly StringBuilder line = new StringBuilder();
        readonly char endOfCommand;
        DateTime lastDue = DateTime.MinValue;

        protected SerialDevice(string portName, char endOfCommand)
        {
            this.portName = portName;
            this.endOfCommand = endOfCommand;
            Thread sender = new Thread(SendInTurn);
            sender.IsBackground = true;
            sender.Name = portName + " device";
            sender.Start();
        }

        public void FromProgram(byte[] data)
        {
            lock (line)
            {
                foreach (byte b in data)
                {
                    if (b == (byte)endOfCommand)
                    {
                        string command = line.ToString();
                        line.Clear();
                        Command(command);
                    }
                    else
                        line.Append((char)b);
                }
            }
        }

        /// <summary>One command from the program, without the byte that ended it.</summary>
        protected abstract void Command(string command);

        /// <summary>Sends the line, ended CR LF, delayMs after the device's previous output.</summary>
        protected void Reply(string text, int delayMs)
        {
            byte[] data = Encoding.ASCII.GetBytes(text + "\r\n");
            lock (outbox)
            {
                DateTime due = DateTime.UtcNow.AddMilliseconds(delayMs);
                if (due < lastDue)
                    due = lastDue;
                lastDue = due;
                outbox.Enqueue(new KeyValuePair<DateTime, byte[]>(due, data));
                Monitor.PulseAll(outbox);
            }
        }

        void SendInTurn()
        {
            while (true)
            {
                KeyValuePair<DateTime, byte[]> next;
                lock (outbox)
                {
                    while (outbox.Count == 0)
                        Monitor.Wait(outbox);
                    next = outbox.Dequeue();
                }
                TimeSpan wait = next.Key - DateTime.UtcNow;
                if (wait > TimeSpan.Zero)
                    Thread.Sleep(wait);
                Board.ToProgram(portName, next.Value);
            }
        }
    }

    /// <summary>The operator's console on COM1: standard input and output.</summary>
    public class OperatorConsole : IFarEnd
    {
        readonly Stream output = Console.OpenStandardOutput();

        public OperatorConsole()
        {
            Thread reader = new Thread(ReadKeyboard);
            reader.IsBackground = true;
            reader.Name = "COM1 console";
            reader.Start();
        }

        public void FromProgram(byte[] data)
        {
            lock (output)
            {
                output.Write(data, 0, data.Length);
                output.Flush();
            }
        }

        void ReadKeyboard()
        {
            Stream input = Console.OpenStandardInput();
            byte[] buffer = new byte[256];
            byte last = 0;
            int count;
            while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                List<byte> typed = new List<byte>(count + 8);
                for (int i = 0; i < count; i++)
                {
                    if (buffer[i] == (byte)'\n' && last != (byte)'\r')
                        typed.Add((byte)'\r');
                    typed.Add(buffer[i]);
                    last = buffer[i];
                }
                Board.ToProgram("COM1", typed.ToArray());
            }
        }
    }
}
