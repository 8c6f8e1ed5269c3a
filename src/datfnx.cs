/*
 * Bins CTD samples by pressure into Mission.ascendTable and turns the sums into a text profile.
 * binstore adds each sample's temperature and salinity to a bin and increments that bin's count.
 * binavg divides each used bin by its count, appends the results to CTDprof and logs them. binavg
 * overwrites the sums in place, so calling it again divides averages that were already computed.
 */
using Microsoft.SPOT;
using System.Text;
using MissionClass;

namespace CPF
{
    class datfnx
    {
        static StringBuilder sbTemp = new StringBuilder(2000);
        public static readonly StringBuilder CTDprof = new StringBuilder(1680);

        public static void binstore(double P, double T, double S)
        {
            // Sanity check
            if (P < 0) P = 0;
            // Out-of-range values become 0 rather than being clamped. Example: P = 600 and T = -1
            // are both stored as 0.
            if (P > 500) P = 0;

            if (T < 0) T = 0;
            if (T > 30) T = 0;

            if (S < 0) S = 0;
            if (S > 37) S = 0;

            int PbinIndex = 0;

            // The first bin whose depth is less than P is chosen. Example: with depths 100, 50, 0
            // and P = 60, the result is index 1. With P = 0, no bin passes, so the sample is
            // dropped.
            while (PbinIndex < Mission.ascendTable.Length)
            {
                if (P > Mission.ascendTable[PbinIndex].depth)
                {
                    break;
                }
                PbinIndex++;
            }
            Debug.Print("PbinIndex=" + PbinIndex);
            if (PbinIndex == Mission.ascendTable.Length) return;
            Mission.ascendTable[PbinIndex].T += T;
            Mission.ascendTable[PbinIndex].S += S;
            Mission.ascendTable[PbinIndex].datnum++;
        }

        public static void binavg()
        {
            int PbinIndex = 0;
            CTDprof.Clear();

            while (PbinIndex < Mission.ascendTable.Length)
            {
                if (Mission.ascendTable[PbinIndex].datnum > 0)
                {
                    break;
                }
                PbinIndex++;
            }
            while (PbinIndex < Mission.ascendTable.Length)
            {
                if (Mission.ascendTable[PbinIndex].datnum > 0)
                {
                    Mission.ascendTable[PbinIndex].T = Mission.ascendTable[PbinIndex].T / Mission.ascendTable[PbinIndex].datnum;
                    Mission.ascendTable[PbinIndex].S = Mission.ascendTable[PbinIndex].S / Mission.ascendTable[PbinIndex].datnum;
                    Debug.Print(PbinIndex.ToString());
                    Debug.Print(Mission.ascendTable[PbinIndex].depth.ToString());
                    Debug.Print(Mission.ascendTable[PbinIndex].T.ToString());
                    Debug.Print(Mission.ascendTable[PbinIndex].S.ToString());

                    // Each used bin adds a triple that ends with a comma, such as
                    // "100,12.34,35.01,". Depth has no decimals, and T and S have two decimals
                    // each.
                    CTDprof.Append(Mission.ascendTable[PbinIndex].depth.ToString("F0"));
                    CTDprof.Append(",");
                    CTDprof.Append(Mission.ascendTable[PbinIndex].T.ToString("F2"));
                    CTDprof.Append(",");
                    CTDprof.Append(Mission.ascendTable[PbinIndex].S.ToString("F2"));
                    CTDprof.Append(",");
                }

                PbinIndex++;

            }

            sbTemp.Clear();
            sbTemp.Append("binavg: " + CTDprof.ToString());
            object[] omo = { sbTemp };
            EngrLogger.writeToColumns(omo);
        }
    }
}
