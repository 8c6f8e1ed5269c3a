/*
 * Replaces the console's port I/O for debug runs. SendLine prints lines with Debug.Print instead
 * of writing to COM1, the receive handler is never attached, and uploadDataFile only enqueues a
 * refusal record. This class declares its own qS, BTLock and sbWaiting, which hide the base
 * fields, so OpenConsolePort here allocates the buffer of this class's record only.
 */
using System;
using System.IO.Ports;
using Microsoft.SPOT;
using System.Text;
using MissionClass;



namespace CPF
{
    class BTConsoleDebug: BTConsole
    {
        #region Bluethooth Console

        private static StructQueue.qStruct qS = new StructQueue.qStruct();
        private static object BTLock = new object();
        private static StringBuilder sbWaiting = new StringBuilder("Can't upload data file in Debug Mode");

        public override void OpenConsolePort()
        {
            qS.byteArray = new byte[512];
        }

        public override void detachEventHandler()
        {
        }

        /// <summary>
        /// Nothing is sent over the port, and there is no 30 second wait. Only the refusal text is
        /// printed and enqueued.
        /// </summary>
        public override void uploadDataFile(StringBuilder uploadFileName)
        {
            Debug.Print("Can't upload data file in Debug Mode");

            qS.timeStamp = DateTime.Now;
            qS.state = Program.CPFState;
            qS.qRecordType = StructQueue.QRecordType.BTConsole;
            Array.Copy(Encoding.UTF8.GetBytes(sbWaiting.ToString()), qS.byteArray, sbWaiting.Length);
            lock (BTLock)
            {
                Program.sQueue.Enqueue(qS);
            }
        }
        public override void SendLine(StringBuilder sbLineToSend)
        {
            if (BTSend)
            {
                Debug.Print(sbLineToSend.ToString());
            }
        }

        #endregion

    }
}
