/*
 * Talks to a GPS receiver over the shared I2C bus and turns its PUBX text replies into values the
 * rest of the program reads. sendI2CCmd writes a command, polls a two-byte reply length, then
 * reads the reply one byte at a time, keeping text from the first 'U' through the first line feed,
 * and returns it in a reused StringBuilder. Replies to commands other than PUBX,04 are also queued
 * on Program.sQueue as EVK7 records. parsePUBX pulls HDOP from a reply into Program.PUBX.HDOP,
 * parsePUBX00 copies position text into latBytes and lonBytes, and setSystemTime sets the clock
 * from fixed character positions. init must run before anything is queued, and every buffer is
 * static and reused between calls.
 */
using System;
using System.Text;
using System.IO.Ports;
using System.Threading;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;

namespace CPF
{
    public static class EVK7GPS
    {
        /// <summary>
        /// Serializes the Enqueue calls this class makes on Program.sQueue.
        /// </summary>
        private static Object evk7Lock = new System.Object();
        /// <summary>
        /// One record reused for every queued message; its byteArray stays null until init
        /// allocates 512 bytes, so Array.Clear on it throws if init has not run.
        /// </summary>
        private static StructQueue.qStruct qS = new StructQueue.qStruct();
        /// <summary>
        /// Scratch text shared by the parse methods and sendI2CCmd, so nothing left in it survives
        /// the next call to any of them.
        /// </summary>
        private static StringBuilder sbTemp = new StringBuilder(128);
        private const string evk7PUBX00Cmd = "$PUBX,00*33\r\n";
        private const string evk7PUBX04Cmd = "$PUBX,04*37\r\n";
        /// <summary>
        /// The arguments are bus address 66 and a 100 kHz clock; sendI2CCmd puts this on the shared
        /// Program.g400I2C device before each exchange.
        /// </summary>
        private static I2CDevice.Configuration evk7I2CConfig = new I2CDevice.Configuration((ushort)66, 100);
        private static int evk7CharsIndex = 0;
        private static int numBytes = 0;
        private static byte[] txBytes = new byte[64];
        private static byte LF = 10;
        /// <summary>
        /// bytesRead holds raw input; messageBytes gathers one line of it, with messageIndex as its
        /// next free slot.
        /// </summary>
        private static byte[] bytesRead = new byte[2048];
        private static byte[] messageBytes = new byte[2048];
        private static int messageIndex = 0;
        public struct Position
        {
            public double lat;
            public double lon;
        }
        private static Position parsedPosition;
        /// <summary>
        /// Filled by parsePUBX00 with two comma-joined fields as ASCII text, followed by zero
        /// bytes.
        /// </summary>
        public static byte[] latBytes = new byte[16];
        public static byte[] lonBytes = new byte[16];
        /// <summary>
        /// Holds one field at a time; it is cleared before every getField call.
        /// </summary>
        private static byte[] fieldBytes = new byte[16];
        private static byte[] decMinBytes = new byte[16];
        private static byte[] degMinBytes = new byte[16];
        private const byte dPoint = (byte)'.';
        private const byte comma = (byte)',';
        private const byte nullByte = (byte)0;
        private const byte north = (byte)'N';
        private const byte south = (byte)'S';
        private const byte east = (byte)'E';
        private const byte west = (byte)'W';
        private static DateTime pubx04DateTime = new DateTime(2015, 1, 1, 0, 0, 0);
        public static void init()
        {
            qS.byteArray = new byte[512];
        }
        /// <summary>
        /// Clears txBytes and copies the command into it; the text is ASCII, so its character count
        /// equals its byte count.
        /// </summary>
        public static void sendPUBX00()
        {
            Array.Clear(txBytes, 0, txBytes.Length);
            Array.Copy(Encoding.UTF8.GetBytes(evk7PUBX00Cmd), txBytes, evk7PUBX00Cmd.Length);
        }
        public static void sendPUBX04()
        {
            Array.Clear(txBytes, 0, txBytes.Length);
            Array.Copy(Encoding.UTF8.GetBytes(evk7PUBX04Cmd), txBytes, evk7PUBX04Cmd.Length);
        }
        /// <summary>
        /// Expects a reply that starts with "UBX", as sendI2CCmd's replies do; HDOP is zeroed
        /// first, so any other input leaves it at 0.0.
        /// </summary>
        public static void parsePUBX(byte[] inBytes)
        {
            Program.PUBX.HDOP = 0.0;
            sbTemp.Clear();
            sbTemp.Append("Parsing: ");
            sbTemp.Append(Encoding.UTF8.GetChars(inBytes));
            Debug.Print(sbTemp.ToString());
            if (inBytes[0] == (byte)'U' &&
                inBytes[1] == (byte)'B' &&
                inBytes[2] == (byte)'X')
            {
                // parseFlag steps through states: 0 counts commas, 1 reads integer digits, 2 reads
                // fraction digits, and 3 ignores the rest of the buffer.
                int parseFlag = 0;
                int commaCount = 0;
                int hdopFlag = 0;
                double hdopOrder = 10.0;
                // Starts just past the 'X' at index 2, so the comma right after "UBX" is the first
                // one counted.
                for (int i = Array.IndexOf(inBytes, (byte)'X') + 1; i < inBytes.Length; i++)
                {
                    switch (parseFlag)
                    {
                        case 0:
                            if (inBytes[i] == (byte)comma) commaCount++;
                            // The fifteenth comma is counted before the switch, so the next byte
                            // is the first one of the HDOP field.
                            if (commaCount == 15) parseFlag++;
                            break;
                        case 1:
                            if (inBytes[i] == (byte)dPoint) //decimal point
                            {
                                parseFlag++;
                            }
                            else if (inBytes[i] == (byte)'-') // negative sign
                            {
                                hdopFlag = 1;
                            }
                            else if (inBytes[i] >= 48 && inBytes[i] <= 57) //number
                            {
                                // Each digit shifts the integer part one place left: '1' then '2'
                                // gives 12.0.
                                Program.PUBX.HDOP = Program.PUBX.HDOP * 10 + (inBytes[i] - 48);
                            }
                            break;
                        case 2:
                            if (inBytes[i] == (byte)comma)
                            {
                                parseFlag++;
                                hdopOrder = 10;
                            }
                            else
                                if (inBytes[i] >= 48 && inBytes[i] <= 57)
                                {
                                    // Each fraction digit is divided by a growing power of ten:
                                    // for "1.25", 2/10 and then 5/100 are added, giving 1.25.
                                    Program.PUBX.HDOP = Program.PUBX.HDOP + (inBytes[i] - 48) / hdopOrder;
                                    hdopOrder *= 10;
                                }
                            break;
                    }
                }
                // The sign is applied once the number is complete, so a '-' anywhere in the
                // integer part negates the whole value.
                if (hdopFlag == 1) Program.PUBX.HDOP *= -1;
            }
        }
        /// <summary>
        /// Joins fields 3 and 4 of inBytes with a comma into latBytes, and fields 5 and 6 into
        /// lonBytes, using Utils.getField to pick each field.
        /// </summary>
        public static void parsePUBX00(byte[] inBytes)
        {
            // get lat value
            try
            {
                // Clearing leaves zeros after whatever getField writes, so IndexOf(nullByte) marks
                // the field's end; a field that fills all 16 bytes gives -1, GetChars throws, and
                // control reaches the catch.
                Array.Clear(fieldBytes, 0, fieldBytes.Length);
                Array.Clear(decMinBytes, 0, decMinBytes.Length);
                Array.Clear(degMinBytes, 0, degMinBytes.Length);
                Array.Clear(latBytes, 0, latBytes.Length);
                Utils.getField(inBytes, comma, 3, ref fieldBytes);
                sbTemp.Clear();
                sbTemp.Append(Encoding.UTF8.GetChars(fieldBytes, 0, Array.IndexOf(fieldBytes, nullByte)));
                sbTemp.Append(',');
                Array.Clear(fieldBytes, 0, fieldBytes.Length);
                Utils.getField(inBytes, comma, 4, ref fieldBytes);
                sbTemp.Append(Encoding.UTF8.GetChars(fieldBytes, 0, Array.IndexOf(fieldBytes, nullByte)));
                // A joined text longer than the 16 bytes of latBytes makes Array.Copy throw, which
                // also ends in the catch.
                Array.Copy(Encoding.UTF8.GetBytes(sbTemp.ToString()), latBytes, sbTemp.Length);

                // get lon value
                Array.Clear(fieldBytes, 0, fieldBytes.Length);
                Array.Clear(decMinBytes, 0, decMinBytes.Length);
                Array.Clear(degMinBytes, 0, degMinBytes.Length);
                Array.Clear(lonBytes, 0, lonBytes.Length);
                Utils.getField(inBytes, comma, 5, ref fieldBytes);
                sbTemp.Clear();
                sbTemp.Append(Encoding.UTF8.GetChars(fieldBytes, 0, Array.IndexOf(fieldBytes, nullByte)));
                sbTemp.Append(',');
                Array.Clear(fieldBytes, 0, fieldBytes.Length);
                Utils.getField(inBytes, comma, 6, ref fieldBytes);
                sbTemp.Append(Encoding.UTF8.GetChars(fieldBytes, 0, Array.IndexOf(fieldBytes, nullByte)));
                Array.Copy(Encoding.UTF8.GetBytes(sbTemp.ToString()), lonBytes, sbTemp.Length);
            }
            catch
            {
                // Both outputs are reset together even when only the longitude step threw, so a
                // half-updated pair is never left behind.
                parsedPosition.lat = 0.0;
                parsedPosition.lon = 0.0;
                Array.Clear(latBytes, 0, latBytes.Length);
                Array.Copy(Encoding.UTF8.GetBytes("0.0"), latBytes, "0.0".Length);
                Array.Clear(lonBytes, 0, lonBytes.Length);
                Array.Copy(Encoding.UTF8.GetBytes("0.0"), lonBytes, "0.0".Length);
            }
        }
        /// <summary>
        /// Each byte is appended to messageBytes; a line feed queues the line, the LF included, as
        /// an EVK7 record and restarts the buffer.
        /// </summary>
        private static void evk7DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            int bytesToRead = 0;
            try
            {
            }
            catch
            {
                Debug.Print("EVK7 GPS Read Exception");
            }
            for (int i = 0; i < bytesToRead; i++)
            {
                messageBytes[messageIndex] = bytesRead[i];
                if (messageBytes[messageIndex] == LF)
                {
                    qS.timeStamp = DateTime.Now;
                    qS.state = Program.CPFState;
                    Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
                    // messageIndex + 1 counts the line feed itself.
                    Array.Copy(messageBytes, qS.byteArray, messageIndex + 1);
                    qS.qRecordType = StructQueue.QRecordType.EVK7;
                    lock (evk7Lock)
                    {
                        Program.sQueue.Enqueue(qS);
                    }
                    messageIndex = 0;
                    // Clearing leaves zeros after the next line, which it will overwrite from slot
                    // 0.
                    Array.Clear(messageBytes, 0, messageBytes.Length);
                }
                else
                {
                    messageIndex++;
                }
            }
        }
        /// <summary>
        /// Reads two-digit pairs at fixed positions of a reply that starts "UBX,04,": 7-8 give the
        /// hour, 9-10 the minute, 11-12 the second, 17-18 the day, 19-20 the month, and 21-22 the
        /// year after 2000. Each pair is tens * 10 + units with '0' (48) subtracted, so '4','7'
        /// gives 47. inSB must hold at least 23 characters.
        /// </summary>
        public static void setSystemTime(StringBuilder inSB)
        {
            int timeUTChour = (inSB[7] - (byte)48) * 10 + (inSB[8] - (byte)48);
            int timeUTCmin = (inSB[9] - (byte)48) * 10 + (inSB[10] - (byte)48);
            int timeUTCsec = (inSB[11] - (byte)48) * 10 + (inSB[12] - (byte)48);
            int timeUTCday = (inSB[17] - (byte)48) * 10 + (inSB[18] - (byte)48);
            int timeUTCmon = (inSB[19] - (byte)48) * 10 + (inSB[20] - (byte)48);
            int timeUTCyear = 2000 + (inSB[21] - (byte)48) * 10 + (inSB[22] - (byte)48);
            // A value out of range, such as a zero month, makes the DateTime constructor throw
            // before SetLocalTime runs.
            pubx04DateTime = new DateTime(timeUTCyear, timeUTCmon, timeUTCday, timeUTChour, timeUTCmin, timeUTCsec);
            Utility.SetLocalTime(pubx04DateTime);
        }
        private static I2CDevice.I2CTransaction[] cmdXaction = new I2CDevice.I2CTransaction[1];
        private static I2CDevice.I2CTransaction[] numBytesXAction = new I2CDevice.I2CTransaction[2];
        private static I2CDevice.I2CTransaction[] readFFXAction = new I2CDevice.I2CTransaction[2];
        /// <summary>
        /// These two address bytes are written before the two-byte reply length is read.
        /// </summary>
        private static byte[] numBytesAddr = { (byte)0xFD, (byte)0xFE };
        private static byte[] numBytesValue = new byte[2];

        private static byte[] evk7Chars = new byte[256];
        /// <summary>
        /// This address is written before each single-byte read of reply data.
        /// </summary>
        private static byte[] ffAddr = { (byte)0xFF };
        private static byte[] ffValue = new byte[1];

        /// <summary>
        /// The same instance is returned to every caller, and the next call clears and refills it,
        /// so callers must use or copy the text before calling again.
        /// </summary>
        private static StringBuilder returnSB = new StringBuilder(256);
        public static StringBuilder sendI2CCmd(String command)
        {
            Program.g400I2C.Config = evk7I2CConfig;
            byte[] stopSend = { (byte)0xFF };
            byte[] cmdChars = Encoding.UTF8.GetBytes(command);
            cmdXaction[0] = I2CDevice.CreateWriteTransaction(cmdChars);
            // Execute returns the number of bytes transferred; 0 means the write failed, which is
            // only printed, and polling goes on regardless.
            if (Program.g400I2C.Execute(cmdXaction, 1000) == 0) Debug.Print("Error writing command array");

            int evk7Chars_index = 0;
            int expected = 0;
            numBytesXAction[0] = I2CDevice.CreateWriteTransaction(numBytesAddr);
            numBytesXAction[1] = I2CDevice.CreateReadTransaction(numBytesValue);
            Array.Clear(numBytesValue, 0, numBytesValue.Length);
            Array.Clear(evk7Chars, 0, evk7Chars.Length);
            // Polls up to 10 times, sleeping 200 ms after each try that fails or reads an unusable
            // length, so a silent device costs about 2 s plus timeouts.
            for (int i = 0; i < 10; i++)
            {
                if (Program.g400I2C.Execute(numBytesXAction, 1000) != 0)
                {
                    // The length is big-endian: bytes 0x01 and 0x2C give 256 + 44 = 300.
                    expected = 256 * numBytesValue[0] + numBytesValue[1];
                    // Zero and 65535 (both bytes 0xFF) are both rejected as lengths.
                    if (expected > 0 && expected < 65535)
                    {
                        break;
                    }
                }
                else
                {
                    Debug.Print("Failed to perform numBytes I2C transaction");
                }
                Thread.Sleep(200);
            }
            if (expected > 0 && expected < 65535)
            {
                readFFXAction[0] = I2CDevice.CreateWriteTransaction(ffAddr);
                readFFXAction[1] = I2CDevice.CreateReadTransaction(ffValue);
                evk7CharsIndex = 0;
                // One transaction reads one byte; a failed read still uses up one of the expected
                // count.
                for (int i = 0; i < expected; i++)
                {
                    if (Program.g400I2C.Execute(readFFXAction, 1000) != 0)
                    {
                        // Bytes before the first 'U' are dropped, so the kept reply begins "UBX",
                        // which parsePUBX checks for and setSystemTime's positions assume.
                        if (evk7CharsIndex == 0)
                        {
                            if (ffValue[0] == (byte)'U')
                            {
                                evk7Chars[evk7CharsIndex] = ffValue[0];
                                evk7CharsIndex++;
                            }
                        }
                        else
                        {
                            if (ffValue[0] == LF)
                            {
                                evk7Chars[evk7CharsIndex] = ffValue[0];
                                evk7CharsIndex++;
                                break;
                            }
                            else
                            {
                                evk7Chars[evk7CharsIndex] = ffValue[0];
                                evk7CharsIndex++;
                            }
                        }
                        // At 256 bytes the read stops without a line feed being seen.
                        if (evk7CharsIndex >= evk7Chars.Length)
                        {
                            break;
                        }
                    }
                    else
                    {
                        Debug.Print("Failed to perform readFF I2C transaction");
                    }
                }
            }
            returnSB.Clear();
            // evk7Chars is cleared above, so a first byte of zero means no reply was kept.
            if (evk7Chars[0] == 0) return returnSB;
            // All 256 bytes are decoded, so zero characters follow the reply text in returnSB.
            returnSB.Append(Encoding.UTF8.GetChars(evk7Chars));
            sbTemp.Clear();
            sbTemp.Append("GPS I2C read = ");
            sbTemp.Append(returnSB);
            // Replies to PUBX,04 commands are only returned; all other replies are also queued.
            if (command.IndexOf("PUBX,04") >= 0)
            {
            }
            else
            {
                qS.timeStamp = DateTime.Now;
                qS.state = Program.CPFState;
                sbTemp.Clear();
                sbTemp.Append("GPS I2C read = ");
                sbTemp.Append(Encoding.UTF8.GetChars(evk7Chars));
                Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
                // evk7CharsIndex is at most 256, so the copy always fits the 512-byte record.
                Array.Copy(evk7Chars, qS.byteArray, evk7CharsIndex);
                qS.qRecordType = StructQueue.QRecordType.EVK7;
                qS.errorCode = 0;
                lock (evk7Lock)
                {
                    Program.sQueue.Enqueue(qS);
                }
            }
            return returnSB;
        }
    }
}
