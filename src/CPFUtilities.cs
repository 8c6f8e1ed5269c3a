/*
 * Static helpers for the firmware: setting the clock, timing a code span, filling the state-name
 * table, and a staging routine. tick and tock share tickStartTime, so tock reports the time since
 * the most recent tick. Each tock prints its result through Debug.Print and does not return it.
 */
using System;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using System.Text;

namespace CPF
{
    class CPFUtilities
    {
        static private System.Text.StringBuilder sb = new StringBuilder(256);
        private static Object utilLock = new Object();
        private static DateTime synchDateTime;
        private static DateTime tickStartTime;
        private static DateTime tockEndTime;
        private static TimeSpan timeDiff;
        private static long elapsedMilliseconds;

        public static void synchTime(
            int year,
            int month,
            int day,
            int hour,
            int minute,
            int second
            )
        {
            // The DateTime constructor throws on out-of-range parts before either clock is
            // changed.
            synchDateTime = new DateTime(year, month, day, hour, minute, second);
            // The system time and the hardware real-time clock are both set to the same value, and
            // only then is timeSynched raised.
            Utility.SetLocalTime(synchDateTime);
            GHI.Processor.RealTimeClock.SetDateTime(synchDateTime);
            Program.SV.timeSynched = true;
        }

        public static void tick()
        {
            tickStartTime = DateTime.Now;
        }

        public static void tock()
        {
            tockEndTime = DateTime.Now;
            timeDiff = tockEndTime - tickStartTime;
            // Example: a difference of 0 days, 0 hours, 1 minute, 2 seconds and 500 ms gives 60000
            // + 2000 + 500 = 62500 ms.
            elapsedMilliseconds =
                (timeDiff.Days * 24 * 3600 * 1000) +
                (timeDiff.Hours * 3600 * 1000) +
                (timeDiff.Minutes * 60 * 1000) +
                (timeDiff.Seconds * 1000) +
                timeDiff.Milliseconds;

            sb.Clear();
            sb.Append("Elapsed time (mSec) = ");
            sb.Append(elapsedMilliseconds.ToString());
            Debug.Print(sb.ToString());
        }
        /// <summary>
        /// Program.sbStateNames must have at least 19 slots, because indexes 0 to 18 are written.
        /// </summary>
        public static void setStateNames()
        {
            Program.sbStateNames[0] = new StringBuilder("SM Not Running  ");
            Program.sbStateNames[1] = new StringBuilder("Run Engr Test   ");
            Program.sbStateNames[2] = new StringBuilder("Init Mission    ");
            Program.sbStateNames[3] = new StringBuilder("Init Profile    ");
            Program.sbStateNames[4] = new StringBuilder("SOSetBellows    ");
            Program.sbStateNames[5] = new StringBuilder("PreMissionDelay ");
            Program.sbStateNames[6] = new StringBuilder("SurfaceOps      ");
            Program.sbStateNames[7] = new StringBuilder("AB Set Fast     ");
            Program.sbStateNames[8] = new StringBuilder("AB Retract Slow ");
            Program.sbStateNames[9] = new StringBuilder("Descend         ");
            Program.sbStateNames[10] = new StringBuilder("Anchor          ");
            Program.sbStateNames[11] = new StringBuilder("Start CP mode   ");
            Program.sbStateNames[12] = new StringBuilder("Dumping CP Data  ");
            Program.sbStateNames[13] = new StringBuilder("DeAnchor        ");
            Program.sbStateNames[14] = new StringBuilder("Ascend          ");
            Program.sbStateNames[15] = new StringBuilder("Surface         ");
            Program.sbStateNames[16] = new StringBuilder("Set Recovery Mode ");
            Program.sbStateNames[17] = new StringBuilder("ProcessErrors   ");
            Program.sbStateNames[18] = new StringBuilder("Exit            ");
        }
        //STAGING CODE- not intended for production use
        public static void divideByZero()
        {
            int A = 0;
            int B = 0;
            Debug.Print("Dividing by Zero");
            // Integer division by the zero variable B throws DivideByZeroException, so this method
            // never returns normally.
            A = 1 / B;
        }
    }
}
