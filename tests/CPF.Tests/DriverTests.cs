/*
 * xUnit tests that drive the program's instrument drivers against simulated instruments and check
 * what they compute, send and write. The tests cover the buoyancy PID and the motor, Iridium modem
 * parsing and retries, FLBB framing, the hull and ADC readings, GPS replies, the engineering log
 * layout and stuck-pressure detection. The drivers keep static state, so each class constructor
 * brings up the host through Instruments or TestHost.Init and sets the fields its tests depend on.
 * Tests that swap a port's far end for Silent put the normal simulated instrument back in a
 * finally block.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using CPF;
using Host;
using Microsoft.SPOT.Hardware;
using Xunit;

namespace CPF.Tests
{
    public class BuoyancyControlTests
    {
        /// <summary>
        /// Both bellows limit flags are cleared, so each test starts away from either end of
        /// travel.
        /// </summary>
        public BuoyancyControlTests()
        {
            Instruments.ElmoReady();
            Program.SV.bellowsAtLowerLimit = false;
            Program.SV.bellowsAtUpperLimit = false;
        }

        [Fact]
        public void ADescendSetPointRetractsTheBellowsAndAnAscendOneExtendsThem()
        {
            try
            {
                // The PID is reset before each half, so neither half starts with the other's
                // history.
                BuoyancyControl.resetPVPID();
                double before = FloatModel.Bellows;
                // A target velocity of -0.1 against a measured 0.0 must give a negative motor
                // speed and start the retraction.
                Assert.True(BuoyancyControl.PIDPlatformVelocity(-0.1, 0.0).uCPS < 0);
                Assert.True(Elmo.retracting);
                // One second lets the simulated bellows move measurably.
                Thread.Sleep(1000);
                Assert.True(FloatModel.Bellows < before);

                BuoyancyControl.resetPVPID();
                before = FloatModel.Bellows;
                Assert.True(BuoyancyControl.PIDPlatformVelocity(0.1, 0.0).uCPS > 0);
                Assert.True(Elmo.extending);
                Thread.Sleep(1000);
                Assert.True(FloatModel.Bellows > before);
            }
            finally
            {
                // The motor is stopped even when an assertion fails, so later tests do not start
                // with it running.
                Elmo.stopMotor();
            }
        }

        [Fact]
        public void TheOutputClampsAtItsLimits()
        {
            try
            {
                BuoyancyControl.resetPVPID();
                BuoyancyControl.PIDLogValues down = BuoyancyControl.PIDPlatformVelocity(-1.0, 0.0);
                // A full-scale error saturates u at -1000/60, about -16.667. Scaled by 2000
                // counts, that gives uCPS of about -33333.3, compared as the integer -33333.
                Assert.Equal(-1000.0 / 60.0, down.u, 9);
                Assert.Equal((int)(-1000.0 / 60.0 * 2000), (int)down.uCPS);

                BuoyancyControl.resetPVPID();
                // The upper clamp mirrors the lower one at +1000/60.
                Assert.Equal(1000.0 / 60.0, BuoyancyControl.PIDPlatformVelocity(1.0, 0.0).u, 9);
            }
            finally
            {
                Elmo.stopMotor();
            }
        }
    }

    /// <summary>An instrument that takes what the program writes and never answers.</summary>
    class Silent : IFarEnd
    {
        /// <summary>
        /// FromProgram may append from a program thread while a test reads, so both sides lock this
        /// builder.
        /// </summary>
        public readonly StringBuilder Written = new StringBuilder();

        public void FromProgram(byte[] data)
        {
            lock (Written)
                Written.Append(Encoding.ASCII.GetString(data));
        }
    }

    public class IModemTests
    {
        public IModemTests()
        {
            Instruments.ModemReady();
            IModem.waitingForResponse = false;
            // No retries pending and no reply awaited, so each test starts its exchange fresh.
            TestHost.SetStatic(typeof(IModem), "numRetries", 0);
        }

        [Fact]
        public void TheParsersReadSignalQualityAndTheSessionStatus()
        {
            IModem.parseSQ(TestHost.Line("+CSQ:4\r\n"));
            Assert.Equal(4, IModem.SignalQuality);
            // parseSBDIX returns the first field, the MO status, which is 1 here.
            Assert.Equal(1, IModem.parseSBDIX(TestHost.Line("+SBDIX: 1, 12, 1, 7, 9, 2\r\n")));

            // parseSBDI stores the six fields in order: MO status, MOMSN, MT status, MTMSN, MT
            // length and MT queued.
            IModem.parseSBDI(TestHost.Line("+SBDIX: 0, 12, 1, 7, 9, 2\r\n"));
            Assert.Equal(0, Program.SBDI.moStatus);
            Assert.Equal(12, Program.SBDI.momsn);
            Assert.Equal(1, Program.SBDI.mtStatus);
            Assert.Equal(7, Program.SBDI.mtmsn);
            Assert.Equal(9, Program.SBDI.mtLength);
            Assert.Equal(2, Program.SBDI.mtQueued);
        }

        [Fact]
        public void CheckResponseFindsTheModemsAnswer()
        {
            TestHost.ProcessQueue();
            // -1 is outside the expected range, so only a fresh reply can pass the check at the
            // end.
            IModem.SignalQuality = -1;

            // The first call sends the command and returns 0 while waiting. Later calls are polled
            // for up to 5 s until one returns 1.
            Assert.Equal(0, IModem.waitForResponse(IModem.commands.csq, 10));
            Assert.True(TestHost.WaitFor(() =>
            {
                TestHost.ProcessQueue();
                return IModem.waitForResponse(IModem.commands.csq, 10) == 1;
            }, 5000));
            Assert.InRange(IModem.SignalQuality, 3, 5);
        }

        [Fact]
        public void WaitForResponseAsksForARetryAfterEachTimeoutThenGivesUp()
        {
            Board.SetFarEnd("COM2", new Silent());
            try
            {
                // Each round sends, waits within the 1 s timeout (0), then lets it expire. Rounds
                // 1 to 3 return -2 (retry), and round 4 returns -1 (give up).
                for (int send = 1; send <= 4; send++)
                {
                    Assert.Equal(0, IModem.waitForResponse(IModem.commands.csq, 1));
                    Assert.Equal(0, IModem.waitForResponse(IModem.commands.csq, 1));
                    Thread.Sleep(1100);
                    Assert.Equal(send < 4 ? -2 : -1, IModem.waitForResponse(IModem.commands.csq, 1));
                }
            }
            finally
            {
                // The normal simulated modem is put back for the other tests.
                Board.SetFarEnd("COM2", new IridiumModem());
            }
        }

        [Fact]
        public void ASessionRetryLoadsTheReportBehindTheWriteCommand()
        {
            Silent modem = new Silent();
            Board.SetFarEnd("COM2", modem);
            try
            {
                // The session command is sent and gets no answer.
                Assert.Equal(0, IModem.waitForResponse(IModem.commands.sbdix, 1));
                Thread.Sleep(1100);
                // On the retry, the modem is sent AT+SBDWT followed by the report text, as the
                // check on written below shows.
                Assert.Equal(-2, IModem.waitForResponse(IModem.commands.sbdix, 1));
            }
            finally
            {
                Board.SetFarEnd("COM2", new IridiumModem());
            }
            string written = modem.Written.ToString();
            Assert.StartsWith("AT+SBDIX\rAT+SBDWT\r", written);
            Assert.Contains("SBDI Msg Num:", written);
        }
    }

    public class FLBBTests
    {
        /// <summary>
        /// Dequeues records for up to 3 s, discarding any that are not FLBB, until one FLBB record
        /// turns up. Its text is returned without the trailing NULs.
        /// </summary>
        static string NextFLBBRecord()
        {
            string text = null;
            Assert.True(TestHost.WaitFor(() =>
            {
                while (text == null && Program.sQueue.Count > 0)
                {
                    StructQueue.qStruct record = Program.sQueue.Dequeue();
                    if (record.qRecordType == StructQueue.QRecordType.FLBB)
                        text = Encoding.ASCII.GetString(record.byteArray).TrimEnd('\0');
                }
                return text != null;
            }, 3000));
            return text;
        }

        [Fact]
        public void ALongFrameIsCutToTheRecordAndAnOverrunDropsTheWaitingBytes()
        {
            TestHost.Init();
            FLBB.init();
            new StructQueue();

            // A 600-character line is cut to the first 512 characters.
            Board.ToProgram("COM5", Encoding.ASCII.GetBytes(new string('x', 600) + "\r\n"));
            Assert.Equal(new string('x', 512), NextFLBBRecord());

            // "12/13" followed by 2100 characters with no line end overruns the buffer and gives
            // an error record in place of data.
            Board.ToProgram("COM5", Encoding.ASCII.GetBytes("12/13" + new string('y', 2100)));
            Assert.Equal("Error: FLBB EH Message Overrun", NextFLBBRecord());

            // A full frame after the overrun comes through intact, so the bytes from the overrun
            // were dropped rather than joined to it.
            Board.ToProgram("COM5", Encoding.ASCII.GetBytes("12/13/26\t21:00:00\t695\t120\t700\t95\t555\r\n"));
            Assert.Equal("12/13/26\t21:00:00\t695\t120\t700\t95\t555", NextFLBBRecord());
        }
    }

    public class HousekeepingTests
    {
        public HousekeepingTests()
        {
            TestHost.Init();
        }

        [Fact]
        public void GetPTHReadsTheHullsPressureTemperatureAndHumidity()
        {
            PTH.initPTH();
            PTH.PTHData data = PTH.getPTH();
            // Both sensors report the hull temperature. The LPS331 values are checked to 2
            // decimals and the SHT21 ones to 1.
            Assert.Equal(Hull.Pressure, data.LPS331Pressure, 2);
            Assert.Equal(Hull.Temperature, data.LPS331Temperature, 2);
            Assert.Equal(Hull.Humidity, data.SHT21Humidity, 1);
            Assert.Equal(Hull.Temperature, data.SHT21Temperature, 1);
        }

        [Fact]
        public void ScanAllGivesTheBellowsPositionAndBatteryVolts()
        {
            double[] volts = CN0254.scanAll();
            // Channel 0 maps to bellows position as 22.8125·V − 2.28125. For example, 1.1 V gives
            // 22.8125. Channel 1 times 8.87 gives the battery voltage.
            Assert.Equal(FloatModel.Bellows, volts[0] * 22.8125 - 2.28125, 2);
            Assert.Equal(CN0254Adc.BatteryVolts, volts[1] * 8.87, 2);
        }
    }

    public class EVK7GPSTests
    {
        public EVK7GPSTests()
        {
            TestHost.Init();
            EVK7GPS.init();
        }

        [Fact]
        public void ThePUBX00ReplyGivesHDOPAndPosition()
        {
            // The reply comes back with NUL padding, which is trimmed before the prefix is
            // checked.
            string reply = EVK7GPS.sendI2CCmd("$PUBX,00*33\r\n").ToString().TrimEnd('\0');
            Assert.StartsWith("UBX,00,", reply);
            byte[] bytes = TestHost.Line(reply);

            EVK7GPS.parsePUBX(bytes);
            Assert.Equal(0.92, Program.PUBX.HDOP, 6);
            EVK7GPS.parsePUBX00(bytes);
            // Latitude and longitude are stored as text in ddmm.mmmmm form with the hemisphere
            // after a comma.
            Assert.Equal("4736.25000,N", Encoding.ASCII.GetString(EVK7GPS.latBytes).TrimEnd('\0'));
            Assert.Equal("12220.50000,W", Encoding.ASCII.GetString(EVK7GPS.lonBytes).TrimEnd('\0'));
        }

        [Fact]
        public void ThePUBX04ReplySetsTheSystemTime()
        {
            EVK7GPS.setSystemTime(EVK7GPS.sendI2CCmd("$PUBX,04*37\r\n"));
            // The private static time set from the PUBX,04 reply is read through
            // TestHost.GetStatic.
            DateTime set = (DateTime)TestHost.GetStatic(typeof(EVK7GPS), "pubx04DateTime");
            // The time must land between 1 s ahead of and 5 s behind the host's UTC clock.
            Assert.InRange((DateTime.UtcNow - set).TotalSeconds, -1.0, 5.0);
        }
    }

    public class EngrLoggerTests
    {
        [Fact]
        public void TheLogFileGetsTheHeaderAndRowsInColumnOrder()
        {
            TestHost.Init();
            Assert.True(EngrLogger.init());
            // Three row shapes: a bare comment, pairs given out of column order with a fixed date,
            // and pairs without a date.
            EngrLogger.writeToColumns(new StringBuilder("a lone comment"));
            EngrLogger.writeToColumns(EngrLogger.ColumnNums.pressure, 12.5, EngrLogger.ColumnNums.comment, new StringBuilder("paired"),
                EngrLogger.ColumnNums.dateTime, new DateTime(2026, 5, 4, 3, 2, 1), EngrLogger.ColumnNums.state, Program.CPFState);
            EngrLogger.writeToColumns(EngrLogger.ColumnNums.comment, new StringBuilder("undated"), EngrLogger.ColumnNums.pressure, 1.5);
            ((FileStream)TestHost.GetStatic(typeof(EngrLogger), "logFile")).Flush();

            string path = EngrLogger.fileName.ToString();
            Assert.Equal(Path.Combine(TestHost.Folder, "SD"), Path.GetDirectoryName(path));
            string[] lines;
            // FileShare.ReadWrite lets the file open while the logger still has it open for
            // writing.
            using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                lines = new StreamReader(file).ReadToEnd().Split("\r\n");
            Assert.StartsWith("$\tDate\tTime\tState\tComment\tPressure\tBel Pos\t", lines[0]);
            Assert.Contains(lines, l => l.EndsWith("\ta lone comment"));
            string[] paired = Array.Find(lines, l => l.Contains("\tpaired\t")).Split('\t');
            // The date is written as dd-MMM-yyyy, the time as HH:mm:ss.fff, the state by its name
            // and the pressure with six decimals. The fields land in column order, not call order.
            Assert.Equal(new[] { "$", "04-May-2026", "03:02:01.000", Program.sbStateNames[(int)Program.CPFState].ToString(), "paired", "12.500000" },
                paired[0..6]);
            // Columns left unset still get empty fields, so the row length is fixed.
            Assert.Equal((int)EngrLogger.ColumnNums.lastColumn + 3, paired.Length);
            string[] undated = Array.Find(lines, l => l.Contains("\tundated\t")).Split('\t');
            // A row without a date leaves the date, time and state fields empty.
            Assert.Equal(new[] { "$", "", "", "", "undated", "1.500000" }, undated[0..6]);
        }
    }

    public class ErrorHandlerTests
    {
        /// <summary>
        /// Sets the error count to -1, makes one call that must return false, then backdates the
        /// start time by ago. Two minutes meets the one-minute condition, and zero does not.
        /// </summary>
        static void Baseline(double pressure, TimeSpan ago)
        {
            TestHost.SetStatic(typeof(ErrorHandler), "stuckPressureErrors", -1);
            Assert.False(ErrorHandler.isPressureStuck(pressure));
            TestHost.SetStatic(typeof(ErrorHandler), "stuckPressureStartTime", Utility.GetMachineTime() - ago);
        }

        [Fact]
        public void PressureIsStuckAfterMoreThanSeventeenEqualReadingsOverAMinute()
        {
            Baseline(5.0, TimeSpan.FromMinutes(2));
            // Seventeen more equal readings are not enough. The eighteenth one reports the
            // pressure as stuck.
            for (int i = 0; i < 17; i++)
                Assert.False(ErrorHandler.isPressureStuck(5.0));
            Assert.True(ErrorHandler.isPressureStuck(5.0));
        }

        [Fact]
        public void PressureIsNotStuckWhileItChangesOrBeforeAMinuteHasPassed()
        {
            Baseline(5.0, TimeSpan.FromMinutes(2));
            for (int i = 0; i < 30; i++)
                Assert.False(ErrorHandler.isPressureStuck(i % 2 == 0 ? 5.01 : 5.0));

            // With the start time not backdated, 30 equal readings in under a minute are still not
            // stuck.
            Baseline(7.0, TimeSpan.Zero);
            for (int i = 0; i < 30; i++)
                Assert.False(ErrorHandler.isPressureStuck(7.0));
        }
    }
}
