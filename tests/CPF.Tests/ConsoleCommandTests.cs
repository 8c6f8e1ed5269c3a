/*
 * Puts console commands into the main queue the way BTConsole and IModem do, runs the queue, and
 * checks what the commands change in Program and Mission. It then drives real XModem uploads and
 * the engineering menus against simulated far ends on COM1. The tests share static state: one
 * console kept across tests, Program and Mission statics, and the SD folder. So each test sets the
 * values it asserts on before it acts.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using CPF;
using Host;
using MissionClass;
using Xunit;

namespace CPF.Tests
{
    /// <summary>
    /// Console commands as BTConsole and IModem queue them and the main loop carries them out, and
    /// the uploads and menus they lead to.
    /// </summary>
    public class ConsoleCommandTests
    {
        /// <summary>
        /// Static so that COM1 is opened by one console only. Later tests keep it and rewire the
        /// port's far end.
        /// </summary>
        static BTConsole console;

        /// <summary>
        /// xUnit runs this before each test. It resets the mission and builds a StructQueue.
        /// EngrLogger is set up only once, because sdVol keeps its value between tests.
        /// </summary>
        public ConsoleCommandTests()
        {
            TestHost.Init();
            Mission.createMission(Mission.Missions.mission100m1hrHold);
            new StructQueue();
            if (EngrLogger.sdVol == null)
                EngrLogger.init();
        }

        /// <summary>A typed line as BTConsole queues it: from the '$' up to the LF.</summary>
        static void Typed(string command)
        {
            // The asserts that follow Typed rely on ProcessQueue having carried the command out
            // before it returns.
            TestHost.Enqueue(StructQueue.QRecordType.BTConsole, command + "\r");
            TestHost.ProcessQueue();
        }

        /// <summary>The real console, its port wired to the far end given.</summary>
        static BTConsole ConsoleTo(IFarEnd end)
        {
            // Rewires COM1 on every call, even when the console already exists, so each test's own
            // far end gets the console's output.
            Board.SetFarEnd("COM1", end);
            if (console == null)
            {
                console = new BTConsole();
                console.OpenConsolePort();
            }
            return console;
        }

        /// <summary>
        /// Searches the listing that $GETDIR built. It gives -1 for a path not listed, such as a
        /// file made after the last $GETDIR.
        /// </summary>
        static int FileId(string path)
        {
            for (int i = 0; i < EngrLogger.numFilesOnDisk; i++)
                if (EngrLogger.sbFileNames[i].ToString() == path)
                    return i;
            return -1;
        }

        /// <summary>
        /// The generator is seeded with the length, so the same length always gives the same
        /// content. The file sits in the SD root so that the directory listing finds it.
        /// </summary>
        static string SDFile(string name, int length)
        {
            string path = Path.Combine(EngrLogger.sdVol.RootDirectory, name);
            byte[] bytes = new byte[length];
            new Random(length).NextBytes(bytes);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        [Fact]
        public void NumericCommandsChangeTheMissionOnlyWithinRange()
        {
            // Starts from 2. $MAXP,3 is accepted, while 99999 and the unparsable abc are refused,
            // so 3 remains.
            Program.MaxProfiles = 2;
            using (DebugOutput debug = new DebugOutput())
            {
                Typed("$MAXP,3");
                Typed("$MAXP,99999");
                Typed("$MAXP,abc");
                Assert.Contains("Error parsing console command argument: $MAXP,abc", debug.Text);
            }
            Assert.Equal(3, Program.MaxProfiles);

            // $T,1441 and later $D,501 are refused, so the values set by $T,5 and $D,40 remain.
            Typed("$T,5");
            Typed("$T,1441");
            Assert.Equal(TimeSpan.FromMinutes(95), configFile.descendTimeout);
            Assert.Equal(TimeSpan.FromMinutes(5), Mission.descendTable[0].parkTime);

            Typed("$D,40");
            Typed("$D,501");
            Assert.Equal(40.0, Mission.descendTable[0].depth);
        }

        [Fact]
        public void RecoveryCommandsSetTheModeAndGoLeavesTheSurface()
        {
            // Cleared first so that only $GO can make the last assert pass. The plain and '%'
            // forms of the recovery commands are checked alike.
            Program.SV.surfaceOpsGo = false;
            Typed("$RECOVERYTRUE");
            Assert.True(Program.SV.recoveryMode);
            Typed("$RECOVERYFALSE");
            Assert.False(Program.SV.recoveryMode);
            Typed("$%RECOVERYTRUE");
            Assert.True(Program.SV.recoveryMode);
            Typed("$%RECOVERYFALSE");
            Assert.False(Program.SV.recoveryMode);
            Typed("$GO");
            Assert.True(Program.SV.surfaceOpsGo);
        }

        [Fact]
        public void UnknownCommandsAreAnswered()
        {
            using (DebugOutput debug = new DebugOutput())
            {
                Typed("$FOO");
                Assert.Contains("Invalid command, try again", debug.Text);
            }
        }

        [Fact]
        public void AnUploadAskedForBeforeADirectoryIsNotValid()
        {
            // directoryValid is private, so it is set and read by reflection. The upload request
            // is still recorded even though no directory has been listed.
            TestHost.SetStatic(typeof(Program), "directoryValid", false);
            Program.SV.uploadEngrFile = false;

            Typed("$UPENGR0");

            Assert.True(Program.SV.uploadEngrFile);
            Assert.False((bool)TestHost.GetStatic(typeof(Program), "directoryValid"));
        }

        [Fact]
        public void AnMTMessageCarriesEachOfItsCommands()
        {
            Program.MaxProfiles = 2;
            // One modem message holds two '$' commands, ended CR LF, and both must be applied.
            TestHost.Enqueue(StructQueue.QRecordType.IModem, "$MAXP,4$D,30\r\n");
            TestHost.ProcessQueue();
            Assert.Equal(4, Program.MaxProfiles);
            Assert.Equal(30.0, Mission.descendTable[0].depth);

            TestHost.Enqueue(StructQueue.QRecordType.IModem, "$%MAXP,6\r\n");
            TestHost.ProcessQueue();
            Assert.Equal(6, Program.MaxProfiles);

            // Field 1 is the long LONGFIELD, then field 2 is read into the same buffer. The result
            // trims to AB only if getField leaves none of the earlier field's bytes behind and
            // stops at the CR.
            byte[] field = new byte[16];
            byte[] message = Encoding.ASCII.GetBytes("$LONGFIELD$AB\r");
            Utils.getField(message, (byte)'$', 1, ref field);
            Utils.getField(message, (byte)'$', 2, ref field);
            Assert.Equal("AB", Encoding.ASCII.GetString(field).TrimEnd('\0'));
        }

        [Fact]
        public void TwoCommandsInOneReadOfTheConsoleAreBothCarriedOut()
        {
            Program.MaxProfiles = 2;
            ConsoleTo(new MenuOperator(""));
            // Both commands arrive in one chunk on the port's event thread. WaitFor keeps running
            // the queue for up to 3000 ms until both take effect.
            Board.ToProgram("COM1", Encoding.ASCII.GetBytes("$MAXP,5\r\n$D,35\r\n"));
            Assert.True(TestHost.WaitFor(() =>
            {
                TestHost.ProcessQueue();
                return Program.MaxProfiles == 5 && Mission.descendTable[0].depth == 35.0;
            }, 3000));
        }

        [Fact]
        public void GetdirThenUpengrSendsTheFileWholeByXModem()
        {
            // 5000 bytes is 4 full blocks of 1024 plus 904 bytes. The fifth block is filled with
            // 120 padding bytes, which are checked to be 26.
            string path = SDFile("whole.bin", 5000);
            try
            {
                Typed("$GETDIR");
                int id = FileId(path);
                Typed("$UPENGR," + id);
                Assert.True((bool)TestHost.GetStatic(typeof(Program), "directoryValid"));
                Assert.True(Program.SV.uploadEngrFile);
                Assert.Equal(id, (int)TestHost.GetStatic(typeof(Program), "uploadEngrFileNum"));

                // What SurfaceOps then does with the request.
                XModemReceiver receiver = new XModemReceiver();
                ConsoleTo(receiver).uploadDataFile(EngrLogger.sbFileNames[id]);

                Assert.True(receiver.Done.Wait(5000));
                byte[] received = receiver.Received.ToArray();
                Assert.Equal(File.ReadAllBytes(path), received[0..5000]);
                Assert.All(received[5000..], b => Assert.Equal(26, b));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void AWholeFileUploadLeavesTheFileClosed()
        {
            string path = SDFile("closed.bin", 3000);
            try
            {
                XModemReceiver receiver = new XModemReceiver();
                ConsoleTo(receiver).uploadDataFileWhole(new StringBuilder(path));
                Assert.True(receiver.Done.Wait(5000));
                // FileShare.None throws IOException while any other handle on the file is open, so
                // this open proves the upload closed the file.
                using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                }
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void AFileOverHalfAMebibyteGoesInPieces()
        {
            // 600 KiB is 614400 bytes, above the 524288 of half a mebibyte. It fills exactly 600
            // blocks, so nothing is padded and the received bytes must equal the file.
            string path = SDFile("pieces.bin", 600 * 1024);
            FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read);
            try
            {
                XModemReceiver receiver = new XModemReceiver();
                BTConsole upload = ConsoleTo(receiver);
                // The private upload statics are set by hand because SendFilePieces is called here
                // directly, not through uploadDataFile.
                TestHost.SetStatic(typeof(BTConsole), "uploadFile", file);
                TestHost.SetStatic(typeof(BTConsole), "uploadFileLength", (int)file.Length);

                // As uploadDataFile sends it, with the console's own receive handler off the port.
                upload.detachEventHandler();
                upload.SendFilePieces();
                upload.OpenConsolePort();

                Assert.True(receiver.Done.Wait(5000));
                Assert.Equal(File.ReadAllBytes(path), receiver.Received.ToArray());
            }
            finally
            {
                // The test opened the file itself, so it closes it before deleting.
                file.Close();
                File.Delete(path);
            }
        }

        [Fact]
        public void TheEngineeringMenusSampleLogsPTHAndTheBattery()
        {
            MenuOperator engineer = new MenuOperator("sq");
            using (DebugOutput debug = new DebugOutput())
            {
                ConsoleTo(engineer).run_test_console();
                Assert.Contains("Pressure/temp = ", debug.Text);
                Assert.Contains("Battbus V = 28", debug.Text);
            }
            // With "sq" as the operator's input, the test expects two menus to be shown.
            Assert.Equal(2, engineer.Menus);
        }

        [Fact]
        public void TheDebugConsoleRefusesUploads()
        {
            using (DebugOutput debug = new DebugOutput())
            {
                // The refusal is both printed and queued as a BTConsole record, and the record is
                // checked after the printed text.
                BTConsoleDebug debugConsole = new BTConsoleDebug();
                debugConsole.OpenConsolePort();
                debugConsole.uploadDataFile(new StringBuilder("any file"));
                Assert.Contains("Can't upload data file in Debug Mode", debug.Text);
            }
            StructQueue.qStruct record = Program.sQueue.Dequeue();
            Assert.Equal(StructQueue.QRecordType.BTConsole, record.qRecordType);
            Assert.StartsWith("Can't upload data file in Debug Mode", Encoding.ASCII.GetString(record.byteArray));
        }
    }
}
