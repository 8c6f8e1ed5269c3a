/*
 * Writes tab-separated engineering log rows to a file on an SD card and echoes each row to
 * Program.btConsole and the debug output. init builds the header from the column enum, mounts the
 * card, opens a new file named by the current time through openFile, and logs startup values.
 * After that, writeToColumns formats every row, either as a single free-text value or as
 * column/value pairs placed in enum order. All rows are built in shared static StringBuilders, and
 * loggerLock serializes that work. With no volume mounted, rows are still formatted and sent to
 * the console marked "No SD: ", but nothing is written to disk. getDirectory lists up to 50 root
 * files into sbFileNames for other code to refer to by ID.
 */
namespace CPF
{
    using System;
    using System.Text;
    using Microsoft.SPOT;
    using System.IO;
    using System.Threading;
    using Microsoft.SPOT.IO;
    using GHI.IO.Storage;

    class EngrLogger
    {
        /// <summary>
        /// Index of each column in a row. lastColumn is the count, 37, and sizes columnName. This
        /// order fixes both the header order and the row order, because writeToColumns walks the
        /// columns by index.
        /// </summary>
        public enum ColumnNums
        {
            dateTime = 0,
            state,
            comment,
            pressure,
            bellowsPosition,
            batteryBusVolts,
            CTDTemp,
            CTDSalinity,
            LPS331Pressure,
            LPS331Temperature,
            SHT21Humidity,
            SHT21Temperature,
            FLBB,
            TOpt,
            TPhase,
            RPhase,
            NO3,
            pH,
            platformLPFVel,
            platformDiffVel,
            platformLPFAcc,
            pressureAverage,
            pressureVariance,
            PID_setPoint,
            PID_PV,
            PID_y1,
            PID_y2,
            PID_I,
            PID_v,
            PID_u,
            PID_uCPS,
            batteryBusAmps,
            Amps12V,
            Amps33V,
            debug,
            GPS,
            IModem,
            lastColumn
        }

        static StringBuilder columnNames = new StringBuilder();
        /// <summary>
        /// Scratch text shared by init, getDirectory, printVolInfo and writeToColumns. Callers also
        /// pass it in as row text, so its contents must be read before writeToColumns reuses it.
        /// </summary>
        static StringBuilder sbTemp = new StringBuilder(4096);
        static StringBuilder sbWrite = new StringBuilder(4096);
        static StringBuilder sbPrefix = new StringBuilder(4096);
        static object loggerLock = new object();
        static byte[] writeArray = new byte[4096];
        static char token = '\t';
        static bool fileOpen = false;
        static bool SDMounted = false;
        static bool USBMounted = false;
        static StringBuilder[] columnName = new StringBuilder[(int)ColumnNums.lastColumn];
        /// <summary>
        /// Read once in init and logged as an unsigned decimal value.
        /// </summary>
        static GHI.Processor.Register resetControllerStatus = new GHI.Processor.Register(0xFFFFFE04);
        /// <summary>
        /// Loop state for writeToColumns, kept in static fields and touched only under loggerLock.
        /// </summary>
        static int lastValueIndex = 0;
        static int columnNum = 0;
        static int valueNum = 0;

        //Variables for getDirectory function
        const int numFilesToGet = 50;
        public static int numFilesOnDisk = 0;
        /// <summary>
        /// Filled by getDirectory: index 0 holds the last file in the root listing, and higher
        /// indexes hold earlier ones.
        /// </summary>
        public static StringBuilder[] sbFileNames = new StringBuilder[numFilesToGet];
        public static StringBuilder fileName = new StringBuilder(128);

        static SDCard sdCard;
        public static VolumeInfo sdVol;

        //File Definitions
        static FileStream logFile;
        static FileStream newMissionFile;

        static DateTime timeNow = new DateTime();

        /// <summary>
        /// Returns true only if a volume mounted. The parameter lines are logged either way, so
        /// without a card they reach only the console, prefixed "No SD: ".
        /// </summary>
        public static bool init()
        {

            for (int i = 0; i < (int)ColumnNums.lastColumn; i++)
                columnName[i] = new StringBuilder(32);

            // The date column fills three tab-separated header fields ($, Date, Time), matching
            // each row's leading $ field and its separate date and time fields.
            columnName[(int)ColumnNums.dateTime].Append("$\tDate\tTime");
            columnName[(int)ColumnNums.state].Append("State");
            columnName[(int)ColumnNums.comment].Append("Comment");
            columnName[(int)ColumnNums.pressure].Append("Pressure");
            columnName[(int)ColumnNums.bellowsPosition].Append("Bel Pos");
            columnName[(int)ColumnNums.batteryBusVolts].Append("Batt Volt");
            columnName[(int)ColumnNums.GPS].Append("GPS");
            columnName[(int)ColumnNums.IModem].Append("Irid Modem");
            columnName[(int)ColumnNums.LPS331Pressure].Append("LPS331 Press");
            columnName[(int)ColumnNums.LPS331Temperature].Append("LPS311 Temp");
            columnName[(int)ColumnNums.SHT21Humidity].Append("SHT21 Humid");
            columnName[(int)ColumnNums.SHT21Temperature].Append("SHT21 Temp");
            columnName[(int)ColumnNums.CTDTemp].Append("CTD Temp");
            columnName[(int)ColumnNums.CTDSalinity].Append("CTD Sal");
            columnName[(int)ColumnNums.FLBB].Append("FLBB");
            columnName[(int)ColumnNums.TOpt].Append("Topt");
            columnName[(int)ColumnNums.TPhase].Append("Tphase");
            columnName[(int)ColumnNums.RPhase].Append("Rphase");
            columnName[(int)ColumnNums.NO3].Append("NO3");
            columnName[(int)ColumnNums.pH].Append("pH");
            columnName[(int)ColumnNums.platformLPFVel].Append("LPF PVel");
            columnName[(int)ColumnNums.platformDiffVel].Append("Diff PVel");
            columnName[(int)ColumnNums.platformLPFAcc].Append("LPF PAcc");
            columnName[(int)ColumnNums.pressureAverage].Append("Press Avg");
            columnName[(int)ColumnNums.pressureVariance].Append("Press Var");
            columnName[(int)ColumnNums.PID_setPoint].Append("PID SP");
            columnName[(int)ColumnNums.PID_PV].Append("PID PV");
            columnName[(int)ColumnNums.PID_y1].Append("PID Y1");
            columnName[(int)ColumnNums.PID_y2].Append("PID Y2");
            columnName[(int)ColumnNums.PID_I].Append("PID I");
            columnName[(int)ColumnNums.PID_v].Append("PID v");
            columnName[(int)ColumnNums.PID_u].Append("PID u");
            columnName[(int)ColumnNums.PID_uCPS].Append("PID uCPS");
            columnName[(int)ColumnNums.batteryBusAmps].Append("Batt Amps");
            columnName[(int)ColumnNums.Amps12V].Append("12V Amps");
            columnName[(int)ColumnNums.Amps33V].Append("3.3V Amps");
            columnName[(int)ColumnNums.debug].Append("Debug");

            columnNames.Clear();

            // Names are joined by index in enum order, not in the order of the Append calls above.
            // Each name is followed by a tab, so the header ends with a tab before CRLF, just as
            // each multi-column row does.
            for (int i = 0; i < (int)ColumnNums.lastColumn; i++)
            {
                columnNames.Append(columnName[i]);
                columnNames.Append(token);

            }

            columnNames.Append("\r\n");


            for (int i = 0; i < sbFileNames.Length; i++)
                sbFileNames[i] = new StringBuilder(128);



            try
            {
                // A failure while creating or mounting the card, or while reading its volume,
                // leaves SDMounted false, so openFile and all disk writes are skipped.
                sdCard = new GHI.IO.Storage.SDCard();
                sdCard.Mount();
                sdVol = new VolumeInfo("SD");

                SDMounted = true;

            }
            catch
            {
                SDMounted = false;

                sbTemp.Clear();
                sbTemp.Append("\r\n***Exception mounting SD card\r\n");
                Debug.Print(sbTemp.ToString());
                Program.btConsole.SendLine(sbTemp);
            }



            if (SDMounted || USBMounted)
            {
                // openFile must run before the first row while a volume is marked mounted, because
                // writeToColumns then writes to logFile.
                openFile();
                uint value = resetControllerStatus.Value;
                sbTemp.Clear();
                sbTemp.Append("Reset Controller Status Register Value = ");
                sbTemp.Append(value.ToString());

                // Monitor locks are reentrant, so holding loggerLock here and taking it again
                // inside writeToColumns on the same thread does not block.
                lock (loggerLock)
                {
                    // A single argument selects the free-text row form: date, time, state name,
                    // then the text.
                    writeToColumns(sbTemp);
                }

                sbTemp.Clear();
                sbTemp.Append("File Name = ");
                sbTemp.Append(fileName.ToString());
                lock (loggerLock)
                {
                    writeToColumns(sbTemp);
                }

                sbTemp.Clear();
                sbTemp.Append("Volume Total Size:     ");
                sbTemp.Append(sdVol.TotalSize.ToString());
                lock (loggerLock)
                {
                    writeToColumns(sbTemp);
                }

                sbTemp.Clear();
                sbTemp.Append("Volume Free Space:     ");
                sbTemp.Append(sdVol.TotalFreeSpace.ToString());
                lock (loggerLock)
                {
                    writeToColumns(sbTemp);
                }


            }


            // Each of the following blocks logs a label and two literal numbers, separated by two
            // spaces, as one free-text row.
            sbTemp.Clear();
            sbTemp.Append("PlatVel/Depth PID K = ");
  
            sbTemp.Append((80.0).ToString());

            sbTemp.Append("  ");
            sbTemp.Append((0.6).ToString());

            lock (loggerLock)
            {
                writeToColumns(sbTemp);
            }

            sbTemp.Clear();
            sbTemp.Append("PlatVel/Depth PID Ti = ");

            sbTemp.Append((50000.0).ToString());

            sbTemp.Append("  ");
            sbTemp.Append((1000000.0).ToString());

            lock (loggerLock)
            {
                writeToColumns(sbTemp);
            }

            sbTemp.Clear();
            sbTemp.Append("PlatVel/Depth PID Td = ");

            sbTemp.Append((10.0).ToString());

            sbTemp.Append("  ");
            sbTemp.Append((0.2).ToString());

            lock (loggerLock)
            {
                writeToColumns(sbTemp);
            }

            sbTemp.Clear();
            sbTemp.Append("PlatVel/Depth PID Tf = ");

            sbTemp.Append((2.0).ToString());

            sbTemp.Append("  ");
            sbTemp.Append((2.0).ToString());

            lock (loggerLock)
            {
                writeToColumns(sbTemp);
            }

            sbTemp.Clear();
            sbTemp.Append("PlatVel/Depth PID Tt = ");

            sbTemp.Append((100.0).ToString());

            sbTemp.Append("  ");
            sbTemp.Append((1000000.0).ToString());

            lock (loggerLock)
            {
                writeToColumns(sbTemp);
            }

            sbTemp.Clear();
            sbTemp.Append("PlatVel/Depth PID B = ");

            sbTemp.Append((1.0).ToString());

            sbTemp.Append("  ");
            sbTemp.Append((1.0).ToString());

            lock (loggerLock)
            {
                writeToColumns(sbTemp);
            }

            sbTemp.Clear();
            sbTemp.Append("PlatVel/Depth PID uLow = ");

            sbTemp.Append((-16.666666666666668).ToString());

            sbTemp.Append("  ");
            sbTemp.Append((-50.0).ToString());

            lock (loggerLock)
            {
                writeToColumns(sbTemp);
            }

            sbTemp.Clear();
            sbTemp.Append("PlatVel/Depth PID uHigh = ");

            sbTemp.Append((16.666666666666668).ToString());

            sbTemp.Append("  ");
            sbTemp.Append((50.0).ToString());

            lock (loggerLock)
            {
                writeToColumns(sbTemp);
            }

            sbTemp.Clear();
            sbTemp.Append("PlatVel/Depth PID h = ");

            sbTemp.Append((3.0).ToString());

            sbTemp.Append("  ");
            sbTemp.Append((3.0).ToString());

            lock (loggerLock)
            {
                writeToColumns(sbTemp);
            }

            if (SDMounted || USBMounted)
                return true;
            else
                return false;

        }


        /// <summary>
        /// Takes either one value, written as free text after the time and state, or (ColumnNums,
        /// value) pairs in any order. Columns no pair names are left empty, and a trailing unpaired
        /// argument is ignored. Each value must match its column: a DateTime for dateTime, a byte
        /// array for the text-instrument columns, and a boxed double for the rest; any other type
        /// makes a cast throw.
        /// </summary>
        public static void writeToColumns(params object[] values)
        {

            lock (loggerLock)
            {


                // Used only by the free-text form; the pair form takes its time from the dateTime
                // pair.
                timeNow = DateTime.Now;
                sbWrite.Clear();
                sbWrite.Append("$");
                sbWrite.Append(token);

                if (values.Length == 1)
                {
                    sbWrite.Append(timeNow.ToString("dd-MMM-yyyy"));
                    sbWrite.Append(token);
                    sbWrite.Append(timeNow.ToString("HH:mm:ss.fff"));
                    sbWrite.Append(token);
                    // The state name is read from Program.CPFState at write time, not from any
                    // argument.
                    sbWrite.Append(Program.sbStateNames[(int)Program.CPFState]);
                    sbWrite.Append(token);
                    sbWrite.Append(values[0]);
                }

                else
                {

                    lastValueIndex = values.Length - 1;  //Keeps us from going out of bounds for the "Date" column

                    for (columnNum = 0; columnNum < (int)ColumnNums.lastColumn; columnNum++)
                    {

                        // Keys sit at even indexes, and the bound lastValueIndex keeps valueNum +
                        // 1 in range: 5 arguments scan keys 0 and 2 only.
                        for (valueNum = 0; valueNum < lastValueIndex; valueNum = valueNum + 2)
                        {
                            // Unboxing a ColumnNums key as int works because the enum's underlying
                            // type is int; a key of any other type throws.
                            if ((int)values[valueNum] == columnNum)
                            {
                                if (columnNum == (int)ColumnNums.dateTime)
                                {
                                    timeNow = (DateTime)values[valueNum + 1];
                                    sbWrite.Append(timeNow.ToString("dd-MMM-yyyy"));
                                    sbWrite.Append(token);
                                    sbWrite.Append(timeNow.ToString("HH:mm:ss.fff"));
                                }

                                else if (columnNum == (int)ColumnNums.state)
                                {
                                    // Whatever value the caller paired with the state key is
                                    // ignored.
                                    sbWrite.Append(Program.sbStateNames[(int)Program.CPFState]);
                                }

                                else if (columnNum == (int)ColumnNums.comment)
                                {
                                    // Any object is accepted and appended as text, such as a
                                    // StringBuilder.
                                    sbWrite.Append(values[valueNum + 1]);
                                }

                                else if (columnNum == (int)ColumnNums.CTDSalinity
                                    || columnNum == (int)ColumnNums.TOpt
                                    || columnNum == (int)ColumnNums.IModem || columnNum == (int)ColumnNums.GPS
                                    || columnNum == (int)ColumnNums.FLBB)
                                {

                                    // Columns are walked in enum order, so a comment held in
                                    // sbTemp (column 2) is already copied into sbWrite before
                                    // sbTemp is cleared here for these later columns.
                                    sbTemp.Clear();
                                    // Decodes the whole array, and line breaks become spaces so
                                    // that one reading stays on one row.
                                    sbTemp.Append((System.Text.Encoding.UTF8.GetChars((byte[])values[valueNum + 1])));
                                    sbTemp.Replace('\r', ' ');
                                    sbTemp.Replace('\n', ' ');
                                    sbWrite.Append(sbTemp);
                                }

                                else
                                {
                                    // Six decimals: 3.5 is written as 3.500000.
                                    sbWrite.Append(((double)((double)values[valueNum + 1])).ToString("f6"));
                                }

                                // The first match wins; a second pair for the same column is never
                                // read.
                                break;
                            }

                        }
                        // A row without a dateTime pair leaves both the date and the time empty.
                        if (columnNum == (int)ColumnNums.dateTime && valueNum >= lastValueIndex)
                            sbWrite.Append(token);
                        // Every column, empty or not, ends with a tab, keeping the fields aligned
                        // with the header.
                        sbWrite.Append(token);
                    }

                }

                // Byte-array text is decoded whole, trailing zeros and all; they are left out.
                sbWrite.Replace("\0", "");
                // CR and LF inside values become spaces, so the CRLF appended next is the only
                // line end in each file row.
                if (SDMounted || USBMounted)
                {
                    sbWrite.Replace('\r', ' ');
                    sbWrite.Replace('\n', ' ');

                    sbWrite.Append("\r\n");

                    Array.Clear(writeArray, 0, writeArray.Length);
                    // The row is written by its UTF-8 byte count, which passes the character
                    // count when the text is not ASCII. Rows must also fit the 4096-byte buffer.
                    byte[] rowBytes = Encoding.UTF8.GetBytes(sbWrite.ToString());
                    Array.Copy(rowBytes, writeArray, rowBytes.Length);

                    logFile.Write(writeArray, 0, rowBytes.Length);
                }
                else
                {
                    // Without a volume the row is only prefixed and echoed, and no CRLF is
                    // appended on this path.
                    sbTemp.Clear();
                    sbTemp.Append("No SD: ");
                    sbTemp.Append(sbWrite);
                    sbWrite.Clear();
                    sbWrite.Append(sbTemp);
                }

                // The console receives the row on both paths. Afterwards the debug copy has its
                // line breaks flattened to spaces.
                Program.btConsole.SendLine(sbWrite);

                sbWrite.Replace('\r', ' ');
                sbWrite.Replace('\n', ' ');
                Debug.Print(sbWrite.ToString());
            }
        }

        /// <summary>
        /// Logs the volume sizes as comment rows. It reads sdVol, so a mounted card is required.
        /// </summary>
        private static void printVolInfo()
        {

            sbTemp.Clear();
            sbTemp.Append("Volume Total Size:     ");
            sbTemp.Append(sdVol.TotalSize.ToString());
            lock (loggerLock)
            {
                writeToColumns(EngrLogger.ColumnNums.comment, sbTemp);
            }

            sbTemp.Clear();
            sbTemp.Append("Volume Free Space:     ");
            sbTemp.Append(sdVol.TotalFreeSpace.ToString());
            lock (loggerLock)
            {
                writeToColumns(EngrLogger.ColumnNums.comment, sbTemp);
            }


        }

        /// <summary>
        /// Returns at once without SD. Otherwise fills sbFileNames with at most the last 50 root
        /// files, numbered so the last file listed gets ID 0. With 60 files, list entries 10 to 59
        /// get IDs 49 down to 0; with 3 files they get IDs 2, 1, 0. IDs beyond those filled keep
        /// their earlier names.
        /// </summary>
        public static void getDirectory()
        {
            if (!SDMounted)
                return;

            string[] fileList = Directory.GetFiles(sdVol.RootDirectory);

            sbTemp.Clear();
            sbTemp.Append("Processing GETDIR Console message");
            writeToColumns(sbTemp); //Add entry to console indicating message is being processed

            numFilesOnDisk = Directory.GetFiles(sdVol.RootDirectory).Length;

            int fileNum = numFilesToGet - 1;
            // Skips all but the last 50 entries; for smaller counts the start is clamped at 0.
            int firstFileToGet = numFilesOnDisk - numFilesToGet;
            if (firstFileToGet < 0)
                firstFileToGet = 0;

            if (numFilesOnDisk > 0)
            {

                for (int i = firstFileToGet; i < numFilesOnDisk; i++)
                {

                    fileNum = (numFilesOnDisk - (i + 1));
                    // FileInfo supplies the name, creation time and length for a console line.
                    // Each line is sent on its own and is not written to the log file.
                    var temp = new FileInfo(fileList[i]);
                    sbFileNames[fileNum].Clear();
                    sbFileNames[fileNum].Append(fileList[i]);

                    sbTemp.Clear();
                    sbTemp.Append("File ID = " + fileNum.ToString() + " File Name = " + temp.Name + "  Creation Date = " + temp.CreationTime.ToString() + "  Length = " + temp.Length.ToString() + "  FileNum = " + i.ToString());
                    Debug.Print(sbTemp.ToString());
                    sbTemp.AppendLine();
                    Program.btConsole.SendLine(sbTemp);
                    fileNum--;

                }
            }
            else //No files on disk
            {

                sbTemp.Clear();
                sbTemp.Append("No files on disk!");
                Debug.Print(sbTemp.ToString());
                sbTemp.AppendLine();
                Program.btConsole.SendLine(sbTemp);
            }
        }


        /// <summary>
        /// Closes only when a file is open; a repeated call just leaves fileOpen false.
        /// </summary>
        public static void closeFile()
        {
            if (fileOpen)
                logFile.Close();
            fileOpen = false;
        }

        /// <summary>
        /// Returns at once without SD, and closes any open file first. The name is built from the
        /// root directory and the current time without zero padding, so 9:05:03 ends in T9-5-3. Two
        /// opens in the same second reach the same name, and OpenOrCreate opens that file instead
        /// of creating a new one. The header is written and echoed once per file.
        /// </summary>
        public static void openFile()
        {
            if (!SDMounted)
                return;

            if (fileOpen)
                closeFile();

            timeNow = DateTime.Now;

            fileName.Clear();
            fileName.Append(sdVol.RootDirectory);
            fileName.Append(Path.DirectorySeparatorChar);
            fileName.Append(timeNow.Year.ToString());
            fileName.Append("-");
            fileName.Append(timeNow.Month.ToString());
            fileName.Append("-");
            fileName.Append(timeNow.Day.ToString());
            fileName.Append("T");
            fileName.Append(timeNow.Hour.ToString());
            fileName.Append("-");
            fileName.Append(timeNow.Minute.ToString());
            fileName.Append("-");
            fileName.Append(timeNow.Second.ToString());

            logFile = new FileStream(fileName.ToString(), FileMode.OpenOrCreate, FileAccess.Write);
            fileOpen = true;
            Thread.Sleep(1000);

            lock (loggerLock)
            {
                // The byte count is the header's character count, which equals its UTF-8 length
                // because every column name is ASCII.
                logFile.Write(Encoding.UTF8.GetBytes(columnNames.ToString()), 0, columnNames.Length);
            }

            Program.btConsole.SendLine(columnNames);
            Debug.Print(columnNames.ToString());
        }

        /// <summary>
        /// Unmounts only if the mount in init succeeded. SDMounted and fileOpen are left unchanged.
        /// </summary>
        public static void unMount() {
        
            if(SDMounted)
                sdCard.Unmount();
        
        }

        /// <summary>
        /// Returns the shared sbPrefix, so the next call overwrites the result. Its date uses MMM
        /// dd, yyyy rather than the dd-MMM-yyyy of log rows, and the state name is read at call
        /// time.
        /// </summary>
        public static StringBuilder getPrefix(StringBuilder comment)
        {

            timeNow = DateTime.Now;
            sbPrefix.Clear();
            sbPrefix.Append(timeNow.ToString("MMM dd, yyyy"));
            sbPrefix.Append(token);
            sbPrefix.Append(timeNow.ToString("HH:mm:ss.fff"));
            sbPrefix.Append(token);
            sbPrefix.Append(Program.sbStateNames[(int)Program.CPFState]);
            sbPrefix.Append(token);
            sbPrefix.Append(comment);

            return sbPrefix;
        }

        /// <summary>
        /// Only prints a debug line; no mount flag is changed.
        /// </summary>
        private static void usbRemovableMedia_Eject(object sender, MediaEventArgs e)
        {
            Debug.Print("USB unmounted, eject event fired");
        }

        private static void usbRemovableMedia_Insert(object sender, MediaEventArgs e)
        {
            Debug.Print("Insert event fired; USB Storage mount is finished.");
        }

    }
}
