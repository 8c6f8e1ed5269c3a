using System;
using System.Text;
using CPF;

namespace MissionClass
{
    /// <summary>
    /// The mission: the descend table the float works down, the ascend table whose entries are
    /// also the CTD bins (ordered by decreasing depth, as datfnx.binstore assumes), and the
    /// recovery flag. All of it is static and filled by createMission.
    /// </summary>
    public class Mission
    {
        public enum Missions { mission100m1hrHold }

        public struct MissionTableEntry
        {
            public double depth;        // dbar
            public TimeSpan parkTime;
            public double PV;           // dbar/s
            public double T;            // sum, then average, of the bin's temperatures
            public double S;            // sum, then average, of the bin's salinities
            public int datnum;          // samples in the bin
        }

        public static MissionTableEntry[] descendTable = new MissionTableEntry[0];
        public static MissionTableEntry[] ascendTable = new MissionTableEntry[0];
        public static TimeSpan parkSamplePeriod;
        public static bool recoveryMode;

        static Missions currentMission;
        static StringBuilder sbTemp = new StringBuilder(256);

        public static void createMission(Missions mission)
        {
            currentMission = mission;
            switch (mission)
            {
                case Missions.mission100m1hrHold:
                    // Down to 100 dbar at 0.1 dbar/s and hold there for an hour.
                    descendTable = new MissionTableEntry[1];
                    descendTable[0].depth = 100.0;
                    descendTable[0].parkTime = new TimeSpan(1, 0, 0);
                    descendTable[0].PV = 0.1;

                    // Up at 0.1 dbar/s through a bin every 10 dbar, 90 to 0. The last entry lies
                    // above the 2.5 dbar where Ascend stops, so the table is never run past.
                    ascendTable = new MissionTableEntry[10];
                    for (int i = 0; i < ascendTable.Length; i++)
                    {
                        ascendTable[i].depth = 90.0 - (10.0 * i);
                        ascendTable[i].parkTime = TimeSpan.Zero;
                        ascendTable[i].PV = 0.1;
                    }

                    parkSamplePeriod = new TimeSpan(0, 10, 0);
                    recoveryMode = false;
                    break;
            }
        }

        public static void upMission()
        {
            sbTemp.Clear();
            sbTemp.Append("Mission = ");
            sbTemp.Append(currentMission.ToString());
            sbTemp.Append(", park sample period = ");
            sbTemp.Append(parkSamplePeriod.ToString());
            sbTemp.Append(", recovery mode = ");
            sbTemp.Append(recoveryMode.ToString());
            EngrLogger.writeToColumns(sbTemp);
            upTable("Descend", descendTable);
            upTable("Ascend", ascendTable);
        }

        static void upTable(string tableName, MissionTableEntry[] table)
        {
            for (int i = 0; i < table.Length; i++)
            {
                sbTemp.Clear();
                sbTemp.Append(tableName);
                sbTemp.Append(" table ");
                sbTemp.Append(i.ToString());
                sbTemp.Append(": depth = ");
                sbTemp.Append(table[i].depth.ToString());
                sbTemp.Append(", park time = ");
                sbTemp.Append(table[i].parkTime.ToString());
                sbTemp.Append(", PV = ");
                sbTemp.Append(table[i].PV.ToString());
                EngrLogger.writeToColumns(sbTemp);
            }
        }

        public static void ClearMissionAscendSciTable()
        {
            for (int i = 0; i < ascendTable.Length; i++)
            {
                ascendTable[i].T = 0;
                ascendTable[i].S = 0;
                ascendTable[i].datnum = 0;
            }
        }
    }
}
