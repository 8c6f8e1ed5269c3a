/*
 * Drives an instrument on serial port COM5: init opens the port, hooks the receive handler, and
 * sends stop, pkt and ave commands a second apart, taking the counts from configFile, while
 * sendRunCmd sends $run. Each command is first logged to Program.sQueue as an FLBB record through
 * qS and then written to the port. FLBBDataReceived gathers incoming bytes in messageBytes and
 * queues each frame that ends in '\n' through qSRx; if the buffer would pass its margin, it queues
 * an overrun record and drops the input instead. FLBBLock serializes every Enqueue this class
 * makes.
 */
using System;
using System.Text;
using System.Threading;
using System.IO.Ports;
using Microsoft.SPOT;

namespace CPF
{
    class FLBB
    {
        /// <summary>
        /// Runs at 19200 baud with 8 data bits, no parity and one stop bit.
        /// </summary>
        static SerialPort FLBBPort = new SerialPort("COM5", 19200, Parity.None, 8, StopBits.One);
        static Object FLBBLock = new Object();
        static StringBuilder sbTemp = new StringBuilder(256);
        static StructQueue.qStruct qS = new StructQueue.qStruct();
        // The receive handler's own record, apart from the one the commands fill on the main thread.
        static StructQueue.qStruct qSRx = new StructQueue.qStruct();
        static byte[] txBytes = new byte[64];
        /// <summary>
        /// A prefix only; each send appends the number and a line ending to a copy built in sbTemp.
        /// </summary>
        static StringBuilder pktCmd = new StringBuilder("$pkt ");
        static StringBuilder aveCmd = new StringBuilder("$ave ");
        /// <summary>
        /// Fifteen '!' characters, sent with no line ending.
        /// </summary>
        static readonly byte[] stopCmd = Encoding.UTF8.GetBytes("!!!!!!!!!!!!!!!");
        static readonly byte[] runCmd = Encoding.UTF8.GetBytes("$run\r\n");
        static int bytesToRead;
        static byte[] bytesRead = new byte[2048];
        static byte[] messageBytes = new byte[2048];
        /// <summary>
        /// STX and ETX frame received messages as '/' and '\n'.
        /// </summary>
        static byte STX = (byte)'/';
        static byte ETX = (byte)'\n';

        static int messageIndex = 0;
        /// <summary>
        /// Goes up by one for each frame the handler queues.
        /// </summary>
        static int messageNum = 0;
        const int ehBufferSize = 2048;
        const string pktCmdHeader = "Sending FLBB pkt command";
        const string aveCmdHeader = "Sending FLBB ave command";
        const string stopCmdHeader = "Sending FLBB stop command";
        const string runCmdHeader = "Sending FLBB run command";
        static readonly byte[] errorHeader = Encoding.UTF8.GetBytes("Error: FLBB EH Message Overrun");
        /// <summary>
        /// Both record buffers must exist before the handler is attached; stale bytes are discarded
        /// first, so only replies to the commands sent here are gathered. init ends after the ave
        /// command and does not send $run.
        /// </summary>
        public static void init()
        {
            qS.byteArray = new byte[512];
            qSRx.byteArray = new byte[512];
            // Blocking reads give up after 5000 ms.
            FLBBPort.ReadTimeout = 5000;
            FLBBPort.Open();
            FLBBPort.DiscardInBuffer();
            FLBBPort.DiscardOutBuffer();
            FLBBPort.DataReceived += new SerialDataReceivedEventHandler(FLBBDataReceived);
            sendStopCmd();
            Thread.Sleep(1000);
            sendPktCmd(configFile.flbbPkt);
            Thread.Sleep(1000);
            sendAveCmd(configFile.flbbAve);
        }
        /// <summary>
        /// sbTemp is used twice: first for the log text "Sending FLBB pkt command: $pkt N" that is
        /// queued, then for the command itself, so numPkt 10 writes "$pkt 10" and a line ending.
        /// sbTemp.Length equals the byte count for this ASCII text, and it must fit the 64 bytes of
        /// txBytes.
        /// </summary>
        static void sendPktCmd(int numPkt)
        {
            sbTemp.Clear();
            sbTemp.Append(pktCmdHeader);
            sbTemp.Append(": ");
            sbTemp.Append(pktCmd);
            sbTemp.AppendLine(numPkt.ToString());
            Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
            Array.Copy(Encoding.UTF8.GetBytes(sbTemp.ToString()), qS.byteArray, sbTemp.Length);
            qS.state = Program.CPFState;
            qS.qRecordType = StructQueue.QRecordType.FLBB;
            qS.timeStamp = DateTime.Now;
            lock (FLBBLock)
            {
                Program.sQueue.Enqueue(qS);
            }
            sbTemp.Clear();
            sbTemp.Append(pktCmd);
            sbTemp.AppendLine(numPkt.ToString());
            Array.Clear(txBytes, 0, txBytes.Length);
            Array.Copy(Encoding.UTF8.GetBytes(sbTemp.ToString()), txBytes, sbTemp.Length);
            FLBBPort.Write(txBytes, 0, sbTemp.Length);
        }
        /// <summary>
        /// Follows the same steps as sendPktCmd with the ave prefix: numAve 4 writes "$ave 4" and a
        /// line ending.
        /// </summary>
        static void sendAveCmd(int numAve)
        {
            sbTemp.Clear();
            sbTemp.Append(aveCmdHeader);
            sbTemp.Append(": ");
            sbTemp.Append(aveCmd);
            sbTemp.AppendLine(numAve.ToString());
            Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
            Array.Copy(Encoding.UTF8.GetBytes(sbTemp.ToString()), qS.byteArray, sbTemp.Length);
            qS.state = Program.CPFState;
            qS.qRecordType = StructQueue.QRecordType.FLBB;
            qS.timeStamp = DateTime.Now;
            lock (FLBBLock)
            {
                Program.sQueue.Enqueue(qS);
            }
            sbTemp.Clear();
            sbTemp.Append(aveCmd);
            sbTemp.AppendLine(numAve.ToString());
            Array.Clear(txBytes, 0, txBytes.Length);
            Array.Copy(Encoding.UTF8.GetBytes(sbTemp.ToString()), txBytes, sbTemp.Length);
            FLBBPort.Write(txBytes, 0, sbTemp.Length);
        }
        /// <summary>
        /// Logs the header first and then writes the fifteen '!' bytes.
        /// </summary>
        static void sendStopCmd()
        {
            Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
            Array.Copy(Encoding.UTF8.GetBytes(stopCmdHeader), qS.byteArray, stopCmdHeader.Length);
            qS.state = Program.CPFState;
            qS.qRecordType = StructQueue.QRecordType.FLBB;
            qS.timeStamp = DateTime.Now;
            lock (FLBBLock)
            {
                Program.sQueue.Enqueue(qS);
            }
            FLBBPort.Write(stopCmd, 0, stopCmd.Length);
        }
        /// <summary>
        /// Logs the header first and then writes "$run\r\n".
        /// </summary>
        public static void sendRunCmd()
        {
            Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
            Array.Copy(Encoding.UTF8.GetBytes(runCmdHeader), qS.byteArray, runCmdHeader.Length);
            qS.state = Program.CPFState;
            qS.qRecordType = StructQueue.QRecordType.FLBB;
            qS.timeStamp = DateTime.Now;
            lock (FLBBLock)
            {
                Program.sQueue.Enqueue(qS);
            }
            FLBBPort.Write(runCmd, 0, runCmd.Length);
        }
        static void FLBBDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // A snapshot of the waiting bytes, held in a static field that the check and the loop
            // below both use.
            bytesToRead = FLBBPort.BytesToRead;
            // A margin of 50 bytes is kept under 2048; if the incoming bytes would pass it,
            // nothing is read, an overrun record is queued instead and the input is discarded.
            if (bytesToRead + messageIndex + 50 < ehBufferSize)
            {
                try
                {
                    // Reads only the counted bytes; the check above keeps messageIndex plus this
                    // count under 1998.
                    FLBBPort.Read(bytesRead, 0, bytesToRead);
                }
                catch
                {
                    Debug.Print("FLBB Read Exception");
                }
                for (int i = 0; i < bytesToRead; i++)
                {
                    messageBytes[messageIndex] = bytesRead[i];
                    if (messageIndex == 0)
                    {
                        if (messageBytes[0] == STX) messageIndex++;
                    }
                    // An ETX in slot 0 still queues a record, with Math.Max clamping its copy
                    // length to zero bytes.
                    if (messageBytes[messageIndex] == ETX)
                    {
                        qSRx.timeStamp = DateTime.Now;
                        qSRx.state = Program.CPFState;
                        Array.Clear(qSRx.byteArray, 0, qSRx.byteArray.Length);
                        // messageIndex - 1 leaves out the ETX and the byte before it, and the
                        // leading '/' is kept; a frame longer than the record is cut to its 512 bytes.
                        Array.Copy(messageBytes, qSRx.byteArray, Math.Max(0, Math.Min(messageIndex - 1, qSRx.byteArray.Length)));
                        qSRx.qRecordType = StructQueue.QRecordType.FLBB;
                        lock (FLBBLock)
                        {
                            Program.sQueue.Enqueue(qSRx);
                        }
                        messageNum++;
                        messageIndex = 0;
                        // Clearing puts zeros back in every slot, so stale bytes from a longer
                        // frame cannot show in the next one.
                        Array.Clear(messageBytes, 0, messageBytes.Length);
                    }
                    else
                    {
                        messageIndex++;
                    }
                }
            }
            else
            {
                Array.Clear(qSRx.byteArray, 0, qSRx.byteArray.Length);
                Array.Copy(errorHeader, qSRx.byteArray, errorHeader.Length);
                // The partial message follows the error header, as much of it as the record holds.
                Array.Copy(messageBytes, 0, qSRx.byteArray, errorHeader.Length, Math.Min(messageIndex, qSRx.byteArray.Length - errorHeader.Length));
                qSRx.timeStamp = DateTime.Now;
                qSRx.state = Program.CPFState;
                qSRx.qRecordType = StructQueue.QRecordType.FLBB;
                lock (FLBBLock)
                {
                    Program.sQueue.Enqueue(qSRx);
                }
                // The partial message and the waiting bytes are dropped, so the next frame starts
                // clean.
                FLBBPort.DiscardInBuffer();
                messageIndex = 0;
                Array.Clear(messageBytes, 0, messageBytes.Length);
            }
        }
    }
}
