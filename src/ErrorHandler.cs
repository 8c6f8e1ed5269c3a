namespace CPF
{
    using System;
    using Microsoft.SPOT;
    using Microsoft.SPOT.Hardware;

    /// <summary>
    /// Counts bursts of recurring errors and detects a pressure value that stays the same. The
    /// counters are static and not thread-guarded.
    /// </summary>
    class ErrorHandler
    {
        static int parsePOnlyErrors = 0; //Variables declared "static" above class public class functions to prevent their loss of scope and initialization
        static int parsePOnlyErrorsLimit = 10;
        static TimeSpan parsePOnlyErrorTimeout = new TimeSpan(0, 10, 0);  //10 minutes
        static TimeSpan lastParsePOnlyErrorTime = new TimeSpan();
        static TimeSpan parsePOnlyTimeNow = new TimeSpan();



        static int optodeEHErrors = 0; //Variables declared "static" above class public class functions to prevent their loss of scope and initialization
        static int optodeEHErrorsLimit = 10;
        static TimeSpan optodeEHErrorTimeout = new TimeSpan(0, 10, 0);  //10 minutes
        static TimeSpan lastoptodeEHErrorTime = new TimeSpan();
        static TimeSpan optodeEHTimeNow = new TimeSpan();



        static int enqueueErrors = 0; //Variables declared "static" above class public class functions to prevent their loss of scope and initialization
        static int enqueueErrorsLimit = 10;
        static TimeSpan enqueueErrorTimeout = new TimeSpan(0, 10, 0);  //10 minutes
        static TimeSpan lastEnqueueErrorTime = new TimeSpan();
        static TimeSpan enqueueTimeNow = new TimeSpan();

        

        static int stuckPressureErrors = -1; //Variables declared "static" above class public class functions to prevent their loss of scope and initialization
        static int stuckPressureErrorsLimit = 17; //1 logging dive, 2 min dive period, 10 second cycle --> 12 samples for profiling; set to 17 (5 more) to allow for some non-deep dives
        static double lastPressure = double.NaN; //Variables declared "static" above class public class functions to prevent their loss of scope and initialization
        static TimeSpan stuckPressureErrorPeriod = new TimeSpan(0, 1, 0);  //1 minute (should be >= 6x cycle period); checks done once per cycle
        static TimeSpan stuckPressureStartTime = new TimeSpan();
        static TimeSpan stuckPressureTimeNow = new TimeSpan();

        /// <summary>
        /// Counts errors spaced less than 10 minutes apart. A larger gap restarts the count at 1.
        /// Past 10 errors it only prints and keeps counting.
        /// </summary>
        public static void incrParsePOnlyErrors()
        {

            parsePOnlyTimeNow = Utility.GetMachineTime();
            if (parsePOnlyErrors == 0)  //First error
            {
                lastParsePOnlyErrorTime = parsePOnlyTimeNow;
                parsePOnlyErrors = 1;
            }
            else
            {

                // The window is measured from the previous error, not the first, so a steady
                // trickle of errors can grow the count without limit.
                if (parsePOnlyTimeNow - lastParsePOnlyErrorTime < parsePOnlyErrorTimeout)  //Errors are occurring within the acceptable time period; increment error number and detmine whether to process error
                {
                    parsePOnlyErrors++;

                    if (parsePOnlyErrors > parsePOnlyErrorsLimit)
                    {
                        Debug.Print("parsePOnly Errors exceeds limit");
                    }
                }
                else  //These errors took place too far apart, reset
                {
                    parsePOnlyErrors = 1;
                }

                lastParsePOnlyErrorTime = parsePOnlyTimeNow;
            }
        }



        /// <summary>
        /// Uses the same windowed counting rules as incrParsePOnlyErrors.
        /// </summary>
        public static void incrOptodeEHErrors()
        {

            optodeEHTimeNow = Utility.GetMachineTime();

            if (optodeEHErrors == 0)  //First error
            {
                lastoptodeEHErrorTime = optodeEHTimeNow;
                optodeEHErrors = 1;
            }
            else
            {

                if (optodeEHTimeNow - lastoptodeEHErrorTime < optodeEHErrorTimeout)  //Errors are occurring within the acceptable time period; increment error number and detmine whether to process error
                {
                    optodeEHErrors++;

                    if (optodeEHErrors > optodeEHErrorsLimit)
                    {
                        Debug.Print("optodeEH Errors exceeds limit");
                    }
                }
                else //These errors took place too far apart, reset
                {
                    optodeEHErrors = 1;
                }

                lastoptodeEHErrorTime = optodeEHTimeNow;
            }
        }

        /// <summary>
        /// Uses the same windowed counting rules as incrParsePOnlyErrors.
        /// </summary>
        public static void incrEnqueueErrors()
        {

            enqueueTimeNow = Utility.GetMachineTime();

            if (enqueueErrors == 0)  //First error
            {
                lastEnqueueErrorTime = enqueueTimeNow;
                enqueueErrors = 1;
            }
            else
            {

                if (enqueueTimeNow - lastEnqueueErrorTime < enqueueErrorTimeout)  //Errors are occurring within the acceptable time period; increment error number and detmine whether to process error
                {
                    enqueueErrors++;

                    if (enqueueErrors > enqueueErrorsLimit)
                    {
                        Debug.Print("enqueueError Errors exceeds limit");
                    }
                }
                else  //These errors took place too far apart, reset
                {
                    enqueueErrors = 1;
                }

                lastEnqueueErrorTime = enqueueTimeNow;
            }
        }

        /// <summary>
        /// Expects one call per cycle. Returns true only when more than 1 minute has passed since
        /// the baseline and more than 17 readings in a row matched exactly.
        /// </summary>
        public static bool isPressureStuck(double inPressure)
        {

            stuckPressureTimeNow = Utility.GetMachineTime();

            if (stuckPressureErrors == -1) //First time function was called; no evaluation
            {
                lastPressure = inPressure;
                stuckPressureErrors++;  //Set to 0
                stuckPressureStartTime = stuckPressureTimeNow;
            }

            else
            {

                // Pressure is compared for exact floating-point equality, so any tiny change
                // counts as movement.
                if (inPressure == lastPressure)
                {
                    stuckPressureErrors++;  //Add to the count
                }
                else
                {

                    // Any change returns the counter to -1. The next call then sets a new baseline
                    // pressure and a new start time.
                    stuckPressureErrors = -1;  //Reset so that the evaluation process starts again

                }

                //perform the bad pressure evaluation below once per minute, if that much time has elapsed

            } //if (stuckPressureErrors == -1) //First time function was called; no evaluation


            // Without a reset, the start time stays at the first reading. Once the elapsed time is
            // past a minute, only the count decides the result.
            if (stuckPressureTimeNow - stuckPressureStartTime > stuckPressureErrorPeriod)
            {
                if (stuckPressureErrors > stuckPressureErrorsLimit)
                {
                    // After reporting, the counter resets. Another stuck report needs a new
                    // baseline and a new run of more than 17 equal readings.
                    stuckPressureErrors = -1; //Reset error counter
                    return true;
                }
                else

                    return false;
            }
            else
                return false;  //Time elapsed hasn't been long enough; no evaluation


        }


    }
}
