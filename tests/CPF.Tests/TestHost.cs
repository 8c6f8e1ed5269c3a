using System;
using System.IO;
using System.Reflection;
using System.Threading;
using CPF;

namespace CPF.Tests
{
    /// <summary>
    /// What Program.Main sets up before the drivers log: the console and the state names; the SD
    /// card and the Iridium files in a folder of the test run's own.
    /// </summary>
    static class TestHost
    {
        static readonly object initLock = new object();
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "cpf-tests-" + Environment.ProcessId);

        public static void Init()
        {
            lock (initLock)
            {
                if (Program.btConsole != null)
                    return;
                Directory.CreateDirectory(Folder);
                Environment.SetEnvironmentVariable("CPF_SD", Path.Combine(Folder, "SD"));
                Environment.SetEnvironmentVariable("CPF_MO", Path.Combine(Folder, "mo.txt"));
                Environment.SetEnvironmentVariable("CPF_MT", Path.Combine(Folder, "mt.txt"));
                Program.btConsole = new BTConsoleDebug();
                CPFUtilities.setStateNames();
                SetStatic(typeof(Program), "CPFStateTimer", new Timer(o => { }, null, Timeout.Infinite, Timeout.Infinite));
            }
        }

        public static object GetStatic(Type type, string name)
        {
            return type.GetField(name, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).GetValue(null);
        }

        public static void SetStatic(Type type, string name, object value)
        {
            type.GetField(name, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).SetValue(null, value);
        }

        public static void CallStatic(Type type, string name, params object[] args)
        {
            type.GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).Invoke(null, args);
        }

        /// <summary>The main loop's turn at the queue.</summary>
        public static void ProcessQueue()
        {
            CallStatic(typeof(Program), "processStructQ");
        }

        /// <summary>A line as the drivers queue it: in a 512-byte record, zeros after it.</summary>
        public static byte[] Line(string text)
        {
            byte[] bytes = new byte[512];
            System.Text.Encoding.ASCII.GetBytes(text).CopyTo(bytes, 0);
            return bytes;
        }

        public static void Enqueue(StructQueue.QRecordType type, string text)
        {
            Program.sQueue.Enqueue(new StructQueue.qStruct { qRecordType = type, timeStamp = DateTime.Now, state = Program.CPFState, byteArray = Line(text) });
        }

        /// <summary>Waits until the condition holds, up to the time given.</summary>
        public static bool WaitFor(Func<bool> condition, int milliseconds)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                    return false;
                Thread.Sleep(20);
            }
            return true;
        }
    }
}
