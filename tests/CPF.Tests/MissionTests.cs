/*
 * Tests of the tables that Mission.createMission builds for mission100m1hrHold and of how datfnx
 * bins and averages the ascent samples into them. The constructor rebuilds the mission before each
 * test, so the tests start from the same tables.
 */
using System;
using CPF;
using MissionClass;
using Xunit;

namespace CPF.Tests
{
    public class MissionTests
    {
        public MissionTests()
        {
            TestHost.Init();
            Mission.createMission(Mission.Missions.mission100m1hrHold);
        }

        [Fact]
        public void Mission100m1hrHoldDescendsToAHundredAndBinsTheAscentByDecreasingDepth()
        {
            Assert.Single(Mission.descendTable);
            Assert.Equal(100.0, Mission.descendTable[0].depth);
            Assert.Equal(TimeSpan.FromHours(1), Mission.descendTable[0].parkTime);
            Assert.Equal(0.1, Mission.descendTable[0].PV);

            Assert.Equal(90.0, Mission.ascendTable[0].depth);
            for (int i = 1; i < Mission.ascendTable.Length; i++)
                Assert.True(Mission.ascendTable[i].depth < Mission.ascendTable[i - 1].depth);
            // The last bin must lie within 2.5 of the surface.
            Assert.True(Mission.ascendTable[Mission.ascendTable.Length - 1].depth < 2.5);
            Assert.Equal(TimeSpan.FromMinutes(10), Mission.parkSamplePeriod);
            Assert.False(Mission.recoveryMode);
        }

        [Fact]
        public void BinstoreSumsIntoTheFirstShallowerBinAndBinavgWritesTheProfile()
        {
            Mission.ClearMissionAscendSciTable();
            // Each sample goes into the first bin shallower than its pressure. 95 and 92 land in
            // bin 0 (90), and 5 lands in the surface bin (0).
            datfnx.binstore(95, 10.5, 34.0);
            datfnx.binstore(92, 11.5, 34.2);
            datfnx.binstore(5, 19.5, 33.1);
            datfnx.binstore(0, 20.0, 33.0);     // no bin lies above the surface: dropped
            datfnx.binstore(45, 40.0, 34.0);    // temperature out of range counts as 0

            // Bin 5 is the 40 bin, 90 less five steps of 10. It holds the 45 sample with
            // temperature 0.
            Assert.Equal(2, Mission.ascendTable[0].datnum);
            Assert.Equal(1, Mission.ascendTable[5].datnum);
            Assert.Equal(0.0, Mission.ascendTable[5].T);

            datfnx.binavg();
            // Only bins with data are written, as depth, mean T and mean S. Bin 90 gives
            // (10.5+11.5)/2 = 11.00 and (34.0+34.2)/2 = 34.10.
            Assert.Equal("90,11.00,34.10,40,0.00,34.00,0,19.50,33.10,", datfnx.CTDprof.ToString());
        }

        [Fact]
        public void ClearMissionAscendSciTableEmptiesEveryBin()
        {
            // Bins are filled first, so the clear has something to remove.
            datfnx.binstore(55, 15.0, 34.0);
            datfnx.binstore(15, 18.0, 33.5);

            Mission.ClearMissionAscendSciTable();

            foreach (Mission.MissionTableEntry entry in Mission.ascendTable)
            {
                Assert.Equal(0, entry.datnum);
                Assert.Equal(0.0, entry.T);
                Assert.Equal(0.0, entry.S);
            }
            datfnx.binavg();
            // With every bin empty, binavg writes nothing.
            Assert.Equal("", datfnx.CTDprof.ToString());
        }
    }
}
