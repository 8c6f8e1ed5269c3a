// Stand-in for the G400 board's wiring: which far end each serial port, I2C address and SPI chip
// select reaches, and the settings read once at start (README: Stand-ins). A test can put its own
// far end on any port with Board.SetFarEnd.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using Microsoft.SPOT.Hardware;

namespace Host
{
    /// <summary>The device at the other end of a serial port.</summary>
    public interface IFarEnd
    {
        /// <summary>Bytes that the program wrote to the port. The device answers later, never in here.</summary>
        void FromProgram(byte[] data);
    }

    public abstract class I2CSlave
    {
        /// <summary>A write transaction; returns the bytes taken.</summary>
        public abstract int Write(byte[] data);

        /// <summary>A read transaction; returns the bytes given.</summary>
        public abstract int Read(byte[] buffer);
    }

    public abstract class SPISlave
    {
        public abstract ushort Transfer(ushort word);
    }

    public static class Settings
    {
        public static readonly string SDFolder = Path.GetFullPath(Setting("CPF_SD", "SD"));
        public static readonly string MOFile = Path.GetFullPath(Setting("CPF_MO", "iridium-mo.txt"));
        public static readonly string MTFile = Path.GetFullPath(Setting("CPF_MT", "iridium-mt.txt"));
        public static readonly double Bottom = double.Parse(Setting("CPF_BOTTOM", "120"));
        public static readonly double Battery = double.Parse(Setting("CPF_BATTERY", "28.0"));

        static string Setting(string name, string otherwise)
        {
            string value = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(value) ? otherwise : value;
        }
    }

    public static class Board
    {
        static readonly Dictionary<string, IFarEnd> farEnds = new Dictionary<string, IFarEnd>();
        static readonly Dictionary<int, I2CSlave> i2cSlaves = new Dictionary<int, I2CSlave>
        {
            { 66, new GPSReceiver() },
            { 93, new LPS331Sensor() },
            { 64, new SHT21Sensor() }
        };
        static readonly Dictionary<int, SPISlave> spiSlaves = new Dictionary<int, SPISlave>
        {
            { 93, new CN0254Adc() }
        };

        public static void SetFarEnd(string portName, IFarEnd end)
        {
            lock (farEnds)
            {
                farEnds[portName] = end;
            }
        }

        /// <summary>
        /// The far end of the port, made at its first use: COM1 the operator's console, COM2 the
        /// modem, COM3 the Elmo, COM4 the SBE41, COM5 the FLBB, COM6 the optode. Null (any other
        /// port) takes the bytes and answers nothing.
        /// </summary>
        public static IFarEnd FarEndOf(string portName)
        {
            lock (farEnds)
            {
                IFarEnd end;
                if (!farEnds.TryGetValue(portName, out end))
                {
                    switch (portName)
                    {
                        case "COM1": end = new OperatorConsole(); break;
                        case "COM2": end = new IridiumModem(); break;
                        case "COM3": end = new ElmoDrive(); break;
                        case "COM4": end = new SBE41Ctd(); break;
                        case "COM5": end = new FLBBSensor(); break;
                        case "COM6": end = new OxygenOptode(); break;
                    }
                    farEnds[portName] = end;
                }
                return end;
            }
        }

        /// <summary>Bytes from a far end into the program's port of that name.</summary>
        public static void ToProgram(string portName, byte[] data)
        {
            SerialPort port = SerialPort.Named(portName);
            if (port != null)
                port.Receive(data);
        }

        public static I2CSlave I2CSlaveAt(int address)
        {
            lock (i2cSlaves)
            {
                I2CSlave slave;
                return i2cSlaves.TryGetValue(address, out slave) ? slave : null;
            }
        }

        public static SPISlave SPISlaveAt(Cpu.Pin chipSelect)
        {
            lock (spiSlaves)
            {
                SPISlave slave;
                return spiSlaves.TryGetValue((int)chipSelect, out slave) ? slave : null;
            }
        }
    }
}
