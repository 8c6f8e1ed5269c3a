/*
 * Runs a serial console on COM1 with three modes. A DataReceived handler assembles framed incoming
 * messages and enqueues them on Program.sQueue. SendLine writes text lines out. The upload methods
 * stream a file to the PC with XModem-1K. The upload paths and run_test_console detach the receive
 * handler while they own the port and reattach it when they finish, so the handler does not take
 * bytes meant for the modem or the menu loop. Status lines from the upload paths are also logged
 * by filling the static qS record and enqueuing it under BTLock.
 */
using System;
using System.IO;
using System.IO.Ports;
using Microsoft.SPOT;
using System.Text;
using System.Threading;
using MissionClass;



namespace CPF
{
    public class BTConsole
    {
        private static SerialPort consolePort = new SerialPort("COM1", 115200, Parity.None, 8, StopBits.One);

        /// <summary>
        /// The modem wraps the same port object as the console, which is why every transfer path
        /// unsubscribes consolePortDataReceived first.
        /// </summary>
        private static XModem Modem = new XModem(consolePort, XModem.Variants.XModem1K, 26, 4);

        /// <summary>
        /// Set by the upload methods. SendFilePieces reads from it directly, so it must still be
        /// open when that method runs.
        /// </summary>
        private static FileStream uploadFile;

        /// <summary>
        /// One record is reused for every enqueue from this class. Its fields are overwritten just
        /// before each Enqueue call.
        /// </summary>
        private static StructQueue.qStruct qS = new StructQueue.qStruct();
        private static StringBuilder uploadStartComment = new StringBuilder(128);
        private static StringBuilder sbFUS = new StringBuilder("File Upload Successful");
        private static StringBuilder sbFUF = new StringBuilder("File Upload Failed");

        private static StringBuilder uploadStartPrefix = new StringBuilder(128);
        private static StringBuilder uploadPrefix2 = new StringBuilder(128);

        public static MemoryStream DataMemoryStream = new MemoryStream();
        /// <summary>
        /// Holds the whole file for SendFileWhole. It is replaced on each whole-file read.
        /// </summary>
        public static byte[] DataArray = new byte[0];
        private static int uploadFileLength = 0;
        /// <summary>
        /// This is both the size below which a file is read whole into memory and the chunk size
        /// used by SendFilePieces. It equals 512 × 1024 bytes.
        /// </summary>
        private static int maxFileSize = 524288;

        private static object BTLock = new object();

        private static StringBuilder sbWaiting = new StringBuilder("Waiting 30 seconds. Setup your PC to receive a file using XModem-1K protocol");
        private static StringBuilder sbDoneWaitingWhole = new StringBuilder("Starting XMODEM whole file upload");
        private static StringBuilder sbDoneWaitingPieces = new StringBuilder("Starting XMODEM file upload in pieces");
        protected static StringBuilder sbTemp = new StringBuilder(512);

        private static byte[] byteTemp = new byte[1024];

        /// <summary>
        /// Each DataReceived event reads at most this many bytes.
        /// </summary>
        private static byte[] consolePortReadBytes = new Byte[64];
        /// <summary>
        /// Frame assembly buffer, which persists across events. A frame that reaches 128 bytes
        /// without an end byte is thrown away.
        /// </summary>
        private static byte[] consolePortInBytes = new Byte[128];

        private static byte[] header = Encoding.UTF8.GetBytes("CON");
        private static byte[] message = new Byte[256];

        /// <summary>
        /// These are the start and end bytes that delimit an incoming console frame.
        /// </summary>
        private static byte STX = 0x24;
        private static byte ETX = 0x0A;

        private static int messageNum = 0;

        private static int consolePortBytesToRead = 0;
        /// <summary>
        /// This is the next write position in consolePortInBytes. Zero means the handler is still
        /// waiting for a start byte.
        /// </summary>
        private static int consolePortInBytesIndex = 0;
        private static object consoleLock = new object();
        private static StringBuilder sbTestConsoleMenu = new StringBuilder("Main Menu-----------------------------------\ns.ample:  r.etract bladder:  e.xtend bladder\nq.uit\n");

        #region Bluethooth Console
        /// <summary>
        /// When false, SendLine writes nothing, but the upload methods still enqueue their status
        /// records.
        /// </summary>
        public bool BTSend = true;
        public virtual void OpenConsolePort()
        {
            if (!consolePort.IsOpen)
            {
                consolePort.Open();
            }
            consolePort.DiscardInBuffer();
            consolePort.DiscardOutBuffer();
            // Each call adds another subscription, so calling this twice without
            // detachEventHandler makes the handler run twice per event.
            consolePort.DataReceived += new SerialDataReceivedEventHandler(consolePortDataReceived);

            // qS.byteArray is only allocated here, so OpenConsolePort must run before any method
            // that copies text into qS.
            qS.byteArray = new byte[512];
        }

        public virtual void detachEventHandler()
        {
            consolePort.DataReceived -= new SerialDataReceivedEventHandler(consolePortDataReceived);
        }

        public virtual void uploadDataFile(StringBuilder uploadFileName)
        {
            Debug.Print("Starting uploadDataFile");

            uploadFile = new FileStream(uploadFileName.ToString(), FileMode.Open, FileAccess.Read);
            // The length is cast to int, and the whole/pieces decision below is based on it.
            uploadFileLength = (int)uploadFile.Length;

            // The handler is detached so that XModem acknowledgements from the PC reach the modem
            // and are not consumed as console frames.
            consolePort.DataReceived -= new SerialDataReceivedEventHandler(consolePortDataReceived);


            //Send message telling the PC to Start receiving file
            SendLine(sbWaiting);
            qS.timeStamp = DateTime.Now;
            qS.state = Program.CPFState;
            qS.qRecordType = StructQueue.QRecordType.BTConsole;
            // One byte is copied per character of the text, which matches the UTF-8 length only
            // for ASCII text.
            Array.Copy(Encoding.UTF8.GetBytes(sbWaiting.ToString()), qS.byteArray, sbWaiting.Length);
            lock (BTLock)
            {
                Program.sQueue.Enqueue(qS);
            }

            //add a long delay to allow show time for the receiving computer to upload
            // this is necessary because the PC won't timeout on the receive until we
            // send out the first packet. 
            System.Threading.Thread.Sleep(30000);

            // The timestamp and state are refreshed after the 30 second wait, so the next record
            // reflects the time the transfer starts.
            qS.timeStamp = DateTime.Now;
            qS.state = Program.CPFState;
            qS.qRecordType = StructQueue.QRecordType.BTConsole;

            // if the file is small, just send it all. Else send in pieces
            if (uploadFileLength < maxFileSize)
            {
                // Example: a 100000-byte file is read into a single 100000-byte array. A file of
                // exactly 524288 bytes fails the strict less-than test and goes to the pieces
                // path.
                DataArray = new byte[uploadFileLength];
                uploadFile.Read(DataArray, 0, uploadFileLength);

                SendLine(sbDoneWaitingWhole);
                Array.Copy(Encoding.UTF8.GetBytes(sbDoneWaitingWhole.ToString()), qS.byteArray, sbDoneWaitingWhole.Length);
                lock (BTLock)
                {
                    Program.sQueue.Enqueue(qS);
                }
                SendFileWhole();
            }
            else
            {
                SendLine(sbDoneWaitingPieces);
                Array.Copy(Encoding.UTF8.GetBytes(sbDoneWaitingPieces.ToString()), qS.byteArray, sbDoneWaitingPieces.Length);
                lock (BTLock)
                {
                    Program.sQueue.Enqueue(qS);
                }
                // SendFilePieces seeks and reads uploadFile itself, which is why the file is
                // closed only after this call returns.
                SendFilePieces();
            }

            uploadFile.Close();
            // The array is zeroed in place, not released, so a large file's buffer stays allocated
            // until the next whole read replaces it.
            Array.Clear(DataArray, 0, DataArray.Length);

            // Reattaching here restores framed console input once the transfer has finished,
            // whether it succeeded or failed.
            consolePort.DataReceived += new SerialDataReceivedEventHandler(consolePortDataReceived);
        }
        // same as uploadData file except this one will always send the file in one packet.
        public virtual void uploadDataFileWhole(StringBuilder uploadFileName)
        {
            Debug.Print("Starting uploadDataFileWhole");

            // Unlike uploadDataFile, this method reads the entire file into memory whatever its
            // size, then closes it before the wait.
            uploadFile = new FileStream(uploadFileName.ToString(), FileMode.Open, FileAccess.Read);
            uploadFileLength = (int)uploadFile.Length;
            DataArray = new byte[uploadFileLength];
            uploadFile.Read(DataArray, 0, uploadFileLength);
            uploadFile.Close();

            consolePort.DataReceived -= new SerialDataReceivedEventHandler(consolePortDataReceived);

            //Send message telling the PC to Start receiving file
            SendLine(sbWaiting);
            qS.timeStamp = DateTime.Now;
            qS.state = Program.CPFState;
            qS.qRecordType = StructQueue.QRecordType.BTConsole;
            Array.Copy(Encoding.UTF8.GetBytes(sbWaiting.ToString()), qS.byteArray, sbWaiting.Length);
            lock (BTLock)
            {
                Program.sQueue.Enqueue(qS);
            }

            //add a long delay to allow show time for the receiving computer to upload
            // this is necessary because the PC won't timeout on the receive until we
            // send out the first packet. 
            System.Threading.Thread.Sleep(30000);


            SendLine(sbDoneWaitingWhole);
            qS.timeStamp = DateTime.Now;
            qS.state = Program.CPFState;
            qS.qRecordType = StructQueue.QRecordType.BTConsole;
            Array.Copy(Encoding.UTF8.GetBytes(sbDoneWaitingWhole.ToString()), qS.byteArray, sbDoneWaitingWhole.Length);
            lock (BTLock)
            {
                Program.sQueue.Enqueue(qS);
            }
            SendFileWhole();

            consolePort.DataReceived += new SerialDataReceivedEventHandler(consolePortDataReceived);
        }

        public static void ReceiveFileWhole()
        {
        }

        // all active transfers are terminated before being started.
        public virtual bool SendFileWhole()
        {
            int bytesSent = 0;
            Boolean transferGood = false;

            // Send returns the number of bytes transferred. Success requires both the full length
            // and an EndOfFile termination, so a full count that ends with any other reason is
            // reported as a failure.
            bytesSent = Modem.Send(DataArray);

            if ((bytesSent == DataArray.Length) && (Modem.TerminationReason == XModem.TerminationReasonEnum.EndOfFile))
            {
                SendLine(sbFUS);
                qS.timeStamp = DateTime.Now;
                qS.state = Program.CPFState;
                qS.qRecordType = StructQueue.QRecordType.BTConsole;
                Array.Copy(Encoding.UTF8.GetBytes(sbFUS.ToString()), qS.byteArray, sbFUS.Length);
                lock (BTLock)
                {
                    Program.sQueue.Enqueue(qS);
                }
                transferGood = true;
            }
            else
            {
                SendLine(sbFUF);
                qS.timeStamp = DateTime.Now;
                qS.state = Program.CPFState;
                qS.qRecordType = StructQueue.QRecordType.BTConsole;
                Array.Copy(Encoding.UTF8.GetBytes(sbFUF.ToString()), qS.byteArray, sbFUF.Length);
                lock (BTLock)
                {
                    Program.sQueue.Enqueue(qS);
                }
                transferGood = false;
            }
            return (transferGood);
        }

        // uploads a file in pieces. 
        // stackoverflow prevents this from running in the background. so close
        // all background processes before calling this or crash. 
        public virtual void SendFilePieces()
        {
            // Example: a 1200000-byte file is sent as chunks of 524288, 524288 and 151424 bytes.
            int maxPacketSize = maxFileSize;    // defines the max mumber of bytes to be allocated at one time
            int totalBytesSent = 0;             // defines the total bytes sent from the file

            Modem.Send(null);

            while (totalBytesSent < uploadFileLength)
            {
                // figure out how many bytes to allocate and allocate them
                int remainingBytes = uploadFileLength - totalBytesSent;
                int packetSize;

                if (remainingBytes >= maxPacketSize)
                    packetSize = maxPacketSize;
                else
                    packetSize = remainingBytes;


                // Send a packet
                byte[] SendBuffer = new byte[packetSize];
                // Seeking to totalBytesSent makes each chunk start where the previous one ended,
                // whatever position the earlier read left behind.
                uploadFile.Seek(totalBytesSent, SeekOrigin.Begin);
                uploadFile.Read(SendBuffer, 0, packetSize);

                // this adds the bytes to the outbound packet and sends it when full
                // it also sends on packets smaller than the outbound packet when the file ends
                int bytesSentLastTransfer = Modem.AddToOutboundPacket(SendBuffer);

                // Any termination reason other than still-active ends the method at once, without
                // calling EndFile, and leaves the file for the caller to close.
                if (Modem.TerminationReason == XModem.TerminationReasonEnum.TransferStillActiveNotTerminated)
                {
                    totalBytesSent = totalBytesSent + packetSize;
                }
                else
                {
                    Debug.Print("PIECEMEAL FILE SEND FAILED!");
                    return;
                }
            }
            // EndFile runs only after every chunk has been added to the outbound packet.
            Modem.EndFile();    // this should send the last packet and transmit the EOF byte
            if (Modem.TerminationReason == XModem.TerminationReasonEnum.EndOfFile)
                Debug.Print("PIECEMEAL FILE SEND SUCCESSFUL!");
            else
                Debug.Print("PIECEMEAL FILE SEND FAILED!");
        }


        public virtual void SendLine(StringBuilder sbLineToSend)
        {
            if (BTSend)
            {
                sbTemp.Clear();
                sbTemp.Append(sbLineToSend);
                sbTemp.AppendLine();
                // The whole 1024-byte buffer is always written, so each line is followed by zero
                // padding. Lines longer than 1024 bytes make Array.Copy throw. The copy takes every
                // UTF-8 byte of the line, which is more than its character count when it is not ASCII.
                Array.Clear(byteTemp, 0, byteTemp.Length);
                byte[] lineBytes = Encoding.UTF8.GetBytes(sbTemp.ToString());
                Array.Copy(lineBytes, byteTemp, lineBytes.Length);
                consolePort.Write(byteTemp, 0, byteTemp.Length);
            }
        }

        public static void CloseConsolePort()
        {
            consolePort.Close();
        }

        /// <summary>
        /// Reads up to 64 waiting bytes and feeds them through a two-state frame parser. At index
        /// 0, bytes are dropped until a start byte arrives. After that, bytes accumulate until an
        /// end byte, and the frame is then enqueued and printed. Frame state lives in static
        /// fields, so a frame may span several events.
        /// </summary>
        static void consolePortDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            consolePortBytesToRead = consolePort.BytesToRead;
            if (consolePortBytesToRead > consolePortReadBytes.Length)
            {
                consolePortBytesToRead = consolePortReadBytes.Length;
            }

            try
            {
                // Read returns the count actually read, which replaces the requested count as the
                // loop bound.
                consolePortBytesToRead = consolePort.Read(consolePortReadBytes, 0, consolePortBytesToRead);
            }
            catch
            {
                Debug.Print("Console Read Exception");
                // After a read exception, no bytes are processed in this event, and any partial
                // frame is kept for the next one.
                consolePortBytesToRead = 0;
            }
            for (int i = 0; i < consolePortBytesToRead; i++)
            {
                consolePortInBytes[consolePortInBytesIndex] = consolePortReadBytes[i];
                if (consolePortInBytesIndex == 0)
                {
                    if (consolePortInBytes[0] == STX)
                    {
                        consolePortInBytesIndex += 1;
                    }
                }
                else
                {
                    if (consolePortInBytes[consolePortInBytesIndex] == ETX)
                    {
                        // The record buffer is cleared first so that a short frame does not carry
                        // bytes from a longer earlier one.
                        Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
                        // The start byte is copied and the end byte is not. Example: start, 'a',
                        // 'b', end reaches index 3 at the end byte, so 3 bytes are copied: start,
                        // 'a', 'b'.
                        Array.Copy(consolePortInBytes, qS.byteArray, consolePortInBytesIndex);
                        qS.timeStamp = DateTime.Now;
                        qS.state = Program.CPFState;
                        qS.qRecordType = StructQueue.QRecordType.BTConsole;
                        lock (consoleLock)
                        {
                            Program.sQueue.Enqueue(qS);
                        }

                        sbTemp.Clear();
                        // All 128 bytes of the buffer are converted, including the zero bytes
                        // after the frame.
                        sbTemp.Append(Encoding.UTF8.GetChars(consolePortInBytes));
                        Debug.Print(sbTemp.ToString());

                        consolePortInBytesIndex = 0;
                        messageNum++;

                        // Only the frame is cleared: the read buffer still holds the bytes of this
                        // read that follow the ETX.
                        Array.Clear(consolePortInBytes, 0, consolePortInBytes.Length);
                    }
                    else
                    {
                        consolePortInBytesIndex += 1;
                        // Example: after the start byte and 127 more bytes with no end byte, the
                        // index reaches 128, and the partial frame is dropped.
                        if (consolePortInBytesIndex >= consolePortInBytes.Length)
                        {
                            // no ETX within the buffer; discard the partial message
                            consolePortInBytesIndex = 0;
                            Array.Clear(consolePortInBytes, 0, consolePortInBytes.Length);
                        }
                    }
                }
            }
        }



        /// <summary>
        /// Takes over the port from the event handler and polls it in a loop that shows the menu,
        /// waits for input and acts on the first byte received. The loop ends when that byte is
        /// 'q'.
        /// </summary>
        public virtual void run_test_console()
        {
            consolePort.DataReceived -= new SerialDataReceivedEventHandler(consolePortDataReceived);
            consolePort.DiscardInBuffer();
            consolePort.DiscardOutBuffer();
            // The byte is seeded with a non-'q' value so that the loop runs at least once.
            consolePortReadBytes[0] = 0;

            while (consolePortReadBytes[0] != (int)'q')
            {
                SendLine(sbTestConsoleMenu);
                consolePort.Flush();
                Array.Clear(consolePortReadBytes, 0, consolePortReadBytes.Length);

                // This polls every 50 ms with no timeout, so the method blocks until input
                // arrives.
                while ((consolePortBytesToRead = consolePort.BytesToRead) == 0)
                {
                    System.Threading.Thread.Sleep(50);
                }
                if (consolePortBytesToRead > consolePortReadBytes.Length)
                {
                    consolePortBytesToRead = consolePortReadBytes.Length;
                }

                try
                {
                    // Only byte 0 is acted on. Because the buffer was cleared before the read, a
                    // failed read leaves 0 there, which matches no case and just redisplays the
                    // menu.
                    consolePort.Read(consolePortReadBytes, 0, consolePortBytesToRead);
                }
                catch
                {
                    Debug.Print("Console Read Exception");
                }
                Debug.Print(consolePortReadBytes[0].ToString());
                // Keys other than 's', 'r', 'e' and 'q' fall through and redisplay the menu.
                switch (consolePortReadBytes[0])
                {
                    case (int)'s':
                        Program.PTH_TEST();
                        Program.sampleA2D();
                        break;
                    case (int)'r':
                        Program.retractBellows();
                        break;
                    case (int)'e':
                        Program.extendBellows();
                        break;
                }
            }
            // The handler is reattached only when 'q' ends the loop.
            consolePort.DataReceived += new SerialDataReceivedEventHandler(consolePortDataReceived);
        }
        #endregion

    }
}
