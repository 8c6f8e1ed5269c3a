// Stand-in for the GHI G400 board libraries (GHI.Processor, GHI.IO.Storage, GHI.Utilities): only
// the members that src/ calls. The SD card is the folder of the setting CPF_SD.
using System;
using System.IO;

namespace GHI.Processor
{
    public static class Watchdog
    {
        public static void Disable()
        {
        }
    }

    public static class RealTimeClock
    {
        /// <summary>The board's clock is not here; the time asked for is reported.</summary>
        public static void SetDateTime(DateTime time)
        {
            Microsoft.SPOT.Debug.Print("RealTimeClock.SetDateTime " + time.ToString("yyyy-MM-dd HH:mm:ss"));
        }
    }

    /// <summary>A processor register: a word that holds what was last written, 0 at power-up.</summary>
    public class Register
    {
        public readonly uint Address;

        public Register(uint address)
        {
            Address = address;
        }

        public uint Value { get; set; }
    }
}

namespace GHI.IO.Storage
{
    public class SDCard
    {
        public void Mount()
        {
            Directory.CreateDirectory(Host.Settings.SDFolder);
        }

        public void Unmount()
        {
        }
    }
}

namespace GHI.Utilities
{
    public static class Arrays
    {
        /// <summary>Index of the first place where pattern occurs in source, -1 when none.</summary>
        public static int Contains(byte[] source, byte[] pattern)
        {
            return Contains(source, 0, pattern, 0, pattern.Length);
        }

        public static int Contains(byte[] source, int sourceOffset, byte[] pattern, int patternOffset, int patternLength)
        {
            for (int i = sourceOffset; i + patternLength <= source.Length; i++)
            {
                int j = 0;
                while (j < patternLength && source[i + j] == pattern[patternOffset + j])
                    j++;
                if (j == patternLength)
                    return i;
            }
            return -1;
        }
    }
}
