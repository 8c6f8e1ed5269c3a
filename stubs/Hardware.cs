// Stand-in for Microsoft.SPOT.Hardware on the G400 board: only the members that src/ calls. The
// I2C bus and the SPI port hand their bytes to the simulated device at that address or chip
// select (Host.Board), and answer as NETMF does when nothing is there.
using System;
using System.Diagnostics;

namespace Microsoft.SPOT.Hardware
{
    public static class Utility
    {
        static readonly Stopwatch sinceStart = Stopwatch.StartNew();

        /// <summary>Time since the process started.</summary>
        public static TimeSpan GetMachineTime()
        {
            return sinceStart.Elapsed;
        }

        /// <summary>The host clock is not set; the time asked for is reported.</summary>
        public static void SetLocalTime(DateTime time)
        {
            Debug.Print("Utility.SetLocalTime " + time.ToString("yyyy-MM-dd HH:mm:ss"));
        }
    }

    public static class Cpu
    {
        public enum Pin
        {
            GPIO_NONE = -1
        }
    }

    public class OutputPort : IDisposable
    {
        public readonly Cpu.Pin Id;
        bool state;

        public OutputPort(Cpu.Pin portId, bool initialState)
        {
            Id = portId;
            state = initialState;
        }

        public void Write(bool value)
        {
            state = value;
        }

        public bool Read()
        {
            return state;
        }

        public void Dispose()
        {
        }
    }

    public class I2CDevice
    {
        public class Configuration
        {
            public readonly ushort Address;
            public readonly int ClockRateKhz;

            public Configuration(ushort address, int clockRateKhz)
            {
                Address = address;
                ClockRateKhz = clockRateKhz;
            }
        }

        public class I2CTransaction
        {
            public readonly byte[] Buffer;
            public readonly bool IsRead;

            internal I2CTransaction(byte[] buffer, bool isRead)
            {
                Buffer = buffer;
                IsRead = isRead;
            }
        }

        public Configuration Config;

        public I2CDevice(Configuration config)
        {
            Config = config;
        }

        public static I2CTransaction CreateReadTransaction(byte[] buffer)
        {
            return new I2CTransaction(buffer, true);
        }

        public static I2CTransaction CreateWriteTransaction(byte[] buffer)
        {
            return new I2CTransaction(buffer, false);
        }

        /// <summary>Bytes transferred over all the transactions; 0 when nothing answers at the address.</summary>
        public int Execute(I2CTransaction[] xActions, int timeout)
        {
            Host.I2CSlave slave = Config == null ? null : Host.Board.I2CSlaveAt(Config.Address);
            if (slave == null)
                return 0;
            int transferred = 0;
            lock (slave)
            {
                foreach (I2CTransaction xAction in xActions)
                {
                    if (xAction.IsRead)
                        transferred += slave.Read(xAction.Buffer);
                    else
                        transferred += slave.Write(xAction.Buffer);
                }
            }
            return transferred;
        }
    }

    public class SPI
    {
        public enum SPI_module
        {
            SPI1 = 0,
            SPI2,
            SPI3,
            SPI4
        }

        public class Configuration
        {
            public readonly Cpu.Pin ChipSelect_Port;
            public readonly SPI_module SPI_mod;

            public Configuration(Cpu.Pin ChipSelect_Port, bool ChipSelect_ActiveState, uint ChipSelect_SetupTime,
                uint ChipSelect_HoldTime, bool Clock_IdleState, bool Clock_Edge, uint Clock_RateKHz, SPI_module SPI_mod)
            {
                this.ChipSelect_Port = ChipSelect_Port;
                this.SPI_mod = SPI_mod;
            }
        }

        public Configuration Config;

        public SPI(Configuration config)
        {
            Config = config;
        }

        /// <summary>Each word written is answered by the device at the chip select; zeros when none.</summary>
        public void WriteRead(ushort[] writeBuffer, ushort[] readBuffer)
        {
            Host.SPISlave slave = Host.Board.SPISlaveAt(Config.ChipSelect_Port);
            for (int i = 0; i < readBuffer.Length; i++)
            {
                ushort word = i < writeBuffer.Length ? writeBuffer[i] : (ushort)0;
                readBuffer[i] = slave == null ? (ushort)0 : slave.Transfer(word);
            }
        }
    }
}
