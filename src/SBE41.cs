/*****************************************************

Class to implement SBE41

******************************************************/
using System;
using System.IO.Ports;
using System.Text;
using System.Threading;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using static CPF.StructQueue;
using MissionClass;

namespace CPF
{
  /// <summary>
  /// Talks to a serial instrument on COM4 at 9600 baud, 8N1, and drives two output pins that switch
  /// it between command mode and its other mode. Commands go out as byte or text writes ending in a
  /// carriage return. Replies arrive on the serial event thread, which splits them into
  /// LF-terminated lines and enqueues each line to Program.sQueue under SBE41Lock. Main-loop code
  /// then hands those lines to parse, parsePOnly or checkResponse. Pressure values can be passed to
  /// LPFPressure, which keeps filter state across calls. Init must run first, because it prepares
  /// the command bytes and record buffers and opens the port.
  /// </summary>
  public static class SBE41
  {
    /// <summary>
    /// The only port. Every send method writes to it and the receive handler reads from it. Init
    /// attaches the handler before opening it.
    /// </summary>
    private static SerialPort SBE41Port = new SerialPort("COM4",
    9600, Parity.None, 8, StopBits.One);
    /// <summary>
    /// Created by startSBE41CommandModeTimer. restartTimer reuses an existing timer through Change
    /// rather than making a new one.
    /// </summary>
    private static Timer SBE41Timer = null;
    /// <summary>
    /// Only a request. The callback reads it and disables the timer itself, then sets
    /// SBE41TimerStopped, which starts true because no timer exists yet.
    /// </summary>
    public static bool stopSBE41Timer = false;
    public static bool SBE41TimerStopped = true;

    /// <summary>
    /// Assigned only while the port is closed and disposed before the port is reopened.
    /// </summary>
    private static OutputPort serialTX;

    /// <summary>
    /// DR starts low and Mode starts high. setCommandMode and exitCommandMode flip both pins in
    /// opposite orders.
    /// </summary>
    private static OutputPort DR = new OutputPort((Cpu.Pin)32, false);
    private static OutputPort Mode = new OutputPort((Cpu.Pin)37, true);

    private static byte[] pressureBytes = new byte[16];
    private static byte[] header = Encoding.UTF8.GetBytes("CTD ");
    private static byte[] message = new byte[256];
    private static byte space = 0x20;
    private static byte CR = 0x0D;
    private static byte LF = 0x0A;
    private static byte comma = 0x2c;
    private static byte STX = LF;
    private static byte token = space;
    private static int pressureBytesIndex = 0;
    /// <summary>
    /// Step counter shared by both timer callbacks. It resets to 0 at the end of each sequence.
    /// </summary>
    private static int timerState = 0;

    private static int parserI = 0;
    private static int inArrayLength = 0;

    /// <summary>
    /// Guards every Enqueue this class makes into Program.sQueue, whether from the serial thread or
    /// from the main-thread parsers.
    /// </summary>
    private static object SBE41Lock = new object();

    /// <summary>
    /// Scratch text for log lines and parse substrings. The serial handler never touches it, and
    /// each user starts with Clear.
    /// </summary>
    private static StringBuilder sbTemp = new StringBuilder(256);
    /// <summary>
    /// Reused for every parse error and retry-failure record. Each use clears byteArray before
    /// copying new text in.
    /// </summary>
    private static StructQueue.qStruct qS = new StructQueue.qStruct();
    // The serial handler's own record; qS is filled by the parsers on the main thread.
    private static StructQueue.qStruct qSRx = new StructQueue.qStruct();

    /***
    Don't want the ASCII representation of '\r' left on the end.  Want the real 0x0D at the end 
    ***/
    private static readonly StringBuilder startProfileCommand = 
      new StringBuilder("startprofile5"+'\r');
    /// <summary>
    /// Stays all zero until Init copies the encoded command in, so startProfile sends zeros if Init
    /// has not run.
    /// </summary>
    private static byte[] startProfileCommandBytes = 
      new byte[startProfileCommand.Length];

    /// <summary>
    /// Each byte command ends in 0x0D. These arrays are written whole by the matching send method.
    /// </summary>
    private static byte[] fpCommand = new byte[] { 0x66, 0x70, 0x0d };

    private static byte[] dsCommand = new byte[] { 0x64, 0x73, 0x0d };

    private static byte[] dcCommand = new byte[] { 0x64, 0x63, 0x0d };

    private static byte[] qsCommand = new byte[] { 0x71, 0x73, 0x0d };

    private static byte[] qsrCommand = new byte[] { 0x71, 0x73, 0x72, 0x0d };

    /// <summary>
    /// Only a prefix here. Init appends the value and a carriage return in place.
    /// </summary>
    private static StringBuilder pcutoff = new StringBuilder("pcutoff=");

    /// <summary>
    /// Text commands are sent by encoding to UTF8 and writing builder.Length bytes. That works
    /// because every character is ASCII, so the byte count equals the character count.
    /// </summary>
    private static StringBuilder outputptsYes = new StringBuilder("outputpts=y"+'\r');

    private static StringBuilder tsWait = new StringBuilder("tswait=2"+'\r');

    private static StringBuilder outputptsNo = new StringBuilder("outputpts=n"+'\r');

    private static StringBuilder stopProfileCommand = new StringBuilder("stopprofile"+'\r');

    private static byte[] ddCommand = new byte[] { 0x64, 0x64, 0x0d };

    private static byte[] ptsCommand = new byte[] { 0x70, 0x74, 0x73, 0x0d };

    /// <summary>
    /// Written by sendCRLF in this order: 0x0A first, then 0x0D.
    /// </summary>
    private static byte[] crlfCommand = new byte[] { 0x0A, 0x0D };
    
    private static StringBuilder qsr = new StringBuilder("qsr"+'\r');

    /// <summary>
    /// Set by callers. At the end of a timer cycle it is moved into onePTSSample, which makes the
    /// next tick send a pts request instead of starting a new cycle.
    /// </summary>
    public static bool sbe41SamplePTS = false;
    private static bool onePTSSample = false;

    private static byte ETX = LF;
    /// <summary>
    /// Per-event read buffer. When more than 2048 bytes are pending, only 2048 are read and the
    /// rest stays in the port.
    /// </summary>
    private static byte[] bytesRead = new byte[2048];

    /// <summary>
    /// Holds a line that may span several receive events. messageIndex is the next free slot and
    /// messageNum counts completed lines.
    /// </summary>
    private static byte[] messageBytes = new byte[2048];
    private static int messageIndex = 0;
    private static int messageNum;
    private static int bytesToRead;

    private static StringBuilder sbInArray = new StringBuilder(64);
    private static StringBuilder inSB = new StringBuilder(4096);

    /// <summary>
    /// Text stored in qS whenever a parse throws.
    /// </summary>
    private static StringBuilder sbParsePOnlyErrorMsg =
      new StringBuilder("Error in SBE41 message parse");

    //low pass filter parameters
    //velocity and acceleration are created by finite delta time approximation followed
    //by low pass filtering with frequency <0.7 to minimize noise.
    private static bool initializeFilter = true;  //initialize filter on next pass of program
    private static double dt;  //interval between time points, set in Init
    /// <summary>
    /// Seven taps convolved with the newest-first delay lines. The values are antisymmetric around
    /// a zero centre, so they sum to zero and a constant pressure gives zero velocity. For a steady
    /// rise of 3 per sample the sum of i·coef[i] is about -1.334, giving accum ≈ 4.0 and LPFVel ≈
    /// -1.33 when dt = 3.
    /// </summary>
    private static double[] filterCoef = new double[] { 
      9.017104331857374e-02,
    1.513300042257771e-01,
    9.382385493881212e-02,
                        0,
    -9.382385493881212e-02,
    -1.513300042257771e-01,
    -9.017104331857374e-02};
    private static int numCoef = filterCoef.Length;
    private static double accum = 0;  //accumulator for the pressure filter product
    private static int filterI = 0;  //filter index
    private static double x1 = 0;  //working x and y variables to update results register
    private static double x2 = 0;
    private static double y1 = 0;
    private static double y2 = 0;
    /// <summary>
    /// sx1 and sx2 are running sums of the last numCoef samples and their squares. y1 and y2 hold
    /// the values due to leave the window on the next call.
    /// </summary>
    private static double sx1 = 0;  //sum of x and x^2
    private static double sx2 = 0;
    private static double pressureAverage = 0;
    private static double pressureVariance = 0;
    private static double[] velFilterDelayLine = new double[numCoef];  //delay line to hold required data for pres filter
    private static double[] accFilterDelayLine = new double[numCoef];  //delay line to hold required data for Vel filter
    private static double[] x1DelayLine = new double[numCoef];  //delay line to hold previous x
    private static double[] x2DelayLine = new double[numCoef];  //delay line to hold previous x squared
    /// <summary>
    /// Returned by value, so callers get a copy. LPFPressure carries the raw input sample, not a
    /// filtered one.
    /// </summary>
    public struct LPFResults
    {
      public double LPFPressure;
      public double LPFVel;
      public double LPFAcc;
      public double diffVel;
      public double pressureAverage;
      public double pressureVariance;
    }
    private static LPFResults SBE41LPFResults = new LPFResults();  //structure for low pass filter results

    /// <summary>
    /// Handshake flags. waitForResponse sets waitingForResponse when it sends, checkResponse sets
    /// gotResponse, and the next waitForResponse poll reads gotResponse.
    /// </summary>
    public static bool waitingForResponse = false;
    private static bool gotResponse = false;

    /// <summary>
    /// Selects which command waitForResponse sends and which reply text it expects. none matches no
    /// case, so it sends nothing.
    /// </summary>
    public enum commands
    {
      none,
      crlf,
      ds,
      dc,
      startProfile,
      stopProfile,
      dd
    }

    /// <summary>
    /// Reply texts are compared byte for byte, at any offset, inside a received line by
    /// checkResponse.
    /// </summary>
    private static readonly StringBuilder dsResponse =
      new StringBuilder("real-time output is P");

    private static readonly StringBuilder dcResponse =
      new StringBuilder("POFFSET");

    private static readonly StringBuilder crlfResponse =
      new StringBuilder("S>");

    private static readonly StringBuilder startProfileResponse =
      new StringBuilder("profile started");

    private static readonly StringBuilder stopProfileResponse =
      new StringBuilder("profile stopped");

    private static readonly StringBuilder ddResponse =
      new StringBuilder("upload complete");

    /// <summary>
    /// Holds the encoded reply text. Only its first expectedResponseLength bytes are compared.
    /// </summary>
    private static byte[] expectedResponse = new byte[64];
    private static int expectedResponseLength = 0;
    private static int numRetries = 0;
    /// <summary>
    /// Counted against sends: numRetries must exceed 3 before waitForResponse gives up, so a
    /// command is sent up to four times. Each attempt waits up to wfrTimeout, which is 40 s.
    /// </summary>
    private static readonly int maxNumRetries = 3;
    private static TimeSpan wfrStartTime = new TimeSpan();
    private static readonly TimeSpan wfrTimeout = new TimeSpan(0, 0, 40);  //40 seconds

    private static readonly string wfrFail =
      "SBE41 waitingForResponse expended all retries";

    public static void Init()
    {
      //clear the array so we can't find an existing string
      Array.Clear(messageBytes, 0, messageBytes.Length);
      // Zeroing the buffers means no earlier bytes can be mistaken for part of a line.
      Array.Clear(bytesRead, 0, bytesRead.Length);
      Array.Clear(startProfileCommandBytes, 0, startProfileCommandBytes.Length);
      //copy the command string "startprofile5" and an endline '\r' to the byte array
      Array.Copy(Encoding.UTF8.GetBytes(startProfileCommand.ToString()),
        startProfileCommandBytes, startProfileCommand.Length);
      // These must exist before the port opens, since the receive handler clears and copies into
      // qSRx.byteArray on the first LF.
      qS.byteArray = new byte[512];
      qSRx.byteArray = new byte[512];

      // The pins are put in command mode before the port is opened and the setup commands are
      // written.
      setCommandMode();

      // Attached before Open, so the first bytes after opening also raise the event.
      SBE41Port.DataReceived +=
				new SerialDataReceivedEventHandler(portDataReceivedHandler);

      // Matches the command-mode timer cycle: 1000 + 500 + 1500 ms = 3 s per pressure request.
      dt = 3.0;

      SBE41Port.ReadTimeout = 5000;
      SBE41Port.WriteTimeout = 20;
      SBE41Port.Open();
      // Drops anything buffered before the setup sequence, so the first lines seen are replies to
      // it.
      SBE41Port.DiscardInBuffer();
      SBE41Port.DiscardOutBuffer();

      sbTemp.Clear();
      sbTemp.Append("Sending CR/LF");
      EngrLogger.writeToColumns(sbTemp);
      // The CR/LF is followed by 6 s of waiting before stopprofile is written.
      sendCRLF();
      Thread.Sleep(1000);
      Thread.Sleep(5000); 

      sbTemp.Clear();
      sbTemp.Append("Sending stopProfile");
      EngrLogger.writeToColumns(sbTemp);
      stopProfile();

      //this cuttoff is only used by the SBE41 when tstart or tsoutraw
      //sample commands are recvd by it. Control pressure switch scripts
      //depend on this behavior. Setting pcutoff to 2db avoids
      //interference by the CTD tstart and tsoutraw.
      pcutoff.Append(2.ToString());
      // The builder is extended in place, so it only holds a complete command after this line.
      pcutoff.Append("\r");

      sbTemp.Clear();
      sbTemp.Append("Sending pcutoff");
      EngrLogger.writeToColumns(sbTemp);
      // Each setting is written without waiting for a reply. The 1 s sleeps space them out.
      sendPressureCutoffCommand();

      Thread.Sleep(1000);

      sbTemp.Clear();
      sbTemp.Append("Sending outputPTSyes");
      EngrLogger.writeToColumns(sbTemp);
      sendOutputPTSYesCommand();

      Thread.Sleep(1000);

      sbTemp.Clear();
      sbTemp.Append("Sending tsWait");
      EngrLogger.writeToColumns(sbTemp);
      setTSWait();

      Thread.Sleep(1000);
    }

		/// <summary>
		/// The first tick comes after 500 ms. From then on the callback replaces the period at
		/// every step, so the 3000 passed here matters only until that first tick.
		/// </summary>
		public static void startSBE41CommandModeTimer()
		{
			SBE41Timer = new Timer(new TimerCallback(
       SBE41CommandModeTimerCallback), null, 500, 3000); //(state = null, time to start = 500, period = 3000)
			SBE41TimerStopped = false;
		}

    /// <summary>
    /// The timer keeps running until the callback reaches the end of a cycle, or a PTS sample, and
    /// disables itself. Poll SBE41TimerStopped to know when it has stopped.
    /// </summary>
    public static void stopTimer() //Stop it at Idle level
    {
      stopSBE41Timer = true;
    }

    /// <summary>
    /// Clears any pending stop request. If no timer exists yet, dueTime and period are ignored and
    /// the fixed 500/3000 start is used.
    /// </summary>
    public static void restartTimer(int dueTime, int period)
    {
      stopSBE41Timer = false;
      if (SBE41Timer != null)
      {
        SBE41Timer.Change(dueTime, period);
        SBE41TimerStopped = false;
      }
      else
      {
        startSBE41CommandModeTimer();
      }
    }

		private static void sendFastPressure()
		{
			SBE41Port.Write(fpCommand, 0, fpCommand.Length);
		}

		public static void sendDS()
		{
			SBE41Port.Write(dsCommand, 0, dsCommand.Length);
		}

		public static void sendDC()
		{
			SBE41Port.Write(dcCommand, 0, dcCommand.Length);
		}

		public static void sendQS()
		{
			SBE41Port.Write(qsCommand, 0, qsCommand.Length);
		}

		public static void sendQSR()
		{
			SBE41Port.Write(qsrCommand, 0, qsrCommand.Length);
		}

    private static void sendPressureCutoffCommand()
		{
			// pcutoff.Length counts characters. It matches the byte count here because the command
			// is plain ASCII.
			SBE41Port.Write(Encoding.UTF8.GetBytes(pcutoff.ToString()), 0, pcutoff.Length);
		}

		private static void sendOutputPTSYesCommand()
		{
			SBE41Port.Write(Encoding.UTF8.GetBytes(outputptsYes.ToString()), 0, outputptsYes.Length);
		}

    private static void setTSWait()
    {
      SBE41Port.Write(Encoding.UTF8.GetBytes(tsWait.ToString()), 0, tsWait.Length);
    }

		private static void sendOutputPTSNoCommand()
		{
			SBE41Port.Write(Encoding.UTF8.GetBytes(outputptsNo.ToString()), 0, outputptsNo.Length);
		}

		public static void startProfile()
		{
      // Sends the bytes Init prepared from startProfileCommand, including the trailing 0x0D.
      SBE41Port.Write(startProfileCommandBytes, 0, startProfileCommandBytes.Length);
		}

		public static void stopProfile()
		{
			SBE41Port.Write(Encoding.UTF8.GetBytes(stopProfileCommand.ToString()), 0, stopProfileCommand.Length);
		}

		public static void dumpData()
		{
			SBE41Port.Write(ddCommand, 0, ddCommand.Length);
		}

		public static void sendPTS()
		{
			SBE41Port.Write(ptsCommand, 0, ptsCommand.Length);
		}

		public static void sendCRLF()
		{
			SBE41Port.Write(crlfCommand, 0, crlfCommand.Length);
		}

    private static void sendSleepCommand()
    {
      SBE41Port.Write(Encoding.UTF8.GetBytes(qsr.ToString()), 0, qsr.Length);
    }

    /// <summary>
    /// Blocks for about 2 s. The sleep command goes out and gets a second to be sent before the
    /// pins change.
    /// </summary>
    public static void exitCommandMode()
    {
      sendSleepCommand();
      Thread.Sleep(1000);
      DR.Write(false);
      Mode.Write(true);
      Thread.Sleep(1000);
    }

    /// <summary>
    /// Mode goes low first, then DR goes high after a 1 ms pause. exitCommandMode lowers DR before
    /// raising Mode.
    /// </summary>
    public static void setCommandMode()
    {
      Mode.Write(false);
      Thread.Sleep(1);
      DR.Write(true);
    }

		/// <summary>
		/// Runs a three-step cycle: request pressure, wait 1 s, send CR/LF, wait 0.5 s, then a 1.5
		/// s rest where stop and sample requests are handled. A pending sample replaces the next
		/// cycle start with a pts request followed by a 10 s wait.
		/// </summary>
		private static void SBE41CommandModeTimerCallback(object state)
		{
      if (onePTSSample)
      {
        sendPTS();
        onePTSSample = false;
				// Stop is honoured here and at the end of the normal cycle, and nowhere else.
				if (stopSBE41Timer)
				{
					SBE41Timer.Change(-1, -1);  //turn it off
					SBE41TimerStopped = true;
				}
        else
        {
          // timerState is already 0, so after this 10 s wait the normal cycle restarts with a
          // pressure request.
          SBE41Timer.Change(10000, 10000);
          SBE41TimerStopped = false;
        }
      }
      else
      {
        switch (timerState)
        {
          case 0:
            sendFastPressure();
            timerState = 1;
            // Change(period, period) fires once the step's time is up. Each state replaces the
            // period before the next tick arrives.
            SBE41Timer.Change(1000, 1000);
            break;
          case 1:
            sendCRLF();
            timerState = 2;
            SBE41Timer.Change(500, 500);
            break;
          case 2:
            timerState = 0;
            // The sample request is taken here, so it waits for the current cycle to finish.
            if (sbe41SamplePTS)
            {
              onePTSSample = true;
              sbe41SamplePTS = false;
            }
            // Disabling with Change(-1, -1) keeps the timer object, so restartTimer can resume it.
            if (stopSBE41Timer)
            {
              SBE41Timer.Change(-1, -1);  //turn it off
              SBE41TimerStopped = true;
            }
            else
            {
							SBE41Timer.Change(1500, 1500);
							SBE41TimerStopped = false;
            }
            break;
        }  //end switch
      }
		}  //end CommandModeTimerCallback

		/// <summary>
		/// Closes the port, takes pin 7 as an output driven low, raises Mode, pulses DR high then
		/// low, lowers Mode, and finally releases pin 7 and reopens the port. In the one-sample
		/// branch the step after DR falls uses a 500 period instead of 50, and the final step uses
		/// 10000 instead of 2600.
		/// </summary>
		private static void SBE41TimerCallback(object state)
		{
      if (onePTSSample)
      {
        switch (timerState)
        {
          case 0:
            SBE41Port.Close();
            // Pin 7 is taken only after Close and released in step 4 before Open.
            serialTX = new OutputPort((Cpu.Pin)7, false);
            Mode.Write(true);
            timerState = 1;
            SBE41Timer.Change(0, 100);
            break;
          case 1:
            timerState = 2;
            DR.Write(true);
            SBE41Timer.Change(0, 50);
            break;
          case 2:
            DR.Write(false);
            timerState = 3;
            SBE41Timer.Change(0, 500);
            break;
          case 3:
            Mode.Write(false);
            timerState = 4;
            SBE41Timer.Change(0, 200);
            break;
          case 4:
            serialTX.Dispose();
            SBE41Port.Open();
            timerState = 0;
            onePTSSample = false;
            SBE41Timer.Change(0, 10000);
            break;
        }  //end switch
      }
      else
      {
        switch (timerState)
        {
          case 0:
            SBE41Port.Close();
            serialTX = new OutputPort((Cpu.Pin)7, false);
            Mode.Write(true);
            timerState = 1;
            SBE41Timer.Change(0, 100);
            break;
          case 1:
            DR.Write(true);
            timerState = 2;
            SBE41Timer.Change(0, 50);
            break;
          case 2:
            DR.Write(false);
            timerState = 3;
            SBE41Timer.Change(0, 50);
            break;
          case 3:
            Mode.Write(false);
            timerState = 4;
            SBE41Timer.Change(0, 200);
            break;
          case 4:
            serialTX.Dispose();
            SBE41Port.Open();
            timerState = 0;
            // As in the command-mode timer, a sample request is taken only at the end of a
            // sequence.
            if (sbe41SamplePTS)
            {
              onePTSSample = true;
              sbe41SamplePTS = false;
            }
            SBE41Timer.Change(0, 2600);
            break;
        }  //end switch
      }
		}  //end timerCallback

		/// <summary>
		/// Runs on the serial event thread. Bytes are gathered into messageBytes until LF, then
		/// each whole line is copied into qSRx and queued under SBE41Lock for the main loop to parse.
		/// </summary>
		private static void portDataReceivedHandler(object sender, SerialDataReceivedEventArgs e)
		{
			// The count is read once per event. Bytes that arrive after this are handled by a
			// later event.
			bytesToRead = SBE41Port.BytesToRead;
			if (bytesToRead > bytesRead.Length)
			{
				bytesToRead = bytesRead.Length;
			}
			try
			{
				SBE41Port.Read(bytesRead, 0, bytesToRead);
			}
			catch
			{
				Debug.Print("SBE41 Read Exception");
			}

			// Scans the bytes one at a time. A line may end partway through this batch, and the
			// bytes after it start the next line.
			for (int i = 0; i < bytesToRead; i++)
			{
				if (messageIndex >= messageBytes.Length)
				{
					//no LF within the buffer length, drop the partial message
					messageIndex = 0;
					Array.Clear(messageBytes, 0, messageBytes.Length);
				}
				messageBytes[messageIndex] = bytesRead[i];
				//LF ends a message from the SBE41
				if (messageBytes[messageIndex] == LF)
				{
					// The timestamp and state record when the LF arrived, not when the line
					// started.
					qSRx.timeStamp = DateTime.Now;
          qSRx.state = Program.CPFState;
					// Clearing first leaves the bytes after the line as zeros. The parsers use the
					// first zero byte as the end of the line.
					Array.Clear(qSRx.byteArray, 0, qSRx.byteArray.Length);
					// Includes the LF. At most 511 bytes are copied, so the last byte of the
					// 512-byte record always stays 0. A 600-byte line, for example, is cut to 511.
					int copyLength = messageIndex + 1;
					if (copyLength > qSRx.byteArray.Length - 1)
					{
						copyLength = qSRx.byteArray.Length - 1;
					}
					Array.Copy(messageBytes, qSRx.byteArray, copyLength);
					qSRx.qRecordType = StructQueue.QRecordType.SBE41;
					lock (SBE41Lock)
					{
						// The same qSRx instance is filled and enqueued each time. Whether the queue
						// holds a copy depends on StructQueue, which this class does not control.
						Program.sQueue.Enqueue(qSRx);
					}
					// Resetting the index and clearing the buffer starts the next line at slot 0
					// with no leftover bytes.
					messageNum++;
					messageIndex = 0;
					Array.Clear(messageBytes, 0, messageBytes.Length);
				}
				else
				{
					messageIndex++;
				}
			}
		}

    public static double parse(byte[] inBytes)
    {
      // Every value starts as NaN. Pressure stays NaN unless one of the two formats parses
      // cleanly.
      double pressure = double.NaN;
      double temp = double.NaN;
      double sal = double.NaN;
      int indexOfCR = -1;
      int indexOfLF = -1;
      int indexOfNull = -1;

      int delimIndex = 0;
      int deciIndex = 0;

      // Records are zero padded, so the first zero byte gives the line length.
      indexOfNull = Array.IndexOf(inBytes, (byte)0);

      // Fast-pressure shape: a leading space and a length of 8 to 10 bytes. For example, "
      // 1234.56" followed by CR and LF has CR at 8, LF at 9 and the first zero at 10.
      if (inBytes[0] == 0x20 && indexOfNull <= 10 && indexOfNull >= 8)
      {
        inSB.Clear();
        inSB.Append(Encoding.UTF8.GetChars(inBytes));
        try
        {
          indexOfCR = Array.IndexOf(inBytes, (byte)0x0d);
          indexOfLF = Array.IndexOf(inBytes, (byte)0x0a);
          if (indexOfCR >= 8 && indexOfLF >= 9)
          {
            // CR and LF become NUL characters, so the parsed text holds only the number and
            // padding.
            inSB.Replace('\r', '\x0');
            inSB.Replace('\n', '\x0');
            pressure = double.Parse(inSB.ToString());
          }
          else pressure = double.NaN;
        }
        catch  //Exception out of bound or array or parse
        {
          ErrorHandler.incrParsePOnlyErrors();
          qS.timeStamp = DateTime.Now;
          qS.state = Program.CPFState;
          Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
          Array.Copy(Encoding.UTF8.GetBytes(sbParsePOnlyErrorMsg.ToString()), qS.byteArray,
            sbParsePOnlyErrorMsg.Length);
          qS.qRecordType = StructQueue.QRecordType.SBE41;
          lock (SBE41Lock)
          {
            Program.sQueue.Enqueue(qS);
          }
          pressure = double.NaN;
        }
      }  // end parse fastpressure
      else if (indexOfNull <= 29 && indexOfNull >= 27 && numberOfCommas(inBytes) == 2)
      { //message from pts: ASCII pressure, temperature and salinity
        //delimited by 0x2C
        inSB.Clear();
        // Byte offsets from Array.IndexOf are used as character offsets in the builder. This holds
        // because the line is ASCII, one byte per character.
        inSB.Append(Encoding.UTF8.GetChars(inBytes));
        sbTemp.Clear();
        sbTemp.Append("SBE41 parse PTS in chars: ");
        sbTemp.Append(inSB);
        try
        {
          // Three-field shape: 27 to 29 bytes with exactly two commas. If the commas are at 9 and
          // 19, pressure comes from 0–8, temperature from 10–18, and salinity from 20 onward.
          delimIndex = Array.IndexOf(inBytes, (byte)0x2C);
          sbTemp.Clear();
          sbTemp.Append(inSB);
          sbTemp.Remove(delimIndex, sbTemp.Length - delimIndex);
          pressure = double.Parse(sbTemp.ToString());

          delimIndex = Array.IndexOf(inBytes, (byte)0x2C); //find the first ","
          deciIndex = Array.IndexOf(inBytes, (byte)0x2C, delimIndex + 1); //find the second "," return the position of the second "," otherwise -1 
          sbTemp.Clear();
          sbTemp.Append(inSB);
          sbTemp.Remove(deciIndex, sbTemp.Length - deciIndex);
          sbTemp.Remove(0, delimIndex + 1);
          temp = double.Parse(sbTemp.ToString());

          sbTemp.Clear();
          sbTemp.Append(inSB);
          sbTemp.Remove(0, deciIndex + 1);
          sbTemp.Replace('\r', '\x0');
          sbTemp.Replace('\n', '\x0');
          sal = double.Parse(sbTemp.ToString());
          // Only reached when all three fields parse. A failure in any field skips storing and
          // enqueues the error record instead.
          datfnx.binstore(pressure, temp, sal);
        }
        catch  //exception out of bound or is array or not parse
        {
          ErrorHandler.incrParsePOnlyErrors();
          qS.timeStamp = DateTime.Now;
          qS.state = Program.CPFState;
          Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
          Array.Copy(Encoding.UTF8.GetBytes(sbParsePOnlyErrorMsg.ToString()), qS.byteArray,
            sbParsePOnlyErrorMsg.Length);
          qS.qRecordType = StructQueue.QRecordType.SBE41;
          lock (SBE41Lock)
          {
            Program.sQueue.Enqueue(qS);
          }
          pressure = double.NaN;
        }
      }
      else
      {
        // The logged length is the index of the first zero byte, or -1 if the record has none.
        sbTemp.Clear();
        sbTemp.Append("SBE41 parse in bytes didn't look like fp or pts response. ");
        sbTemp.Append("in bytes length: ");
        sbTemp.Append(indexOfNull.ToString());
        sbTemp.Append("   Num commas: ");
        sbTemp.Append(numberOfCommas(inBytes).ToString());
        EngrLogger.writeToColumns(sbTemp);
      }

      // In DumpCPData the result is NaN even when a three-field line was parsed and already
      // stored.
      if (Program.CPFState == Program.CPFStates.DumpCPData)
        return double.NaN;
      else
        return pressure;
    }  //end parse

    /// <summary>
    /// Counts every 0x2C in the whole array. Zero padding adds nothing.
    /// </summary>
    private static int numberOfCommas(byte[] inBytes)
    {
      int numCommas = 0;
      for (int i = 0; i < inBytes.Length; i++)
      {
        if (inBytes[i] == 0x2C) numCommas++;
      }
      return numCommas;
    }

    /// <summary>
    /// Same steps as the fast-pressure branch of parse, but without the leading-space and length
    /// checks. It returns NaN if CR comes before 8 or LF before 9, or if anything throws.
    /// </summary>
    public static double parsePOnly(byte[] inBytes)
    {
      double pressure = double.NaN;
      int indexOfCR = -1;
      int indexOfLF = -1;
      inSB.Clear();
      inSB.Append(Encoding.UTF8.GetChars(inBytes));
      try
      {
        indexOfCR = Array.IndexOf(inBytes, (byte)0x0d);
        indexOfLF = Array.IndexOf(inBytes, (byte)0x0a);
        if (indexOfCR >= 8 && indexOfLF >= 9)
        {
          inSB.Replace('\r', '\x0');
          inSB.Replace('\n', '\x0');
          pressure = double.Parse(inSB.ToString());
        }
        else pressure = double.NaN;
      }
      catch  //Exception out of bound or array or parse
      {
        ErrorHandler.incrParsePOnlyErrors();
        qS.timeStamp = DateTime.Now;
        qS.state = Program.CPFState;
        Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
        Array.Copy(Encoding.UTF8.GetBytes(sbParsePOnlyErrorMsg.ToString()), qS.byteArray,
          sbParsePOnlyErrorMsg.Length);
        qS.qRecordType = StructQueue.QRecordType.SBE41;
        lock (SBE41Lock)
        {
          Program.sQueue.Enqueue(qS);
        }
        pressure = double.NaN;
      }
      return pressure;
    }

    public static LPFResults LPFPressure(double pressureSample)
    {
      // Seeding the delay lines with the first sample makes the first velocity 0, because the
      // coefficients sum to zero. The window sums start at seven copies of the sample. Only the
      // first call seeds, since nothing here sets initializeFilter back to true.
      if (initializeFilter)
      {
        sx1 = 0;
        sx2 = 0;
        for (filterI = 0; filterI < numCoef; filterI++)
        {
          velFilterDelayLine[filterI] = pressureSample;
          x1DelayLine[filterI] = pressureSample;
          x2DelayLine[filterI] = pressureSample * pressureSample;
          sx1 += x1DelayLine[filterI];
          sx2 += x2DelayLine[filterI];
        }
        // The entry at the far end of the window, which the next update subtracts.
        y1 = x1DelayLine[numCoef - 1];
        y2 = x2DelayLine[numCoef - 1];
      }
      SBE41LPFResults.LPFPressure = pressureSample;  //every pass we need this

      //low pass filter velocity algorithm
      accum = 0;
      // Slot 0 takes the new sample. Slots 1 to 6 hold the six samples before it, newest first.
      velFilterDelayLine[0] = pressureSample;
      for (filterI = 0; filterI < numCoef; filterI++)
      {
        accum += filterCoef[filterI] * velFilterDelayLine[filterI];
      }
      // Velocity is the filtered difference scaled by 1/dt. diffVel, below, is the plain
      // difference of the two newest samples: 100 then 103 with dt = 3 gives (100 - 103) / 3 = -1.
      SBE41LPFResults.LPFVel = -1.0 * accum / dt;  //the SBE41 registers get more pressure with
      //increasing depth so the velocity reported has -sign

      SBE41LPFResults.diffVel = (velFilterDelayLine[1] - velFilterDelayLine[0]) / dt;
      //the delay line for velocity (filter output) is in the !!same!! order as the velocity filter (dl index same as the input)

      if (initializeFilter)
      {
        // On the first call this fills the acceleration line with that call's velocity, which is
        // 0, so the first acceleration is 0 as well.
        for (filterI = 0; filterI < numCoef; filterI++)
        {
          accFilterDelayLine[filterI] = SBE41LPFResults.LPFVel;
          initializeFilter = false;
        }
      }
      //low pass filter acceleration algorithm.
      accum = 0;
      accFilterDelayLine[0] = SBE41LPFResults.LPFVel;
      for (filterI = 0; filterI < numCoef; filterI++)
      {
        accum += filterCoef[filterI] * accFilterDelayLine[filterI];
      }
      // The same taps are applied to the velocity history, without the sign flip used for
      // velocity.
      SBE41LPFResults.LPFAcc = accum / dt;

      //compute the new pressureAverage and pressureVariance
      x1 = pressureSample;
      x2 = x1 * x1;
      // Adding the new sample and removing the oldest keeps each sum over exactly seven samples.
      sx1 = sx1 + x1 - y1;
      sx2 = sx2 + x2 - y2;
      pressureAverage = sx1 / numCoef;
      // Sample variance over the seven-sample window. For samples 1 to 7: sx1 = 28, sx2 = 140, so
      // the mean is 4 and the variance is (980 - 784) / 42 ≈ 4.67.
      pressureVariance = ((numCoef * sx2) - (sx1 * sx1)) / (numCoef * (numCoef - 1));

      SBE41LPFResults.pressureAverage = pressureAverage;
      SBE41LPFResults.pressureVariance = pressureVariance;
      
      //update the delay lines
      x1DelayLine[0] = x1;
      x2DelayLine[0] = x2;
      // Read before the shift, so these hold the values that leave the window on the next call.
      y1 = x1DelayLine[numCoef - 1];
      y2 = x2DelayLine[numCoef - 1];

      //copy the sample and other delay line values right one sample
      //[3]<=[2], [2]<=[1], [1]<=[0]; pressureDelayLine[0] = pressureInput
      for (filterI = numCoef - 2; filterI >= 0; filterI--)
      {
        // After the shift, slots 0 and 1 hold the same value until the next call overwrites slot
        // 0.
        velFilterDelayLine[filterI + 1] = velFilterDelayLine[filterI];
        accFilterDelayLine[filterI + 1] = accFilterDelayLine[filterI];
        x1DelayLine[filterI + 1] = x1DelayLine[filterI];
        x2DelayLine[filterI + 1] = x2DelayLine[filterI];
      }
      //on the next pass pressureDelayLine[0] is set to the new pressure measurement

      return SBE41LPFResults;
    }

    /// <summary>
    /// Meant to be polled. The first call sends the command and returns 0. Later calls return 0
    /// while waiting, 1 once checkResponse has matched the reply, or -1 after the fourth timed-out
    /// send.
    /// </summary>
    public static int waitForResponse(commands commandNum)
    {
      if (waitingForResponse)
      {
        // numRetries resets on success, so the next command gets a full set of attempts.
        if (gotResponse)  //response received in checkResponse()
        {
          waitingForResponse = false;
          numRetries = 0;
          return 1;
        }
				else if((Utility.GetMachineTime() - wfrStartTime) > wfrTimeout)
        {
          // numRetries counts sends, so this is reached after the fourth 40 s timeout, about 160 s
          // in total.
          if (numRetries > maxNumRetries)
          {
            waitingForResponse = false;
            numRetries = 0;
            gotResponse = false;
            //add this to errorlog
            qS.timeStamp = DateTime.Now;
            qS.state = Program.CPFState;
            qS.qRecordType = StructQueue.QRecordType.SBE41;
            Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
            Array.Copy(Encoding.UTF8.GetBytes(wfrFail), qS.byteArray,
              wfrFail.Length);
            lock (SBE41Lock)
            {
              Program.sQueue.Enqueue(qS);
            }
            return -1;
          }
          else
          {
            // Clearing the flag makes the next poll go to the sending branch and resend the same
            // command.
            waitingForResponse = false;
            sbTemp.Clear();
            sbTemp.Append("SBE41 waitingForResponse try number ");
            sbTemp.Append(numRetries);
            return 0;  //will attempt send later
          }
        }
        else return 0;
      }
      else  //sending command and set to watiing for response
      {
        // Zeroing first means a shorter reply text cannot inherit bytes from a longer earlier one.
        Array.Clear(expectedResponse, 0, expectedResponse.Length);
        switch (commandNum)
        {
          case commands.ds:
            Array.Copy(Encoding.UTF8.GetBytes(dsResponse.ToString()),
              expectedResponse, dsResponse.Length);
            expectedResponseLength = dsResponse.Length;
            sendDS();
            break;
          case commands.dc:
            Array.Copy(Encoding.UTF8.GetBytes(dcResponse.ToString()),
              expectedResponse, dcResponse.Length);
            expectedResponseLength = dcResponse.Length;
            sendDC();
            break;
          case commands.crlf:
            Array.Copy(Encoding.UTF8.GetBytes(crlfResponse.ToString()),
              expectedResponse, crlfResponse.Length);
            expectedResponseLength = crlfResponse.Length;
            sendCRLF();
            break;
          case commands.startProfile:
            Array.Copy(Encoding.UTF8.GetBytes(startProfileResponse.ToString()),
              expectedResponse, startProfileResponse.Length);
            expectedResponseLength = startProfileResponse.Length;
            startProfile();
            break;
          case commands.stopProfile:
            Array.Copy(Encoding.UTF8.GetBytes(stopProfileResponse.ToString()),
              expectedResponse, stopProfileResponse.Length);
            expectedResponseLength = stopProfileResponse.Length;
            stopProfile();
            break;
          case commands.dd:
            Array.Copy(Encoding.UTF8.GetBytes(ddResponse.ToString()),
              expectedResponse, ddResponse.Length);
            expectedResponseLength = ddResponse.Length;
            dumpData();
            break;
        }  //end switch command num
        // The timeout is measured from the send. gotResponse is cleared before waiting starts, so
        // an older match cannot count.
        wfrStartTime = Utility.GetMachineTime();
        numRetries++;
        gotResponse = false;
        waitingForResponse = true;
        return 0;
      }  //end else
    }

    /***checkResponse this is called when a reply from SBE41 is expected 
    ***/
    public static void checkResponse(byte[] response)
    {
			// response is normally a 512-byte padded record, so inBytesLength is 512 and the scan
			// also covers the padding.
			int inBytesLength = response.Length;
			int sbe41CmdRespLength = expectedResponseLength;
      // Outside a wait, received lines are ignored here.
      if (waitingForResponse)
      {
        if(inBytesLength > sbe41CmdRespLength)  //look for the expected response in in bytes
        {
          sbTemp.Clear();
					sbTemp.Append("Looking for SBE 41: ");
					sbTemp.Append(Encoding.UTF8.GetChars(expectedResponse));
					sbTemp.Append(" got: ");
					sbTemp.Append(Encoding.UTF8.GetChars(response,0,Array.IndexOf(response,(byte)0)));
          EngrLogger.writeToColumns(sbTemp);
          // Tries each start offset. The scan stops at the first offset where every byte of the
          // expected text matches.
          for (int i = 0; i < (inBytesLength - sbe41CmdRespLength); i++)
          {
						// gotResponse turns true after each matching byte and false on a mismatch,
						// so it ends true only after a full match. With "S>" against a line
						// starting "S>", both bytes match at offset 0.
						for (int j = 0; j < sbe41CmdRespLength; j++)
            {
							if (response[i + j] != expectedResponse[j])
              {
                gotResponse = false;
                break;
              }
              else
              {
                gotResponse = true;
              }
            }  //end inner for loop
            if (gotResponse)
            {
              break;
            }
          }  //end outer for loop
        }  //end if inBytesLength > sbe41CmdRespLength
      }  //end if bWaitingForResponse
    }

    /// <summary>
    /// Blocks for about 2 s. It sends the qsr bytes, waits 1 s, then sends CR/LF and waits another
    /// second.
    /// </summary>
    private static void cyclePower()
    {
      sbTemp.Clear();
      sbTemp.Append("Sending SBE41 qsr command");
      EngrLogger.writeToColumns(sbTemp);
      sendQSR();
      Thread.Sleep(1000);
      sendCRLF();
      Thread.Sleep(1000);
    }
  }  //end class SBE41
}  //end namespace CPF
