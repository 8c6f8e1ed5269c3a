/*
 * Simulated far ends of the program's console port, plus a way to capture its debug output, for
 * tests to use. Each far end gets what the program writes through FromProgram and answers with
 * Board.ToProgram on COM1. XModemReceiver runs its own thread. That thread keeps asking for
 * CRC-mode blocks, checks and stores each 1024-byte payload, and sets Done once the end of the
 * transfer is acknowledged. MenuOperator answers each "Main Menu" it sees with the next queued
 * key. DebugOutput redirects standard error into a string until it is disposed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Host;

namespace CPF.Tests
{
    /// <summary>An XModem-1K receiver at the far end of the console port, as the operator's PC runs.</summary>
    class XModemReceiver : IFarEnd
    {
        /// <summary>
        /// XModem control bytes: STX opens a 1K block, EOT ends the transfer, and ACK or NAK
        /// answers a block.
        /// </summary>
        const byte STX = 0x02, EOT = 0x04, ACK = 0x06, NAK = 0x15;
        /// <summary>
        /// Filled by FromProgram on the program's side and drained by the receiver thread, which
        /// waits on it with timeouts.
        /// </summary>
        readonly BlockingCollection<byte> incoming = new BlockingCollection<byte>();
        public readonly MemoryStream Received = new MemoryStream();
        public readonly ManualResetEventSlim Done = new ManualResetEventSlim();

        public XModemReceiver()
        {
            // A background thread, so a transfer that never ends cannot keep the test process
            // alive.
            Thread receiver = new Thread(Receive);
            receiver.IsBackground = true;
            receiver.Start();
        }

        public void FromProgram(byte[] data)
        {
            foreach (byte b in data)
                incoming.Add(b);
        }

        static void Send(byte b)
        {
            Board.ToProgram("COM1", new byte[] { b });
        }

        void Receive()
        {
            // Block numbers start at 1 and wrap from 255 to 0 through byte overflow, as the
            // block-number byte does.
            byte expected = 1;
            bool started = false;
            byte b;
            while (true)
            {
                // Until a block arrives, a 'C' (which asks for CRC mode) is sent about once a
                // second, because of the 1000 ms wait below.
                if (!started)
                    Send((byte)'C');
                // Once started, 15 seconds of silence ends the thread without setting Done, so a
                // waiting test sees a timeout.
                if (!incoming.TryTake(out b, started ? 15000 : 1000))
                {
                    if (started)
                        return;
                    continue;
                }
                // EOT counts only after the first block; before that it is skipped like other
                // console text.
                if (b == EOT && started)
                {
                    Send(ACK);
                    Done.Set();
                    return;
                }
                if (b != STX)
                    continue;                   // console text before the first block
                started = true;
                // STX has already been taken, so the remaining 1028 bytes are the block number,
                // its complement, 1024 data bytes and a two-byte CRC.
                byte[] block = new byte[1028];
                for (int i = 0; i < block.Length; i++)
                    if (!incoming.TryTake(out block[i], 5000))
                        return;
                // CRC-16 with polynomial 0x1021 and initial value 0, shifted out MSB first over
                // the data bytes only.
                ushort crc = 0;
                for (int i = 2; i < 1026; i++)
                {
                    crc ^= (ushort)(block[i] << 8);
                    for (int bit = 0; bit < 8; bit++)
                        crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
                }
                // For example, block 1 must carry 254 as its complement, and the CRC is compared
                // high byte first.
                bool good = block[1] == (byte)(255 - block[0]) && crc == (block[1026] << 8 | block[1027]);
                // A good block with the previous number is a resend after a lost ACK. It is
                // acknowledged but not written a second time.
                if (good && block[0] == expected)
                {
                    Received.Write(block, 2, 1024);
                    expected++;
                }
                Send(good ? ACK : NAK);
            }
        }
    }

    /// <summary>The operator at the engineering menu: a key each time the menu shows.</summary>
    class MenuOperator : IFarEnd
    {
        /// <summary>
        /// Keys left to press, one per menu shown. The queue also serves as the lock for menus.
        /// </summary>
        readonly Queue<char> keys;
        int menus;

        public MenuOperator(string keys)
        {
            this.keys = new Queue<char>(keys);
        }

        public void FromProgram(byte[] data)
        {
            // Each chunk of output is searched on its own.
            if (Encoding.ASCII.GetString(data).Contains("Main Menu"))
            {
                lock (keys)
                {
                    // Every menu is counted, even after the keys run out, so a test can check how
                    // often the menu appeared.
                    menus++;
                    if (keys.Count == 0)
                        return;
                    byte key = (byte)keys.Dequeue();
                    // The key goes out from a pool thread after 100 ms, so FromProgram returns
                    // before the program receives it.
                    ThreadPool.QueueUserWorkItem(o =>
                    {
                        Thread.Sleep(100);
                        Board.ToProgram("COM1", new byte[] { key });
                    });
                }
            }
        }

        public int Menus
        {
            get { lock (keys) { return menus; } }
        }
    }

    /// <summary>What the program prints on standard error (Debug.Print) while it is caught.</summary>
    sealed class DebugOutput : IDisposable
    {
        /// <summary>
        /// The writer in place at construction, put back by Dispose.
        /// </summary>
        readonly TextWriter before = Console.Error;
        readonly StringWriter caught = new StringWriter();

        public DebugOutput()
        {
            // Synchronized because the program may write from several threads at once.
            Console.SetError(TextWriter.Synchronized(caught));
        }

        public string Text
        {
            get { return caught.ToString(); }
        }

        public void Dispose()
        {
            Console.SetError(before);
        }
    }
}
