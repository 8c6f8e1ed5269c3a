/*
 * Tests of the SBE41 CTD driver: parsing pressure and PTS lines into pressures and bin entries,
 * the error record for a bad line, the low-pass pressure filter, the response wait and the
 * fast-pressure timer. Each test rebuilds mission100m1hrHold and sets the state to Descend, and
 * tests that need the driver initialised call SBE41Ready.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using CPF;
using Host;
using MissionClass;
using Xunit;

namespace CPF.Tests
{
    public class SBE41Tests
    {
        public SBE41Tests()
        {
            TestHost.Init();
            Mission.createMission(Mission.Missions.mission100m1hrHold);
            Program.CPFState = Program.CPFStates.Descend;
        }

        [Fact]
        public void FastPressureAndPTSLinesParseToPressureAndPTSIsBinned()
        {
            Mission.ClearMissionAscendSciTable();

            Assert.Equal(12.34, SBE41.parse(TestHost.Line("   12.34\r\n")), 6);
            // A three-field PTS line also bins T and S. 14.25 goes into bin 8, the 10 bin.
            Assert.Equal(14.25, SBE41.parse(TestHost.Line("  14.25,  18.5750,  33.2850\r\n")), 6);
            Assert.Equal(1, Mission.ascendTable[8].datnum);
            Assert.Equal(18.575, Mission.ascendTable[8].T, 6);

            // While the CP data is dumped the samples are binned but no pressure is returned.
            Program.CPFState = Program.CPFStates.DumpCPData;
            // 24.25 goes into bin 7, the 20 bin.
            Assert.True(double.IsNaN(SBE41.parse(TestHost.Line("  24.25,  17.5750,  33.4850\r\n"))));
            Assert.Equal(1, Mission.ascendTable[7].datnum);
        }

        [Fact]
        public void AMalformedLineGivesNaNAndQueuesAnErrorRecord()
        {
            new StructQueue();

            // A pressure with two decimal points fails to parse.
            Assert.True(double.IsNaN(SBE41.parse(TestHost.Line(" 12.3.45\r\n"))));

            Assert.Equal(1, Program.sQueue.Count);
            StructQueue.qStruct record = Program.sQueue.Dequeue();
            Assert.Equal(StructQueue.QRecordType.SBE41, record.qRecordType);
            Assert.StartsWith("Error in SBE41 message parse", Encoding.ASCII.GetString(record.byteArray));
        }

        [Fact]
        public void TheFilterGivesANegativeVelocityGoingDownAndTheSpreadAsVariance()
        {
            Instruments.SBE41Ready();
            SBE41.LPFResults results = new SBE41.LPFResults();
            for (int i = 0; i < 20; i++)
                results = SBE41.LPFPressure(10.0 + 0.3 * i);     // 0.1 dbar/s down
            Assert.Equal(-0.1, results.diffVel, 6);
            Assert.True(results.LPFVel < -0.1);
            // 14.8 and 0.42 match the mean and n−1 variance of the last seven readings, 13.9 to
            // 15.7.
            Assert.Equal(0.42, results.pressureVariance, 6);
            Assert.Equal(14.8, results.pressureAverage, 6);

            for (int i = 0; i < 20; i++)
                results = SBE41.LPFPressure(30.0);
            Assert.Equal(0.0, results.LPFVel, 6);
            Assert.Equal(0.0, results.pressureVariance, 6);
        }

        [Fact]
        public void WaitForResponseGivesOneOnceTheExpectedReplyIsSeen()
        {
            Instruments.SBE41Ready();
            TestHost.ProcessQueue();

            // The first call sends ds and returns 0. Later calls are polled until the reply makes
            // one return 1.
            Assert.Equal(0, SBE41.waitForResponse(SBE41.commands.ds));
            Assert.True(TestHost.WaitFor(() =>
            {
                TestHost.ProcessQueue();
                return SBE41.waitForResponse(SBE41.commands.ds) == 1;
            }, 5000));
            Assert.False(SBE41.waitingForResponse);
        }

        [Fact]
        public void TheFastPressureCycleAsksOnceInThreeSeconds()
        {
            Instruments.SBE41Ready();
            Silent ctd = new Silent();
            Board.SetFarEnd("COM4", ctd);
            string written;
            try
            {
                // With a 3000 ms period, exactly one fp command should arrive within the 2.5 s
                // window.
                SBE41.restartTimer(0, 3000);
                Thread.Sleep(2500);
                lock (ctd.Written)
                    written = ctd.Written.ToString();
                SBE41.stopTimer();
                // The test waits until the timer has stopped before the normal CTD simulation is
                // put back.
                Assert.True(TestHost.WaitFor(() => SBE41.SBE41TimerStopped, 5000));
            }
            finally
            {
                Board.SetFarEnd("COM4", new SBE41Ctd());
            }
            Assert.Single(Regex.Matches(written, "fp\r"));
        }
    }
}
