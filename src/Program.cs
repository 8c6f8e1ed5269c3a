/*
 * Runs the float mission as a polled state machine. Main first sets up the console, logger,
 * instruments and mission, then starts three timers. It then loops over CPFState, and each pass
 * handles the current state once, drains sQueue through processStructQ, checks for stuck pressure,
 * logs a status row and sleeps until configFile.SMSleepPeriod has passed. Instrument, modem and
 * console input reaches the loop only as queued records; processStructQ turns them into the shared
 * pressure, bellows, battery and GPS values, and can itself force a state change on overdepth, low
 * bus voltage or a console command. Each state does its entry work once through SV.stateEntry,
 * reloads CPFStateTimer with the next state's timeout when it leaves, and uses SV.stateTimedout,
 * set by the timer callback, as its fallback exit. An exception during start-up or in any loop
 * pass sends the machine to SetRecoveryMode, which hands over to Ascend.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Text;
using System.Collections;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;

using GHI.Processor;
using MissionClass;

using Math = System.Math;


namespace CPF
{
    /// <summary>
    /// Keeps all mission state as statics shared by Main's loop, the timer callbacks and the queue
    /// handler; the constructor does nothing, so no instance is needed.
    /// </summary>
    public class Program
    {
        // Engineering Tests
        private static EngrTests engrTest = EngrTests.console;

        // State machine state
        public static CPFStates CPFState;

        // Control
        public struct SV
        {
            /// <summary>
            /// SV gathers the flags that the state code, processStructQ, the console parser and the
            /// timer callback share; its members are static, so they keep their values across
            /// states and no SV value is needed to reach them.
            /// </summary>
            public static bool timeSynched = false;
            public static bool telemetryDone = false;
            /// <summary>
            /// Only CPFStateTimerCallback sets this. Each state checks it after its normal work and
            /// clears it when it leaves, and basicStateEntry clears it too, so a tick that arrives
            /// just before entering a state is dropped.
            /// </summary>
            public static bool stateTimedout = false;
            /// <summary>
            /// Starts true so the first state that runs does its entry block. basicStateEntry
            /// clears it, and most transitions set it again so the next state's entry block runs on
            /// its first pass.
            /// </summary>
            public static bool stateEntry = true;
            /// <summary>
            /// Set by the GO console command. PreMissionDelay leaves as soon as it is set, and in
            /// recovery mode SurfaceOps needs it before it moves on to ABSetFast.
            /// </summary>
            public static bool surfaceOpsGo = false;
            /// <summary>
            /// While true, every accepted SBE41 pressure feeds BuoyancyControl.PIDPlatformVelocity
            /// with PVSetPoint. The code pairs every motor stop that ends a control phase with
            /// clearing this flag, so the PID does not fight a stopped motor.
            /// </summary>
            public static bool runPVPID = false;
            /// <summary>
            /// Set when SurfaceOps rotates the log file. The upload block at the end of a
            /// SurfaceOps pass only logs and clears it.
            /// </summary>
            public static bool uploadLastEngrFile = false;
            /// <summary>
            /// Set by the UPENGR commands together with uploadEngrFileNum, and handled at the end
            /// of a finished SurfaceOps pass.
            /// </summary>
            public static bool uploadEngrFile = false;
            /// <summary>
            /// Replaced during start-up by Mission.recoveryMode. When true, SurfaceOps waits for GO
            /// before descending, a timeout there loops back into SurfaceOps, and the surface
            /// bellows target is 55 instead of 53.
            /// </summary>
            public static bool recoveryMode = true;
            /// <summary>
            /// While true, ErrorHandler.isPressureStuck is asked after every loop pass, and a
            /// positive answer forces SetRecoveryMode. States that hold the float still or wait on
            /// instruments clear it on entry and set it again when they leave.
            /// </summary>
            public static bool checkStuckPressure = false;
            /// <summary>
            /// Set on Anchor entry. StartCPMode reads it to choose DeAnchor over Ascend, and
            /// DeAnchor clears it once the float moves.
            /// </summary>
            public static bool anchored = false;
            /// <summary>
            /// True while a park period is being timed. checkDepthBand or Anchor sets it together
            /// with mtParkStartTime and lastParkSampleTime; the park checks in Descend and Ascend
            /// clear it when parkTime has passed.
            /// </summary>
            public static bool parked = false;
            /// <summary>
            /// SurfaceOps rotates the engineering log on entry only while this is true and
            /// profileNum is above 1.
            /// </summary>
            public static bool openNewFile = true;
            /// <summary>
            /// These two flags are set when the ADC handler sees the position at or beyond 56.0 or
            /// 16.5, and cleared again once it reads back inside.
            /// </summary>
            public static bool bellowsAtUpperLimit = false;
            public static bool bellowsAtLowerLimit = false;
            /// <summary>
            /// Set when the SBE41 accepts startProfile. DumpCPData sends stopProfile only while it
            /// is true, and Ascend clears it after stopping the profile near the surface.
            /// </summary>
            public static bool inCPMode = false;
        }

        /// <summary>
        /// Holds counters and status values from the modem's session reply; SurfaceOps reads
        /// moStatus, mtLength and mtQueued right after IModem.parseSBDI and uses them to pick the
        /// next substep.
        /// </summary>
        public struct SBDI
        {
            public static int moStatus = 0;
            public static int momsn = 0;
            public static int mtStatus = 0;
            public static int mtmsn = 0;
            public static int mtLength = 0;
            public static int mtQueued = 0;
        }

        /// <summary>
        /// Every SBDI member is static, so this instance field holds no data; the values are
        /// reached through the type name.
        /// </summary>
        public static SBDI sbdi;

        // Program Globals 
        public static int MaxProfiles = 2;

        /// <summary>
        /// Main's loop runs while this is true. Only the Exit state clears it, after which Main
        /// stops the motor, closes the log file and unmounts storage.
        /// </summary>
        private static bool missionRun = true;

        // Timers
        private static Timer CPFStateTimer = null;
        /// <summary>
        /// Created near the end of start-up and fired first at 0 ms; the ADC timer then ticks every
        /// 3000 ms and the PTH timer every 60000 ms. Each tick only queues a record, and the
        /// reading itself is taken when the main loop handles it.
        /// </summary>
        private static Timer ADCTimer = null;
        private static Timer PTHTimer = null;

        /// <summary>
        /// Held by processStructQ around each Dequeue.
        /// </summary>
        private static object programLock = new object();

        /// <summary>
        /// Machine-time start of the current park period. The park checks compare it with parkTime
        /// to end the period.
        /// </summary>
        private static TimeSpan mtParkStartTime;
        private static TimeSpan lastParkSampleTime;
        /// <summary>
        /// Read once per park check so that the sampling test and the end test use the same
        /// instant.
        /// </summary>
        private static TimeSpan mtTimeNow;
        /// <summary>
        /// Copied from the current descend or ascend table row on each Descend or Ascend pass.
        /// Anchor uses whatever value was last copied as its hold time.
        /// </summary>
        private static TimeSpan parkTime;

        /// <summary>
        /// Engineering tests issue their start command only while this is true. RunEngrTest sets it
        /// again on every pass where SV.stateEntry is true.
        /// </summary>
        private static bool firstEngrTest = true;
        /// <summary>
        /// Direction that cycleBellows or stepBellows last commanded; cycleBellows flips it each
        /// engrTestCyclePeriod.
        /// </summary>
        private static bool engrTestExtend = true;
        /// <summary>
        /// Machine time when the current engineering-test step began; compared with
        /// engrTestCyclePeriod (30 s).
        /// </summary>
        private static TimeSpan engrTestStartTime;

        /// <summary>
        /// Marks the start of a loop pass. The loop pads each pass until SMSleepPeriod has passed
        /// from here, so the pass rate does not depend on how long the work took.
        /// </summary>
        private static TimeSpan SMCycleStartTime;
        /// <summary>
        /// Time the pass spent on its own work, measured before the status row is written and the
        /// padding sleep starts.
        /// </summary>
        private static TimeSpan SMCyclePeriod;

        /// <summary>
        /// Set when CP mode starts, or when Ascend stops it near the surface. DumpCPData talks to
        /// the SBE41 only while this is true and clears it when it leaves.
        /// </summary>
        private static bool dumpCPData = false;
        /// <summary>
        /// Becomes true only after the SBE41 answers the dd command; DumpCPData then runs
        /// datfnx.binavg and clears it again.
        /// </summary>
        private static bool CPDataDumped = false;

        /// <summary>
        /// Set at the end of every clearIsuBuf pass. The later SurfaceOps substeps wait fixed
        /// delays measured from this moment, not from their own start.
        /// </summary>
        private static TimeSpan surfaceOpsSubstateStartTime;

        /// <summary>
        /// Step number inside InitializeMission, reset to 0 on entry and advanced at most once per
        /// loop pass.
        /// </summary>
        private static int initMissionState = 0;

        /// <summary>
        /// Step number inside StartCPMode, reset to 0 on entry; steps 4 and 5 are reached from both
        /// the success and the failure paths.
        /// </summary>
        private static int startCPModeState = 0;

        /// <summary>
        /// Step number inside DumpCPData. Entry sets it to 0 when there is CP data to fetch and to
        /// 4 when there is none.
        /// </summary>
        private static int dumpCPDataState = 0;

        // Program Data Structures

        private static StringBuilder sbTemp = new StringBuilder(256);
        /// <summary>
        /// One slot for each CPFStates value up to and including lastState, so indexing by
        /// (int)CPFState stays in range as long as lastState stays the final enum member.
        /// </summary>
        public static StringBuilder[] sbStateNames = new StringBuilder[(int)CPFStates.lastState + 1];

        // State names for Engr File
        static readonly StringBuilder sbStateEntry = new StringBuilder("State Entry");
        /// <summary>
        /// Logged by each state when it leaves normally.
        /// </summary>
        static readonly StringBuilder sbStateExit = new StringBuilder("Normal state exit");
        /// <summary>
        /// Logged by each state when it leaves because SV.stateTimedout was set.
        /// </summary>
        static readonly StringBuilder sbStateTimedout = new StringBuilder("State timed out, exiting state");

        // Comment Strings
        static readonly StringBuilder SetRecoveryModeComment = new StringBuilder("Max Pressure Detected, Emergency Ascend");
        static readonly StringBuilder surfaceOpsWaitLine = new StringBuilder("Waiting for Console Command\r\n");

        /// <summary>
        /// Name of the engineering log file that SurfaceOps just closed, kept for the upload
        /// message at the end of that state.
        /// </summary>
        static StringBuilder lastFileName = new StringBuilder(128);
        /// <summary>
        /// Fixed file path that the getDirectory engineering test hands to
        /// btConsole.uploadDataFile.
        /// </summary>
        static StringBuilder testFileName = new StringBuilder(128);

        // Console
        public static BTConsole btConsole;

        // Data files
        static readonly StringBuilder UDF = new StringBuilder("Uploading Data File name = ");
        static readonly StringBuilder WFCC = new StringBuilder("Waiting for Console Command");

        // Error Messages
        static StringBuilder sbScendNameNone = new StringBuilder("None");
        /// <summary>
        /// Band labels that checkDepthBand writes into sbScendStateName; writeSystemStateMessage
        /// logs the current label on every pass, and basicStateEntry resets it to "None".
        /// </summary>
        static StringBuilder sbScendNameInBand = new StringBuilder("In Band");
        static StringBuilder sbScendNameOuterBand = new StringBuilder("Outer Band");
        static StringBuilder sbScendNameOutsideBand = new StringBuilder("Outside Band");
        static StringBuilder sbScendStateName = new StringBuilder();

        /// <summary>
        /// Logged by the ADC handler when the bus reads below 26.0.
        /// </summary>
        static readonly StringBuilder BBVError = new StringBuilder("Battery Bus Voltage below threshold, beginning Emergency Ascend");

        /// <summary>
        /// Logged when a park period in Descend or Ascend runs out and the table index advances.
        /// </summary>
        static readonly StringBuilder EPP = new StringBuilder("Exiting Park Period");

        /// <summary>
        /// Logged by the SBE41 handler when filtered pressure passes 150, right before it forces
        /// Ascend.
        /// </summary>
        static readonly StringBuilder toDeepError = new StringBuilder("Current depth exceeds max pressure, beginning Emergency Ascend");

        /// <summary>
        /// Logged when Descend sees four consecutive low-variance readings and switches to Anchor.
        /// </summary>
        static readonly StringBuilder BottomDetect = new StringBuilder("Bottom detected based on pressure variance value");
        static readonly StringBuilder TimerNull = new StringBuilder("Surface Ops set state timer null after first profile");

        // Missions Configuration
        public static StringBuilder missionFileName = new StringBuilder("mission60mWithHoldAt6.mis");

        // Queue stuff
        public static StructQueue sQueue = new StructQueue();
        /// <summary>
        /// Reused for every dequeued record. Its byteArray is the array that was queued, so the
        /// handlers that rewrite bytes in place (Optode, FLBB) change that array itself.
        /// </summary>
        private static StructQueue.qStruct qStructure = new StructQueue.qStruct();

        /// <summary>
        /// Logged by SetRecoveryMode on the pass that hands over to Ascend.
        /// </summary>
        static readonly StringBuilder sbEAStateExit = new StringBuilder("Exiting Emergency Ascend State");

        /// <summary>
        /// Logged when ErrorHandler.isPressureStuck reports a stuck reading and the loop forces
        /// SetRecoveryMode.
        /// </summary>
        static readonly StringBuilder pressureStuckError = new StringBuilder("Pressure isn't changing");

        // Science Message Queue
        public static int MaxSBDSize = 1960;

        /// <summary>
        /// Logged when pressure rises 5.0 or more above the value at anchoring and Anchor goes back
        /// to Descend.
        /// </summary>
        static readonly StringBuilder exitAnchorTripped = new StringBuilder("Anchor state exit threshold tripped");

        public static int MaxLifoRecord = 5;
        
        /// <summary>
        /// Two records, each with its own buffer. lifo.clear_lifo gets the whole array at start-up
        /// and before SurfaceOpsSetBellows, and the SurfaceOps loadEng substep writes the status
        /// line into element 1.
        /// </summary>
        public static lifoRecord[] lifoStruct = new lifoRecord[] {new lifoRecord(0, 0, new StringBuilder("Empty")),
                                                        new lifoRecord(0, 0, new StringBuilder("Empty"))};
 
        /// <summary>
        /// The buffer is a reference, so appending through lifoStruct[1].buffer changes the shared
        /// StringBuilder. Status and size are value fields and must be assigned through the array
        /// index to stick.
        /// </summary>
        public struct lifoRecord
        {
            public int status;
            public int size;
            public StringBuilder buffer;

            /// <summary>
            /// Fills all three fields from the arguments, in order: status, size and buffer.
            /// </summary>
            public lifoRecord(int a, int b, StringBuilder c)
            {
                status = a;
                size = b;
                buffer = c;
            }
        }

        // Timer Time Spans
        static TimeSpan engrTestCyclePeriod = new TimeSpan(0, 0, 30);

        // Timer time spans for surface ops substates
        static TimeSpan surfaceOpsSubstatePUBXTimeout = new TimeSpan(0, 5, 0);
        /// <summary>
        /// All four SurfaceOps delays count from surfaceOpsSubstateStartTime: getIsuCSQ and loadEng
        /// wait more than 5 s, sendSBWT and loadIsuBuf more than 20 s, and sendIsu more than 10 s.
        /// Because sendIsu follows the 20 s substeps, its own delay has normally already passed
        /// when it is reached.
        /// </summary>
        static TimeSpan surfaceOpsSubstate2Timeout = new TimeSpan(0, 0, 5);
        static TimeSpan surfaceOpsSubstate3Timeout = new TimeSpan(0, 0, 20);
        static TimeSpan surfaceOpsSubstate4Timeout = new TimeSpan(0, 0, 10);

        /// <summary>
        /// "F0" prints no decimals. The bellows limit message scales the position by 100 first, so
        /// 56.234 becomes 5623.4 and is logged as 5623.
        /// </summary>
        public static string bellows_specifier = "F0";
        public static string battbus_specifier = "F0";

        // EVK-GPS
        public static int signalQuality = -1;

        // Byte Arrays
        static byte[] dequeueMessage = new byte[256];
        /// <summary>
        /// A match anywhere in an EVK7 record sends that record to EVK7GPS.setSystemTime instead of
        /// into pubxByteArray.
        /// </summary>
        static readonly byte[] pubx04ByteArray = new byte[] { 0x50, 0x55, 0x42, 0x58, 0x2C, 0x30, 0x34 };   // = PUBX,04 searched for in EVK byte array

        static byte[] returnedByteArray = new byte[512];
        static byte[] sbdwtByteArray = new byte[1024];  // used for load SB binary write

        /// <summary>
        /// Last EVK7 record without the time-sync marker, copied up to its first zero byte.
        /// SurfaceOps clears it before each GPS request, and loadEng appends it to the status line.
        /// </summary>
        public static byte[] pubxByteArray = new byte[512];
        // Iridium Modem
        static byte[] sbdwtHeader = new byte[] { 0x41, 0x54, 0x2B, 0x53, 0x42, 0x44, 0x57, 0x54, 0x3D };    // = "AT+SBDWT=", header for iridium load buffer command using ASCII not binary

        // I2C Devices
        public static I2CDevice g400I2C = new I2CDevice(null);

        // Doubles
        private static double pressure = Double.NaN;
        /// <summary>
        /// Reset to 0 on Descend entry and raised by every accepted SBE41 pressure;
        /// InitializeProfile logs it. Before the first Descend it is NaN, and since any comparison
        /// with NaN is false, it stays NaN until then.
        /// </summary>
        public static double MaxDivePressure = Double.NaN;
        /// <summary>
        /// Reset to 0 on Descend entry and raised by every ADC record. Like MaxDivePressure, it
        /// stays NaN before the first Descend.
        /// </summary>
        public static double MaxDiveCurrent = Double.NaN;
        /// <summary>
        /// Raw result of SBE41.parse. Only values between -5.0 and 5000, exclusive, are copied into
        /// pressure.
        /// </summary>
        private static double parsedPressure = Double.NaN;
        /// <summary>
        /// Set by the SIMP console command; if the argument fails to parse, it is set to -1.
        /// </summary>
        private static double simPressure = 0.0;
        /// <summary>
        /// Computed from CN0254 channel 0 as volts * 22.8125 - 2.28125, so 2.0 V gives 43.34375.
        /// Start-up checks it against 17.5 and 55, ABSetFast against 35.5 and 36.5, the surface
        /// states against 53 or 55, and the ADC handler against 16.5 and 56.
        /// </summary>
        public static double bellowsPosition = Double.NaN;
        /// <summary>
        /// Channel 1 times 8.87, so 3.0 V gives 26.61, just above the 26.0 level at which the ADC
        /// handler stops the motor and forces recovery.
        /// </summary>
        public static double batteryBusVolts = Double.NaN;
        /// <summary>
        /// Channel 2 times 2; it also feeds MaxDiveCurrent.
        /// </summary>
        public static double batteryBusAmps = Double.NaN;
        /// <summary>
        /// Channels 3 and 4 each scale by 2.5, so 0.4 V reads as 1.0.
        /// </summary>
        public static double amps12V = Double.NaN;
        public static double amps33V = Double.NaN;

        // Other Declarations
        public static PTH.PTHData pthData;
        /// <summary>
        /// Values from the latest PIDPlatformVelocity call, logged right after it.
        /// </summary>
        private static BuoyancyControl.PIDLogValues pidLogValues;
        /// <summary>
        /// Filter output for the latest accepted pressure. Descend reads pressureVariance for
        /// bottom detection, DeAnchor reads LPFVel, and the overdepth check reads LPFPressure.
        /// </summary>
        private static SBE41.LPFResults lpfResults;
        /// <summary>
        /// Wall-clock time shared by several handlers. The loadEng substep formats whichever value
        /// was stored last, whether by the FLBB, PTH, ADC or default handler or by the status row.
        /// </summary>
        private static DateTime timeNow;

        /// <summary>
        /// Replaced by each CN0254.scanAll result. Indices 0 to 4 feed bellowsPosition,
        /// batteryBusVolts, batteryBusAmps, amps12V and amps33V.
        /// </summary>
        static double[] CN0254Volts = new double[8];
        static readonly StringBuilder SBE41Header = new StringBuilder("SBE41 Message");
        static readonly StringBuilder unParsedSBE41Header = new StringBuilder("Unparsed SBE41 Message");
        static readonly StringBuilder velPIDHeader = new StringBuilder("Vel PID Values");

        // Misc Declarations
        static readonly StringBuilder sbPMQ = new StringBuilder(256);      // Parsed Message Q
        static readonly StringBuilder sbConsoleCommand = new StringBuilder(32);
        static readonly StringBuilder consoleCommandNONE = new StringBuilder("NONE");
        static Random randNum = new Random();

        // ADC thread safe sampling using callback and just a single queue entry
        static StructQueue.qStruct ADCQStruct = new StructQueue.qStruct {qRecordType = StructQueue.QRecordType.CN0254, byteArray = new byte[512]};
        /// <summary>
        /// ADCTimerCallback holds this lock while it enqueues, and processStructQ dequeues under
        /// programLock.
        /// </summary>
        static Object ADCTimerLock = new Object();
        static readonly StringBuilder CN0254Header = new StringBuilder("CN0254 Message");
        // PTH thread safe sampling using callback and just a single queue entry
        static StructQueue.qStruct PTHQStruct = new StructQueue.qStruct { qRecordType = StructQueue.QRecordType.PTH, byteArray = new byte[512] };
        /// <summary>
        /// PTHTimerCallback holds this lock while it enqueues its record.
        /// </summary>
        static Object PTHTimerLock = new Object();
        static readonly StringBuilder PTHHeader = new StringBuilder("PTH Message");
        static readonly StringBuilder OptodeHeader = new StringBuilder("Optode Message");
        static readonly StringBuilder FLBBHeader = new StringBuilder("FLBB Message");
        static readonly StringBuilder EVK7Header = new StringBuilder("EVK7 GPS Message");
        static readonly StringBuilder IModemHeader = new StringBuilder("A3LA Message");
        static readonly StringBuilder DefaultHeader = new StringBuilder("Unknown Message: ");
        /// <summary>
        /// Prefix and suffix of the bellows limit message built in the ADC handler; the suffix is
        /// added only when the motor is stopped.
        /// </summary>
        static readonly StringBuilder BPError = new StringBuilder("Bellows position exceeds limits, Pos = ");
        static readonly StringBuilder BPErrorStopMotor = new StringBuilder("  *Trying to pass limit, stopping Motor");

        /// <summary>
        /// Index of the first zero byte in the last SBE41 record that was not a prompt or banner,
        /// or -1 if the array has no zero byte.
        /// </summary>
        static int byteArrayLength = -1;
        /// <summary>
        /// Set to the full array length of an Optode record, which bounds the reply search below.
        /// </summary>
        static int msgLength = 0;    // Length of message received by Optode

        // System Control 

        static bool directoryValid = false;
        /// <summary>
        /// Index into EngrLogger.sbFileNames chosen by UPENGR. SurfaceOps uploads only when it is
        /// at least 0 and below EngrLogger.numFilesOnDisk, so the initial -1, or -1 from a failed
        /// parse, uploads nothing.
        /// </summary>
        static int uploadEngrFileNum = -1;

        // States
        public enum CPFStates
        {
            /// <summary>
            /// Values count up from 0, and lastState sizes sbStateNames, so any new state has to go
            /// before lastState.
            /// </summary>
            NotRunning = 0, RunEngrTest, InitializeMission, InitializeProfile,
            SurfaceOpsSetBellows, PreMissionDelay, SurfaceOps, ABSetFast,
            ABRetractSlow, Descend, Anchor, StartCPMode, DumpCPData,
            DeAnchor, Ascend, Surface, SetRecoveryMode, ProcessErrors,
            Exit, lastState
        }
        /// <summary>
        /// Branches that RunEngrTest can run; the active one is the static engrTest field, and some
        /// branches switch it to noOps so that their action runs once.
        /// </summary>
        private enum EngrTests
        {
            none, noOps, extendBellows, retractBellows, cycleBellows,
            stepBellows, sendSBD, holdDepth, readOptode, getDirectory,
            console, exitProgram
        }

        // Bellows Control Routines
        static double PVSetPoint = 0.00;
        /// <summary>
        /// Table speed taken as a positive magnitude before checkDepthBand applies the sign.
        /// </summary>
        static double absPVSetPoint = 0.00;
        /// <summary>
        /// Depth of the current descend or ascend table row.
        /// </summary>
        static double depthSetPoint = 0.00;
        /// <summary>
        /// Half-widths of the inner and outer bands that checkDepthBand uses around a park depth;
        /// Descend and Ascend reset them to 0.75 and 2.00 on entry.
        /// </summary>
        static double IB = 0.75;
        static double OB = 2.00;

        // Anchor Control
        static bool anchorBellowsExtend = false;
        /// <summary>
        /// Pressure and bellows position captured on Anchor entry. The 5.0 pressure trip and the
        /// bellows push-back are both measured from these values.
        /// </summary>
        static double initialAnchorPressure = Double.NaN;
        static double initialAnchorBP = Double.NaN;

        //   Miscellaneous
        public static int pressureTableNum = -1;
        /// <summary>
        /// Incremented once per InitializeProfile pass, so the first profile is 1. A value above
        /// MaxProfiles forces recovery, and only profile 1 goes through PreMissionDelay.
        /// </summary>
        public static int profileNum = 0;
        /// <summary>
        /// Fixed at 5, so PID and SBE41 rows are logged (they need more than 2) and per-sample ADC
        /// rows are not (they need more than 5).
        /// </summary>
        static int verbosityLevel = 5;
        static int engrTestSpeed = 0;
        /// <summary>
        /// Surface bellows target: 55 in recovery mode and 53 otherwise. InitializeProfile compares
        /// against it to decide whether SurfaceOpsSetBellows is needed.
        /// </summary>
        static double setBellowsPosition = Double.NaN;
        /// <summary>
        /// Consecutive ABRetractSlow passes with pressure at or above 0.2; any lower reading puts
        /// it back to 0.
        /// </summary>
        static int ABRetractThresholdCount = 0;
        static StringBuilder sbReturnArray = new StringBuilder(64);

        // Timeouts
        static int anchorPressureCount = 0;

        static int dumpCPDataAttempts = 0;
        /// <summary>
        /// Loop passes that StartCPMode has waited for the SBE41 timer to stop; after 10 it gives
        /// up.
        /// </summary>
        static int numTrys = 0;

        /// <summary>
        /// Shared result of the SBE41 reply polls. A positive value moves the step on, a negative
        /// value abandons it, and 0 leaves the step in place to poll again on the next pass.
        /// </summary>
        static int returnValue = 0;

        /// <summary>
        /// Incremented each time SurfaceOps finishes its GPS substep, with the try count set back
        /// to 1.
        /// </summary>
        public static int sbdiMsgNum = 0;
        public static int sbdiTryNum = 0;

        // SBDI States

        public static int waitForResponseReturnVal = 0;

        /// <summary>
        /// Pairs a return code with reply bytes. SurfaceOps hands wfrResponse.byteArray to
        /// IModem.parseSBDI after a successful sbdix reply.
        /// </summary>
        public struct wfrStruct
        {
            public int returnCode;
            public byte[] byteArray;
        }
        /// <summary>
        /// Holds the modem reply whose bytes sendIsu passes to IModem.parseSBDI.
        /// </summary>
        public static wfrStruct wfrResponse;

        /// <summary>
        /// reset (-1) marks a finished modem pass; only at reset does SurfaceOps run uploads and
        /// leave for ABSetFast. The other steps run in declared order, except that sendIsu returns
        /// to clearIsuBuf on a high moStatus and rxMTmsg returns to sendIsu while messages are
        /// queued.
        /// </summary>
        public enum SurfOpState
        {
            reset = -1, clearIsuBuf, gps, getIsuCSQ, loadEng, sendSBWT, loadIsuBuf, sendIsu, rxMTmsg
        }
        
        /// <summary>
        /// SurfaceOps sets this to clearIsuBuf on entry. The IModem handler also reads it, to parse
        /// signal quality only during getIsuCSQ.
        /// </summary>
        public static SurfOpState surfaceOpsSubstate = SurfOpState.clearIsuBuf;

        /// <summary>
        /// SurfaceOps sets HDOP to 99.0 on entry, which is outside the accepted range, so the gps
        /// substep keeps asking for PUBX messages until a value above 0.001 and at most 5.0 is
        /// stored or the wait runs out.
        /// </summary>
        public struct PUBX
        {
            public static double HDOP = 99.9;
        }
        /// <summary>
        /// HDOP is static, so this instance field holds no data.
        /// </summary>
        public static PUBX pubx;

        // Class Constructor
        public Program()
        {
        }

        /// <summary>
        /// Runs start-up once, then the state machine until Exit clears missionRun. On the way out
        /// it stops the motor, waits 1 s, closes the log file and unmounts storage.
        /// </summary>
        public static void Main()
        {
            // An exception here skips the rest of start-up, so the ADC and PTH timers may never be
            // created and the loop starts in SetRecoveryMode.
            try
            {

                Debug.Print("Program Started");
                // The watchdog stays off for the whole run, so long blocking calls in the loop do
                // not reset the board.
                Watchdog.Disable();

                // Initialize State Timers
                CPFStateTimer = new Timer(new TimerCallback(CPFStateTimerCallback), null, 1000000, 1000000);
                // The state timer is created with placeholder periods and reloaded at once with
                // InitializeMission's timeout. That timeout is therefore counted from here,
                // including the rest of start-up, not from the first InitializeMission pass.
                CPFStateTimer.Change(configFile.InitializeMissionTimeout, configFile.timeoutDefaultPeriod);
                // The loop has no case for NotRunning. Start-up always replaces it, with
                // InitializeMission at the end of the try or with SetRecoveryMode in the catch.
                CPFState = CPFStates.NotRunning;
                
                // Initialize BT console
                btConsole = Environment.GetEnvironmentVariable("CPF_CONSOLE") == "debug" ? new BTConsoleDebug() : new BTConsole();
                btConsole.OpenConsolePort();
                
                // Clear Life boat
                lifo.clear_lifo(lifoStruct);

                // Initialize EVK-G400 I2C Interface
                EVK7GPS.init();

                // Initialize Elmo Interface
                Elmo.init(); 
              
                // The instruments are initialized before the first GPS time request so that their
                // start-up messages go into the queue, which processStructQ drains further down.
                SBE41.Init();

                IModem.init();
                Optode.init();

                Thread.Sleep(2000);           // delay for time sync request to the GPS
                sbTemp.Clear();
                // sbTemp is reassigned to the builder this call returns, and every later use of
                // sbTemp in this file works on that object.
                sbTemp = EVK7GPS.sendI2CCmd("$PUBX,04*37\r\n");
                if (sbTemp.Length > 0)      // Time synch string length will be zero if no GPS fix
                {
                    EVK7GPS.setSystemTime(sbTemp);
                }

                IModem.waitForResponse(IModem.commands.none, 10);

                // Fills sbStateNames; it needs to run before logging starts writing state columns.
                CPFUtilities.setStateNames();

                Debug.Print("About to initialize EngrLogger");
                Thread.Sleep(1000);

                if (EngrLogger.init())
                {
                    sbTemp.Clear();
                    sbTemp.Append("Engr Logger Initialized");
                    EngrLogger.writeToColumns(sbTemp);
                }
                else
                {
                    SV.recoveryMode = true;
                }
 
                // Directory listing at start-up; uploads in SurfaceOps still wait for a GETDIR
                // command, which sets directoryValid.
                EngrLogger.getDirectory();

                // Initialize Mission Config File
                sbTemp.Clear();
                sbTemp.Append("Reading Mission Configuration File");
                EngrLogger.writeToColumns(sbTemp);
                // The mission is picked here in code. The next line copies its recovery flag over
                // the one from the logger check.
                Mission.createMission(Mission.Missions.mission100m1hrHold);
                SV.recoveryMode = Mission.recoveryMode;     // recoveryMode exists in both config file and mission, mission is master
                Mission.upMission();

                sbTemp.Clear();
                sbTemp.Append("Intializing Instrument Handler");
                EngrLogger.writeToColumns(sbTemp);
                // The instrument handler starts after the mission exists, so it can use the
                // mission tables in sampleInstruments.
                InstrumentHandler.init();
                
                // Process initialization queue to clear out startup messages
                Thread.Sleep(3000);
                // Drains what the instruments queued during start-up, after a 3 s wait; an SBE41
                // line that parses here already sets pressure.
                processStructQ();                

                sbTemp.Clear();
                sbTemp.Append("Intializing PTH, clear ADC and starting PTH, CPF State and ADC Timers");
                EngrLogger.writeToColumns(sbTemp);
                PTH.initPTH();
                // Clear ADCs (3 times)
                for (int i = 0; i < 3; i++)
                {
                    // Three direct scans, 1 s apart, before the ADC timer exists, so that
                    // InitializeMission's bellows checks see real values. They use the same
                    // scaling as the ADC queue handler.
                    CN0254Volts = CN0254.scanAll();
                    bellowsPosition = (CN0254Volts[0] * 22.8125) + -2.28125;
                    batteryBusVolts = (CN0254Volts[1] * 8.87) + 0;
                    batteryBusAmps = (CN0254Volts[2] * 2) + 0;
                    amps12V = (CN0254Volts[3] * 2.5) + 0;
                    amps33V = (CN0254Volts[4] * 2.5) + 0;
                    Thread.Sleep(1000);
                }

                // Both timers first fire at 0 ms. Every ADC tick queues the same static record,
                // and the handler takes a fresh reading instead of using the queued bytes.
                ADCTimer = new Timer(new TimerCallback(ADCTimerCallback), null, 0, 3000);
                PTHTimer = new Timer(new TimerCallback(PTHTimerCallback), null, 0, 60000);
               
                // Reached only when every start-up step succeeded; the timeout loaded above keeps
                // counting.
                CPFState = CPFStates.InitializeMission;
            }
            catch (Exception ex)      // If an error occurs in these initialization routines, enter recovery mode
            {
                sbTemp.Clear();
                sbTemp.Append("\r\n*** Exception in Initialization code: ");
                sbTemp.Append(ex.Message);
                sbTemp.Append("\r\n");
                EngrLogger.writeToColumns(sbTemp);
                btConsole.SendLine(sbTemp);
                Thread.Sleep(20000);        // Give it enough time to print and dump the Q
                // Recovery runs on EATimeout. SetRecoveryMode leaves for Ascend on its first pass.
                CPFStateTimer.Change(configFile.EATimeout, configFile.timeoutDefaultPeriod);
                CPFState = CPFStates.SetRecoveryMode;
            }

            // One state step per pass, followed by queue draining, the stuck-pressure check, a
            // status row and the padding sleep.
            while (missionRun)
            {
                // Machine time (time since boot) is used for pass timing, so a GPS clock change
                // does not disturb it.
                SMCycleStartTime = Utility.GetMachineTime();

                // An exception in a pass is logged and sent to the console five times over about 5
                // s, then the machine goes to SetRecoveryMode; the loop itself keeps running.
                try
                {
                    switch(CPFState){
                        case CPFStates.RunEngrTest:
                            // RunEngrTest does not call basicStateEntry, so the motor is not
                            // stopped here and SV.stateEntry keeps its value.
                            if (Program.SV.stateEntry)
                            {
                                firstEngrTest = true;
                             }
                            // Only one test branch runs per pass. The long-running tests re-check
                            // their timers on each pass.
                            switch (engrTest)
                            {
                                // Leaves for InitializeProfile without reloading the state timer.
                                // InitializeProfile leaves on the same pass it runs and loads the
                                // next timeout itself.
                                case EngrTests.none:
                                    Elmo.stopMotor();
                                    SV.stateEntry = true;
                                    SV.stateTimedout = false;
                                    CPFState = CPFStates.InitializeProfile;
                                    EngrLogger.writeToColumns(sbStateExit);
                                    break;
                                // Idle test: keeps the motor stopped and the PID off on every
                                // pass.
                                case EngrTests.noOps:
                                    Elmo.stopMotor();
                                    SV.runPVPID = false;
                                    break;
                                // Asks the GPS for a PUBX message once, then falls back to noOps;
                                // the reply arrives through the EVK7 queue handler.
                                case EngrTests.sendSBD:
                                    Elmo.stopMotor();
                                    SV.runPVPID = false;

                                    sbTemp.Clear();
                                    sbTemp.Append("Getting GPS PUBX Message");
                                    EngrLogger.writeToColumns(sbTemp);

                                    EVK7GPS.sendPUBX00();

                                    engrTest = EngrTests.noOps;
                                    break;
                                case EngrTests.readOptode:
                                    Optode.doSample();
                                    break;
                                // Lists storage, uploads the fixed test file and then falls back
                                // to noOps.
                                case EngrTests.getDirectory:
                                    EngrLogger.getDirectory();

                                    testFileName.Clear();
                                    testFileName.Append(@"\SD\2014-9-25T20-23-14");
                                    btConsole.uploadDataFile(testFileName);

                                    engrTest = EngrTests.noOps;
                                    break;
                                // Retract and extend start the motor at 20000 only while
                                // firstEngrTest is true and never stop it themselves.
                                case EngrTests.retractBellows:
                                    if (firstEngrTest)
                                    {
                                        engrTestSpeed = 20000;
                                        Elmo.retractBellows(engrTestSpeed);
                                        firstEngrTest = false;
                                    }
                                    break;
                                case EngrTests.extendBellows:
                                    if (firstEngrTest)
                                    {
                                        engrTestSpeed = 20000;
                                        Elmo.extendBellows(engrTestSpeed);
                                        firstEngrTest = false;
                                   }                                    
                                    break;
                                // Retracts first, then reverses each time 30 s have passed:
                                // retract at 0 s, extend at 30 s, retract again at 60 s, and so
                                // on.
                                case EngrTests.cycleBellows:
                                    if (firstEngrTest)
                                    {
                                        engrTestSpeed = 5000;
                                        engrTestStartTime = Utility.GetMachineTime();
                                        engrTestExtend = false;
                                        Elmo.retractBellows(engrTestSpeed);
                                        Debug.Print("Cycle Bellows: Retract");
                                        firstEngrTest = false;
                                    }
                                    if (Utility.GetMachineTime() - engrTestStartTime >= engrTestCyclePeriod)
                                    {
                                        engrTestExtend = !engrTestExtend;
                                        if (engrTestExtend)
                                        {
                                            engrTestStartTime = Utility.GetMachineTime();
                                            Elmo.extendBellows(engrTestSpeed);
                                            Debug.Print("Cycle Bellows: Extend");
                                        }
                                        else
                                        {
                                            engrTestStartTime = Utility.GetMachineTime();
                                            Elmo.retractBellows(engrTestSpeed);
                                            Debug.Print("Cycle Bellows: Retract");
                                        }
                                    }
                                    break;
                                // Alternates 30 s of extending with 30 s stopped, judged by
                                // Elmo.extending rather than by engrTestExtend.
                                case EngrTests.stepBellows:
                                    if (firstEngrTest)
                                    {
                                        engrTestSpeed = 20000;
                                        engrTestStartTime = Utility.GetMachineTime();
                                        engrTestExtend = true;
                                        Elmo.extendBellows(engrTestSpeed);
                                        firstEngrTest = false;
                                    }
                                    if (Utility.GetMachineTime() - engrTestStartTime >= engrTestCyclePeriod)
                                    {
                                        if (Elmo.extending)
                                        {
                                            Elmo.stopMotor();
                                            engrTestStartTime = Utility.GetMachineTime();
                                        }
                                        else
                                        {
                                            Elmo.extendBellows(engrTestSpeed);
                                            engrTestStartTime = Utility.GetMachineTime();
                                        }
                                    }
                                    break;
                                // Does nothing; the state stays in RunEngrTest until a timeout or
                                // a console command.
                                case EngrTests.holdDepth:
                                    break;
                                // Hands the pass to the console's test loop; what happens there
                                // decides how long the pass takes.
                                case EngrTests.console:
                                    btConsole.run_test_console();
                                    break;
                                // Ends the program: Exit clears missionRun on its next pass.
                                case EngrTests.exitProgram:
                                    Elmo.stopMotor();
                                    SV.stateEntry = true;
                                    SV.stateTimedout = false;
                                    CPFState = CPFStates.Exit;
                                    break;
                            }
                            // ENGTEST enters this state without a timer change, so the timeout
                            // left over from the previous state is what ends the test here.
                            if (SV.stateTimedout)
                            {
                                Elmo.stopMotor();
                                SV.stateEntry = true;
                                SV.stateTimedout = false;
                                EngrLogger.writeToColumns(sbStateTimedout);
                                CPFState = CPFStates.Exit;
                            }

                            break;

                        // Brings the bellows inside 17.5 to 55, exercises it, polls the SBE41 and
                        // Optode, starts the SBE41 command timer and initializes FLBB, advancing
                        // one step per pass.
                        case CPFStates.InitializeMission:
                            if (SV.stateEntry)
                            {
                                // Entry also sets sbConsoleCommand back to NONE and starts a slow
                                // move if the start-up reading is outside the limits.
                                basicStateEntry();
                                initMissionState = 0;
                                sbConsoleCommand.Clear();
                                sbConsoleCommand.Append("NONE");
                                // Initialize the bellows to fit limits
                                if (bellowsPosition > 55)
                                {
                                    sbTemp.Clear();
                                    sbTemp.Append("Retracting bellows inside limits");
                                    EngrLogger.writeToColumns(sbTemp);
                                    // Case 0 stops this move once the reading lands between 17.5
                                    // and 55.
                                    Elmo.retractBellows(10000);
                                }
                                if (bellowsPosition < 17.5)
                                {
                                    sbTemp.Clear();
                                    sbTemp.Append("Extending bellows inside limits");
                                    EngrLogger.writeToColumns(sbTemp);
                                    Elmo.extendBellows(10000);
                                }
                            }

                            // Steps that wait on an instrument stay where they are while the poll
                            // returns 0 or less; the state timeout is what ends a stall.
                            switch (initMissionState)
                            {
                                // With the bellows already inside the limits at entry, this step
                                // passes on the first pass.
                                case 0:
                                    if (bellowsPosition <= 55 && bellowsPosition >= 17.5)
                                    {
                                        Elmo.stopMotor();
                                        sbTemp.Clear();
                                        sbTemp.Append("Bellows is inside limits");
                                        EngrLogger.writeToColumns(sbTemp);
                                        initMissionState = 1;
                                    }
                                    break;
                                // exerciseBellows runs within this one pass, and the next step
                                // follows on the next pass.
                                case 1:
                                    sbTemp.Clear();
                                    sbTemp.Append("Checking bellows movement");
                                    EngrLogger.writeToColumns(sbTemp);
                                    Elmo.exerciseBellows();
                                    initMissionState = 2;
                                    break;
                                case 2:
                                    sbTemp.Clear();
                                    sbTemp.Append("Sending SBE41 ds command");
                                    EngrLogger.writeToColumns(sbTemp);
                                    initMissionState = 3;
                                    break;
                                // Polls SBE41.waitForResponse for ds on each pass until it returns
                                // a positive value.
                                case 3:
                                    if (SBE41.waitForResponse(SBE41.commands.ds) > 0)
                                    {
                                        sbTemp.Clear();
                                        sbTemp.Append("Sending SBE41 dc command");
                                        EngrLogger.writeToColumns(sbTemp);
                                        initMissionState = 5;
                                    }
                                    break;
                                case 4:
                                    if (SBE41.waitForResponse(SBE41.commands.dc) > 0)
                                    {
                                        sbTemp.Clear();
                                        sbTemp.Append("Sending Optode get all command");
                                        EngrLogger.writeToColumns(sbTemp);
                                        initMissionState = 5;
                                    }
                                    break;
                                case 5:
                                    // Once the Optode answers getAll, the SBE41 command timer
                                    // starts, which is what produces the periodic SBE41 records
                                    // for pressure.
                                    if (Optode.waitForResponse(Optode.commands.getAll) > 0)
                                    {
                                        sbTemp.Clear();
                                        sbTemp.Append("Starting SBE41 Command Mode Timer");
                                        EngrLogger.writeToColumns(sbTemp);
                                        SBE41.startSBE41CommandModeTimer();
                                        sbTemp.Clear();
                                        sbTemp.Append("Initializing FLBB");
                                        EngrLogger.writeToColumns(sbTemp);
                                        initMissionState = 6;
                                    }
                                    break;
                                case 6:
                                    // FLBB.init runs on its own pass, after the SBE41 timer is
                                    // already running.
                                    FLBB.init();
                                    initMissionState = 7;
                                    break;
                                case 7:
                                    // Turns on stuck-pressure checking and hands over to
                                    // InitializeProfile without reloading the timer.
                                    SV.stateEntry = true;
                                    EngrLogger.writeToColumns(sbStateExit);
                                    CPFState = CPFStates.InitializeProfile;
                                    SV.checkStuckPressure = true;
                                    break;
                            }

                            // Any stall until InitializeMissionTimeout ends in recovery, with
                            // InitializeProfileTimeout loaded as the next timeout.
                            if (SV.stateTimedout)
                            {
                                Elmo.stopMotor();
                                SV.stateEntry = true;
                                SV.stateTimedout = false;
                                EngrLogger.writeToColumns(sbStateTimedout);
                                CPFStateTimer.Change(configFile.InitializeProfileTimeout, configFile.timeoutDefaultPeriod);
                                CPFState = CPFStates.SetRecoveryMode;
                            }
                            break;
                        // Runs in a single pass: entry work, then it always leaves, to
                        // SurfaceOpsSetBellows when the bellows is below its target and to
                        // DumpCPData otherwise. Ascend also comes back here at the end of each
                        // profile.
                        case CPFStates.InitializeProfile:
                            if (SV.stateEntry)
                            {
                                basicStateEntry();
                                
                                // Print Out Profile Number 
                                sbTemp.Clear();
                                sbTemp.Append("Profile:");
                                sbTemp.Append(profileNum.ToString());
                                sbTemp.Append(",MaxProfileP="+MaxDivePressure.ToString());
                                EngrLogger.writeToColumns(sbTemp);

                                // Bump up Profile Number
                                profileNum++;
                                sbTemp.Clear();
                                sbTemp.Append("Starting Profile " + profileNum.ToString());
                                EngrLogger.writeToColumns(sbTemp);

                                if (profileNum > MaxProfiles)  // Set recovery mode if we overstep our configuration file profiles
                                {
                                    sbTemp.Clear();
                                    sbTemp.Append("Exceded MaxProfile number, setting Recovery mode!!!");
                                    EngrLogger.writeToColumns(sbTemp);
                                    SV.recoveryMode = true;
                                    Mission.recoveryMode = true;
                                }

                                // Both the table index and the bottom-detect count start over for
                                // the new profile.
                                pressureTableNum = 0;

                                anchorPressureCount = 0;

                                // BTSend is set whenever the float reaches the surface or handles
                                // a console command.
                                btConsole.BTSend = true;

                                // With MaxProfiles 2, the third pass here sets recovery above, so
                                // this target is 55 from that profile on.
                                if (SV.recoveryMode){
                                    setBellowsPosition = 55.0;
                                }
                                else{
                                    setBellowsPosition = 53.0;     // Add a little extra for costic fitting
                                }

                            }

                            // stateEntry is set again unconditionally because this state always
                            // leaves on this pass.
                            SV.stateEntry = true;
                            EngrLogger.writeToColumns(sbStateExit);

                            if (bellowsPosition < setBellowsPosition)   // 55 makes out of water triggers and other subsystems happy
                            {
                                // The lifeboat records are cleared only when the bellows still has
                                // to move, not on the path straight to DumpCPData.
                                lifo.clear_lifo(lifoStruct);

                                CPFStateTimer.Change(configFile.SOSetBellowsTimeout, configFile.timeoutDefaultPeriod);
                                CPFState = CPFStates.SurfaceOpsSetBellows;
                            }
                            else
                            {
                                CPFStateTimer.Change(configFile.dumpCPDataTimeout, configFile.timeoutDefaultPeriod);
                                CPFState = CPFStates.DumpCPData;
                            }
                            break;
                        // Extends the bellows to its surface target, then goes to PreMissionDelay
                        // for profile 1 or to DumpCPData otherwise; a timeout also goes to
                        // DumpCPData.
                        case CPFStates.SurfaceOpsSetBellows:
                            if (SV.stateEntry)
                            {
                                basicStateEntry();
                                SV.checkStuckPressure = false;
                                btConsole.BTSend = true;

                                sbTemp.Clear();
                                sbTemp.Append("Surface Ops bellows pos = ");
                                sbTemp.Append(53.0.ToString("f2"));
                                EngrLogger.writeToColumns(sbTemp);
                            }

                            // The target is recomputed every pass, so a RECOVERYTRUE command
                            // during this state raises it from 53 to 55.
                            if (SV.recoveryMode){
                                setBellowsPosition = 55.0;
                            }
                            else{
                                setBellowsPosition = 53.0;     // Add a little extra for costic fitting
                            }


                            if (bellowsPosition < setBellowsPosition)
                            {
                                // The extend command goes out only when Elmo is not already
                                // extending, so it is not reissued on every pass.
                                if (!Elmo.extending)
                                {
                                    Elmo.extendBellows(20000);
                                }
                            }
                            else if (bellowsPosition >= setBellowsPosition)
                            {
                                Elmo.stopMotor();
                                SV.stateEntry = true;
                                SV.stateTimedout = false;
                                SV.checkStuckPressure = true;
                                EngrLogger.writeToColumns(sbStateExit);

                                // Only the first profile waits in PreMissionDelay; later profiles
                                // skip it.
                                if (profileNum == 1)
                                {
                                    CPFStateTimer.Change(configFile.preMissionDelayTimeout, configFile.timeoutDefaultPeriod);
                                    CPFState = CPFStates.PreMissionDelay;
                                }
                                else
                                {
                                    CPFStateTimer.Change(configFile.dumpCPDataTimeout, configFile.timeoutDefaultPeriod);
                                    CPFState = CPFStates.DumpCPData;
                                }
                            }
                            // A timeout skips the rest of the bellows move and carries on to
                            // DumpCPData with the motor stopped.
                            if (SV.stateTimedout)
                            {
                                Elmo.stopMotor();
                                SV.stateEntry = true;
                                SV.stateTimedout = false;
                                SV.checkStuckPressure = true;
                                EngrLogger.writeToColumns(sbStateTimedout);
                                CPFStateTimer.Change(configFile.dumpCPDataTimeout, configFile.timeoutDefaultPeriod);
                                CPFState = CPFStates.DumpCPData;
                            }
                            break;
                        // Fetches CP data from the SBE41 only when dumpCPData is set. Otherwise it
                        // starts at step 4, which restarts the SBE41 timer and leaves for
                        // SurfaceOps.
                        case CPFStates.DumpCPData:
                            if (SV.stateEntry)
                            {
                                basicStateEntry();
                                SV.checkStuckPressure = false;
                                // The ascend science table is cleared on every entry, before any
                                // dump.
                                Mission.ClearMissionAscendSciTable();
                                CPDataDumped = false;

                                if (dumpCPData)
                                    dumpCPDataState = 0;
                                else
                                    dumpCPDataState = 4;
                            }
                            // Steps 0 to 3 advance at most once per pass, and any negative reply
                            // goes straight to step 4.
                            switch (dumpCPDataState)
                            {
                                case 0:
                                    sbTemp.Clear();
                                    sbTemp.Append(" Dump CP data attempt number: " + dumpCPDataAttempts.ToString());
                                    EngrLogger.writeToColumns(sbTemp);
                                    dumpCPDataState = 1;
                                    break;
                                case 1:
                                    // stopProfile is sent only while CP mode is marked running.
                                    // Ascend already clears inCPMode after it stops the profile,
                                    // so the usual path goes straight to step 2.
                                    if (SV.inCPMode)
                                    {
                                        returnValue = SBE41.waitForResponse(SBE41.commands.stopProfile);
                                        // A return of 0 leaves the step at 1, to poll again on the
                                        // next pass.
                                        if (returnValue > 0)
                                        {
                                            sbTemp.Clear();
                                            sbTemp.Append("Got stopProfile response, sending CR/LF");
                                            EngrLogger.writeToColumns(sbTemp);

                                            dumpCPDataState = 2;
                                        }
                                        else if (returnValue < 0)
                                        {
                                            sbTemp.Clear();
                                            sbTemp.Append("Didn't get stopProfile response, exiting dumpCPData");
                                            EngrLogger.writeToColumns(sbTemp);
                                            dumpCPDataState = 4;
                                        }
                                    }
                                    else
                                        dumpCPDataState = 2;
                                    break;
                                case 2:
                                    // The CR/LF exchange has to succeed before dd is sent.
                                    returnValue = SBE41.waitForResponse(SBE41.commands.crlf);
                                    if (returnValue > 0)
                                    {
                                        sbTemp.Clear();
                                        sbTemp.Append("Got CR/LF response, sending dd command");
                                        EngrLogger.writeToColumns(sbTemp);
                                        dumpCPDataState = 3;
                                    }
                                    else if (returnValue < 0)
                                    {
                                        sbTemp.Clear();
                                        sbTemp.Append("Didn't get CR/LF response, exiting dumpCPData");
                                        EngrLogger.writeToColumns(sbTemp);
                                        dumpCPDataState = 4;
                                    }
                                    break;
                                case 3:
                                    // A positive dd reply is the only place that sets
                                    // CPDataDumped.
                                    returnValue = SBE41.waitForResponse(SBE41.commands.dd);
                                    if (returnValue > 0)
                                    {
                                        sbTemp.Clear();
                                        sbTemp.Append("upload complete");
                                        EngrLogger.writeToColumns(sbTemp);
                                        CPDataDumped = true;
                                        dumpCPDataState = 4;
                                    }
                                    else if (returnValue < 0)
                                    {
                                        sbTemp.Clear();
                                        sbTemp.Append("Didn't get dd response, exiting dumpCPData");
                                        EngrLogger.writeToColumns(sbTemp);
                                        dumpCPDataState = 4;
                                    }
                                    break;
                                case 4:
                            // Step 4 runs on every path, including the skip: it sends CR/LF,
                            // blocks the loop for 1 s, clears stopSBE41Timer and restarts the
                            // SBE41 timer with 500 and 3000, so periodic SBE41 records come back
                            // before SurfaceOps.
                            SBE41.sendCRLF();
                            Thread.Sleep(1000);
                            SBE41.stopSBE41Timer = false;
                            SBE41.restartTimer(500, 3000);

                                    if (CPDataDumped)
                                    {
                                        sbTemp.Clear();
                                        sbTemp.Append("CP data dumped successfully");
                                        EngrLogger.writeToColumns(sbTemp);
                                        // binavg runs only after a complete dump, in the same
                                        // pass.
                                        datfnx.binavg();
                                    }
                                    if (!dumpCPData)
                                    {
                                        sbTemp.Clear();
                                        sbTemp.Append("Skipping CP data dump");
                                        EngrLogger.writeToColumns(sbTemp);
                                    }
                                    
                                    // All dump flags are cleared, so the next profile dumps only
                                    // if CP mode is started again.
                                    SV.stateEntry = true;
                                    SV.stateTimedout = false;
                                    SV.checkStuckPressure = true;
                                    CPDataDumped = false;
                                    dumpCPData = false;
                                    dumpCPDataAttempts = 0;

                                    EngrLogger.writeToColumns(sbStateExit);

                                    CPFStateTimer.Change(configFile.surfaceOpsTimeout, configFile.timeoutDefaultPeriod);
                                    CPFState = CPFStates.SurfaceOps;
                                    break;
                            }
                            // A timeout skips the SBE41 timer restart of step 4 and goes straight
                            // to SurfaceOps.
                            if (SV.stateTimedout)
                            {
                                Elmo.stopMotor();
                                SV.stateEntry = true;
                                SV.stateTimedout = false;
                                SV.checkStuckPressure = true;
                                CPDataDumped = false;
                                dumpCPData = false;
                                dumpCPDataAttempts = 0;
                                EngrLogger.writeToColumns(sbStateTimedout);
                                CPFStateTimer.Change(configFile.surfaceOpsTimeout, configFile.timeoutDefaultPeriod);
                                CPFState = CPFStates.SurfaceOps;
                            }
                            break;
                        // Waits for GO or for preMissionDelayTimeout, then goes to SurfaceOps
                        // either way.
                        case CPFStates.PreMissionDelay:
                            if (SV.stateEntry)
                            {
                                basicStateEntry();
                            }

                            // GO is cleared on leaving, so SurfaceOps in recovery mode needs a
                            // second GO.
                            if (SV.surfaceOpsGo)
                            {
                                SV.stateEntry = true;
                                SV.stateTimedout = false;
                                SV.surfaceOpsGo = false;
                                btConsole.BTSend = true;
                                EngrLogger.writeToColumns(sbStateExit);
                                CPFStateTimer.Change(configFile.surfaceOpsTimeout, configFile.timeoutDefaultPeriod);
                                CPFState = CPFStates.SurfaceOps;
                            }

                            // Same destination as GO, without setting BTSend.
                            if (SV.stateTimedout)
                            {
                                SV.stateEntry = true;
                                SV.stateTimedout = false;
                                SV.surfaceOpsGo = false;
                                EngrLogger.writeToColumns(sbStateTimedout);
                                CPFStateTimer.Change(configFile.surfaceOpsTimeout, configFile.timeoutDefaultPeriod);
                                CPFState = CPFStates.SurfaceOps;
                            }
                            break;
                        // Rotates the log file from profile 2 on, then runs one modem pass: clear
                        // buffer, GPS fix and time sync, signal query, build and load the status
                        // message, start a session, and read any incoming message. At reset it
                        // handles uploads and leaves for ABSetFast, or in recovery mode waits for
                        // GO.
                        case CPFStates.SurfaceOps:
                            if (SV.stateEntry)
                            {
                                basicStateEntry();

                                // The surface flags are cleared on entry, so a GO given before
                                // arrival does not count.
                                SV.timeSynched = false;
                                SV.telemetryDone = false;
                                SV.surfaceOpsGo = false;
                                btConsole.BTSend = true;

                                // 99.0 lies outside the accepted HDOP range, which forces at least
                                // one fresh GPS request in the gps substep.
                                PUBX.HDOP = 99.0;
                                
                                // Each entry, including a recovery-mode timeout re-entry, starts a
                                // full modem pass again.
                                surfaceOpsSubstate = SurfOpState.clearIsuBuf;
                                signalQuality = -1;

                                // From profile 2 on, each surface arrival closes the current log
                                // and opens a new one, keeping the old name for the upload
                                // message. Otherwise openNewFile is only set back to true.
                                if (profileNum > 1 && SV.openNewFile)
                                {
                                    lastFileName.Clear();
                                    lastFileName.Append(EngrLogger.fileName);
                                    sbTemp.Clear();
                                    sbTemp.Append("Closing old engr log file: ");
                                    sbTemp.Append(lastFileName);
                                    EngrLogger.writeToColumns(sbTemp);
                                    EngrLogger.closeFile();
                                    EngrLogger.openFile();
                                    sbTemp.Clear();
                                    sbTemp.Append("Opened new engr log file: ");
                                    sbTemp.Append(EngrLogger.fileName);
                                    EngrLogger.writeToColumns(sbTemp);
                                    // A new file makes any earlier directory listing stale, so
                                    // UPENGR needs a fresh GETDIR before it uploads.
                                    directoryValid = false;
                                    SV.uploadLastEngrFile = true;
                                }
                                else
                                    SV.openNewFile = true;

                            }

                            // Most substeps poll IModem.waitForResponse once per pass. A positive
                            // result moves on, -1 also moves on (giving up on that reply), and
                            // other values retry on the next pass.
                            switch (surfaceOpsSubstate)
                            {
                                case SurfOpState.clearIsuBuf:
                                    SV.checkStuckPressure = false;
                                    signalQuality = -1;
                                    // Stuck-pressure checking stays off during the modem pass,
                                    // since the float sits still at the surface; sendIsu turns it
                                    // back on.
                                    waitForResponseReturnVal = IModem.waitForResponse(IModem.commands.sbdd2, 10);
                                    if (waitForResponseReturnVal > 0)
                                    {
                                        surfaceOpsSubstate = SurfOpState.gps;
                                        sbTemp.Clear();
                                        sbTemp.Append("Sent SBDD2");
                                        EngrLogger.writeToColumns(sbTemp);
                                    }
                                    else
                                    {
                                        Debug.Print("Waiting for sbdd2 Response");
                                        sbTemp.Clear();
                                        sbTemp.Append("Waiting for sbdd2 Response");
                                        EngrLogger.writeToColumns(sbTemp);
                                        // A -1 result moves on to the GPS without the buffer-clear
                                        // reply.
                                        if (waitForResponseReturnVal == -1)
                                        {
                                            surfaceOpsSubstate = SurfOpState.gps;
                                        }

                                    }
                                    // Runs after every clearIsuBuf pass, so the start time keeps
                                    // moving while this substep repeats; the later delays count
                                    // from the last such pass.
                                    surfaceOpsSubstateStartTime = Utility.GetMachineTime();
                                    break;
                                // While HDOP is outside the range, each pass clears pubxByteArray
                                // and sends another PUBX,00 request. The reply comes back through
                                // the EVK7 queue handler, which refills the array and updates
                                // HDOP.
                                case SurfOpState.gps:
                                    // Request GPS pubx messages until we get a valid HDOP or time expires
                                    if (PUBX.HDOP > 5.00 || PUBX.HDOP < 0.001)
                                    {
                                        sbTemp.Clear();
                                        sbTemp.Append("Last HDOP = ");
                                        sbTemp.Append(PUBX.HDOP.ToString());
                                        sbTemp.Append(" Get EVK7 GPS PUBX");
                                        EngrLogger.writeToColumns(sbTemp); 
                                        // clear PUBX cmd array
                                        Array.Clear(pubxByteArray, 0, pubxByteArray.Length);
                                        // The request and the check below run on the same pass, so
                                        // an HDOP that arrives only through the queue is seen on
                                        // the next pass at the earliest.
                                        EVK7GPS.sendI2CCmd("$PUBX,00*33\r\n");
                                    }
                                    // Leaves after 5 minutes from the last clearIsuBuf pass, or as
                                    // soon as HDOP is in range. Either way the system time is
                                    // synced again from a PUBX,04 reply and the message number
                                    // goes up.
                                    if ((Utility.GetMachineTime() - surfaceOpsSubstateStartTime) > surfaceOpsSubstatePUBXTimeout || (PUBX.HDOP <= 5.0 && PUBX.HDOP > 0.001))
                                    {
                                        EngrLogger.writeToColumns("Synching system time to GPS");
                                        EVK7GPS.setSystemTime(EVK7GPS.sendI2CCmd("$PUBX,04*37\r\n"));
                                        sbdiMsgNum++;
                                        sbdiTryNum = 1;
                                        surfaceOpsSubstate = SurfOpState.getIsuCSQ;
                                    }
                                    break;
                                // Waits more than 5 s from the substep start before it polls.
                                // While this substep is current, the IModem handler also passes
                                // each modem line to IModem.parseSQ.
                                case SurfOpState.getIsuCSQ:
                                    if ((Utility.GetMachineTime() - surfaceOpsSubstateStartTime) > surfaceOpsSubstate2Timeout)
                                    {
                                        waitForResponseReturnVal = IModem.waitForResponse(IModem.commands.csq, 40);
                                        if (waitForResponseReturnVal > 0)
                                        {
                                            surfaceOpsSubstate = SurfOpState.loadEng;
                                            sbTemp.Clear();
                                            sbTemp.Append("Sent CSQ");
                                            EngrLogger.writeToColumns(sbTemp);
                                        }
                                        else
                                        {
                                            Debug.Print("Waiting for csq Response");
                                            sbTemp.Clear();
                                            sbTemp.Append("Waiting for csq Response");
                                            EngrLogger.writeToColumns(sbTemp);
                                            if (waitForResponseReturnVal == -1)
                                                surfaceOpsSubstate = SurfOpState.loadEng;
                                        }
                                    }
                                    break;
                                // Builds the status line in lifoStruct[1].buffer from timeNow
                                // (date, T, time, Z), the signal quality, moStatus and the last
                                // GPS text. timeNow holds whatever a handler stored last, not the
                                // time of this pass.
                                case SurfOpState.loadEng:
                                    if ((Utility.GetMachineTime() - surfaceOpsSubstateStartTime) > surfaceOpsSubstate2Timeout)
                                    {
                                        lifoStruct[1].buffer.Clear();
                                        lifoStruct[1].buffer.Append(timeNow.ToString("yyyy-MM-dd"));
                                        lifoStruct[1].buffer.Append("T");
                                        lifoStruct[1].buffer.Append(timeNow.ToString("HH:mm:ss"));
                                        lifoStruct[1].buffer.Append("Z,");
                                        lifoStruct[1].buffer.Append("SQ = ");
                                        lifoStruct[1].buffer.Append(signalQuality.ToString());
                                        lifoStruct[1].buffer.Append(",");
                                        lifoStruct[1].buffer.Append("moStat = ");
                                        lifoStruct[1].buffer.Append(SBDI.moStatus.ToString());
                                        lifoStruct[1].buffer.Append(",");
                                        lifoStruct[1].buffer.Append(Encoding.UTF8.GetChars(pubxByteArray));
                                        surfaceOpsSubstate = SurfOpState.sendSBWT;
                                    }
                                    break;
                                // Waits more than 20 s from the substep start; -1 still moves on,
                                // to loadIsuBuf.
                                case SurfOpState.sendSBWT:
                                    if ((Utility.GetMachineTime() - surfaceOpsSubstateStartTime) > surfaceOpsSubstate3Timeout)
                                    {
                                        waitForResponseReturnVal = IModem.waitForResponse(IModem.commands.sendSBDWT, 40);
                                        if (waitForResponseReturnVal > 0)
                                        {
                                            surfaceOpsSubstate = SurfOpState.loadIsuBuf;
                                            sbTemp.Clear();
                                            sbTemp.Append("loaded buffer");
                                            EngrLogger.writeToColumns(sbTemp);

                                        }
                                        else
                                        {
                                            Debug.Print("Waiting for sbdwt Response");
                                            sbTemp.Clear();
                                            sbTemp.Append("Waiting for sbwt Response");
                                            EngrLogger.writeToColumns(sbTemp);
                                            if (waitForResponseReturnVal == -1)
                                                surfaceOpsSubstate = SurfOpState.loadIsuBuf;
                                        }
                                    }
                                    break;
                                // Same 20 s delay as sendSBWT, which has already passed by the
                                // time this substep is reached.
                                case SurfOpState.loadIsuBuf:
                                    if ((Utility.GetMachineTime() - surfaceOpsSubstateStartTime) > surfaceOpsSubstate3Timeout)
                                    {
                                        waitForResponseReturnVal = IModem.waitForResponse(IModem.commands.loadSBDWT, 40);
                                        if (waitForResponseReturnVal > 0)
                                        {
                                            surfaceOpsSubstate = SurfOpState.sendIsu;
                                            sbTemp.Clear();
                                            sbTemp.Append("loaded buffer");
                                            EngrLogger.writeToColumns(sbTemp);
                                        }
                                        else
                                        {
                                            Debug.Print("Waiting for loadSBDWT Response");
                                            sbTemp.Clear();
                                            sbTemp.Append("Waiting for loadSBDWT Response");
                                            EngrLogger.writeToColumns(sbTemp);
                                            if (waitForResponseReturnVal == -1)
                                                surfaceOpsSubstate = SurfOpState.sendIsu;
                                        }
                                    }
                                    break;
                                // Starts the session once more than 10 s have passed from the
                                // substep start. On a positive reply the reply bytes are parsed
                                // into SBDI before moStatus is checked.
                                case SurfOpState.sendIsu:
                                    if ((Utility.GetMachineTime() - surfaceOpsSubstateStartTime) > surfaceOpsSubstate4Timeout)
                                    {
                                        waitForResponseReturnVal = IModem.waitForResponse(IModem.commands.sbdix, 40);
                                        if (waitForResponseReturnVal > 0)
                                        {
                                            // parse ISU return code [0-2 Mo Status, 3 GPSSignalQuality, 4-5 momsn, 6-7 mtstatus, 8-9 mtmsn, 10-11 mtlength, 12-13 mtqueued]
                                            IModem.parseSBDI(wfrResponse.byteArray);
                                            sbTemp.Clear();
                                            sbTemp.Append("Sent SBDDI, parsed: " + SBDI.moStatus.ToString());
                                            EngrLogger.writeToColumns(sbTemp);
                                            // moStatus 0 to 4 counts as sent here and moves on to
                                            // read any incoming message. A higher value restarts
                                            // the whole modem pass from clearIsuBuf, including a
                                            // new GPS fix.
                                            if (SBDI.moStatus <= 4)
                                            {
                                                surfaceOpsSubstate = SurfOpState.rxMTmsg;

                                                signalQuality = -1;
                                                SV.checkStuckPressure = true;
                                            }
                                            else  // error - try it all again
                                            {
                                                surfaceOpsSubstate = SurfOpState.clearIsuBuf;
                                                signalQuality = -1;
                                            }
                                        }
                                        else
                                        {
                                            Debug.Print("Waiting for sbdix Response");
                                            sbTemp.Clear();
                                            sbTemp.Append("Waiting for sbdix Response");
                                            EngrLogger.writeToColumns(sbTemp);
                                            // On -1 the pass ends at reset without reading
                                            // messages, and stuck-pressure checking comes back on.
                                            if (waitForResponseReturnVal == -1)
                                            {
                                                surfaceOpsSubstate = SurfOpState.reset;
                                                signalQuality = -1;
                                                SV.checkStuckPressure = true;
                                            }
                                        }

                                    }
                                    break;
                                // Reads an incoming message only when mtLength is positive. After
                                // a read it sets mtLength to 0, so the next pass goes to reset
                                // unless mtQueued sent it back to sendIsu for another session.
                                case SurfOpState.rxMTmsg:
                                    if (SBDI.mtLength > 0)
                                    {
                                        waitForResponseReturnVal = IModem.waitForResponse(IModem.commands.sbdrt, 40);
                                        if (waitForResponseReturnVal > 0)
                                        {
                                            if (SBDI.mtQueued > 0)  // Do we still have mtQueued messages, if so redo sbdix transaction
                                            {
                                                surfaceOpsSubstate = SurfOpState.sendIsu;
                                            }
                                            sbTemp.Clear();
                                            sbTemp.Append("Rx'd ");
                                            sbTemp.Append(SBDI.mtLength.ToString());
                                            sbTemp.Append("bytes");
                                            EngrLogger.writeToColumns(sbTemp);
                                            
                                            SBDI.mtLength = 0;
                                        }
                                        else
                                        {
                                            Debug.Print("Waiting for sbdrt Response");
                                            sbTemp.Clear();
                                            sbTemp.Append("Waiting for sbdrt Response");
                                            EngrLogger.writeToColumns(sbTemp);
                                            if (waitForResponseReturnVal == -1)
                                                surfaceOpsSubstate = SurfOpState.reset;
                                        }
                                    }
                                    else
                                    {
                                        surfaceOpsSubstate = SurfOpState.reset;
                                    }
                                    break;
                            }  // End surfaceOpsSubstate

                            // Did we ask to upload data, do so only if we have completed pass in surface ops
                            if ((SV.uploadLastEngrFile || SV.uploadEngrFile) && surfaceOpsSubstate == SurfOpState.reset)
                            {
                                // If both upload flags are set, uploadLastEngrFile is handled here
                                // and uploadEngrFile waits for a later reset pass.
                                if (SV.uploadLastEngrFile)
                                {
                                    sbTemp.Clear();
                                    sbTemp.Append(UDF);
                                    sbTemp.Append(lastFileName);
                                    sbTemp.Append("Upload last file temporarily disabled");
                                    EngrLogger.writeToColumns(sbTemp);
                                    SV.uploadLastEngrFile = false;
                                }
                                else
                                {
                                    if (directoryValid)
                                    {
                                        // The index is checked against the listing on file, so
                                        // UPENGR with a number the listing does not have uploads
                                        // nothing but still clears the request.
                                        if (uploadEngrFileNum >= 0 && uploadEngrFileNum < EngrLogger.numFilesOnDisk)
                                            btConsole.uploadDataFile(EngrLogger.sbFileNames[uploadEngrFileNum]);
                                        SV.uploadEngrFile = false;
                                    }
                                    else
                                    {
                                        sbTemp.Clear();   // We need a valid directory listing first
                                        sbTemp.Append("Need a valid directory, execute $GETDIR command");
                                        btConsole.SendLine(sbTemp);
                                        SV.uploadEngrFile = false;
                                    }
                                }
                            }

                            // A finished pass leaves for ABSetFast at once outside recovery mode.
                            // In recovery mode the state sits at reset, still serving uploads,
                            // until GO arrives.
                            if (surfaceOpsSubstate == SurfOpState.reset)
                            {
                                // Leaving also starts an Optode sample and the FLBB run command,
                                // so both report during the descent.
                                if ((SV.recoveryMode == true && SV.surfaceOpsGo) || SV.recoveryMode == false)
                                {
                                    Optode.doSample();
                                    FLBB.sendRunCmd();
                                    SV.timeSynched = false;
                                    SV.telemetryDone = false;
                                    SV.surfaceOpsGo = false;

                                    SV.stateEntry = true;
                                    SV.stateTimedout = false;
                                    SV.openNewFile = true;
                                    SV.checkStuckPressure = true;

                                    EngrLogger.writeToColumns(sbStateExit);

                                    CPFStateTimer.Change(configFile.ABSetBellowsTimeout, configFile.timeoutDefaultPeriod);
                                    CPFState = CPFStates.ABSetFast;
                                }
                            }
                            // A timeout in recovery mode re-enters SurfaceOps with a fresh
                            // timeout, which reruns the entry block, including log rotation when
                            // profileNum is above 1. Otherwise it gives up on the modem pass and
                            // descends.
                            if (SV.stateTimedout)
                            {
                                if (SV.recoveryMode)        // Can't get to AB set so don't try, loop back into surface ops to wait for upload request
                                {
                                    SV.stateEntry = true;
                                    SV.stateTimedout = false;
                                    EngrLogger.writeToColumns(sbStateTimedout);
                                    CPFStateTimer.Change(configFile.surfaceOpsTimeout, configFile.timeoutDefaultPeriod);
                                    CPFState = CPFStates.SurfaceOps;
                                }
                                else
                                {
                                    SV.timeSynched = false;
                                    SV.telemetryDone = false;
                                    SV.surfaceOpsGo = false;

                                    SV.stateEntry = true;
                                    SV.stateTimedout = false;
                                    SV.openNewFile = true;
                                    SV.checkStuckPressure = true;

                                    EngrLogger.writeToColumns(sbStateTimedout);

                                    CPFStateTimer.Change(configFile.ABSetBellowsTimeout, configFile.timeoutDefaultPeriod);
                                    CPFState = CPFStates.ABSetFast;
                                }
                            }
                            
                            break;
                        // Drives the bellows into 35.5 to 36.5 from either side at 20000. The
                        // first pass that reads inside the band stops the motor and moves on to
                        // ABRetractSlow.
                        case CPFStates.ABSetFast:
                            if (SV.stateEntry)
                            {
                                basicStateEntry();
                            }

                            // Each direction is commanded only if the motor is not already moving
                            // that way, so passes within the band's overshoot do not repeat the
                            // command.
                            if (bellowsPosition > 36.5)
                            {
                                if (!Elmo.retracting)
                                {
                                    Elmo.retractBellows(20000);
                                }
                            }
                            else if (bellowsPosition < 35.5)
                            {
                                if (!Elmo.extending)
                                {
                                    Elmo.extendBellows(20000);
                                }
                            }
                            else
                            {
                                Elmo.stopMotor();
                                SV.stateEntry = true;
                                SV.stateTimedout = false;
                                EngrLogger.writeToColumns(sbStateExit);
                                CPFStateTimer.Change(configFile.ABRetractTimeout, configFile.timeoutDefaultPeriod);
                                CPFState = CPFStates.ABRetractSlow;
                            }
                            if (SV.stateTimedout)
                            {
                                Elmo.stopMotor();
                                SV.stateEntry = true;
                                SV.stateTimedout = false;
                                EngrLogger.writeToColumns(sbStateTimedout);
                                CPFStateTimer.Change(configFile.ABRetractTimeout, configFile.timeoutDefaultPeriod);
                                CPFState = CPFStates.ABRetractSlow;
                            }
                            break;
                        // Retracts at 5000 from entry until three loop passes in a row read
                        // pressure at or above 0.2, then stops and starts Descend.
                        case CPFStates.ABRetractSlow:
                            if (SV.stateEntry)
                            {
                                basicStateEntry();
                                ABRetractThresholdCount = 0;
                                Elmo.retractBellows(5000);
                            }

                            // pressure is refreshed only by SBE41 records, so two passes in a row
                            // may count the same reading.
                            if (pressure >= 0.2)     // Under the water by a measurable amount
                                ABRetractThresholdCount++;
                            else
                                ABRetractThresholdCount = 0;


                            if (ABRetractThresholdCount >= 3)
                            {
                                Elmo.stopMotor();
                                SV.stateEntry = true;
                                EngrLogger.writeToColumns(sbStateExit);
                                CPFStateTimer.Change(configFile.descendTimeout, configFile.timeoutDefaultPeriod);
                                CPFState = CPFStates.Descend;
                                SV.stateTimedout = false;
                            }
                            if (SV.stateTimedout)
                            {
                                Elmo.stopMotor();
                                SV.stateEntry = true;
                                SV.stateTimedout = false;
                                EngrLogger.writeToColumns(sbStateTimedout);
                                CPFStateTimer.Change(configFile.descendTimeout, configFile.timeoutDefaultPeriod);
                                CPFState = CPFStates.Descend;
                            }
                            break;
                        // Works through Mission.descendTable row by row: pass-through rows are
                        // crossed at the table speed, and park rows are held by checkDepthBand for
                        // their park time. Bottom detection or a bellows limit switches to Anchor,
                        // and the end of the table goes to StartCPMode.
                        case CPFStates.Descend:
                            if (SV.stateEntry)
                            {
                                // Entry starts the table at row 0, resets the PID and the band
                                // widths, and sets the profile maxima back to 0.
                                basicStateEntry();
                                SV.parked = false;
                                pressureTableNum = 0;
                                BuoyancyControl.resetPVPID();
                                SV.runPVPID = true;
                                IB = 0.75;
                                OB = 2.00;
                                sbScendStateName.Clear();
                                sbScendStateName.Append(sbScendNameNone);
                                MaxDivePressure = 0;
                                MaxDiveCurrent = 0;
                            }

                            // The end-of-table check below leaves on the same pass that
                            // pressureTableNum reaches the table length, so this index stays in
                            // range on later passes, including a return from Anchor.
                            depthSetPoint = Mission.descendTable[pressureTableNum].depth;
                            parkTime = Mission.descendTable[pressureTableNum].parkTime;
                            // A row with zero park time is a pass-through depth. It descends at
                            // the row's PV taken as negative, for example PV 0.1 gives -0.1, and
                            // samples the instruments once pressure reaches the row depth before
                            // moving to the next row.
                            if (parkTime == TimeSpan.Zero)
                            {
                                if (pressure < depthSetPoint)
                                {
                                    PVSetPoint = -1.0*Math.Abs(Mission.descendTable[pressureTableNum].PV);
                                    SV.runPVPID = true;
                                }
                                if (pressure >= depthSetPoint)
                                {
                                    // Sampling and the index step happen on the same pass, so each
                                    // pass-through depth is sampled once.
                                    InstrumentHandler.sampleInstruments(pressureTableNum);
                                    pressureTableNum++;
                                }
                            }
                            else if (parkTime > TimeSpan.Zero)
                            {
                                // A row with a park time holds around its depth through
                                // checkDepthBand, which starts the park timer on the first pass
                                // inside IB of the depth.
                                absPVSetPoint = Math.Abs(Mission.descendTable[pressureTableNum].PV);
                                PVSetPoint = checkDepthBand(pressure, depthSetPoint, absPVSetPoint);
                            }

                            // While parked, sample instruments periodically and check for end of park period
                            if (SV.parked)
                            {
                                // Samples every Mission.parkSamplePeriod and moves to the next row
                                // once parkTime has passed since the park began. The next pass
                                // then reads the new row.
                                mtTimeNow = Utility.GetMachineTime();
                                if ((mtTimeNow - lastParkSampleTime) >= Mission.parkSamplePeriod)
                                {
                                    lastParkSampleTime = mtTimeNow;
                                    InstrumentHandler.sampleInstruments(pressureTableNum);
                                }
                                if ((mtTimeNow - mtParkStartTime) >= parkTime)
                                {
                                    pressureTableNum = pressureTableNum + 1;
                                    EngrLogger.writeToColumns(EPP);
                                    SV.parked = false;
                                }
                            }

                            if (!SV.parked)       // If we are in park mode don't do bottom detect computation
                            {
                                if (pressure > 4)  // don't bother thinking we're anchored in the first 4 dBar of descent
                                {
                                    // Variance below 0.01 on four passes in a row, deeper than 4,
                                    // counts as resting on the bottom; one higher reading resets
                                    // the count.
                                    if (lpfResults.pressureVariance < 0.01)
                                    {
                                        anchorPressureCount++;
                                        if (anchorPressureCount >= 4) // ~8 secs
                                        {
                                            EngrLogger.writeToColumns(BottomDetect);
                                            Elmo.stopMotor();
                                            SV.runPVPID = false;
                                            SV.stateEntry = true;

                                            anchorPressureCount = 0;
                                            // Anchor keeps the state timer that was started for
                                            // Descend; no new timeout is loaded here.
                                            CPFState = CPFStates.Anchor;
                                        }
                                    }
                                    else
                                    {
                                        if (anchorPressureCount > 0)
                                            anchorPressureCount = 0;
                                    }
                                }
                            }
                            // We hit a bellows limit, so stop motor and transtion to anchor state
                            if ((bellowsPosition < configFile.lowerDescendBellowsLimit) || (bellowsPosition > configFile.upperDescendBellowsLimit))
                            {
                                // This check runs after bottom detection, so on a pass where both
                                // trigger, the limit message is logged and the state is Anchor
                                // either way.
                                Elmo.stopMotor();
                                SV.runPVPID = false;
                                SV.stateEntry = true;
                                sbTemp.Clear();
                                sbTemp.Append("Hit descend bellows limit, transition to anchor state");
                                EngrLogger.writeToColumns(sbTemp);
                                CPFState = CPFStates.Anchor;
                            }

                            // Check for end of pressure descent table
                            if (pressureTableNum >= Mission.descendTable.Length)
                            {
                                // When the table ends on the same pass as an Anchor switch, this
                                // later assignment wins and the float goes to StartCPMode.
                                Elmo.stopMotor();
                                SV.runPVPID = false;
                                SV.stateEntry = true;
                                EngrLogger.writeToColumns(sbStateExit);
                                CPFStateTimer.Change(configFile.startCPModeTimeout, configFile.timeoutDefaultPeriod);
                                CPFState = CPFStates.StartCPMode;
                                sbScendStateName.Clear();
                                SV.stateTimedout = false;
                            }

                            // A timeout stops PID control and moves to StartCPMode without
                            // stopping the motor itself; StartCPMode's entry stops it.
                            if (SV.stateTimedout)
                            {
                                PVSetPoint = 0.0;
                                SV.runPVPID = false;
                                SV.stateEntry = true;
                                SV.stateTimedout = false;
                                EngrLogger.writeToColumns(sbStateTimedout);
                                CPFStateTimer.Change(configFile.startCPModeTimeout, configFile.timeoutDefaultPeriod);
                                sbScendStateName.Clear();
                                CPFState = CPFStates.StartCPMode;
                            }

                            break;
                        // Works through Mission.ascendTable like Descend but upward, with positive
                        // set points. Below 2.5 it stops, ends CP mode if configured, and returns
                        // to InitializeProfile.
                        case CPFStates.Ascend:
                            if (SV.stateEntry)
                            {
                                basicStateEntry();
                                SV.parked = false;   // May have transitioned into ascend out of parkMode
                                pressureTableNum = 0;
                                // Skips leading rows whose depth is greater than the current
                                // pressure. The test always reads the row at pressureTableNum, so
                                // skipping stops at the first row not passed; with rows 50, 20, 5
                                // and pressure 30, row 0 is skipped and the ascent starts at row
                                // 1.
                                for (int i = 0; i < Mission.ascendTable.Length; i++)
                                {
                                    if (pressure < Mission.ascendTable[pressureTableNum].depth)
                                    {
                                        sbTemp.Clear();
                                        sbTemp.Append("Skipping ascend table depth = ");
                                        sbTemp.Append(Mission.ascendTable[pressureTableNum].depth.ToString());
                                        EngrLogger.writeToColumns(sbTemp);
                                        pressureTableNum++;
                                    }
                                }
                                // The PID starts with set point 0 and turned off, and the first
                                // table pass turns it on.
                                IB = 0.75;
                                OB = 2.00;
                                // Initialize Buoyancy Control Routine
                                BuoyancyControl.resetPVPID();
                                PVSetPoint = 0.0;
                                SV.runPVPID = false;
                            }

                            // Past the table's last depth the float keeps its last set point up to the surface.
                            if (pressureTableNum < Mission.ascendTable.Length)
                            {
                                // Mirror of Descend: a pass-through row ascends at +|PV| while
                                // pressure is above the row depth, then samples once and moves on
                                // at or above it.
                                depthSetPoint = Mission.ascendTable[pressureTableNum].depth;
                                parkTime = Mission.ascendTable[pressureTableNum].parkTime;
                                if (parkTime == TimeSpan.Zero)
                                {
                                    if (pressure > depthSetPoint)
                                    {
                                        PVSetPoint = Math.Abs(Mission.ascendTable[pressureTableNum].PV);
                                        SV.runPVPID = true;
                                    }
                                    if (pressure <= depthSetPoint)
                                    {
                                        InstrumentHandler.sampleInstruments(pressureTableNum);
                                        pressureTableNum++;
                                    }
                                }
                                else if (parkTime > TimeSpan.Zero)
                                {
                                    // Park rows hold through checkDepthBand; a row already passed
                                    // still starts its park on the first pass inside the band.
                                    absPVSetPoint = Math.Abs(Mission.ascendTable[pressureTableNum].PV);
                                    PVSetPoint = checkDepthBand(pressure, depthSetPoint, absPVSetPoint);
                                }
                            }

                            // While parked, sample instruments periodically and check for end of park period
                            if (SV.parked)
                            {
                                // Same park timing as Descend; once the last row's park ends, the
                                // index passes the table end and the float keeps its last set
                                // point.
                                mtTimeNow = Utility.GetMachineTime();
                                if ((mtTimeNow - lastParkSampleTime) >= Mission.parkSamplePeriod)
                                {
                                    lastParkSampleTime = mtTimeNow;
                                    InstrumentHandler.sampleInstruments(pressureTableNum);
                                }
                                if ((mtTimeNow - mtParkStartTime) >= parkTime)
                                {
                                    pressureTableNum = pressureTableNum + 1;
                                    EngrLogger.writeToColumns(EPP);
                                    SV.parked = false;
                                }
                            }

                            if (pressure < 2.5)  // Issue stop command near the surface
                            {
                                btConsole.BTSend = true;
                                Elmo.stopMotor();
                                // With CPMode configured, the SBE41 profile is stopped and
                                // dumpCPData is set, so the next DumpCPData fetches the data.
                                if (configFile.CPMode)
                                {
                                    sbTemp.Clear();
                                    sbTemp.Append("Stopping CP mode");
                                    EngrLogger.writeToColumns(sbTemp);

                                    SBE41.stopProfile();
                                    SV.inCPMode = false;
                                    dumpCPData = true;
                                }
                                SV.runPVPID = false;
                                SV.stateEntry = true;
                                sbScendStateName.Clear();
                                EngrLogger.writeToColumns(sbStateExit);
                                // Returns to InitializeProfile without reloading the timer; that
                                // state leaves on the same pass and loads the next timeout.
                                CPFState = CPFStates.InitializeProfile;
                                SV.stateTimedout = false;
                            }
                            // A timeout stops the motor and, with CPMode configured, runs a
                            // blocking stop, dump and CR/LF sequence (about 7 s of sleeps) and
                            // restarts the SBE41 timer. dumpCPData is not set on this path.
                            if (SV.stateTimedout)
                            {
                                Elmo.stopMotor();
                                if (configFile.CPMode)     // Do what we need to do to get ready to dump
                                {
                                    SBE41.stopProfile();
                                    Thread.Sleep(1000);
                                    SBE41.dumpData();
                                    Thread.Sleep(5000);
                                    SBE41.sendCRLF();
                                    Thread.Sleep(1000);
                                    SBE41.stopSBE41Timer = false;
                                    SBE41.restartTimer(500, 3000);
                                }
                                
                                SV.runPVPID = false;
                                SV.stateEntry = true;
                                SV.stateTimedout = false;
                                sbScendStateName.Clear();
                                EngrLogger.writeToColumns(sbStateTimedout);
                                CPFState = CPFStates.InitializeProfile;
                            }
                            break;
                        // Holds on the bottom for parkTime from the current row, sampling every
                        // parkSamplePeriod. If the float arrived already parked, the running park
                        // period continues rather than starting over.
                        case CPFStates.Anchor:
                            if (SV.stateEntry)
                            {
                                // The starting pressure and bellows position taken here are the
                                // references for the trip and push-back checks below.
                                basicStateEntry();
                                SV.anchored = true;
                                initialAnchorPressure = pressure;
                                initialAnchorBP = bellowsPosition;
                                anchorBellowsExtend = false;

                                sbTemp.Clear();
                                sbTemp.Append("Starting anchor period = ");
                                sbTemp.Append(parkTime.ToString());
                                EngrLogger.writeToColumns(sbTemp);

                                // With a zero parkTime from a pass-through row, the elapsed-time
                                // check below is already met, so the same pass leaves for
                                // StartCPMode.
                                if (!SV.parked)    // If we reached bottom before the park interval started
                                {
                                    mtParkStartTime = Utility.GetMachineTime();
                                    lastParkSampleTime = mtParkStartTime;
                                    SV.parked = true;
                                    sbTemp.Clear();
                                    sbTemp.Append("Starting park period = ");
                                    sbTemp.Append(parkTime.ToString());
                                    EngrLogger.writeToColumns(sbTemp);

                                    InstrumentHandler.sampleInstruments(pressureTableNum);
                                }
                            }

                            // Anchor leaves SV.anchored true when it times out or its park ends,
                            // so StartCPMode routes through DeAnchor.
                            mtTimeNow = Utility.GetMachineTime();
                            if ((mtTimeNow - lastParkSampleTime) >= Mission.parkSamplePeriod)
                            {
                                lastParkSampleTime = mtTimeNow;
                                InstrumentHandler.sampleInstruments(pressureTableNum);
                            }
                            if ((mtTimeNow - mtParkStartTime) >= parkTime)
                            {
                                SV.stateEntry = true;
                                SV.stateTimedout = false;
                                EngrLogger.writeToColumns(sbStateExit);
                                CPFStateTimer.Change(configFile.startCPModeTimeout, configFile.timeoutDefaultPeriod);
                                CPFState = CPFStates.StartCPMode;
                            }

                            // Pressure at least 5.0 above the value at anchoring returns to
                            // Descend with stateEntry left false, so Descend's entry block does
                            // not reset the table index, the PID or the park flag.
                            if ((pressure - initialAnchorPressure) >= 5.0)   // 5dBar
                            {
                                SV.stateEntry = false;
                                SV.stateTimedout = false;
                                SV.anchored = false;
                                EngrLogger.writeToColumns(exitAnchorTripped);
                                CPFStateTimer.Change(configFile.descendTimeout, configFile.timeoutDefaultPeriod);
                                CPFState = CPFStates.Descend;
                            }

                            // if we've bellowed in too far push back out
                            if (bellowsPosition < initialAnchorBP - 1.00)
                            {
                                // Extends at 2000 whenever the bellows reads more than 1.00 below
                                // its anchoring position, and the block below stops it once within
                                // 0.3. From 30.0, it extends below 29.0 and stops above 29.7.
                                Elmo.extendBellows(2000);
                                anchorBellowsExtend = true;
                                sbTemp.Clear();
                                sbTemp.Append("Extending bellows back to initial anchor position");
                                EngrLogger.writeToColumns(sbTemp);
                            }

                            // we were extending the bellows outward, stop when we catch up w/ init pos.
                            if (anchorBellowsExtend)
                            {
                                // anchorBellowsExtend keeps the stop check active across passes
                                // after the extend command.
                                if (bellowsPosition > (initialAnchorBP - 0.3))
                                {
                                    Elmo.stopMotor();
                                    anchorBellowsExtend = false;
                                    sbTemp.Clear();
                                    sbTemp.Append("Stop extending bellows");
                                    EngrLogger.writeToColumns(sbTemp);
                                }
                            }

                            // A timeout leaves like the end of the park period, still anchored.
                            if (SV.stateTimedout)
                            {
                                SV.stateEntry = true;
                                SV.stateTimedout = false;
                                EngrLogger.writeToColumns(sbStateTimedout);
                                CPFStateTimer.Change(configFile.startCPModeTimeout, configFile.timeoutDefaultPeriod);
                                CPFState = CPFStates.StartCPMode;
                            }

                            break;
                        // Stops the SBE41 timer, sends CR/LF and startProfile, and marks CP mode
                        // running if all replies arrive. Any failure restarts the SBE41 timer
                        // instead. Either way it goes to DeAnchor when anchored and to Ascend
                        // otherwise.
                        case CPFStates.StartCPMode:
                            if (SV.stateEntry)
                            {
                                // Stuck-pressure checking is off while the SBE41 is out of its
                                // periodic mode, since no new pressures arrive.
                                basicStateEntry();
                                SV.runPVPID = false;
                                startCPModeState = 0;
                                SV.checkStuckPressure = false;
                                numTrys = 0;
                            }
                            switch (startCPModeState)
                            {
                                case 0:

                                    sbTemp.Clear();
                                    sbTemp.Append("Stopping SBE41 Timer");
                                    EngrLogger.writeToColumns(sbTemp);
                                    SBE41.stopTimer();
                                    startCPModeState = 1;
                                    numTrys = 0;
                                    break;
                                case 1:            // Wait for the SBE41 timer to stop
                                    // Waits up to 10 passes for SBE41TimerStopped; after that,
                                    // step 4 restarts the timer without CP mode.
                                    if (numTrys < 10)
                                    {
                                        if (SBE41.SBE41TimerStopped)
                                        {
                                            sbTemp.Clear();
                                            sbTemp.Append("SBE41 Timer Stopped, Sending SBE41 CR/LF");
                                            EngrLogger.writeToColumns(sbTemp);
                                            startCPModeState = 2;
                                        }
                                        else
                                            numTrys++;
                                    }
                                    else
                                    {
                                        sbTemp.Clear();
                                        sbTemp.Append("Exceed number of SBE41 Timer Stopped trys, exiting startCPMode");
                                        EngrLogger.writeToColumns(sbTemp);
                                        startCPModeState = 4;
                                        numTrys = 0;
                                    }
                                    break;
                                case 2:          // Wait for response from SBE41
                                    // A return of 0 keeps the step for the next pass; a negative
                                    // value abandons CP mode.
                                    returnValue = SBE41.waitForResponse(SBE41.commands.crlf);
                                    if (returnValue > 0)
                                    {
                                        sbTemp.Clear();
                                        sbTemp.Append("Got CR/LF response, sending startprofile");
                                        EngrLogger.writeToColumns(sbTemp);
                                        startCPModeState = 3;
                                    }
                                    else if (returnValue < 0)       // Timed out
                                    {
                                        sbTemp.Clear();
                                        sbTemp.Append("Didn't get CR/LF response, exiting startCPMode");
                                        EngrLogger.writeToColumns(sbTemp);
                                        startCPModeState = 4;
                                    }
                                    break;
                                case 3:
                                    // Only a positive startProfile reply sets inCPMode and
                                    // dumpCPData, which Ascend and DumpCPData rely on later.
                                    returnValue = SBE41.waitForResponse(SBE41.commands.startProfile);
                                    if (returnValue > 0)
                                    {
                                        sbTemp.Clear();
                                        sbTemp.Append("Got startprofile response");
                                        EngrLogger.writeToColumns(sbTemp);
                                        
                                        SV.inCPMode = true;
                                        dumpCPData = true;
                                        startCPModeState = 5;
                                    }
                                    else if (returnValue < 0)       // Timed out
                                    {
                                        sbTemp.Clear();
                                        sbTemp.Append("Didn't get startprofile response, exiting startCPMode");
                                        EngrLogger.writeToColumns(sbTemp);
                                        startCPModeState = 4;
                                    }
                                    break;
                                case 4: // Restart SBE41 command timer
                                    sbTemp.Clear();
                                    sbTemp.Append("CP Mode didn't start, restarting SBE41 command timer");
                                    EngrLogger.writeToColumns(sbTemp);
                                    SBE41.sendCRLF();
                                    Thread.Sleep(1000);
                                    SBE41.stopSBE41Timer = false;
                                    // Same restart sequence as DumpCPData step 4, with a 1 s block
                                    // after CR/LF.
                                    SBE41.restartTimer(500, 3000);
                                    dumpCPData = false;
                                    startCPModeState = 5;
                                    break;

                                // Success and failure both end here, on the pass after step 3 or
                                // 4.
                                case 5:
                                    sbTemp.Clear();
                                    sbTemp.Append("transitioning to next state");
                                    EngrLogger.writeToColumns(sbTemp);
                                    Elmo.stopMotor();
                                    SV.runPVPID = false;
                                    SV.stateEntry = true;
                                    sbScendStateName.Clear();
                                    SV.stateTimedout = false;
                                    SV.checkStuckPressure = true;
                                    // Anchored floats go through DeAnchor to push off the bottom;
                                    // others ascend directly.
                                    if (SV.anchored)
                                    {
                                        CPFStateTimer.Change(configFile.deAnchorTimeout, configFile.timeoutDefaultPeriod);
                                        CPFState = CPFStates.DeAnchor;
                                    }
                                    else
                                    {
                                        CPFStateTimer.Change(configFile.ascendTimeout, configFile.timeoutDefaultPeriod);
                                        CPFState = CPFStates.Ascend;
                                    }
                                    EngrLogger.writeToColumns(sbStateExit);
                                    break;

                            }
                            // A timeout drops any CP-mode data request and still routes by
                            // SV.anchored.
                            if (SV.stateTimedout)
                            {
                                PVSetPoint = 0.0;
                                SV.runPVPID = false;
                                SV.stateEntry = true;
                                SV.stateTimedout = false;
                                SV.checkStuckPressure = true;
                                sbScendStateName.Clear();
                                dumpCPData = false;
                                if (SV.anchored)
                                {
                                    CPFStateTimer.Change(configFile.deAnchorTimeout, configFile.timeoutDefaultPeriod);
                                    CPFState = CPFStates.DeAnchor;
                                }
                                else
                                {
                                    CPFStateTimer.Change(configFile.ascendTimeout, configFile.timeoutDefaultPeriod);
                                    CPFState = CPFStates.Ascend;
                                }
                                EngrLogger.writeToColumns(sbStateTimedout);
                            }
                            break;
                        case CPFStates.DeAnchor:      // Push back down to break free of the bottom
                            if (SV.stateEntry)
                            {
                                basicStateEntry();
                                // Extends at 10000 from entry and keeps going until the velocity
                                // check passes or the state times out.
                                Elmo.extendBellows(10000);
                            }

                            // Leaves once the filtered velocity reaches 0.007 or more. A timeout
                            // moves on to Ascend without stopping the motor here, and Ascend's
                            // entry stops it.
                            if (lpfResults.LPFVel >= 0.007)
                            {
                                Elmo.stopMotor();
                                SV.anchored = false;
                                SV.stateEntry = true;
                                EngrLogger.writeToColumns(sbStateExit);
                                CPFStateTimer.Change(configFile.ascendTimeout, configFile.timeoutDefaultPeriod);
                                CPFState = CPFStates.Ascend;
                                SV.stateTimedout = false;
                            }
                            if (SV.stateTimedout)
                            {
                                SV.stateEntry = true;
                                SV.stateTimedout = false;
                                EngrLogger.writeToColumns(sbStateTimedout);
                                CPFStateTimer.Change(configFile.ascendTimeout, configFile.timeoutDefaultPeriod);
                                CPFState = CPFStates.Ascend;
                            }
                            break;
                        // No action and no exit path of its own.
                        case CPFStates.Surface:
                            break;
                        // Takes one pass: it sets both recovery flags and hands over to Ascend on
                        // EATimeout. Ascend then runs its normal entry.
                        case CPFStates.SetRecoveryMode:
                            if (SV.stateEntry)
                            {
                                basicStateEntry();
                                SV.checkStuckPressure = false;
                            }
                            // Mission.recoveryMode is also set, so the flag survives anything that
                            // copies it back from the mission.
                            SV.recoveryMode = true;
                            Mission.recoveryMode = true;
                            SV.stateEntry = true;
                            SV.stateTimedout = false;
                            EngrLogger.writeToColumns(sbEAStateExit);
                            CPFStateTimer.Change(configFile.EATimeout, configFile.timeoutDefaultPeriod);
                            CPFState = CPFStates.Ascend;
                            break;
                        // Runs basicStateEntry on every pass and has no exit of its own.
                        case CPFStates.ProcessErrors:
                            basicStateEntry();
                            break;
                        // The loop ends after this pass. The queue is still drained and the status
                        // row written once more below.
                        case CPFStates.Exit:
                            basicStateEntry();
                            missionRun = false;
                            Thread.Sleep(1000);
                            break;
                    }

                    // Process Queued Items
                    if (sQueue.Count > 0)
                    {
                        // Keep the Q size down
                        if (sQueue.Count > 16)
                        {
                            // Above 16 queued records, the count is logged before draining.
                            sbTemp.Clear();
                            sbTemp.Append("Queue Count = ");
                            sbTemp.Append(sQueue.Count.ToString());
                            EngrLogger.writeToColumns(sbTemp);
                        }
                        // Drains every queued record, so a state change made by a handler, such as
                        // overdepth or a console command, takes effect on the next pass.
                        processStructQ();
                    }
                    // Stuck pressure detection
                    if (SV.checkStuckPressure)
                    {
                        // Runs after the queue, so it sees the newest pressure, and a hit
                        // overrides whatever state this pass chose.
                        if (ErrorHandler.isPressureStuck(pressure))
                        {
                            Elmo.stopMotor();
                            SV.runPVPID = false;
                            SV.stateEntry = true;
                            SV.stateTimedout = false;
                            SV.runPVPID = false;
                            SV.surfaceOpsGo = false;
                            EngrLogger.writeToColumns(pressureStuckError);
                            CPFStateTimer.Change(configFile.EATimeout, configFile.timeoutDefaultPeriod);
                            CPFState = CPFStates.SetRecoveryMode;
                        }
                    }

                    // Housekeeping
                    SMCyclePeriod = Utility.GetMachineTime() - SMCycleStartTime;
                    // One status row per pass, after all state and queue changes.
                    writeSystemStateMessage();


                    // Pads the pass to SMSleepPeriod in 100 ms sleeps; a pass that already took
                    // longer starts the next one at once.
                    while ((Utility.GetMachineTime() - SMCycleStartTime) < configFile.SMSleepPeriod)
                        Thread.Sleep(100);             // milliseconds

                }
                catch (Exception ex)
                {
                    // The exception text is logged once and then repeated to the console five
                    // times, 1 s apart.
                    sbTemp.Clear();
                    sbTemp.Append("*** Exception in State Machine loop: ");
                    sbTemp.Append(ex.Message);
                    EngrLogger.writeToColumns(sbTemp);
                    for (int i = 0; i < 5; i++)
                    {
                        btConsole.SendLine(sbTemp);
                        Thread.Sleep(1000);
                    }
                    // Recovery is entered with EATimeout no matter which state failed.
                    CPFStateTimer.Change(configFile.EATimeout, configFile.timeoutDefaultPeriod);
                    CPFState = CPFStates.SetRecoveryMode;
                }   // End FSM
            } //      End Program While Loop
            // Stop the motor before closing the log, so the final bellows motion does not continue
            // unattended.
            Elmo.stopMotor();
            Thread.Sleep(1000);
            EngrLogger.closeFile();
            EngrLogger.unMount();
        }   // End Main

        /// <summary>
        /// Drains sQueue completely and dispatches each record by qRecordType. Handlers update the
        /// shared pressure, bellows, battery and GPS values, write log rows, answer pending
        /// instrument commands and may change CPFState or the state timer. It runs on the main
        /// loop, so the states see its changes on their next pass.
        /// </summary>
        private static void processStructQ()
        {
            while (sQueue.Count > 0)
            {
                // Only the dequeue is done under the lock; handling runs outside it, so the timers
                // can add records while one is being handled.
                lock (programLock)
                {
                    qStructure = sQueue.Dequeue();
                }

                switch (qStructure.qRecordType)
                {
                    // Parses pressure from ordinary SBE41 lines, filters it, runs the PID, logs
                    // the line and checks for overdepth. Every line, including prompts and
                    // banners, also goes to checkResponse.
                    case StructQueue.QRecordType.SBE41:
                        // Skip the S>fp prompt and the SBE 41 banner
                        bool isPrompt = qStructure.byteArray[0] == 0x53 && qStructure.byteArray[1] == 0x3E && qStructure.byteArray[2] == 0x66 && qStructure.byteArray[3] == 0x70;
                        bool isBanner = qStructure.byteArray[0] == 0x53 && qStructure.byteArray[1] == 0x42 && qStructure.byteArray[2] == 0x45 && qStructure.byteArray[3] == 0x20 && qStructure.byteArray[4] == 0x34 && qStructure.byteArray[5] == 0x31;
                        // Prompt and banner lines are neither parsed nor logged here.
                        if (!isPrompt && !isBanner)
                        {
                            byteArrayLength = Array.IndexOf(qStructure.byteArray, (byte)0);

                            parsedPressure = SBE41.parse(qStructure.byteArray);
                            // Values outside -5.0 to 5000 are logged as unparsed and leave
                            // pressure and the filter unchanged.
                            if ((parsedPressure > -5.0) && (parsedPressure < 5000))
                            {
                                pressure = parsedPressure;
                                if (pressure > MaxDivePressure)
                                    MaxDivePressure = pressure;
                                // The filter is fed only accepted values, so bottom detection and
                                // velocity see no out-of-range readings.
                                lpfResults = SBE41.LPFPressure(pressure);

                                // Vel Control
                                if (SV.runPVPID)
                                {
                                    // The PID updates only on SBE41 records, so control runs at
                                    // the instrument's sample rate, not the loop rate.
                                    pidLogValues = BuoyancyControl.PIDPlatformVelocity(PVSetPoint, lpfResults.diffVel);
                                    if (verbosityLevel > 2)
                                    {
                                        EngrLogger.writeToColumns(EngrLogger.ColumnNums.dateTime, qStructure.timeStamp, EngrLogger.ColumnNums.state, qStructure.state,
                                            EngrLogger.ColumnNums.comment, velPIDHeader, EngrLogger.ColumnNums.PID_setPoint, pidLogValues.setPoint,
                                            EngrLogger.ColumnNums.PID_PV, pidLogValues.PV, EngrLogger.ColumnNums.PID_y1, pidLogValues.y1, EngrLogger.ColumnNums.PID_y2, pidLogValues.y2,
                                            EngrLogger.ColumnNums.PID_I, pidLogValues.I, EngrLogger.ColumnNums.PID_v, pidLogValues.v,
                                            EngrLogger.ColumnNums.PID_u, pidLogValues.u, EngrLogger.ColumnNums.PID_uCPS, pidLogValues.uCPS);
                                    }
                                }
                                if (verbosityLevel > 2)
                                {
                                    EngrLogger.writeToColumns(EngrLogger.ColumnNums.dateTime, qStructure.timeStamp, EngrLogger.ColumnNums.state, qStructure.state,
                                        EngrLogger.ColumnNums.comment, SBE41Header, EngrLogger.ColumnNums.pressure, pressure, EngrLogger.ColumnNums.CTDSalinity, qStructure.byteArray,
                                        EngrLogger.ColumnNums.platformLPFVel, lpfResults.LPFVel, EngrLogger.ColumnNums.platformDiffVel, lpfResults.diffVel,
                                        EngrLogger.ColumnNums.platformLPFAcc, lpfResults.LPFAcc, EngrLogger.ColumnNums.pressureAverage, lpfResults.pressureAverage,
                                        EngrLogger.ColumnNums.pressureVariance, lpfResults.pressureVariance);
                                }

                                // Filtered pressure above 150 forces Ascend and recovery from any
                                // state and reloads EATimeout on every record above the limit.
                                // stateEntry is set only when the state actually changes, so an
                                // ongoing Ascend keeps its progress.
                                if (lpfResults.LPFPressure > 150.0)
                                {
                                    EngrLogger.writeToColumns(toDeepError);
                                    CPFStateTimer.Change(configFile.EATimeout, configFile.timeoutDefaultPeriod);
                                    if (CPFState != CPFStates.Ascend)
                                    {
                                        SV.stateEntry = true;
                                        SV.stateTimedout = false;
                                        CPFState = CPFStates.Ascend;
                                    }
                                    SV.recoveryMode = true;
                                }
                            }
                            else     // We got some data, but it didn't parse into a pressure
                            {
                                EngrLogger.writeToColumns(EngrLogger.ColumnNums.dateTime, qStructure.timeStamp, EngrLogger.ColumnNums.state, qStructure.state,
                                    EngrLogger.ColumnNums.comment, unParsedSBE41Header, EngrLogger.ColumnNums.CTDSalinity, qStructure.byteArray);
                            }
                        }
                        // checkResponse sees every SBE41 line while a command waits, whether or
                        // not it parsed.
                        if (SBE41.waitingForResponse)
                            SBE41.checkResponse(qStructure.byteArray);
                        break;

                    // Rewrites tabs as commas in place, logs the line, and searches it for the
                    // expected reply while an Optode command is pending.
                    case StructQueue.QRecordType.Optode:
                        // Replace embedded tabs with commas
                        for (int i = 0; i < qStructure.byteArray.Length; i++)
                        {
                            if (qStructure.byteArray[i] == 0x09)
                                qStructure.byteArray[i] = 0x2C;
                        }

                        EngrLogger.writeToColumns(EngrLogger.ColumnNums.dateTime, qStructure.timeStamp, EngrLogger.ColumnNums.state, qStructure.state,
                            EngrLogger.ColumnNums.comment, OptodeHeader, EngrLogger.ColumnNums.pressure, pressure, EngrLogger.ColumnNums.TOpt, qStructure.byteArray);
                        // msgLength is the length of the whole record array, not of the text in
                        // it.
                        msgLength = qStructure.byteArray.Length;
                        // Once the reply is seen, the lines after it leave it seen.
                        if (Optode.waitingForResponse && !Optode.gotResponse)
                        {
                            // Start positions i run from 0 while i is below msgLength minus the
                            // expected length, so a 512-byte array with a 6-byte reply tries i
                            // from 0 to 505.
                            if (msgLength > Optode.expectedResponseLength)
                            {
                                // The reply is seen once the expected text stands at some place in the line.
                                for (int i = 0; i < msgLength - Optode.expectedResponseLength; i++)
                                {
                                    // gotResponse is set before each comparison and cleared on the
                                    // first mismatching byte, so after the loop it is true only if
                                    // some start position matched every byte.
                                    Optode.gotResponse = true;
                                    for (int j = 0; j < Optode.expectedResponseLength; j++)
                                    {
                                        if (qStructure.byteArray[i + j] != Optode.expectedResponse[j])
                                        {
                                            Optode.gotResponse = false;
                                            break;
                                        }
                                    }
                                    if (Optode.gotResponse)
                                        break;
                                }
                            }
                        }
                        break;

                    // Tab-separated output is decoded to text, tabs are replaced by commas, and
                    // the result is copied back over the cleared array. The row is stamped with
                    // the handling time, not qStructure.timeStamp.
                    case StructQueue.QRecordType.FLBB:
                        timeNow = DateTime.Now;
                        if (Array.IndexOf(qStructure.byteArray, (byte)9) > -1)
                        {
                            sbTemp.Clear();
                            sbTemp.Append(Encoding.UTF8.GetChars(qStructure.byteArray));
                            sbTemp.Replace('\t', ',');

                            Array.Clear(qStructure.byteArray, 0, qStructure.byteArray.Length);
                            // Copies sbTemp.Length bytes from the re-encoded text; the counts
                            // agree as long as every character encodes to one byte.
                            Array.Copy(Encoding.UTF8.GetBytes(sbTemp.ToString()), qStructure.byteArray, sbTemp.Length);
                        }
                        EngrLogger.writeToColumns(EngrLogger.ColumnNums.dateTime, timeNow, EngrLogger.ColumnNums.state, qStructure.state,
                            EngrLogger.ColumnNums.comment, FLBBHeader, EngrLogger.ColumnNums.pressure, pressure, EngrLogger.ColumnNums.FLBB, qStructure.byteArray);
                        break;

                    // A record carrying the time-sync marker only sets the clock. Other records
                    // without an error are kept for telemetry, logged and parsed for HDOP and
                    // position, and error records are logged as text.
                    case StructQueue.QRecordType.EVK7:
                        if (GHI.Utilities.Arrays.Contains(qStructure.byteArray, pubx04ByteArray) >= 0)
                        {
                            sbTemp.Clear();
                            sbTemp.Append(Encoding.UTF8.GetChars(qStructure.byteArray));
                            EVK7GPS.setSystemTime(sbTemp);
                        }
                        else
                        {
                            if (qStructure.errorCode >= 0)
                            {
                                // Copy msg into global buffer so it is available for telemetry
                                Array.Clear(pubxByteArray, 0, pubxByteArray.Length);
                                // Copies up to the first zero byte; the clear above removes any
                                // longer earlier message.
                                Array.Copy(qStructure.byteArray, pubxByteArray, Array.IndexOf(qStructure.byteArray, (byte)0));

                                EngrLogger.writeToColumns(EngrLogger.ColumnNums.dateTime, qStructure.timeStamp, EngrLogger.ColumnNums.state, qStructure.state,
                                    EngrLogger.ColumnNums.comment, EVK7Header, EngrLogger.ColumnNums.GPS, qStructure.byteArray);
                                // Both parsers see the same record; which fields each one sets is
                                // up to EVK7GPS.
                                EVK7GPS.parsePUBX(qStructure.byteArray);
                                EVK7GPS.parsePUBX00(qStructure.byteArray);
                            }
                            else    // Error Message - print it out
                            {
                                sbTemp.Clear();
                                sbTemp.Append(Encoding.UTF8.GetChars(qStructure.byteArray));
                                EngrLogger.writeToColumns(sbTemp);
                            }
                        }
                        break;

                    // Logs every modem line, parses signal quality during getIsuCSQ, feeds pending
                    // command checks, and passes lines starting with '$' to the console parser.
                    case StructQueue.QRecordType.IModem:
                        EngrLogger.writeToColumns(EngrLogger.ColumnNums.dateTime, qStructure.timeStamp, EngrLogger.ColumnNums.state, qStructure.state,
                            EngrLogger.ColumnNums.comment, IModemHeader, EngrLogger.ColumnNums.IModem, qStructure.byteArray);
                        if (surfaceOpsSubstate == SurfOpState.getIsuCSQ)
                            IModem.parseSQ(qStructure.byteArray);
                        if (IModem.waitingForResponse && !IModem.gotResponse)
                            IModem.checkResponse(qStructure.byteArray);
                        if (qStructure.byteArray[0] == 0x24)        // $ Dollarsign
                        {
                            // Modem lines starting with '$' go through the same command parser as
                            // console records, so commands can arrive by either path.
                            processConsoleCommand(qStructure.byteArray);
                        }
                        break;

                    // The queued PTH record only signals that it is time to read; the values come
                    // from PTH.getPTH at handling time. The timer callback sets errorCode to 0, so
                    // the error branch is for records queued with a negative code.
                    case StructQueue.QRecordType.PTH:
                        if (qStructure.errorCode >= 0)
                        {
                            pthData = PTH.getPTH();
                            timeNow = DateTime.Now;
                            EngrLogger.writeToColumns(EngrLogger.ColumnNums.dateTime, timeNow, EngrLogger.ColumnNums.state, CPFState,
                                EngrLogger.ColumnNums.comment, PTHHeader, EngrLogger.ColumnNums.LPS331Pressure, pthData.LPS331Pressure,
                                EngrLogger.ColumnNums.LPS331Temperature, pthData.LPS331Temperature, EngrLogger.ColumnNums.SHT21Humidity, pthData.SHT21Humidity,
                                EngrLogger.ColumnNums.SHT21Temperature, pthData.SHT21Temperature);
                        }
                        else
                        {
                            sbTemp.Clear();
                            sbTemp.Append(Encoding.UTF8.GetChars(qStructure.byteArray));
                            EngrLogger.writeToColumns(sbTemp);
                        }
                        break;

                    // Console records go straight to the command parser, which can split one
                    // record into several commands.
                    case StructQueue.QRecordType.BTConsole:
                        processConsoleCommand(qStructure.byteArray);
                        break;

                    // The queued record only triggers a fresh scanAll here, on the main loop,
                    // followed by the same scaling used at start-up.
                    case StructQueue.QRecordType.CN0254:
                        CN0254Volts = CN0254.scanAll();
                        timeNow = DateTime.Now;

                        bellowsPosition = (CN0254Volts[0] * 22.8125) + -2.28125;
                        batteryBusVolts = (CN0254Volts[1] * 8.87) + 0;
                        batteryBusAmps = (CN0254Volts[2] * 2) + 0;
                        amps12V = (CN0254Volts[3] * 2.5) + 0;
                        amps33V = (CN0254Volts[4] * 2.5) + 0;

                        // MaxDiveCurrent is reset to 0 on Descend entry and logged nowhere in this
                        // file.
                        if (batteryBusAmps > MaxDiveCurrent)
                            MaxDiveCurrent = batteryBusAmps;

                        if (verbosityLevel > 5)
                        {
                            EngrLogger.writeToColumns(EngrLogger.ColumnNums.dateTime, timeNow, EngrLogger.ColumnNums.state, CPFState,
                                EngrLogger.ColumnNums.comment, CN0254Header, EngrLogger.ColumnNums.bellowsPosition, bellowsPosition,
                                EngrLogger.ColumnNums.batteryBusVolts, batteryBusVolts, EngrLogger.ColumnNums.batteryBusAmps, batteryBusAmps,
                                EngrLogger.ColumnNums.Amps12V, amps12V, EngrLogger.ColumnNums.Amps33V, amps33V);
                        }

                        // Bellows limit and battery voltage checks
                        if (CPFState != CPFStates.SetRecoveryMode && CPFState != CPFStates.NotRunning && CPFState != CPFStates.InitializeMission)
                        {
                            // Limit and voltage checks are skipped during start-up and in
                            // SetRecoveryMode. Outside 16.5 to 56 the position is logged, but the
                            // motor is stopped only when it moves further out, for example at 56.3
                            // while extending, not while retracting back.
                            if (bellowsPosition > 56.0 || bellowsPosition < 16.5)
                            {
                                if (bellowsPosition >= 56.0)
                                    SV.bellowsAtUpperLimit = true;
                                if (bellowsPosition <= 16.5)
                                    SV.bellowsAtLowerLimit = true;

                                sbTemp.Clear();
                                sbTemp.Append(BPError.ToString());
                                sbTemp.Append((bellowsPosition * 100).ToString(bellows_specifier));

                                if (bellowsPosition >= 56 && Elmo.extending)
                                {
                                    Elmo.stopMotor();
                                    SV.runPVPID = false;
                                    sbTemp.Append(BPErrorStopMotor);
                                }
                                if (bellowsPosition <= 16.5 && Elmo.retracting)
                                {
                                    Elmo.stopMotor();
                                    SV.runPVPID = false;
                                    sbTemp.Append(BPErrorStopMotor);
                                }
                                EngrLogger.writeToColumns(sbTemp);
                            }
                            else
                            {
                                // Each limit flag clears once the reading is strictly back inside
                                // its side.
                                if (bellowsPosition < 56)
                                    SV.bellowsAtUpperLimit = false;
                                if (bellowsPosition > 16.5)
                                    SV.bellowsAtLowerLimit = false;
                            }

                            // Below 26.0 the motor stops. Outside recovery mode the state jumps
                            // straight to SetRecoveryMode without setting stateEntry or a timer,
                            // and SetRecoveryMode loads EATimeout on its own pass.
                            if (batteryBusVolts < 26.0)
                            {
                                Elmo.stopMotor();
                                SV.runPVPID = false;
                                EngrLogger.writeToColumns(BBVError);
                                if (!SV.recoveryMode)
                                    CPFState = CPFStates.SetRecoveryMode;
                            }
                        }
                        break;

                    // Unknown record types are logged as the header, the type and the raw bytes
                    // decoded as text, stamped with the handling time.
                    default:            // Dump bad or unknown data into ascii so we know what they are
                        timeNow = DateTime.Now;
                        sbTemp.Clear();
                        sbTemp.Append(DefaultHeader);
                        sbTemp.Append(qStructure.qRecordType);
                        sbTemp.Append(" ");
                        sbTemp.Append(Encoding.UTF8.GetChars(qStructure.byteArray));
                        EngrLogger.writeToColumns(EngrLogger.ColumnNums.dateTime, timeNow, EngrLogger.ColumnNums.state, CPFState,
                            EngrLogger.ColumnNums.comment, Encoding.UTF8.GetBytes(sbTemp.ToString()));
                        break;
                }
            }
        }

        /// <summary>
        /// Blocking one-shot PTH reading: it initializes the sensor, waits 2 s, reads, prints and
        /// logs the four values with two decimals, then waits 2 s more.
        /// </summary>
        public static void PTH_TEST()
        {
            PTH.initPTH();
            Thread.Sleep(2000);
            pthData = PTH.getPTH();
            timeNow = DateTime.Now;
            sbTemp.Clear();
            sbTemp.Append(timeNow.ToString());
            sbTemp.Append(" Pressure/temp = ");
            sbTemp.Append(pthData.LPS331Pressure.ToString("f2"));
            sbTemp.Append(" ");
            sbTemp.Append(pthData.LPS331Temperature.ToString("f2"));
            sbTemp.Append("   Humidity/temp = ");
            sbTemp.Append(pthData.SHT21Humidity.ToString("f2"));
            sbTemp.Append(" ");
            sbTemp.Append(pthData.SHT21Temperature.ToString("f2"));
            Debug.Print(sbTemp.ToString());
            EngrLogger.writeToColumns(sbTemp);
            Thread.Sleep(2000);
        }

        /// <summary>
        /// Takes one direct ADC scan and updates only bellowsPosition and batteryBusVolts, then
        /// logs the bus voltage.
        /// </summary>
        public static void sampleA2D()
        {
            CN0254Volts = CN0254.scanAll();
            timeNow = DateTime.Now;
            bellowsPosition = (CN0254Volts[0] * 22.8125) + -2.28125;
            batteryBusVolts = (CN0254Volts[1] * 8.87) + 0;
            sbTemp.Clear();
            sbTemp.Append("Battbus V = ");
            sbTemp.Append(batteryBusVolts.ToString());
            EngrLogger.writeToColumns(sbTemp);
        }

        /// <summary>
        /// Retracts at 20000 while polling the ADC once a second, logging each position, and stops
        /// once the reading is at or below lowerDescendBellowsLimit. It blocks the calling thread
        /// for the whole move.
        /// </summary>
        public static void retractBellows()
        {
            sbTemp.Clear();
            sbTemp.Append("Retracting bladder to lowerDescendBellowsLimit = ");
            sbTemp.Append(configFile.lowerDescendBellowsLimit.ToString());
            EngrLogger.writeToColumns(sbTemp);
            CN0254Volts = CN0254.scanAll();
            bellowsPosition = (CN0254Volts[0] * 22.8125) + -2.28125;
            Elmo.retractBellows(20000);
            while (bellowsPosition > configFile.lowerDescendBellowsLimit)
            {
                CN0254Volts = CN0254.scanAll();
                timeNow = DateTime.Now;
                bellowsPosition = (CN0254Volts[0] * 22.8125) + -2.28125;
                EngrLogger.writeToColumns(EngrLogger.ColumnNums.dateTime, timeNow, EngrLogger.ColumnNums.state, CPFState,
                    EngrLogger.ColumnNums.comment, sbTemp, EngrLogger.ColumnNums.bellowsPosition, bellowsPosition);
                Thread.Sleep(1000);
            }
            Elmo.stopMotor();
        }

        /// <summary>
        /// Extends at 20000 while polling the ADC once a second, logging each position, and stops
        /// once the reading is at or above upperDescendBellowsLimit. It blocks the calling thread
        /// for the whole move.
        /// </summary>
        public static void extendBellows()
        {
            sbTemp.Clear();
            sbTemp.Append("Extending bladder to upperDescendBellowsLimit = ");
            sbTemp.Append(configFile.upperDescendBellowsLimit.ToString());
            EngrLogger.writeToColumns(sbTemp);
            CN0254Volts = CN0254.scanAll();
            bellowsPosition = (CN0254Volts[0] * 22.8125) + -2.28125;
            Elmo.extendBellows(20000);
            while (bellowsPosition < configFile.upperDescendBellowsLimit)
            {
                CN0254Volts = CN0254.scanAll();
                timeNow = DateTime.Now;
                bellowsPosition = (CN0254Volts[0] * 22.8125) + -2.28125;
                EngrLogger.writeToColumns(EngrLogger.ColumnNums.dateTime, timeNow, EngrLogger.ColumnNums.state, CPFState,
                    EngrLogger.ColumnNums.comment, sbTemp, EngrLogger.ColumnNums.bellowsPosition, bellowsPosition);
                Thread.Sleep(1000);
            }
            Elmo.stopMotor();
        }

        /// <summary>
        /// Only flags the timeout. The current state acts on it on its next pass, after its normal
        /// work, so a state that leaves normally on that pass takes the normal exit.
        /// </summary>
        private static void CPFStateTimerCallback(Object o)
        {
            SV.stateTimedout = true;
        }

        /// <summary>
        /// Enqueues the static ADCQStruct. Its byteArray is the same 512-byte array on every tick,
        /// and the handler does not read it.
        /// </summary>
        private static void ADCTimerCallback(Object o)
        {
            object localLock;
            System.Threading.Monitor.Enter(localLock = ADCTimerLock);
            try
            {
                 sQueue.Enqueue(ADCQStruct);
            }
            finally
            {
                System.Threading.Monitor.Exit(localLock);
            }
        }

        /// <summary>
        /// Stamps the time, the current state and an error code of 0 into the static record before
        /// queuing it, so each queued copy carries the values from its own tick.
        /// </summary>
        private static void PTHTimerCallback(Object o)
        {
            PTHQStruct.timeStamp = DateTime.Now;
            PTHQStruct.state = CPFState;
            PTHQStruct.errorCode = 0;

            object localLock;
            System.Threading.Monitor.Enter(localLock = PTHTimerLock);
            try
            {
                sQueue.Enqueue(PTHQStruct);
            }
            finally
            {
                System.Threading.Monitor.Exit(localLock);
            }
        }

        /// <summary>
        /// Splits a message on '$' and rebuilds each field i, from 1 to the token count, as '$'
        /// plus the field text plus CR, then hands it to processConsoleSubCommand. One record can
        /// therefore carry several commands.
        /// </summary>
        private static void processConsoleCommand(byte[] consoleCommandMessage)
        {
            StringBuilder tempSB = new StringBuilder(128);
            byte[] tempArray = new byte[128];
            byte token = (byte)'$';

            int maxTokens = Utils.numtok(consoleCommandMessage, token);
            for (int i = 1; i <= maxTokens; i++)
            {
                // The array is cleared for every field, because the text is decoded only up to its
                // first zero byte.
                Array.Clear(tempArray, 0, tempArray.Length);
                Utils.getField(consoleCommandMessage, token, i, ref tempArray);
                tempSB.Clear();
                tempSB.Append('$');
                tempSB.Append(Encoding.UTF8.GetChars(tempArray, 0, Array.IndexOf(tempArray, (byte)0)));
                tempSB.Append('\r');
                Debug.Print("Field " + i.ToString() + " = " + tempSB.ToString());
                // Copying the rebuilt text back puts the CR right after the field text, which
                // processConsoleSubCommand requires.
                Array.Copy(Encoding.UTF8.GetBytes(tempSB.ToString()), tempArray, tempSB.Length);
                processConsoleSubCommand(tempArray);
            }

        }

        /// <summary>
        /// Splits on a token byte. Field 0 is the text before the first token, and field n is the
        /// text between the nth token and the next, or up to the end. With "$A$B" and '$', field 1
        /// is "A" and field 2 is "B". The result is a zero-filled 64-byte array.
        /// </summary>
        private static byte[] getField(byte[] inArray, byte token, int desiredField)
        {
            byte[] outArray = new byte[64];
            int startIndex = 0;
            int endIndex = inArray.Length;
            int tokenCount = 0;
            bool gotField = false;

            for (int i = 0; i < inArray.Length; i++)
            {
                if (inArray[i] == token)
                {
                    // With no token at all, field 0 keeps endIndex at the array length and copies
                    // the whole input.
                    if (desiredField == 0)  // 0 is special case = whole string
                    {
                        endIndex = i;
                        gotField = true;
                        break;
                    }
                    tokenCount++;
                    if (tokenCount == desiredField)
                    {
                        startIndex = i + 1;
                        endIndex = Array.IndexOf(inArray, token, startIndex);
                        if (endIndex < 0)
                            endIndex = inArray.Length;
                        gotField = true;
                        break;
                    }
                }
            }
            Array.Clear(outArray, 0, outArray.Length);

            // A missing field leaves the output all zeros.
            if (gotField || desiredField == 0)
                Array.Copy(inArray, startIndex, outArray, 0, endIndex - startIndex);
            sbReturnArray.Clear();
            sbReturnArray.Append(Encoding.UTF8.GetChars(outArray));
            Debug.Print(sbReturnArray.ToString());
            return outArray;
        }


        /// <summary>
        /// Expects '$', a keyword, an optional ',' and number, and a CR. With a comma, the keyword
        /// is the text between '$' and the comma; without one, it is everything between '$' and the
        /// CR. Keywords are matched upper-cased, and every path ends by resetting sbConsoleCommand
        /// to NONE.
        /// </summary>
        private static void processConsoleSubCommand(byte[] consoleCommandMessage)
        {
            int commaIndex = -1;
            double commandValue = -1;
           
            // A message with no CR is only logged; none of its content is acted on.
            if (Array.IndexOf(consoleCommandMessage, (byte)0x0d) >= 0)
            {
                btConsole.BTSend = true;
                sbTemp.Clear();
                sbTemp.Append("Processing Console Command: ");
                sbTemp.Append(Encoding.UTF8.GetChars(consoleCommandMessage, 0, Array.IndexOf(consoleCommandMessage, (byte)0x0d)));
                EngrLogger.writeToColumns(sbTemp);
               

                commaIndex = Array.IndexOf(consoleCommandMessage, (byte)0x2c);     // ',' between command keyword and numeric argument
                if (commaIndex > 0)
                {
                    sbTemp.Clear();
                    sbTemp.Append(Encoding.UTF8.GetChars(consoleCommandMessage, commaIndex + 1, Array.IndexOf(consoleCommandMessage, (byte)0x0d) - commaIndex - 1));
                    try
                    {
                        // If parsing fails, commandValue stays -1. That fails every range check
                        // below, but SIMP and UPENGR still store it.
                        commandValue = Double.Parse(sbTemp.ToString());
                        sbTemp.Clear();
                        sbTemp.Append("Console arg value = ");
                        sbTemp.Append(commandValue.ToString());
                        Debug.Print(sbTemp.ToString());
                    }
                    catch
                    {
                        sbTemp.Clear();
                        sbTemp.Append("Error parsing console command argument: ");
                        sbTemp.Append(Encoding.UTF8.GetChars(consoleCommandMessage, 0, Array.IndexOf(consoleCommandMessage, (byte)0x0d)));
                        EngrLogger.writeToColumns(sbTemp);
                    }
                    sbTemp.Clear();
                    // The keyword goes without its '$', as in the commands without an argument.
                    sbTemp.Append(Encoding.UTF8.GetChars(consoleCommandMessage, 1, commaIndex - 1));
                    // Keywords are compared after ToUpper, so "$maxp,3" and "$MAXP,3" both match;
                    // the '%' forms are separate keywords.
                    switch (sbTemp.ToString().ToUpper())
                    {
                        case "SIMP":
                            simPressure = commandValue;
                            sbTemp.Clear();
                            sbTemp.Append("Sim P = ");
                            sbTemp.Append(simPressure.ToString());
                            Debug.Print(sbTemp.ToString());
                            break;
                        case "UPENGR":
                            SV.uploadEngrFile = true;
                            // The cast truncates, so "$UPENGR,2.7" selects file 2.
                            uploadEngrFileNum = (int)commandValue;
                            break;
                        case "%MAXP":
                        case "MAXP":
                            // Accepts 0 to 9998. InitializeProfile compares the incremented
                            // profileNum with it, so 0 sets recovery on the next profile start.
                            if ((int)commandValue >= 0 && (int)commandValue < 9999)
                            {
                                MaxProfiles = (int)commandValue;
                                sbTemp.Clear();
                                sbTemp.Append("MaxProfiles = ");
                                sbTemp.Append(MaxProfiles.ToString());
                                EngrLogger.writeToColumns(sbTemp);
                            }
                            break;
                        case "%T":
                        case "T":
                            // Accepts 0 to 1440 minutes, truncated. The descend timeout becomes
                            // the park time plus 90 minutes, so "T,60" gives 150 minutes, and only
                            // descendTable row 0 changes.
                            if ((int)commandValue >= 0 && (int)commandValue < 1441)
                            {
                                configFile.descendTimeout = new TimeSpan(0, (int)(commandValue) + 90, 0);   // Give us enough time to get to the desired bin and park
                                // The new descend timeout is loaded only the next time a state
                                // reloads the timer with descendTimeout.
                                Mission.descendTable[0].parkTime = new TimeSpan(0, (int)(commandValue), 0);
                                sbTemp.Clear();
                                sbTemp.Append("descend timeout = ");
                                sbTemp.Append(configFile.descendTimeout.ToString());
                                sbTemp.Append(", park timeout = ");
                                sbTemp.Append(Mission.descendTable[0].parkTime.ToString());
                                EngrLogger.writeToColumns(sbTemp);
                            }
                            break;
                        case "%D":
                        case "D":
                            // Accepts 0 to 500, truncated to a whole number, and changes only
                            // descendTable row 0.
                            if ((int)commandValue >= 0 && (int)commandValue < 501)
                            {
                                Mission.descendTable[0].depth = (int)commandValue;
                                sbTemp.Clear();
                                sbTemp.Append("descend depth = ");
                                sbTemp.Append(Mission.descendTable[0].depth.ToString());
                                EngrLogger.writeToColumns(sbTemp);
                            }
                            break;
                    }
                }
                else
                {
                    sbTemp.Clear();
                    // The keyword runs from after the '$' up to the CR.
                    sbTemp.Append(Encoding.UTF8.GetChars(consoleCommandMessage, 1, Array.IndexOf(consoleCommandMessage, (byte)0x0d) - 1));
                    switch (sbTemp.ToString().ToUpper())
                    {
                        // DIR, DOWNENGR, DOWNMIS and UPDATA are accepted but do nothing.
                        case "DIR":
                            break;
                        case "DOWNENGR":
                            break;
                        case "DOWNMIS":
                            break;
                        // The listing taken here is what UPENGR indexes, and it stays valid until
                        // SurfaceOps rotates the log.
                        case "GETDIR":
                            EngrLogger.getDirectory();
                            directoryValid = true;
                            break;
                        case "UPDATA":
                            break;
                        // GO is read by PreMissionDelay and, in recovery mode, by SurfaceOps at
                        // the end of its modem pass.
                        case "GO":
                            SV.surfaceOpsGo = true;
                            break;
                        case "RECOVERYTRUE":
                            SV.recoveryMode = true;
                            sbTemp.Clear();
                            sbTemp.Append("Recovery mode set true");
                            EngrLogger.writeToColumns(sbTemp);
                            break;
                        case "%RECOVERYTRUE":
                            SV.recoveryMode = true;
                            sbTemp.Clear();
                            sbTemp.Append("Recovery mode set true (command via iridium)");
                            EngrLogger.writeToColumns(sbTemp);
                            break;
                        case "RECOVERYFALSE":
                            SV.recoveryMode = false;
                            sbTemp.Clear();
                            sbTemp.Append("Recovery mode set false");
                            EngrLogger.writeToColumns(sbTemp);
                            break;
                        case "%RECOVERYFALSE":
                            SV.recoveryMode = false;
                            sbTemp.Clear();
                            sbTemp.Append("Recovery mode set to false (command via iridium)");
                            EngrLogger.writeToColumns(sbTemp);
                            break;
                        // Jumps to Exit without entry or timer handling; Exit stops the loop on
                        // its next pass.
                        case "EXIT":
                            CPFState = CPFStates.Exit;
                            break;
                        // The UPENGR0 to UPENGR9 keywords do the same as "UPENGR,n" for n from 0
                        // to 9.
                        case "UPENGR0":
                            SV.uploadEngrFile = true;
                            uploadEngrFileNum = 0;
                            break;
                        case "UPENGR1":
                            SV.uploadEngrFile = true;
                            uploadEngrFileNum = 1;
                            break;
                        case "UPENGR2":
                            SV.uploadEngrFile = true;
                            uploadEngrFileNum = 2;
                            break;
                        case "UPENGR3":
                            SV.uploadEngrFile = true;
                            uploadEngrFileNum = 3;
                            break;
                        case "UPENGR4":
                            SV.uploadEngrFile = true;
                            uploadEngrFileNum = 4;
                            break;
                        case "UPENGR5":
                            SV.uploadEngrFile = true;
                            uploadEngrFileNum = 5;
                            break;
                        case "UPENGR6":
                            SV.uploadEngrFile = true;
                            uploadEngrFileNum = 6;
                            break;
                        case "UPENGR7":
                            SV.uploadEngrFile = true;
                            uploadEngrFileNum = 7;
                            break;
                        case "UPENGR8":
                            SV.uploadEngrFile = true;
                            uploadEngrFileNum = 8;
                            break;
                        case "UPENGR9":
                            SV.uploadEngrFile = true;
                            uploadEngrFileNum = 9;
                            break;
                        // Switches to RunEngrTest without a timer change, so the running state
                        // timeout still applies and ends the test in Exit when it fires.
                        case "ENGTEST":
                            SV.stateEntry = true;
                            EngrLogger.writeToColumns(sbStateExit);
                            CPFState = CPFStates.RunEngrTest;
                            break;

                        // Unknown keywords without an argument get a console reply. Unknown
                        // keywords with an argument are ignored.
                        default:
                            sbTemp.Clear();
                            sbTemp.Append("Invalid command, try again");
                            btConsole.SendLine(sbTemp);
                            break;
                    }
                } // end else (comma index = -1 case)

            }
            else
            {
                // A message without a CR has only its text logged.
                sbTemp.Clear();
                sbTemp.Append("Received non-CR terminated Console Command: ");
                sbTemp.Append(Encoding.UTF8.GetChars(consoleCommandMessage, 0, Array.IndexOf(consoleCommandMessage, (byte)0x00) - 1));
                EngrLogger.writeToColumns(sbTemp); 
            }
            sbConsoleCommand.Clear();
            sbConsoleCommand.Append(consoleCommandNONE);
        }

        /// <summary>
        /// Writes one row per loop pass: PID state, motor flags, the park flag, the band label and
        /// the table index, plus pressure, bellows position, bus volts and amps, and the amps12V
        /// reading.
        /// </summary>
        private static void writeSystemStateMessage()
        {
            timeNow = DateTime.Now;
            sbTemp.Clear();
            if (SV.runPVPID)
                sbTemp.Append("PID On, ");
            else
                sbTemp.Append("PID Off, ");
            // Each motor flag is tested separately, so the row shows every flag that Elmo reports
            // as true.
            if (Elmo.extending)
                sbTemp.Append("Ext'g, ");
            if (Elmo.retracting)
                sbTemp.Append("Ret'g, ");
            if (Elmo.motorStopped)
                sbTemp.Append("Stopped, ");
            if (SV.parked)
                sbTemp.Append("Park, ");
            sbTemp.Append("Scend sub: ");
            sbTemp.Append(sbScendStateName);
            sbTemp.Append(", ");
            sbTemp.Append("depthNum = ");
            sbTemp.Append(pressureTableNum.ToString());

            
            EngrLogger.writeToColumns(EngrLogger.ColumnNums.dateTime, timeNow, EngrLogger.ColumnNums.state, CPFState,
                EngrLogger.ColumnNums.comment, sbTemp, EngrLogger.ColumnNums.pressure, pressure, EngrLogger.ColumnNums.bellowsPosition, bellowsPosition,
                EngrLogger.ColumnNums.batteryBusVolts, batteryBusVolts, EngrLogger.ColumnNums.batteryBusAmps, batteryBusAmps,
                EngrLogger.ColumnNums.Amps12V, amps12V);
        }

        /// <summary>
        /// Shared entry work: stop the motor, log "State Entry", turn off the PID, clear stateEntry
        /// and stateTimedout, and set the band label back to "None". Clearing stateTimedout here
        /// drops any tick that arrived before entry.
        /// </summary>
        private static void basicStateEntry()
        {
            Elmo.stopMotor();
            object[] pArg = new object[1];
            pArg[0] = sbStateEntry;
            EngrLogger.writeToColumns(pArg);
            SV.runPVPID = false;
            SV.stateEntry = false;
            SV.stateTimedout = false;
            sbScendStateName.Clear();
            sbScendStateName.Append(sbScendNameNone);
        }

        /// <summary>
        /// Picks a velocity set point for holding a park depth. Inside depthSP ± IB it returns 0
        /// and starts the park timer on first arrival; inside ± OB it returns ±0.010; farther out
        /// it returns ±pvSP. The sign is positive when pressure is at or above depthSP, matching
        /// Ascend's positive and Descend's negative set points. With depth 100, pvSP 0.1 and the
        /// default bands, 100.5 gives 0, 101.5 gives +0.010 and 97 gives -0.1.
        /// </summary>
        private static double checkDepthBand(double pressure, double depthSP, double pvSP)
        {
            // The pressure parameter shadows the field of the same name, so every check here uses
            // the value the caller passed in.
            double pvSetPoint = Double.NaN;
            double updown = Double.NaN;

            // set up control relative to the setpoint

            if ((pressure - depthSP) >= 0)
                updown = 1.0;
            else
                updown = -1.0;

            // Every branch turns the PID on, so the caller keeps control running while it holds a
            // depth.
            if ((pressure >= (depthSP - IB)) && (pressure <= (depthSP + IB)))
            {
                pvSetPoint = 0.0;
                SV.runPVPID = true;
                sbScendStateName.Clear();
                sbScendStateName.Append(sbScendNameInBand);
                // Only the first arrival starts the park period; later passes in the inner band
                // leave the running timer alone.
                if (!SV.parked)    // Start the park period on first arrival in band
                {
                    mtParkStartTime = Utility.GetMachineTime();
                    lastParkSampleTime = mtParkStartTime;
                    SV.parked = true;
                    sbTemp.Clear();
                    sbTemp.Append("Starting park period = ");
                    sbTemp.Append(parkTime.ToString());
                    object[] pArg = new object[1];
                    pArg[0] = sbTemp;
                    EngrLogger.writeToColumns(pArg);
                    InstrumentHandler.sampleInstruments(pressureTableNum);
                }
            }
            else if ((pressure >= (depthSP - OB)) && (pressure <= (depthSetPoint + OB)))   // Bounding box
            {
                // The small set point keeps the float drifting gently back toward the depth
                // instead of holding still at the band edge.
                pvSetPoint = updown * 0.010; // force underdamped PV wander
                SV.runPVPID = true;
                sbScendStateName.Clear();
                sbScendStateName.Append(sbScendNameOuterBand);
            }
            else    // In setpoint control mode outside the bounding box
            {
                // Outside the outer band the full table speed is used, toward the depth.
                pvSetPoint = updown * pvSP;
                SV.runPVPID = true;
                sbScendStateName.Clear();
                sbScendStateName.Append(sbScendNameOutsideBand);
            }

            return pvSetPoint;
        }
    }
}
