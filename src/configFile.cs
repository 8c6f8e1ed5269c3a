using System;
using MissionClass;

namespace CPF
{
    class configFile
    {
        #region configValues
        //*************************CP:Bellows Cursory variables*********************************
        readonly public static TimeSpan preMissionDelayTimeout = new TimeSpan(0, 0, 20);
        readonly public static TimeSpan surfaceOpsTimeout = new TimeSpan(0, 15, 0);
        public static double lowerDescendBellowsLimit = 19.50;

        // BellowsSetPoints      
        public const double RMSetBellowsPosition = 55.0;
        public const double SOSetBellowsPosition = 53.0;
        public const double ABSetBellowsPosition = 36.0;
        public static double upperDescendBellowsLimit = 53.0;
        public const double surfacePressure = 0.35;
        /// <summary>
        /// Bellows positions appear to be in revolutions. 19.5 − 16.5 matches the "3 rev" note.
        /// </summary>
        public const double bellowsLowerLimit = 16.5; // Go down 3 rev
        public const double bellowsUpperLimit = 56.0;
        //Elmo Values //Only limitation to these values is the proper use of JVSetPoint
        readonly public static TimeSpan RunEngrTestTimeout = new TimeSpan(2, 0, 0);
        readonly public static TimeSpan InitializeProfileTimeout = new TimeSpan(0, 1, 00);
        readonly public static TimeSpan InitializeMissionTimeout = new TimeSpan(0, 10, 00);
        readonly public static TimeSpan SOSetBellowsTimeout = new TimeSpan(0, 10, 00);
        readonly public static TimeSpan ABSetBellowsTimeout = new TimeSpan(0, 20, 00);
        readonly public static TimeSpan ABRetractTimeout = new TimeSpan(0, 20, 00);
        public static TimeSpan descendTimeout = new TimeSpan(0, 25, 00);
        readonly public static TimeSpan startCPModeTimeout = new TimeSpan(0, 15, 00);
        readonly public static TimeSpan dumpCPDataTimeout = new TimeSpan(0, 15, 00);
        readonly public static TimeSpan deAnchorTimeout = new TimeSpan(0, 20, 0);
        readonly public static TimeSpan ascendTimeout = new TimeSpan(1, 0, 0);
        readonly public static TimeSpan EATimeout = new TimeSpan(1, 0, 0);
        readonly public static TimeSpan timeoutDefaultPeriod = new TimeSpan(0, 0, 10);
        
        //Bellows Limits
        public const int SOSetBellowsJV = 20000;
        public const int ABSetBellowsJV = 20000;
        public const int ABRetractJV = 5000;
        public const double ABVelocityThreshold = -0.02;
        public const double ABDepthThreshold = 0.2;
        public const double deanchorVelocityThreshold = 0.007;
        public const int deanchorJV = 10000;
        /// <summary>
        /// PID output in rev/s is multiplied by this value to get counts per second for the bellows
        /// drive.
        /// </summary>
        public const double COUNTSperREV = 2000;

        //*************************CP:Descend, Anchor Variables*****************************
        public const double OB = 2.0;
        public const double IB = 0.75;
        readonly public static TimeSpan cpDelay = new TimeSpan(0, 0, 20);
        public const double approachVel = 0.01;
        public const int aducEnqueueDecimator = 15;
        public const int anchorPressureCountThreshold = 4;		// consecutive good readings needed to be thrown out at the bottom to decided to enter anchor
        public const double anchorPressureMinimum = 4.0;		// what major dive is this? minor is 6.0
        public const double anchorPressureVarianceLimit = 0.01; // var limit for good reading
        public const double exitAnchorPressureThreshold = 5.0;

        //**************************CP:MissionProtect Variables*****************************

        public const int cpPressureCutoff = 2;		// pressure to start profiler - used by both cp mode and mission protect
        public const int cpRunPumpTime = 2;		// total time that the pump will run in cp mode


        //*********************TCPPoweringArchitecture Variables***************************
        public const double minBatteryBusVolts = 26.0;		// minimum operational voltage

        //***************************CP:sampleA2D Variables***********************************
        public const int ADCSamplePeriod = 3000;		// defines period for the sample sensor thread

        //*********************************CP:PTHActivity Variables***************************
        public const int PTHSamplePeriod = 1000 * 60;		// gathers sample every 60 seconds
        public const double cn0254CH0Scale = 22.8125;
        public const double cn0254CH0Offset = -2.28125;
        public const double cn0254CH1Scale = 8.87;

        public const double cn0254CH2Scale = 2.0;
        public const double cn0254CH2Offset = 0.0;

        public const double cn0254CH3Scale = 2.5;
        public const double cn0254CH3Offset = 0.0;

        public const double cn0254CH4Scale = 2.5;
        public const double cn0254CH4Offset = 0.0; 

        public const double cn0254CH1Offset = 0.0;


        //*********************CP:Depth Pressure Activity Variables****************************
        public const double KDepth = 0.6; 
        public const double TiDepth = 1.0 * 1000.0 * 1000.0;    // milliseconds
        public const double TdDepth = 1.0 / 5.0;                // milliseconds
        public const double TfDepth = 2.0;                      // milliseconds
        public const double TtDepth = 1.0 * 1000.0 * 1000.0;    // milliseconds
        public const double BDepth = 1.0;                       // Dimensionless
        public const double uLowDepth = -50.0;                 // CPS up to 4 meters
        public const double uHighDepth = 50.0;                 // 250CPS (spec is 1000) = 0.5in per sec

        // Platform Velocity Controller Parameters
        public const double KPlatVel = 80.0;
        public const double TiPlatVel = 50.0 * 1000.0;    // milliseconds
        public const double TdPlatVel = 10.0;            // milliseconds
        public const double TfPlatVel = 2.0;            // milliseconds
        public const double TtPlatVel = 100.0;            // milliseconds
        public const double BPlatVel = 1.0;            // Dimensionless
        public const double uLowPlatVel = -1000.0 / 60.0;
        public const double uHighPlatVel = 1000.0 / 60.0;

        public const double hPlatVel = 3.0;            // milliseconds
        public const double hDepth = 3.0;                       // milliseconds

        //*************************GPS Vars*********************
        public const int SBE41SamplePeriod = (int)1000*3; //CTD measurements every 3 seconds
        /// <summary>
        /// Derived from SBE41SamplePeriod, which is 3000 ms, giving a 3-second sleep.
        /// </summary>
        public static TimeSpan SMSleepPeriod = new TimeSpan(0,0,0,0,configFile.SBE41SamplePeriod);


        //*************************Flbb Vars*********************

        public static int flbbPkt = 2;
        public static int flbbAve = 3;

        //*************************Pressure Vars*********************
        public const double maxPressure = 150.0; //Value to declare bad pressure reading

        //*****************************CP mode*******************
        public static bool CPMode = true;  // control profiler version

        #endregion

    }
}
