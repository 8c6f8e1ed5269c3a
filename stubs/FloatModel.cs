// Stand-in for the float itself and its bellows drive: the simulated float that the device
// stand-ins read. Bellows position in the ADC's units (starts at 36), moved by the Elmo at JV/50000
// units a second while the motor is on and begun; the sink rate follows 0.05 dbar/s per unit below
// a neutral 35.5 with about 10 s lag; pressure stays between 0 and the bottom (setting CPF_BOTTOM).
using System;
using Microsoft.SPOT.Hardware;

namespace Host
{
    public static class FloatModel
    {
        const double NeutralBellows = 35.5;
        const double SinkRatePerUnit = 0.05;    // dbar/s per bellows unit below neutral
        const double SinkLag = 10.0;            // s
        const double UnitsPerCount = 1.0 / 50000.0;
        const double BellowsStrokeLow = 10.0;
        const double BellowsStrokeHigh = 62.0;
        const double Step = 0.1;                // s

        static readonly object sync = new object();
        static readonly Random noise = new Random();
        static TimeSpan lastUpdate = Utility.GetMachineTime();
        static double bellows = 36.0;
        static double pressure = 0.0;
        static double sinkRate = 0.0;           // dbar/s, positive going down
        static bool motorOn;
        static bool moving;
        static int jogVelocity;

        static void Update()
        {
            TimeSpan now = Utility.GetMachineTime();
            double elapsed = (now - lastUpdate).TotalSeconds;
            lastUpdate = now;
            while (elapsed > 0)
            {
                double h = Math.Min(Step, elapsed);
                elapsed -= h;
                if (motorOn && moving)
                    bellows = Math.Max(BellowsStrokeLow, Math.Min(BellowsStrokeHigh, bellows + jogVelocity * UnitsPerCount * h));
                double targetRate = SinkRatePerUnit * (NeutralBellows - bellows);
                sinkRate += (targetRate - sinkRate) * h / SinkLag;
                pressure += sinkRate * h;
                if (pressure < 0)
                {
                    pressure = 0;
                    sinkRate = Math.Max(sinkRate, 0);
                }
                if (pressure > Settings.Bottom)
                {
                    pressure = Settings.Bottom;
                    sinkRate = Math.Min(sinkRate, 0);
                }
            }
        }

        /// <summary>Set by a test that needs the bellows somewhere the motor would take long to reach.</summary>
        public static double Bellows
        {
            get { lock (sync) { Update(); return bellows; } }
            set { lock (sync) { Update(); bellows = value; } }
        }

        public static double Pressure
        {
            get { lock (sync) { Update(); return pressure; } }
        }

        /// <summary>The pressure as the CTD reads it, with a little noise.</summary>
        public static double MeasuredPressure
        {
            get { lock (sync) { Update(); return pressure + (noise.NextDouble() - 0.5) * 0.04; } }
        }

        public static double WaterTemperature(double p)
        {
            return Math.Max(2.0, 20.0 - 0.1 * p);
        }

        public static double WaterSalinity(double p)
        {
            return 33.0 + 0.02 * p;
        }

        public static bool MotorRunning
        {
            get { lock (sync) { return motorOn && moving && jogVelocity != 0; } }
        }

        /// <summary>One Elmo command, without its ';'.</summary>
        public static void ElmoCommand(string command)
        {
            lock (sync)
            {
                Update();
                if (command == "MO=1")
                    motorOn = true;
                else if (command == "MO=0")
                {
                    motorOn = false;
                    moving = false;
                }
                else if (command.StartsWith("JV="))
                {
                    int value;
                    if (int.TryParse(command.Substring(3), out value))
                        jogVelocity = value;
                }
                else if (command == "BG")
                    moving = motorOn;
                else if (command == "ST")
                    moving = false;
            }
        }
    }

    /// <summary>The Elmo drive on COM3: reads the commands up to each ';' and drives the bellows.</summary>
    public class ElmoDrive : IFarEnd
    {
        readonly System.Text.StringBuilder command = new System.Text.StringBuilder();

        public void FromProgram(byte[] data)
        {
            lock (command)
            {
                foreach (byte b in data)
                {
                    if (b == (byte)';')
                    {
                        FloatModel.ElmoCommand(command.ToString().Trim());
                        command.Clear();
                    }
                    else
                        command.Append((char)b);
                }
            }
        }
    }

    /// <summary>
    /// The CN0254 ADC on SPI: each word read gives the channel that the config word selects,
    /// encoded as CN0254.scanAll decodes it. Channels: bellows position, battery volts (setting
    /// CPF_BATTERY), battery amps, 12 V amps, 3.3 V amps.
    /// </summary>
    public class CN0254Adc : SPISlave
    {
        /// <summary>The battery's volts; a test may run it down.</summary>
        public static double BatteryVolts = Settings.Battery;

        public override ushort Transfer(ushort word)
        {
            int channel = (word >> 9) & 7;
            bool motor = FloatModel.MotorRunning;
            double volts = 0;
            switch (channel)
            {
                case 0: volts = (FloatModel.Bellows + 2.28125) / 22.8125; break;
                case 1: volts = BatteryVolts / 8.87; break;
                case 2: volts = (motor ? 1.6 : 0.35) / 2.0; break;
                case 3: volts = (motor ? 1.2 : 0.15) / 2.5; break;
                case 4: volts = 0.08 / 2.5; break;
            }
            double raw = ((volts / -4.99) + 1.251586 + 6.35783e-06) / 3.81476e-05;
            return (ushort)Math.Max(0, Math.Min(65535, Math.Round(raw)));
        }
    }
}
