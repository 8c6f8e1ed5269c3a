using System;
using System.Text;
using System.IO.Ports;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;

namespace CPF
{
    /// <summary>
    /// Drives the oxygen optode on COM6 at 9600 8N1: it sends the commands and queues each
    /// LF-terminated reply as an Optode record, which processStructQ logs and, while a command
    /// waits, takes as its response.
    /// </summary>
    class Optode
    {
        static SerialPort OptodePort = new SerialPort("COM6", 9600, Parity.None, 8, StopBits.One);
        static Object OptodeLock = new Object();
        static StructQueue.qStruct qS = new StructQueue.qStruct();
        static readonly byte[] doSampleCmd = Encoding.UTF8.GetBytes("Do_Sample\r\n");
        static readonly byte[] getAllCmd = Encoding.UTF8.GetBytes("Get_All\r\n");
        static int bytesToRead;
        static byte[] bytesRead = new byte[2048];
        static byte[] messageBytes = new byte[2048];
        static byte LF = 0x0A;
        static int messageIndex = 0;

        public enum commands
        {
            none,
            getAll
        }

        public static bool waitingForResponse = false;
        public static bool gotResponse = false;
        /// <summary>
        /// Holds the text a reply must match; it is 64 bytes, so an expected text must fit in that.
        /// </summary>
        public static byte[] expectedResponse = new byte[64];
        public static int expectedResponseLength = 0;
        static readonly StringBuilder getAllResponse = new StringBuilder("Product Name");
        static int numRetries = 0;
        static readonly int maxNumRetries = 3;
        static TimeSpan wfrStartTime = new TimeSpan();
        static readonly TimeSpan wfrTimeout = new TimeSpan(0, 0, 40);  //40 seconds

        public static void init()
        {
            qS.byteArray = new byte[512];
            OptodePort.ReadTimeout = 5000;
            OptodePort.Open();
            OptodePort.DiscardInBuffer();
            OptodePort.DiscardOutBuffer();
            OptodePort.DataReceived += new SerialDataReceivedEventHandler(OptodeDataReceived);
        }

        public static void doSample()
        {
            OptodePort.Write(doSampleCmd, 0, doSampleCmd.Length);
        }

        static void sendGetAll()
        {
            OptodePort.Write(getAllCmd, 0, getAllCmd.Length);
        }

        /// <summary>
        /// Call this repeatedly. The first call sends the command and starts a 40 s window. Later
        /// calls return 1 once a reply has set gotResponse, 0 while still waiting or after a
        /// timeout that allows a resend, and -1 once more than maxNumRetries timeouts have occurred.
        /// </summary>
        public static int waitForResponse(commands commandNum)
        {
            if (waitingForResponse)
            {
                if (gotResponse)
                {
                    waitingForResponse = false;
                    // A success resets the count, so the next command gets its full four tries.
                    numRetries = 0;
                    return 1;
                }
                else if ((Utility.GetMachineTime() - wfrStartTime) > wfrTimeout)
                {
                    waitingForResponse = false;
                    // numRetries counts sends, so -1 comes when the fourth send times out: up to
                    // four sends and 160 s in all.
                    if (numRetries > maxNumRetries)
                    {
                        numRetries = 0;
                        gotResponse = false;
                        Debug.Print("Optode waitingForResponse expended all retries");
                        return -1;
                    }
                    return 0;  //will attempt send later
                }
                else return 0;
            }
            else
            {
                // Cleared first, so a shorter expected text leaves no bytes of an older one.
                Array.Clear(expectedResponse, 0, expectedResponse.Length);
                switch (commandNum)
                {
                    case commands.getAll:
                        // Copies as many bytes as the text has chars, which matches only while the
                        // text is plain ASCII.
                        Array.Copy(Encoding.UTF8.GetBytes(getAllResponse.ToString()),
                          expectedResponse, getAllResponse.Length);
                        expectedResponseLength = getAllResponse.Length;
                        sendGetAll();
                        break;
                }
                wfrStartTime = Utility.GetMachineTime();
                numRetries++;
                // gotResponse is cleared before waitingForResponse is set, so a reply flagged
                // before this send cannot count for it.
                gotResponse = false;
                waitingForResponse = true;
                return 0;
            }
        }

        static void OptodeDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            bytesToRead = OptodePort.BytesToRead;
            if (bytesToRead > bytesRead.Length)
            {
                bytesToRead = bytesRead.Length;
            }
            try
            {
                bytesToRead = OptodePort.Read(bytesRead, 0, bytesToRead);
            }
            catch
            {
                Debug.Print("Optode Read Exception");
                // A failed read counts as no bytes; a partly collected line is kept.
                bytesToRead = 0;
            }
            for (int i = 0; i < bytesToRead; i++)
            {
                // A line with no LF in 2048 bytes is dropped and collection starts over.
                if (messageIndex >= messageBytes.Length)
                {
                    messageIndex = 0;
                    Array.Clear(messageBytes, 0, messageBytes.Length);
                }
                messageBytes[messageIndex] = bytesRead[i];
                if (messageBytes[messageIndex] == LF)
                {
                    qS.timeStamp = DateTime.Now;
                    qS.state = Program.CPFState;
                    Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
                    // The copy keeps the LF, and leaves at least one trailing zero in the record.
                    int copyLength = messageIndex + 1;
                    // Example: a 600-byte line is cut to 511 bytes and loses its LF.
                    if (copyLength > qS.byteArray.Length - 1)
                    {
                        copyLength = qS.byteArray.Length - 1;
                    }
                    Array.Copy(messageBytes, qS.byteArray, copyLength);
                    qS.qRecordType = StructQueue.QRecordType.Optode;
                    lock (OptodeLock)
                    {
                        Program.sQueue.Enqueue(qS);
                    }
                    // Bytes after the LF in the same read begin the next line.
                    messageIndex = 0;
                    Array.Clear(messageBytes, 0, messageBytes.Length);
                }
                else
                {
                    messageIndex++;
                }
            }
        }
    }
}
