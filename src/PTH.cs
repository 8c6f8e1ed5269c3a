namespace CPF
{
using System;
using System.Threading;
using System.Text;
using Microsoft.SPOT;             
using Microsoft.SPOT.Hardware;     
using static CPF.StructQueue;
public class PTH
{
    
    // struct static members
    private struct LPS331Data
    {
        public Double pressure;
        public Double temperature;
    }
    public struct PTHData
    {
        public Double LPS331Pressure;
        public Double LPS331Temperature;
        public Double SHT21Humidity;
        public Double SHT21Temperature;
    }
    // class static members
    static I2CDevice.Configuration configTH = new Microsoft.SPOT.Hardware.I2CDevice.Configuration(64, 400);
    static I2CDevice.Configuration configP = new Microsoft.SPOT.Hardware.I2CDevice.Configuration(93, 400);
    static LPS331Data lps331Data;
    static qStruct qS = new qStruct(); // to use to populate and enqueue stuct records
    // out of the box instantiation of complete PTH data struct
    public static PTHData pthData = new PTHData();
    // set up module objects for logging and printing
    private static StringBuilder pthMessage = new StringBuilder(128);
    private static StringBuilder lps331P = new StringBuilder("LPS331 P,");
    private static StringBuilder lps331T = new StringBuilder("LPS331 T,");
    private static StringBuilder sht21H = new StringBuilder("SHT21 H,");
    private static StringBuilder sht21T = new StringBuilder("SHT21 T");
    private static StringBuilder sbTemp = new StringBuilder(128);
    private static Object pthLock = new Object();
    private static Byte[] ipSetResolution = new Byte[2] { 16, 106 };
    private static Byte[] ipSetActive = new Byte[2] { 32, 128 };
    private static Byte[] readIPXL = new Byte[1] { 40 };
    private static Byte[] readIPL = new Byte[1] { 41 };
    private static Byte[] readIPH = new Byte[1] { 42 };
    private static Byte[] readTempL = new Byte[1] { 43 };
    private static Byte[] readTempH = new Byte[1] { 44 };
    private static Byte[] readCtrlReg2 = new Byte[1] { 33 };
    private static byte[] I2CReturnByte1 = new byte[1];
    private static I2CDevice.I2CTransaction[] xActions2Bytes = new I2CDevice.I2CTransaction[2];
    static Int32 InternalPressureReadCount = 0;
    // humidity
    private static Byte[] readRH = new Byte[1] { 229 };
    private static byte[] RHBytes = new Byte[3];
    static Int32 HumidityReadCount = 0;
    private static I2CDevice.I2CTransaction[] xActionsTH = new I2CDevice.I2CTransaction[2];
    // temperature
    private static Byte[] CommandReadSHT21Temperature = new Byte[1] { 227 };
    private static Byte[] SHT21TemperatureValueBytes = new Byte[3];
    static Int32 TempReadCount = 0;
    // timing
    private static TimeSpan tic = new TimeSpan();
    private static TimeSpan toc = new TimeSpan();
    private static TimeSpan timeDiff = new TimeSpan();
    private static Int32 elapsedMilliseconds;
    // use this method to return a new filled PTH data struct
    public static PTHData getPTH()
    {
        // humidity first
        pthData.SHT21Humidity = GetHumidity();
        // typically the humidity query should have given the humidity sensor enough time to sample the temperature
        pthData.SHT21Temperature = GetSHT21Temperature();
        // internal pressure/temperature measurement
        lps331Data = ReadLPS331();
        // The global struct is filled in place and also returned by value. Callers get a copy, but
        // later calls overwrite the public pthData.
        pthData.LPS331Temperature = lps331Data.temperature;
        pthData.LPS331Pressure = lps331Data.pressure;
        return pthData;
    }
    

    public static void initPTH()
    {
        // The record buffer is created here; every error path clears and writes into it. Calling
        // any read before initPTH leaves byteArray unassigned, and an error there then fails.
        qS.byteArray = new Byte[512];
        Program.g400I2C.Config = configP;
        // Execute returns the number of bytes transferred, so 0 means the transaction moved
        // nothing and is treated as a failure.
        if ((Program.g400I2C.Execute(new I2CDevice.I2CTransaction[] { I2CDevice.CreateWriteTransaction(ipSetResolution) }, 1000)) == 0)
        {
            // log if we encountered a serial transaction error
            sbTemp.Clear();
            sbTemp.Append("ERROR: PTH I2C set resolution transaction");
            Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
            // The copy length is the StringBuilder length in characters. This equals the UTF-8
            // byte count only because the message is plain ASCII, and it must stay within the
            // 512-byte record buffer.
            Array.Copy(UTF8Encoding.UTF8.GetBytes(sbTemp.ToString()), qS.byteArray, sbTemp.Length);
            qS.qRecordType = QRecordType.PTH;
            qS.errorCode = -1;
            // enqueue 
            lock (pthLock)
            {
                // qS is one shared static struct that is refilled before each enqueue. The lock
                // guards only the enqueue, not the refill of qS or sbTemp, so concurrent callers
                // can mix messages.
                Program.sQueue.Enqueue(qS);
            }
        }
        if ((Program.g400I2C.Execute(new I2CDevice.I2CTransaction[] { I2CDevice.CreateWriteTransaction(ipSetActive) }, 1000)) == 0)
        {
            // log if we encountered a serial transaction error
            sbTemp.Clear();
            sbTemp.Append("ERROR: PTH I2C set active bytes transaction");
            Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
            Array.Copy(UTF8Encoding.UTF8.GetBytes(sbTemp.ToString()), qS.byteArray, sbTemp.Length);
            qS.qRecordType = QRecordType.PTH;
            qS.errorCode = -1;
            // enqueue 
            lock (pthLock)
            {
                Program.sQueue.Enqueue(qS);
            }
        }
        // initialize data to NAN
        pthData.LPS331Pressure = Double.NaN;
        pthData.LPS331Temperature = Double.NaN;
        pthData.SHT21Humidity = Double.NaN;
        pthData.SHT21Temperature = Double.NaN;
    }
    

    private static LPS331Data ReadLPS331()
    {
        // static class scratch pad variables
        Int32 buffer = 0;
        Int16 base2 = 0;
        // A failed byte leaves the value it belongs to NaN.
        bool pressureBytesRead = true;
        bool tempLRead = true;
        // i2c and state variables
        Program.g400I2C.Config = configP;
        // set result
        LPS331Data lps331DataV;
        lps331DataV.pressure = Double.NaN;
        lps331DataV.temperature = Double.NaN;
        // This is allocated on every call, unlike the static command arrays, and it is sent before
        // the completion poll that follows.
        byte[] oneShotBytes = new Byte[2] { 33, 1 };
        // send one shot request
        if (Program.g400I2C.Execute(new I2CDevice.I2CTransaction[] { I2CDevice.CreateWriteTransaction(oneShotBytes) }, 1000) == 0)
        {
            // log if we encountered a serial transaction error
            sbTemp.Clear();
            sbTemp.Append("ERROR: PTH I2C set one shot transaction");
            Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
            Array.Copy(UTF8Encoding.UTF8.GetBytes(sbTemp.ToString()), qS.byteArray, sbTemp.Length);
            qS.qRecordType = QRecordType.PTH;
            qS.errorCode = -1;
            // enqueue 
            lock (pthLock)
            {
                Program.sQueue.Enqueue(qS);
            }
        }
        // query readCtrlReg2 until a read transaction succeeds
        xActions2Bytes[0] = I2CDevice.CreateWriteTransaction(readCtrlReg2);
        xActions2Bytes[1] = I2CDevice.CreateReadTransaction(I2CReturnByte1);
        Int32 i = 0;
        // One poll is executed and discarded before the counted loop starts.
        Program.g400I2C.Execute(xActions2Bytes, 1000);
        // Polls up to 1000 times with a 1 ms sleep after each poll that fails or still finds the
        // one-shot bit set, so the wait is about one second plus the time spent inside Execute.
        // The sensor clears the bit when the conversion is done.
        for (i = 0; i < 1000; i++)
        {
            // return with index i at number of read loops
            if ((Program.g400I2C.Execute(xActions2Bytes, 1000)) != 0 && (I2CReturnByte1[0] & 0x01) == 0)
            {
                // break - have our value
                break;
            }
            Thread.Sleep(1);
        }
        // no LPS movement in a timeout
        if (i >= 1000)
        {
            // log if we encountered a sensor timeout case
            sbTemp.Clear();
            sbTemp.Append("ERROR: PTH I2C pressure measurement transaction timed out");
            Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
            Array.Copy(UTF8Encoding.UTF8.GetBytes(sbTemp.ToString()), qS.byteArray, sbTemp.Length);
            qS.qRecordType = QRecordType.PTH;
            qS.errorCode = -1;
            // enqueue 
            lock (pthLock)
            {
                Program.sQueue.Enqueue(qS);
            }
            buffer = 0;
        }
        // read the pressure bytes
        // first the least significaant byte
        Array.Clear(xActions2Bytes, 0, xActions2Bytes.Length);
        xActions2Bytes[0] = I2CDevice.CreateWriteTransaction(readIPXL);
        xActions2Bytes[1] = I2CDevice.CreateReadTransaction(I2CReturnByte1);
        if ((Program.g400I2C.Execute(xActions2Bytes, 1000)) == 0)
        {
            // log if we encountered a serial transaction error
            sbTemp.Clear();
            sbTemp.Append("ERROR: PTH I2C pressure IPXL transaction");
            Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
            Array.Copy(UTF8Encoding.UTF8.GetBytes(sbTemp.ToString()), qS.byteArray, sbTemp.Length);
            qS.qRecordType = QRecordType.PTH;
            qS.errorCode = -1;
            // enqueue 
            lock (pthLock)
            {
                Program.sQueue.Enqueue(qS);
            }
            buffer = 0;
            pressureBytesRead = false;
        }
        else
            // read the IPXL byte into the output
            buffer = (Int32)I2CReturnByte1[0];

        // second the middle byte
        Array.Clear(xActions2Bytes, 0, xActions2Bytes.Length);
        xActions2Bytes[0] = I2CDevice.CreateWriteTransaction(readIPL);
        xActions2Bytes[1] = I2CDevice.CreateReadTransaction(I2CReturnByte1);
        if ((Program.g400I2C.Execute(xActions2Bytes, 1000)) == 0)
        {
            // log if we encountered a serial transaction error
            sbTemp.Clear();
            sbTemp.Append("ERROR: PTH I2C pressure IPL transaction");
            Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
            Array.Copy(UTF8Encoding.UTF8.GetBytes(sbTemp.ToString()), qS.byteArray, sbTemp.Length);
            qS.qRecordType = QRecordType.PTH;
            qS.errorCode = -1;
            // enqueue 
            lock (pthLock)
            {
                Program.sQueue.Enqueue(qS);
            }
            buffer = 0;
            pressureBytesRead = false;
        }
        else
            // read the IPL byte into the output
            buffer = buffer + ((Int32)I2CReturnByte1[0] << 8);

        // third the most significant byte
        Array.Clear(xActions2Bytes, 0, xActions2Bytes.Length);
        xActions2Bytes[0] = I2CDevice.CreateWriteTransaction(readIPH);
        xActions2Bytes[1] = I2CDevice.CreateReadTransaction(I2CReturnByte1);
        if ((Program.g400I2C.Execute(xActions2Bytes, 1000)) == 0)
        {
            // log if we encountered a serial transaction error
            sbTemp.Clear();
            sbTemp.Append("ERROR: PTH I2C pressure IPH transaction");
            Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
            Array.Copy(UTF8Encoding.UTF8.GetBytes(sbTemp.ToString()), qS.byteArray, sbTemp.Length);
            qS.qRecordType = QRecordType.PTH;
            qS.errorCode = -1;
            // enqueue 
            lock (pthLock)
            {
                Program.sQueue.Enqueue(qS);
            }
            buffer = 0;
        }
        else
        {
            // read the IPH byte into the output
            buffer += (Int32)I2CReturnByte1[0] << 16;
            // The three bytes form a 24-bit unsigned value of at most 16777215, which fits in
            // Int32. Dividing by 4096 scales it, so a raw value of 4096000 gives 1000.0.
            if (pressureBytesRead)
                lps331DataV.pressure = ((double)buffer / 4096.0);
        }
        // read the temperature bytes
        // first the least significaant byte
        Array.Clear(xActions2Bytes, 0, xActions2Bytes.Length);
        xActions2Bytes[0] = I2CDevice.CreateWriteTransaction(readTempL);
        xActions2Bytes[1] = I2CDevice.CreateReadTransaction(I2CReturnByte1);
        if ((Program.g400I2C.Execute(xActions2Bytes, 1000)) == 0)
        {
            // log if we encountered a serial transaction error
            sbTemp.Clear();
            sbTemp.Append("ERROR: PTH I2C tempL transaction");
            Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
            Array.Copy(UTF8Encoding.UTF8.GetBytes(sbTemp.ToString()), qS.byteArray, sbTemp.Length);
            qS.qRecordType = QRecordType.PTH;
            qS.errorCode = -1;
            // enqueue 
            lock (pthLock)
            {
                Program.sQueue.Enqueue(qS);
            }
            base2 = 0;
            tempLRead = false;
        }
        else
            // read the tempL byte into the temp scratch
            base2 = (Int16)I2CReturnByte1[0];
        // second the most significant byte
        Array.Clear(xActions2Bytes, 0, xActions2Bytes.Length);
        xActions2Bytes[0] = I2CDevice.CreateWriteTransaction(readTempH);
        xActions2Bytes[1] = I2CDevice.CreateReadTransaction(I2CReturnByte1);
        if ((Program.g400I2C.Execute(xActions2Bytes, 1000)) == 0)
        {
            // log if we encountered a serial transaction error
            sbTemp.Clear();
            sbTemp.Append("ERROR: PTH I2C tempH transaction");
            Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
            Array.Copy(UTF8Encoding.UTF8.GetBytes(sbTemp.ToString()), qS.byteArray, sbTemp.Length);
            qS.qRecordType = QRecordType.PTH;
            qS.errorCode = -1;
            // enqueue 
            lock (pthLock)
            {
                Program.sQueue.Enqueue(qS);
            }
            base2 = 0;
        }
        else
        {
            // read the tempH byte into the output
            base2 = (Int16)(base2 + ((Int16)I2CReturnByte1[0] * 256));
            // calculate temp using temp = 42.5 + (rawTemperature/480.0)
            if (tempLRead)
                lps331DataV.temperature = (double)42.5 + ((double)base2 / 480.0);
        }
        // This counts attempts, incremented even when transactions failed, unlike the SHT21
        // counters, which count only successes.
        InternalPressureReadCount += 1;
        return lps331DataV;
    }
    

    private static double GetHumidity()
    {
        // static class scratch pad variables
        double tempDouble = Double.NaN;
        double humidityDouble = Double.NaN;
        // i2c and state variables
        Program.g400I2C.Config = configTH;
        // issue humidity read
        xActionsTH[0] = I2CDevice.CreateWriteTransaction(readRH);
        xActionsTH[1] = I2CDevice.CreateReadTransaction(RHBytes);
        // The same two-entry transaction array is shared with the temperature read, so the two
        // reads must not run at the same time.
        if ((Program.g400I2C.Execute(xActionsTH, 1000)) == 0)
        {
            // log if we encountered a serial transaction error
            sbTemp.Clear();
            sbTemp.Append("ERROR: PTH I2C get humidity TH transaction");
            Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
            Array.Copy(UTF8Encoding.UTF8.GetBytes(sbTemp.ToString()), qS.byteArray, sbTemp.Length);
            qS.qRecordType = QRecordType.PTH;
            qS.errorCode = -1;
            // enqueue 
            lock (pthLock)
            {
                Program.sQueue.Enqueue(qS);
            }
            humidityDouble = Double.NaN;
        }
        else
        {
            // RHBytes[0] is the high byte and RHBytes[1] the low byte, while the third byte
            // received is ignored.
            tempDouble = ConvertMSBLSBToDouble(RHBytes[0], RHBytes[1]);
            // The raw value spans 0 to 65535 and maps to -6 to about 119 %RH. For example, 32768
            // gives 56.5.
            humidityDouble = 125.0 * (tempDouble / 65536.0) - 6.0;
            HumidityReadCount += 1;
        }
        return humidityDouble;
    }
    

    private static double GetSHT21Temperature()
    {
        // static class scratch pad variables
        double tempDouble = Double.NaN;
        double TemperatureC = Double.NaN;
        // i2c and state variables
        Program.g400I2C.Config = configTH;
        // issue temperature read
        xActionsTH[0] = I2CDevice.CreateWriteTransaction(CommandReadSHT21Temperature);
        xActionsTH[1] = I2CDevice.CreateReadTransaction(SHT21TemperatureValueBytes);
        if ((Program.g400I2C.Execute(xActionsTH, 1000)) == 0)
        {
            // log if we encountered a serial transaction error
            sbTemp.Clear();
            sbTemp.Append("ERROR: PTH I2C SHT21 Temperature TH transaction");
            Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
            Array.Copy(UTF8Encoding.UTF8.GetBytes(sbTemp.ToString()), qS.byteArray, sbTemp.Length);
            qS.qRecordType = QRecordType.PTH;
            qS.errorCode = -1;
            // enqueue 
            lock (pthLock)
            {
                Program.sQueue.Enqueue(qS);
            }
            TemperatureC = Double.NaN;
        }
        else
        {
            tempDouble = ConvertMSBLSBToDouble(SHT21TemperatureValueBytes[0], SHT21TemperatureValueBytes[1]);
            // The raw value spans 0 to 65535 and maps to -46.85 to about 128.87 °C. For example,
            // 32768 gives 41.01.
            TemperatureC = 175.72 * (tempDouble / 65536.0) - 46.85;
            TempReadCount += 1;
        }
        return TemperatureC;
    }
    

    /// <summary>
    /// This combines two bytes into their 16-bit unsigned value as a double.
    /// </summary>
    private static double ConvertMSBLSBToDouble(Byte MSB, Byte LSB)
    {
        // (MSB + LSB/256) * 256 equals MSB*256 + LSB. For example, MSB 0x80 with LSB 0x00 gives
        // 32768.0, and the low status bits are not masked.
        double doubleReading = ((double)MSB + ((double)LSB / 256.0)) * 256.0;
        return doubleReading;
    }
    

    /// <summary>
    /// Stores the start time for tock. Calling tock without tick measures from a zero TimeSpan.
    /// </summary>
    public static void tick()
    {
        tic = Utility.GetMachineTime();
    }

    public static void tock()
    {
        toc = Utility.GetMachineTime();
        timeDiff = toc - tic;
        // This adds up the TimeSpan parts in Int32, so it overflows past about 24.8 days. A
        // negative difference gives negative parts.
        elapsedMilliseconds = timeDiff.Days * 24 * 3600 * 1000 + timeDiff.Hours * 3600 * 1000 + timeDiff.Minutes * 60 * 1000 + timeDiff.Seconds * 1000 + timeDiff.Milliseconds;
        sbTemp.Clear();
        sbTemp.Append("Elapsed time (mSec) = ");
        sbTemp.Append(elapsedMilliseconds.ToString());
        // Output goes only to the debug channel; nothing is queued.
        Debug.Print(sbTemp.ToString());
    }
}
}
