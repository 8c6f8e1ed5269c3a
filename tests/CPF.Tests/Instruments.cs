/*
 * Each call brings up the test host, but a driver's init runs only the first time it is asked for,
 * tracked by one static flag per driver.
 */
using CPF;

namespace CPF.Tests
{
    /// <summary>Each driver's init as Program.Main calls it, once per test run.</summary>
    static class Instruments
    {
        static bool sbe41, elmo, modem;

        public static void SBE41Ready()
        {
            TestHost.Init();
            if (!sbe41)
                SBE41.Init();
            sbe41 = true;
        }

        public static void ElmoReady()
        {
            TestHost.Init();
            if (!elmo)
                Elmo.init();
            elmo = true;
        }

        public static void ModemReady()
        {
            TestHost.Init();
            if (!modem)
                IModem.init();
            modem = true;
        }
    }
}
