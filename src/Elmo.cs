/*
 * Drives a motor controller over a 19200-baud serial line and a digital output that works a valve,
 * to move the bellows out or in at a chosen velocity and to stop them. Commands go out as ASCII
 * text, each ended by a semicolon. A jog writes motor-on, a signed JV velocity and begin. A stop
 * writes motor-on, zero velocity, begin, stop and motor-off, then closes the valve. init must run
 * before any other call, since it opens the port. These methods keep the public flags valveOpen,
 * extending, retracting and motorStopped in step for other code to read, and exerciseBellows runs
 * a timed out-and-back test that logs bellows position through EngrLogger.
 */
namespace CPF
{
    using System;
    using System.Text;
    using System.Threading;
    using Microsoft.SPOT;
    using Microsoft.SPOT.Hardware;
    using System.IO.Ports;

    public static class Elmo
    {
       /// <summary>
       /// Writing false opens the valve and true closes it, as openValve and closeValve show, so
       /// starting the pin high leaves the valve closed.
       /// </summary>
       static OutputPort valve = new OutputPort((Cpu.Pin)64, true);

        static SerialPort ElmoPort = new SerialPort("COM3", 19200, Parity.None, 8, StopBits.One);

        static byte[] ElmoStop = System.Text.Encoding.UTF8.GetBytes("ST;");
        static byte[] ElmoMotorOn = System.Text.Encoding.UTF8.GetBytes("MO=1;");
        static byte[] ElmoMotorOff = System.Text.Encoding.UTF8.GetBytes("MO=0;");
        /// <summary>
        /// Sent without a terminator: sendJV follows it with the velocity digits and a separate
        /// semicolon.
        /// </summary>
        static byte[] ElmoJV = System.Text.Encoding.UTF8.GetBytes("JV="); //JV sets target velocity
        static byte[] ElmoJV0 = System.Text.Encoding.UTF8.GetBytes("JV=0;"); //JV sets target velocity
        static byte[] ElmoBegin = System.Text.Encoding.UTF8.GetBytes("BG;");
        static byte[] ElmoVelocityMode = System.Text.Encoding.UTF8.GetBytes("UM=2;");
        static byte[] semicolon = System.Text.Encoding.UTF8.GetBytes(";");

        public static bool valveOpen = false;
        public static bool extending = false;
        public static bool retracting = false;

        private static byte LF = 10;
        private static byte STX = LF;
        /// <summary>
        /// Overwritten by each DataReceived event; only its first portBytesToRead bytes come from
        /// the latest read.
        /// </summary>
        private static byte[] portReadBytes = new byte[128];
        private static int portBytesToRead = 0;
        private static object ElmoLock = new object();

        private static StringBuilder sbEventHandler = new StringBuilder(128);
        private static double[] CN0254Volts = new double[8];
        private static StringBuilder sbTemp = new StringBuilder(128);
        private static DateTime timeNow = new DateTime();

        /// <summary>
        /// Replaced by a new array on each sendJV call, so its 16-byte starting size does not limit
        /// the number of digits.
        /// </summary>
        private static byte[] TXBytes = new byte[16];
        private static int TXBytesLength = 0;

        public static bool motorStopped = false;
       

        /// <summary>
        /// Returns 0 on every path that completes, and an exception from Open reaches the caller.
        /// The closing stopMotor call leaves the motor off, the valve closed and motorStopped true
        /// before any jog is requested.
        /// </summary>
        public static int init()
        {

           
            ElmoPort.ReadTimeout = 1000;
            ElmoPort.Open();
            ElmoPort.DiscardInBuffer();  // Clear out whatever incoming bytes might already be waiting
            ElmoPort.DiscardOutBuffer();  // Clear out whatever outgoing bytes might already be waiting
            
            ElmoPort.DataReceived += new SerialDataReceivedEventHandler(portDataReceivedHandler);
            ElmoPort.ErrorReceived += new SerialErrorReceivedEventHandler(ElmoPort_ErrorReceived);
     
            stopMotor();
            
            return 0;
        }

        /// <summary>
        /// Sends nothing and returns false while the upper-limit flag in Program.SV is set.
        /// Otherwise the sign is forced positive, so extendBellows(-300) sends JV=300.
        /// </summary>
        public static bool extendBellows(int jogVelocityCPS)
        {
            if (!Program.SV.bellowsAtUpperLimit)
            {
                if (!valveOpen)
                {
                    openValve();
                    Thread.Sleep(500);  //Make sure valve is open before sending JV command

                }
                sendJV(Math.Abs(jogVelocityCPS));
                extending = true;
                retracting = false;
                return true;
            }
            else
                return false;

        }

        /// <summary>
        /// Mirrors extendBellows but checks the lower-limit flag and forces the sign negative, so
        /// retractBellows(300) and retractBellows(-300) both send JV=-300.
        /// </summary>
        public static bool retractBellows(int jogVelocityCPS)
        {
            if (!Program.SV.bellowsAtLowerLimit)
            {
                if (!valveOpen)
                {
                    openValve();
                    Thread.Sleep(500);  //Make sure valve is open before sending JV command
                }


                sendJV(-1 * Math.Abs(jogVelocityCPS));
                retracting = true;
                extending = false;
                return true;
            }
            else
                return false;

        }

        public static void openValve()
        {
            valve.Write(false);
            valveOpen = true;
        }

        public static void closeValve()
        {
            valve.Write(true);
            valveOpen = false;
        }

         /// <summary>
         /// Writes one command stream: for 5000 the port receives MO=1;JV=5000;BG; in that order.
         /// Clears motorStopped so callers see the motor as moving.
         /// </summary>
         private static bool sendJV(int jogVelocityCPS)
         {

            ElmoPort.DiscardOutBuffer();  // Clear out whatever outgoing bytes might already be waiting


            ElmoPort.Write(ElmoMotorOn, 0, ElmoMotorOn.Length);
            ElmoPort.Write(ElmoJV, 0, ElmoJV.Length);

            Array.Clear(TXBytes, 0, TXBytes.Length);

            TXBytes = System.Text.Encoding.UTF8.GetBytes(jogVelocityCPS.ToString());
            // The decimal text of an int holds no zero byte, so IndexOf returns -1 and the full
            // array length is used.
            TXBytesLength = Array.IndexOf(TXBytes, (byte)0);
            if (TXBytesLength < 0)
                TXBytesLength = TXBytes.Length;

            ElmoPort.Write(TXBytes, 0, TXBytesLength);

            ElmoPort.Write(semicolon, 0, semicolon.Length);
            ElmoPort.Write(ElmoBegin, 0, ElmoBegin.Length);

            motorStopped = false;

            return true;
         }


        /// <summary>
        /// The drive is given zero velocity and begun, then stopped and switched off, and only
        /// after that is the valve closed. Both direction flags are cleared so neither stays true
        /// after a stop.
        /// </summary>
        public static int stopMotor()
        {

            ElmoPort.DiscardOutBuffer();  // Clear out whatever outgoing bytes might already be waiting

            ElmoPort.Write(ElmoMotorOn, 0, ElmoMotorOn.Length);
            ElmoPort.Write(ElmoJV0, 0, ElmoJV0.Length);
            ElmoPort.Write(ElmoBegin, 0, ElmoBegin.Length);

            ElmoPort.Write(ElmoStop, 0, ElmoStop.Length);

            ElmoPort.Write(ElmoMotorOff, 0, ElmoMotorOff.Length);

            closeValve();

            motorStopped = true;
            extending = false;
            retracting = false;

            return 0;
        }


        /// <summary>
        /// Runs on the port's event thread, not the caller's. Each event copies the waiting bytes
        /// into portReadBytes, replacing what the previous event read. A failed read is only
        /// printed.
        /// </summary>
        private static void portDataReceivedHandler(object sender, SerialDataReceivedEventArgs e)
        {
            portBytesToRead = ElmoPort.BytesToRead;
            // Reads are capped at the 128-byte buffer; the rest wait for the next event.
            if (portBytesToRead > portReadBytes.Length)
                portBytesToRead = portReadBytes.Length;

            try
            {
                ElmoPort.Read(portReadBytes, 0, portBytesToRead);
            }
            catch
            {
                Debug.Print("Elmo Port Read Exception");
            }

       }

        private static void ElmoPort_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            Debug.Print("Elmo Port Error Received");
        }

        /// <summary>
        /// Blocks for at least 20 seconds: ten one-second samples while extending at 5000, a stop,
        /// then ten while retracting. A move refused at a limit flag returns false unchecked, and
        /// the sampling loop still runs and logs.
        /// </summary>
        public static void exerciseBellows()
        {
           
            double bellowsPos = double.NaN;
            
            sbTemp.Clear();
            sbTemp.Append("Extending Bellows");
            extendBellows(5000);

            for (int i = 0; i < 10; i++)
            {

                CN0254Volts = CN0254.scanAll();
                timeNow = DateTime.Now;                
                // Linear scale of channel 0 volts: 0.1 V gives 0.0 and 1.0 V gives 20.53125.
                bellowsPos = (CN0254Volts[0] * 22.8125) + -2.28125;

                // Program.CPFState is passed for the state column, but writeToColumns prints the
                // current state name itself; sbTemp supplies the comment text.
                EngrLogger.writeToColumns(
                                                  EngrLogger.ColumnNums.dateTime, timeNow,
                                                  EngrLogger.ColumnNums.state, Program.CPFState,
                                                  EngrLogger.ColumnNums.comment, sbTemp,
                                                  EngrLogger.ColumnNums.bellowsPosition, bellowsPos
                                                   );
                Thread.Sleep(1000);
            }


            // Stopping between the moves closes the valve, so retractBellows reopens it and waits
            // 500 ms before jogging.
            stopMotor();
            sbTemp.Clear();
            sbTemp.Append("Retracting Bellows");
            retractBellows(5000);

            for (int i = 0; i < 10; i++)
            {

                CN0254Volts = CN0254.scanAll();
                timeNow = DateTime.Now;
                bellowsPos = (CN0254Volts[0] * 22.8125) + -2.28125;

                EngrLogger.writeToColumns(
                                                  EngrLogger.ColumnNums.dateTime, timeNow,
                                                  EngrLogger.ColumnNums.state, Program.CPFState,
                                                  EngrLogger.ColumnNums.comment, sbTemp,
                                                  EngrLogger.ColumnNums.bellowsPosition, bellowsPos
                                                   );
                Thread.Sleep(1000);
            }

            stopMotor();
            

        }

        }

       
    }
