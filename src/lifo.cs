/*
 * Holds size limits for a stack of outgoing records and a routine that resets one record slot.
 */
using Microsoft.SPOT;

namespace CPF
{
    public class lifo
    {
        public static int MaxSBDSize = 1960;
        public static int MaxLifoRecord = 40;  //maximum records that can be in lifo

        #region Function LifoClass
        /// <summary>
        /// Resets only the entry at index 1, so the array needs at least two entries.
        /// </summary>
        public static void clear_lifo(Program.lifoRecord[] lifo)
        {
            int index = 1;
            lifo[index].status = 0;
            lifo[index].size = 0;
            lifo[index].buffer.Clear();
        }
        #endregion
    }
}
