/*
 * Drives an AT-command satellite modem on a serial port and turns its replies into queued text
 * lines. init opens the port, attaches the receive handler and sends the setup commands, paced by
 * sleeps rather than replies. The receive handler runs on the serial event thread; it splits
 * incoming bytes at each LF and enqueues every line on Program.sQueue. waitForResponse is polled
 * repeatedly: its first call sends a command and records the reply prefix to look for.
 * checkResponse sets gotResponse when a line carries that prefix, and the next poll reports it.
 * The parse methods pull signal quality and session status out of those reply lines.
 */
using System;
using Microsoft.SPOT;
using System.IO.Ports;
using static CPF.StructQueue;
using System.Text;

namespace CPF
{
    #region Iridium Modem class
    public static class IModem
    {
        /// <summary>
        /// available commands and responses:
        /// AT&D0
        /// AT&K0
        /// AT+SBDD2
        /// AT+CREG?
        /// AT+CSQ
        /// AT+SBDWT
        /// AT+SBDI
        /// AT+SBDIX
        /// AT+PA=A
        /// AT+PA=C
        /// </summary>
        public enum ReturnCodes
        {
            none = 0,
            CSQ = 1,
            SBDWT,
            SBDIX
        }

        /// <summary>
        /// Selects which command waitForResponse sends and which reply prefix it expects; none
        /// marks that no command is in flight.
        /// </summary>
        public enum commands
        {
            none = 0,
            d0,
            k0,
            sbdd2,
            creg,
            csq,
            sendSBDWT,
            loadSBDWT,
            sbdi,
            sbdix,
            papubx00,
            papubx04,
            sbdrt,
        }

        #region iridium modem codes
        private const string a3laSBDRT = "AT+SBDRT\r";  //spec says this repsonds with a "0" and a statement re: reading sbdt from remote
        private const string a3laCSQ = "AT+CSQ\r";      //spec says closer to 5  is better
        private const string a3laD0 = "AT&D0\r";        //dtr ignored, but messes response of K0 if not done
        private const string noEcho = "En=0\r";         // turn echo off
        private const string a3laK0 = "AT&K0\r";        //flow control off
        public static int returnCode;
        /// <summary>
        /// Byte count taken from the port at the start of the latest receive event; the handler
        /// copies exactly this many bytes.
        /// </summary>
        private static int bytesToRead = 0;
        #endregion

        /// <summary>
        /// Opened only by init; every send method writes to it and the receive handler reads from
        /// it.
        /// </summary>
        public static SerialPort iModemPort = new SerialPort("COM2", 19200, Parity.None, 8, StopBits.One);
        private static object iModemLock = new object();

        /// <summary>
        /// The order matters: buffers are cleared and qS gets its 512-byte array before the handler
        /// is attached, so the first enqueued line has storage. Stale bytes are discarded before
        /// the handler starts. The four setup commands are spaced one second apart, and no reply is
        /// checked here.
        /// </summary>
        public static void init()
        {
            Array.Clear(messageBytes, 0, messageBytes.Length);
            Array.Clear(bytesRead, 0, bytesRead.Length);
            qS.byteArray = new byte[512];
            // A blocking read gives up after 5000 ms.
            iModemPort.ReadTimeout = 5000;
            iModemPort.Open();
            iModemPort.DiscardInBuffer();
            iModemPort.DiscardOutBuffer();
            iModemPort.DataReceived += new SerialDataReceivedEventHandler(iModemDataReceived);
            sendD0();
            System.Threading.Thread.Sleep(1000);
            sendK0();
            System.Threading.Thread.Sleep(1000);
            sendSBDD2();
            System.Threading.Thread.Sleep(1000);
            sendNoEcho();
        }
        #region sendxxx functions
        /// <summary>
        /// Shared scratch buffer for outgoing commands; each send clears it, copies in one command
        /// and writes only that command's length, so leftover bytes never go out.
        /// </summary>
        private static byte[] txBytes = new byte[1024];
        private static readonly StringBuilder sbTemp = new StringBuilder(1024);
        public static int sendSBDRT()
        {
            Array.Clear(txBytes, 0, txBytes.Length);
            // The string length doubles as the byte count, which holds because each command string
            // is one byte per character.
            Array.Copy(UTF8Encoding.UTF8.GetBytes(a3laSBDRT), txBytes, a3laSBDRT.Length);
            iModemPort.Write(txBytes, 0, a3laSBDRT.Length);
            // Returns 1 whatever happens on the port.
            return 1;
        }
        public static int sendCSQ()
        {
            Array.Clear(txBytes, 0, txBytes.Length);
            Array.Copy(UTF8Encoding.UTF8.GetBytes(a3laCSQ), txBytes, a3laCSQ.Length);
            iModemPort.Write(txBytes, 0, a3laCSQ.Length);
            return 1;
        }
        public static void sendD0()
        {
            Array.Clear(txBytes, 0, txBytes.Length);
            Array.Copy(UTF8Encoding.UTF8.GetBytes(a3laD0), txBytes, a3laD0.Length);
            iModemPort.Write(txBytes, 0, a3laD0.Length);
        }
        public static void sendNoEcho()
        {
            Array.Clear(txBytes, 0, txBytes.Length);
            Array.Copy(UTF8Encoding.UTF8.GetBytes(noEcho), txBytes, noEcho.Length);
            iModemPort.Write(txBytes, 0, noEcho.Length);
        }
        public static void sendK0()
        {
            Array.Clear(txBytes, 0, txBytes.Length);
            Array.Copy(UTF8Encoding.UTF8.GetBytes(a3laK0), txBytes, a3laK0.Length);
            iModemPort.Write(txBytes, 0, a3laK0.Length);
        }
        /// <summary>
        /// Builds one comma-separated text report and writes it raw, with no AT prefix.
        /// waitForResponse expects READY after sendSBDWT and OK after this method. The report
        /// carries a timestamp, GPS latitude and longitude bytes, the message number, signal
        /// quality, the last MO status, the profile count, dive maxima, recovery mode, scaled
        /// bellows and battery values, pressure, the CTD profile text and the PUBX bytes.
        /// SignalQuality is -1 until parseSQ has run.
        /// </summary>
        public static int loadSBDWT()
        {
            sbTemp.Clear();

            // Date and time come from two separate DateTime.Now reads, joined by a literal T and
            // followed by a literal Z.
            sbTemp.Append(DateTime.Now.ToString("yyyy-MM-dd"));
            sbTemp.Append("T");
            sbTemp.Append(DateTime.Now.ToString("HH:mm:ss"));
            sbTemp.Append("Z,");
            sbTemp.Append(UTF8Encoding.UTF8.GetChars(EVK7GPS.latBytes));
            sbTemp.Append(",");
            sbTemp.Append(UTF8Encoding.UTF8.GetChars(EVK7GPS.lonBytes));
            sbTemp.Append(",");

            sbTemp.Append("SBDI Msg Num:");
            sbTemp.Append(Program.sbdiMsgNum.ToString());
            sbTemp.Append(",SQ=");
            sbTemp.Append(SignalQuality.ToString());
            sbTemp.Append(",");
            sbTemp.Append("moStat=");
            sbTemp.Append(Program.SBDI.moStatus.ToString());
            sbTemp.Append(",");
            sbTemp.Append(Program.profileNum.ToString());
            sbTemp.Append("of ");
            sbTemp.Append(Program.MaxProfiles.ToString());
            sbTemp.Append(",");
            sbTemp.Append(Program.MaxDivePressure.ToString("F1"));
            sbTemp.Append(",");
            sbTemp.Append(Program.MaxDiveCurrent.ToString("F1"));
            sbTemp.Append(",");
            sbTemp.Append(Program.SV.recoveryMode.ToString());
            sbTemp.Append(",");
            // Scaled by 100 before formatting; for example, a bellows position of 0.5 becomes 50
            // under the program's format specifier.
            sbTemp.Append((Program.bellowsPosition * 100d).ToString(Program.bellows_specifier));
            sbTemp.Append(",");
            sbTemp.Append((Program.batteryBusVolts * 100d).ToString(Program.battbus_specifier));
            sbTemp.Append(",");
            sbTemp.Append(Program.pthData.LPS331Pressure.ToString("F1"));
            sbTemp.Append(",");
            sbTemp.Append(datfnx.CTDprof);
            sbTemp.Append(UTF8Encoding.UTF8.GetChars(Program.pubxByteArray));

            // The byte arrays are decoded whole; their trailing zeros are left out of the message.
            sbTemp.Replace("\0", "");
            Debug.Print(DateTime.Now + "SBDWT message = " + sbTemp.ToString());

            // sbTemp.Length is the character count, and it equals the encoded byte count only
            // while every character in the report is single-byte.
            iModemPort.Write(UTF8Encoding.UTF8.GetBytes(sbTemp.ToString()), 0, sbTemp.Length);
            sbTemp.Clear();
            sbTemp.Append("Loaded SBDWT Buffer");
            // sbTemp is shared with the parsers, which run on the main thread as this does.
            EngrLogger.writeToColumns(sbTemp);
            return 1;
        }
        /// <summary>
        /// Writes the command that puts the modem into text-loading mode; the report itself goes
        /// out in loadSBDWT.
        /// </summary>
        public static void sendSBDWT()
        {
            iModemPort.Write(UTF8Encoding.UTF8.GetBytes(sbSBDWT.ToString()), 0, sbSBDWT.Length);
            sbTemp.Clear();
            sbTemp.Append("Sent SBDWT Command");
            EngrLogger.writeToColumns(sbTemp);
        }
        public static int sendSBDD2()
        {
            iModemPort.Write(UTF8Encoding.UTF8.GetBytes(sbSBDD2.ToString()), 0, sbSBDD2.Length);
            return 1;
        }
        public static int sendSBDI()
        {
            Array.Clear(txBytes, 0, txBytes.Length);
            Array.Copy(UTF8Encoding.UTF8.GetBytes(sbSBDI.ToString()), txBytes, sbSBDI.Length);
            iModemPort.Write(txBytes, 0, sbSBDI.Length);
            return 1;
        }
        public static void sendSBDIX()
        {
            Array.Clear(txBytes, 0, txBytes.Length);
            Array.Copy(UTF8Encoding.UTF8.GetBytes(sbSBDIX.ToString()), txBytes, sbSBDIX.Length);
            iModemPort.Write(txBytes, 0, sbSBDIX.Length);
        }
        public static void sendCREG()
        {
            Array.Clear(txBytes, 0, txBytes.Length);
            Array.Copy(UTF8Encoding.UTF8.GetBytes(sbCREG.ToString()), txBytes, sbCREG.Length);
            iModemPort.Write(txBytes, 0, sbCREG.Length);
        }

        public static void sendPAPUBX00()
        {
            Array.Clear(txBytes, 0, txBytes.Length);
            Array.Copy(UTF8Encoding.UTF8.GetBytes(sbPAPUBX00.ToString()), txBytes, sbPAPUBX00.Length);
            iModemPort.Write(txBytes, 0, sbPAPUBX00.Length);
        }

        public static void sendPAPUBX04()
        {
            Array.Clear(txBytes, 0, txBytes.Length);
            Array.Copy(UTF8Encoding.UTF8.GetBytes(sbPAPUBX04.ToString()), txBytes, sbPAPUBX04.Length);
            iModemPort.Write(txBytes, 0, sbPAPUBX04.Length);
        }
        #endregion
        #region iModem Message receipt routines and parsing
        #region iModem byte arrays, indices, buffers, your basic junk, etc
        /// <summary>
        /// Commands kept as builders; each send writes Length characters of one of them, carriage
        /// return included.
        /// </summary>
        private static readonly StringBuilder sbSBDWT = new StringBuilder("AT+SBDWT\r");
        private static readonly StringBuilder sbSBDD2 = new StringBuilder("AT+SBDD2\r");
        private static readonly StringBuilder sbSBDI = new StringBuilder("AT+SBDI\r");
        private static readonly StringBuilder sbSBDIX = new StringBuilder("AT+SBDIX\r");
        private static readonly StringBuilder sbCREG = new StringBuilder("AT+CREG?\r");
        private static readonly StringBuilder sbPAPUBX00 = new StringBuilder("AT+PA=A\r");
        private static readonly StringBuilder sbPAPUBX04 = new StringBuilder("AT+PA=C\r");
        /// <summary>
        /// Line terminator the receive handler splits on.
        /// </summary>
        private static byte LF = 10;
        /// <summary>
        /// Raw chunk from a single receive event, up to 2048 bytes.
        /// </summary>
        private static byte[] bytesRead = new byte[2048];
        /// <summary>
        /// Accumulates the current line across receive events, so a line split over two events is
        /// rejoined; messageIndex is the write position.
        /// </summary>
        public static byte[] messageBytes = new byte[2048];
        private static int messageIndex = 0;
        private static readonly StringBuilder sbRxMessage = new StringBuilder(2048);
        /// <summary>
        /// A single record reused for every line: its byteArray is cleared and refilled, and it is
        /// restamped before each enqueue.
        /// </summary>
        private static qStruct qS = new qStruct();
        /// <summary>
        /// Taken around each enqueue onto Program.sQueue, the queue this handler shares with the
        /// rest of the program.
        /// </summary>
        private static object IModemLock = new object();
        /// <summary>
        /// Stays at -1 until parseSQ stores a reading.
        /// </summary>
        private static int signalQuality = -1;
        #endregion
        #region iModemDataReceived routine collects bytes and puts them in a queue upon LF
        /// <summary>
        /// Walks each received byte into messageBytes. On LF it stamps qS with the time and program
        /// state and copies the whole line, terminator included, into qS.byteArray. It then
        /// enqueues the line as an IModem record and resets the line buffer. Bytes after the last
        /// LF stay in messageBytes for the next event.
        /// </summary>
        private static void iModemDataReceived(Object sender, SerialDataReceivedEventArgs e)
        {
            // for now, let the event grab as many bytes as it can and assume every CR/LF sent back is a legitimate command "response".  It isn't, but it should be for now.

            bytesToRead = iModemPort.BytesToRead;
            try
            {
                iModemPort.Read(bytesRead, 0, bytesToRead);
            }
            catch
            {
                Debug.Print("Iridium Modem Read Exception");
            }

            for (int ii = 0; ii < bytesToRead; ii++)
            {
                messageBytes[messageIndex] = bytesRead[ii];
                if (messageBytes[messageIndex] == LF)
                {
                    qS.timeStamp = DateTime.Now;
                    qS.state = Program.CPFState;
                    // The handler's own builder: sbTemp belongs to the main thread.
                    sbRxMessage.Clear();
                    // For "OK\r\n" the LF sits at messageIndex 3, so 2 characters are decoded,
                    // giving "OK".
                    sbRxMessage.Append(UTF8Encoding.UTF8.GetChars(messageBytes, 0, (messageIndex - 1)));  // don't print the terminal characters
                    Debug.Print(DateTime.Now + " iModem Message = " + sbRxMessage.ToString());
                    Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
                    // Copies messageIndex + 1 bytes, so the CR and LF travel with the queued line;
                    // for "OK\r\n" that is 4 bytes.
                    Array.Copy(messageBytes, qS.byteArray, messageIndex + 1);
                    qS.qRecordType = QRecordType.IModem;
                    lock (IModemLock)
                    {
                        Program.sQueue.Enqueue(qS);
                    }
                    messageIndex = 0;
                    Array.Clear(messageBytes, 0, messageBytes.Length);
                    returnCode = 0;
                }
                else
                {
                    messageIndex++;
                }
            }
        }
        #endregion
        #region iModem waitForResponse returns 0: busy/keep waiting, 1: returned with success, -1: returned with fail, -2: retry
        /// <summary>
        /// Text copy of the prefix now sought; it is kept in step with expectedResponse but not
        /// read in the code shown.
        /// </summary>
        private static readonly StringBuilder expectedResponseSB = new StringBuilder(64);
        /// <summary>
        /// True from the moment a command is sent until waitForResponse reports success or gives
        /// up; checkResponse ignores every line while it is false.
        /// </summary>
        public static bool waitingForResponse = false;
        /// <summary>
        /// Set only by matchesExpected and read by the next poll of waitForResponse.
        /// </summary>
        public static bool gotResponse = false;
        private static readonly StringBuilder d0Response = new StringBuilder("AT&D0");
        private static readonly StringBuilder k0Response = new StringBuilder("AT&K0");
        private static readonly StringBuilder sbdd2Response = new StringBuilder("AT+SBDD2");
        /// <summary>
        /// Unlike most entries, this is a whole reply rather than a bare prefix, so only that exact
        /// registration answer counts.
        /// </summary>
        private static readonly StringBuilder cregResponse = new StringBuilder("+CREG:000,001");
        private static readonly StringBuilder csqResponse = new StringBuilder("+CSQ:");
        private static readonly StringBuilder sbdrtResponse = new StringBuilder("+SBDRT:");
        private static readonly StringBuilder sendSBDWTResponse = new StringBuilder("READY");
        private static readonly StringBuilder loadSBDWTResponse = new StringBuilder("OK");
        private static readonly StringBuilder sbdiResponse = new StringBuilder("+SBDI:");
        private static readonly StringBuilder sbdixResponse0 = new StringBuilder("+SBDIX:");
        /// <summary>
        /// Candidate reply prefixes for the session command, tried in order until one matches; it
        /// currently holds one entry.
        /// </summary>
        private static readonly StringBuilder[] sbdixResponses = { sbdixResponse0 };
        private static readonly StringBuilder papubx00Response = new StringBuilder("$PUBX,00");
        private static readonly StringBuilder papubx04Response = new StringBuilder("$PUBX,04");
        /// <summary>
        /// Zero-padded copy of the prefix sought; only the first expectedResponseLength bytes take
        /// part in matching.
        /// </summary>
        private static byte[] expectedResponse = new byte[64];
        private static int expectedResponseLength = 0;
        /// <summary>
        /// Incremented on each send and cleared on success or exhaustion, so it counts sends of the
        /// current command.
        /// </summary>
        private static int numRetries = 0;
        /// <summary>
        /// Because the timeout test is numRetries &gt; 3 and each send adds one, a command is sent
        /// four times. After the fourth timeout, the poll returns -1.
        /// </summary>
        private static readonly int maxNumRetries = 3;
        private static DateTime wfrStartTime = new DateTime(0L);
        private static DateTime timeNow = new DateTime(0L);
        private static readonly TimeSpan wfrTimeout = new TimeSpan(0, 0, 40);
        private static readonly string wfrFail = "IModem waitingForResponse expended all retries";
        private static commands currentCommand = commands.none;
        private static StringBuilder sbResponse = new StringBuilder(256);
        private static StringBuilder sbExpectedResponse = new StringBuilder(256);
        /// <summary>
        /// Call repeatedly from a loop. When no command is pending, the call sends commandNum and
        /// returns 0. Later calls return 1 once a match has arrived, or 0 while fewer than secs
        /// seconds have passed. After that they return -2, which clears the pending flag so the
        /// next call resends, or -1 when retries are spent. secs is converted to 100 ns ticks; for
        /// example, 30 s is 300,000,000 ticks.
        /// </summary>
        public static int waitForResponse(commands commandNum, int secs)
        {
            if (waitingForResponse)
            {
                Debug.Print(DateTime.Now.Ticks.ToString());
                Debug.Print(wfrStartTime.Ticks.ToString());

                if (gotResponse)
                {
                    // Success clears the retry count and the current command, so the next call
                    // starts a new command from scratch.
                    waitingForResponse = false;
                    numRetries = 0;
                    currentCommand = commands.none;
                    return 1;
                }
                else if ((DateTime.Now.Ticks - wfrStartTime.Ticks) > (secs * 10000000L))
                {
                    if (numRetries > maxNumRetries)
                    {
                        waitingForResponse = false;
                        numRetries = 0;
                        gotResponse = false;
                        currentCommand = commands.none;
                        Debug.Print(wfrFail);
                        return -1;
                    }
                    else
                    {
                        // Clearing the flag makes the next call take the send branch again with
                        // the same retry count still in place.
                        waitingForResponse = false;
                        sbTemp.Clear();
                        sbTemp.Append("IModem waitingForResponse try number ");
                        sbTemp.Append(numRetries);
                        if (commandNum == commands.sbdi || commandNum == commands.sbdix)
                        {
                            Program.sbdiTryNum = numRetries;
                            // Rebuilds and writes a fresh report before a session retry so the try
                            // number goes out with it, behind the command that loads the buffer.
                            sendSBDWT();
                            loadSBDWT();
                        }

                        return -2;
                    }
                }
                else return 0;
            }
            else
            {
                // Recorded before sending so checkResponse knows whether to try the session-reply
                // list.
                currentCommand = commandNum;

                // Cleared so a shorter prefix leaves no bytes behind from the previous command.
                Array.Clear(expectedResponse, 0, expectedResponse.Length);
                switch (commandNum)
                {
                    case commands.d0:
                        Array.Copy(UTF8Encoding.UTF8.GetBytes(d0Response.ToString()), expectedResponse, d0Response.Length);
                        expectedResponseSB.Clear();
                        expectedResponseSB.Append(d0Response);
                        expectedResponseLength = d0Response.Length;
                        sendD0();
                        break;
                    case commands.k0:
                        Array.Copy(UTF8Encoding.UTF8.GetBytes(k0Response.ToString()), expectedResponse, k0Response.Length);
                        expectedResponseSB.Clear();
                        expectedResponseSB.Append(k0Response);
                        expectedResponseLength = k0Response.Length;
                        sendK0();
                        break;
                    case commands.sbdd2:
                        Array.Copy(UTF8Encoding.UTF8.GetBytes(sbdd2Response.ToString()), expectedResponse, sbdd2Response.Length);
                        expectedResponseSB.Clear();
                        expectedResponseSB.Append(sbdd2Response);
                        expectedResponseLength = sbdd2Response.Length;
                        sendSBDD2();
                        break;
                    case commands.creg:
                        Array.Copy(UTF8Encoding.UTF8.GetBytes(cregResponse.ToString()), expectedResponse, cregResponse.Length);
                        expectedResponseSB.Clear();
                        expectedResponseSB.Append(cregResponse);
                        expectedResponseLength = cregResponse.Length;
                        sendCREG();
                        break;
                    case commands.csq:
                        Array.Copy(UTF8Encoding.UTF8.GetBytes(csqResponse.ToString()), expectedResponse, csqResponse.Length);
                        expectedResponseSB.Clear();
                        expectedResponseSB.Append(csqResponse);
                        expectedResponseLength = csqResponse.Length;
                        sendCSQ();
                        break;
                    case commands.sbdrt:
                        Array.Copy(UTF8Encoding.UTF8.GetBytes(sbdrtResponse.ToString()), expectedResponse, sbdrtResponse.Length);
                        expectedResponseSB.Clear();
                        expectedResponseSB.Append(sbdrtResponse);
                        expectedResponseLength = sbdrtResponse.Length;
                        sendSBDRT();
                        break;
                    case commands.sendSBDWT:
                        Array.Copy(UTF8Encoding.UTF8.GetBytes(sendSBDWTResponse.ToString()), expectedResponse, sendSBDWTResponse.Length);
                        expectedResponseSB.Clear();
                        expectedResponseSB.Append(sendSBDWTResponse);
                        expectedResponseLength = sendSBDWTResponse.Length;
                        sendSBDWT();
                        break;
                    case commands.loadSBDWT:
                        Array.Copy(UTF8Encoding.UTF8.GetBytes(loadSBDWTResponse.ToString()), expectedResponse, loadSBDWTResponse.Length);
                        expectedResponseSB.Clear();
                        expectedResponseSB.Append(loadSBDWTResponse);
                        expectedResponseLength = loadSBDWTResponse.Length;
                        loadSBDWT();
                        break;
                    case commands.sbdi:
                        Array.Copy(UTF8Encoding.UTF8.GetBytes(sbdiResponse.ToString()), expectedResponse, sbdiResponse.Length);
                        expectedResponseSB.Clear();
                        expectedResponseSB.Append(sbdiResponse);
                        expectedResponseLength = sbdiResponse.Length;
                        sendSBDI();
                        break;
                    case commands.sbdix:
                        // expected response is set on receipt, as it accepts one of the responses in sbdixResponses[]
                        sendSBDIX();
                        break;
                    case commands.papubx00:
                        Array.Copy(UTF8Encoding.UTF8.GetBytes(papubx00Response.ToString()), expectedResponse, papubx00Response.Length);
                        expectedResponseSB.Clear();
                        expectedResponseSB.Append(papubx00Response);
                        expectedResponseLength = papubx00Response.Length;
                        sendPAPUBX00();
                        break;
                    case commands.papubx04:
                        Array.Copy(UTF8Encoding.UTF8.GetBytes(papubx04Response.ToString()), expectedResponse, papubx04Response.Length);
                        expectedResponseSB.Clear();
                        expectedResponseSB.Append(papubx04Response);
                        expectedResponseLength = papubx04Response.Length;
                        sendPAPUBX04();
                        break;
                }
                // The timer starts after the write call returns, so the timeout counts from when
                // the command was handed to the port.
                wfrStartTime = DateTime.Now;
                numRetries++;
                gotResponse = false;// reset before sending command
                waitingForResponse = true;
                return 0;
            }
        }

        /// <summary>
        /// Prints the full 64-byte expected buffer next to the received bytes; trailing zero bytes
        /// are decoded along with the rest.
        /// </summary>
        private static void printComparison(byte[] response)
        {
            sbExpectedResponse.Clear();
            sbExpectedResponse.Append("Looking for IModem-->");
            sbExpectedResponse.Append(UTF8Encoding.UTF8.GetChars(expectedResponse));
            sbExpectedResponse.AppendLine("<--");
            Debug.Print(sbExpectedResponse.ToString());
            sbResponse.Clear();
            sbResponse.Append("Got-->");
            sbResponse.Append(UTF8Encoding.UTF8.GetChars(response));
            sbResponse.AppendLine("<--");
            Debug.Print(sbResponse.ToString());
        }

        /// <summary>
        /// Searches the whole response for the expected prefix at any offset; a negative result
        /// means it was not found. On a match it hands the same array reference to
        /// Program.wfrResponse, so later changes to that array show there too.
        /// </summary>
        private static bool matchesExpected(byte[] response)
        {
            if (GHI.Utilities.Arrays.Contains(response, 0, expectedResponse, 0, expectedResponseLength) < 0)
                return false;
            gotResponse = true;
            Program.wfrResponse.byteArray = response;
            Debug.Print("Correct response received");
            return true;
        }

        /// <summary>
        /// A line is skipped when nothing is pending or when it is no longer than the prefix; a
        /// bare 2-byte "OK" is ignored against the 2-byte prefix, but "OK\r\n" at 4 bytes is
        /// checked.
        /// </summary>
        public static void checkResponse(byte[] response)
        {
            int responseLength = response.Length;
            if (!waitingForResponse || responseLength <= expectedResponseLength)
                return;

            if (currentCommand != commands.sbdix)
            {
                printComparison(response);
                // Signal quality is parsed only from a line that matched while the current command
                // was CSQ.
                if (matchesExpected(response) && currentCommand == commands.csq)
                    parseSQ(response);
            }
            else
            {
                // Loads each candidate into the expected buffers before testing it. After the
                // loop, they hold the matching candidate, or the last one tried.
                for (int ii = 0; ii < sbdixResponses.Length; ii++)
                {
                    Array.Copy(UTF8Encoding.UTF8.GetBytes(sbdixResponses[ii].ToString()), expectedResponse, sbdixResponses[ii].Length);
                    expectedResponseSB.Clear();
                    expectedResponseSB.Append(sbdixResponses[ii]);
                    expectedResponseLength = sbdixResponses[ii].Length;
                    printComparison(response);
                    if (matchesExpected(response))
                        break;
                }
            }
        }

        /// <summary>
        /// Reads one digit after the first colon and subtracts 48 to turn the character into a
        /// number; "+CSQ:4" gives 4. A second digit would be ignored, and a line with no colon
        /// leaves the stored value as it was.
        /// </summary>
        public static void parseSQ(byte[] inBytes)
        {
            // "+CSQ:4"
            // Signal Quality is reported in the range from 0 (no signal) to 5 (best quality)
            int csqLocation = -1;
            csqLocation = Array.IndexOf(inBytes, (byte)':');
            if (csqLocation >= 0)
                SignalQuality = inBytes[csqLocation + 1] - 48;
        }

        /// <summary>
        /// Logs the line, then returns the MO status digit two bytes past the first colon. "+SBDIX:
        /// 0, 12, ..." returns 0, a line with no colon returns -1, and only one digit is read.
        /// </summary>
        public static int parseSBDIX(byte[] inBytes)
        {
            // "+SBDIX: M, m, R, r, T, Q<CR><LF>"
            // where M is MO State, m is MOMSN, R is MT State, r is MTMSN, T is MT Length and Q is MT Queued
            // MO State / Status is 0 to 4 (0=success, 1=>success but no messages transfered, 2=>success, but delayed sending because IMEI rate exceeded, 3-4=>failed)
            int sbdixLocation = -1;
            sbTemp.Clear();
            sbTemp.Append("Parsing: ");
            sbTemp.Append(UTF8Encoding.UTF8.GetChars(inBytes));
            EngrLogger.writeToColumns(sbTemp);
            sbdixLocation = Array.IndexOf(inBytes, (byte)':');
            // The MO status follows the colon and its space.
            if (sbdixLocation >= 0)
                return inBytes[sbdixLocation + 2] - 48;
            else return -1;
        }
        /// <summary>
        /// Zeros all six fields first, so a line whose first five bytes fail the prefix test leaves
        /// them all at 0. Past the first colon, the comma count picks the field. Digits accumulate
        /// in base 10 and other characters are skipped; "+SBDI: 1, 23, 0, 0, 0, 0\r\n" yields
        /// moStatus 1 and momsn 23.
        /// </summary>
        public static void parseSBDI(byte[] inBytes)
        {
            // "+SBDI: 0, 0, 0, 0, 0, 0<CR><LF>"
            // where M is MO State, m is MOMSN, R is MT State, r is MTMSN, T is MT Length and Q is MT Queued

            // count five commas, sign SBDI=XXXX
            int comma = 0, location;
            Program.SBDI.moStatus = 0;
            Program.SBDI.momsn = 0;
            Program.SBDI.mtStatus = 0;
            Program.SBDI.mtmsn = 0;
            Program.SBDI.mtLength = 0;
            Program.SBDI.mtQueued = 0;
            sbTemp.Clear();
            sbTemp.Append("Parsing: ");
            sbTemp.Append(UTF8Encoding.UTF8.GetChars(inBytes));
            EngrLogger.writeToColumns(sbTemp);
            if (inBytes[0] == 0x2b && inBytes[1] == 0x53 && inBytes[2] == 0x42 && inBytes[3] == 0x44 && inBytes[4] == 0x49)
            {
                comma = 0;
                // When there is no colon, IndexOf returns -1, so scanning starts at byte 0.
                location = Array.IndexOf(inBytes, (byte)':') + 1;
                for (; location < inBytes.Length; location++)
                {
                    switch (comma)
                    {
                        case 0:
                            if (inBytes[location] == 0x2c)
                                comma++;
                            else if (inBytes[location] >= 0x30 && inBytes[location] <= 0x39)
                                Program.SBDI.moStatus = (Program.SBDI.moStatus * 10) + (inBytes[location] - 48);
                            break;
                        case 1:
                            if (inBytes[location] == 0x2c)
                                comma++;
                            else if (inBytes[location] >= 0x30 && inBytes[location] <= 0x39)
                                Program.SBDI.momsn = ((Program.SBDI.momsn * 10) + (inBytes[location] - 48));
                            break;
                        case 2:
                            if (inBytes[location] == 0x2c)
                                comma++;
                            else if (inBytes[location] >= 0x30 && inBytes[location] <= 0x39)
                                Program.SBDI.mtStatus = ((Program.SBDI.mtStatus * 10) + (inBytes[location] - 48));
                            break;
                        case 3:
                            if (inBytes[location] == 0x2c)
                                comma++;
                            else if (inBytes[location] >= 0x30 && inBytes[location] <= 0x39)
                                Program.SBDI.mtmsn = ((Program.SBDI.mtmsn * 10) + (inBytes[location] - 48));
                            break;
                        case 4:
                            if (inBytes[location] == 0x2c)
                                comma++;
                            else if (inBytes[location] >= 0x30 && inBytes[location] <= 0x39)
                                Program.SBDI.mtLength = ((Program.SBDI.mtLength * 10) + (inBytes[location] - 48));
                            break;
                        case 5:
                            // The last field ends at CR, LF, NUL or a space after it (the space
                            // after its comma is skipped). After that comma is 6, no case matches,
                            // and the remaining bytes are ignored.
                            if (inBytes[location] == 0x0a || inBytes[location] == 0x0d || (inBytes[location] == 0x20 && inBytes[location - 1] != 0x2c) || inBytes[location] == 0x00)
                                comma++;// terminator
                            else if (inBytes[location] >= 0x30 && inBytes[location] <= 0x39)
                                Program.SBDI.mtQueued = ((Program.SBDI.mtQueued * 10) + (inBytes[location] - 48));
                            break;
                    }
                }
            }
        }
        #endregion
        #endregion
        #region Modem class properties
        /// <summary>
        /// Plain wrapper over signalQuality, written by parseSQ and read into each report that
        /// loadSBDWT builds.
        /// </summary>
        public static int SignalQuality
        {
            get { return signalQuality; }
            set { signalQuality = value; }
        }

        #endregion
    }
    #endregion
}
