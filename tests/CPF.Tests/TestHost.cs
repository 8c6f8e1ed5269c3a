using CPF;

namespace CPF.Tests
{
    /// <summary>What Program.Main sets up before the drivers log: the console and the state names.</summary>
    static class TestHost
    {
        static readonly object initLock = new object();

        public static void Init()
        {
            lock (initLock)
            {
                if (Program.btConsole == null)
                    Program.btConsole = new BTConsoleDebug();
                if (Program.sbStateNames[0] == null)
                    CPFUtilities.setStateNames();
            }
        }
    }
}
