using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using SPI = Microsoft.SPOT.Hardware.SPI;

namespace CPF
{
    class CN0254
    {
        //private variables
        static SPI.Configuration CN0254Config = new SPI.Configuration((Cpu.Pin)93, false, 0, 0, false, true, 100, SPI.SPI_module.SPI2);
        static SPI CN2054spi = new SPI(CN0254Config);
        static ushort[] txData = new ushort[1];
        static ushort[] rxData = new ushort[1];

        static ushort[] configWord = new ushort[8];
        static double[] voltage = new double[8];
        static int[] rxShort = new int[8];
        static double voltAccum = 0.0;
        static int shortAccum = 0;

        /// <summary>
        /// The first two reads after each channel's config word are discarded. Only the next ten
        /// are averaged.
        /// </summary>
        static int numBogusChannels = 2;
        static int numAverages = 10;
        static int numChannels = 8;
        static int startCh = 0;

        public static double[] scanAll()
        {
            double volts = 0;
            configWord[0] = 0xF004;  // Ch0, SPAN = 0-10v, inputRange = 100mV
            configWord[1] = 0xF204;  // Ch1, SPAN = 0-10v, inputRange = 100mV
            configWord[2] = 0xF404;  // Ch2, SPAN = 0-10v, inputRange = 100mV
            configWord[3] = 0xF604;  // Ch3, SPAN = 0-10v, inputRange = 100mV
            configWord[4] = 0xF804;  // Ch4, SPAN = 0-10v, inputRange = 100mV
            configWord[5] = 0xFA04;  // Ch5, SPAN = 0-10v, inputRange = 100mV
            configWord[6] = 0xFC04;  // Ch6, SPAN = 0-10v, inputRange = 100mV
            configWord[7] = 0xFE04;  // Ch7, SPAN = 0-10v, inputRange = 100mV


            for (int chNum = startCh; chNum < startCh + numChannels; chNum++)
            {
                volts = 0;
                voltAccum = 0;
                shortAccum = 0;
                //config the current channel
                txData[0] = configWord[chNum];
                for (int i = 0; i < numAverages + numBogusChannels; i++)
                {
                    //write out the config and read the sensor
                    CN2054spi.WriteRead(txData, rxData);
                    // True for i = 2 to 11, which is exactly numAverages readings.
                    if (i > (numBogusChannels - 1))
                    {
                        //process the current reading
                        volts = (3.81476e-05 * rxData[0] + -6.35783e-06);//Player Piano 2
                        volts = ((volts - 1.251586) * -4.99); //return value to normal
                        voltAccum = voltAccum + volts;
                        shortAccum = shortAccum + rxData[0];
                    }
                }
                //process the accumulated readings and assignt to an array
                voltage[chNum] = voltAccum / numAverages;
                // Integer division truncates the averaged raw count.
                rxShort[chNum] = shortAccum / numAverages;

            }
            // This returns the shared static array, so the next scan overwrites what earlier
            // callers hold.
            return voltage;
        }
    }
}
