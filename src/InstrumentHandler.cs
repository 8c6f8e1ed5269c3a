using Microsoft.SPOT;
using System.Text;
using static CPF.StructQueue;

namespace CPF
{
    class InstrumentHandler
    {
        public static void init()
        {
            qS.byteArray = new byte[512];
        }

        private static readonly StringBuilder SI = new StringBuilder("Sampling Instruments");
        private static readonly StringBuilder sbTemp = new StringBuilder(256);
        private static qStruct qS = new qStruct();
        
        private static object IHLock = new object();
        
        #region InstrumentHandlerdata Functions

        #region Function Sample Instruments

        /// <summary>
        /// Starts sampling for one station. stationNum is not used here.
        /// </summary>
        public static void sampleInstruments(int stationNum)
        {
            
            sbTemp.Clear();
            sbTemp.Append("Sampling Instruments");
            EngrLogger.writeToColumns(sbTemp);
            
            Optode.doSample(); // sampled here so that it is sampled at the same time as the FLBBs

            // Sample the Eco optical sensor
            FLBB.sendRunCmd(); // start pumps
            // set flag for the sbe41 sampling
            if (Program.CPFState == Program.CPFStates.Descend || Program.CPFState == Program.CPFStates.Anchor || Program.CPFState == Program.CPFStates.DeAnchor) {
                // Only sets a flag for the SBE41 handler to act on, and only while descending,
                // anchoring or de-anchoring.
                SBE41.sbe41SamplePTS = true;
            }
        }
        #endregion
    }
    #endregion
}
