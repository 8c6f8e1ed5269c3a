// Stand-in for the .NET Micro Framework core (Microsoft.SPOT, Microsoft.SPOT.IO): only the members
// that src/ calls. Debug.Print writes a line on standard error; the SD card volume is a folder.
using System;
using System.IO;

namespace Microsoft.SPOT
{
    public static class Debug
    {
        static readonly object printLock = new object();

        public static void Print(string text)
        {
            lock (printLock)
            {
                Console.Error.WriteLine(text);
            }
        }
    }
}

namespace Microsoft.SPOT.IO
{
    /// <summary>
    /// A mounted volume. "SD" is the SD card, whose root is the folder of the setting CPF_SD; the
    /// sizes come from the host disk that holds that folder.
    /// </summary>
    public class VolumeInfo
    {
        public readonly string Name;
        public readonly string RootDirectory;

        public VolumeInfo(string volumeName)
        {
            Name = volumeName;
            RootDirectory = Host.Settings.SDFolder;
        }

        public long TotalSize
        {
            get { return new DriveInfo(RootDirectory).TotalSize; }
        }

        public long TotalFreeSpace
        {
            get { return new DriveInfo(RootDirectory).TotalFreeSpace; }
        }
    }

    public class MediaEventArgs : EventArgs
    {
    }
}
