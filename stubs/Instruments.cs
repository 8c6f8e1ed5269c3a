// Stand-ins for the smaller instruments, reading the simulated float and the clock: the FLBB on
// COM5, the oxygen optode on COM6, the GPS on I2C 66, the LPS331 (I2C 93) and SHT21 (I2C 64)
// inside the hull.
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.SPOT.Hardware;

namespace Host
{
    /// <summary>FLBB: $pkt sets the lines a run sends; $run sends them, a second apart.</summary>
    public class FLBBSensor : SerialDevice
    {
        int packets = 1;

        public FLBBSensor() : base("COM5", '\n')
        {
        }

        protected override void Command(string command)
        {
            command = command.Trim().TrimStart('!');
            int value;
            if (command.StartsWith("$pkt ") && int.TryParse(command.Substring(5), out value) && value > 0)
                packets = value;
            else if (command == "$run")
            {
                for (int i = 0; i < packets; i++)
                {
                    double p = FloatModel.Pressure;
                    int chl = (int)(50 + 400 * Math.Exp(-p / 30.0));
                    int bb = (int)(80 + 150 * Math.Exp(-p / 50.0));
                    DateTime now = DateTime.Now;
                    Reply(now.ToString("MM/dd/yy") + "\t" + now.ToString("HH:mm:ss") + "\t695\t" + chl + "\t700\t" + bb + "\t555", 1000);
                }
            }
        }
    }

    /// <summary>Oxygen optode: Get_All lists its settings, Do_Sample gives a measurement.</summary>
    public class OxygenOptode : SerialDevice
    {
        public OxygenOptode() : base("COM6", '\n')
        {
        }

        protected override void Command(string command)
        {
            command = command.Trim();
            if (command == "Get_All")
            {
                Reply("Product Name\t4330\t1207\tOxygen Optode", 100);
                Reply("Serial Number\t4330\t1207\t1207", 20);
                Reply("Interval\t4330\t1207\t2.000000E+00", 20);
            }
            else if (command == "Do_Sample")
            {
                double t = FloatModel.WaterTemperature(FloatModel.Pressure);
                double saturation = 92.0 + 0.2 * t;
                double concentration = saturation / 100.0 * (14.6 - 0.39 * t + 0.0072 * t * t) * 31.25;
                Reply(string.Format("MEASUREMENT\t4330\t1207\tO2Concentration(uM)\t{0:F3}\tAirSaturation(%)\t{1:F3}\tTemperature(Deg.C)\t{2:F3}",
                    concentration, saturation, t), 800);
            }
        }
    }

    /// <summary>
    /// GPS: a write of $PUBX,00 or $PUBX,04 queues the reply (a fixed position with HDOP under 5,
    /// the current UTC time); register 0xFD/0xFE give the count waiting, 0xFF the next byte.
    /// </summary>
    public class GPSReceiver : I2CSlave
    {
        readonly Queue<byte> waiting = new Queue<byte>();
        byte register = 0xFF;

        static string Sentence(string body)
        {
            byte sum = 0;
            foreach (char c in body)
                sum ^= (byte)c;
            return "$" + body + "*" + sum.ToString("X2") + "\r\n";
        }

        public override int Write(byte[] data)
        {
            string text = Encoding.ASCII.GetString(data);
            DateTime utc = DateTime.UtcNow;
            string body = null;
            if (text.StartsWith("$PUBX,00"))
                body = "PUBX,00," + utc.ToString("HHmmss.ff") + ",4736.25000,N,12220.50000,W,4.512,G3,2.1,3.0,0.010,0.00,0.000,,0.92,1.19,0.77,9,0,0";
            else if (text.StartsWith("$PUBX,04"))
                body = "PUBX,04," + utc.ToString("HHmmss.ff") + "," + utc.ToString("ddMMyy") + "," +
                    (((int)utc.DayOfWeek * 86400) + utc.TimeOfDay.TotalSeconds).ToString("F2") + ",2400,18,-1500,-2650.000,21,";
            else if (data.Length > 0)
                register = data[0];
            if (body != null)
                foreach (char c in Sentence(body))
                    waiting.Enqueue((byte)c);
            return data.Length;
        }

        public override int Read(byte[] buffer)
        {
            for (int i = 0; i < buffer.Length; i++)
            {
                if (register == 0xFD || register == 0xFE)
                {
                    buffer[i] = (byte)(register == 0xFD ? waiting.Count >> 8 : waiting.Count & 0xFF);
                    register++;
                }
                else
                    buffer[i] = waiting.Count > 0 ? waiting.Dequeue() : (byte)0xFF;
            }
            return buffer.Length;
        }
    }

    /// <summary>The air inside the hull: its temperature follows the water, its pressure the gas law.</summary>
    static class Hull
    {
        public static double Temperature
        {
            get { return 15.0 + 0.25 * FloatModel.WaterTemperature(FloatModel.Pressure); }
        }

        public static double Pressure
        {
            get { return 1000.0 * (Temperature + 273.15) / 288.15; }
        }

        public static double Humidity
        {
            get { return 45.0 - (Temperature - 20.0); }
        }
    }

    /// <summary>LPS331 pressure sensor: register writes, then one-byte register reads.</summary>
    public class LPS331Sensor : I2CSlave
    {
        byte register;

        public override int Write(byte[] data)
        {
            if (data.Length > 0)
                register = data[0];
            return data.Length;
        }

        public override int Read(byte[] buffer)
        {
            int rawPressure = (int)Math.Round(Hull.Pressure * 4096.0);
            short rawTemperature = (short)Math.Round((Hull.Temperature - 42.5) * 480.0);
            byte value = 0;
            switch (register)
            {
                case 40: value = (byte)rawPressure; break;
                case 41: value = (byte)(rawPressure >> 8); break;
                case 42: value = (byte)(rawPressure >> 16); break;
                case 43: value = (byte)rawTemperature; break;
                case 44: value = (byte)(rawTemperature >> 8); break;
            }
            // Every byte of a multi-byte read gets the value of the one register last written. The
            // LPS331 instead moves on to the next register for each byte when the top bit of the
            // sub-address is set. Registers outside 40 to 44 read 0 here, including the identity
            // register, which gives a fixed nonzero value on the sensor.
            for (int i = 0; i < buffer.Length; i++)
                buffer[i] = value;
            return buffer.Length;
        }
    }

    /// <summary>SHT21 humidity sensor: 0xE5 measures humidity, 0xE3 temperature; MSB, LSB, CRC.</summary>
    public class SHT21Sensor : I2CSlave
    {
        byte command;

        public override int Write(byte[] data)
        {
            if (data.Length > 0)
                command = data[0];
            return data.Length;
        }

        public override int Read(byte[] buffer)
        {
            int raw = command == 229
                ? (int)((Hull.Humidity + 6.0) / 125.0 * 65536.0) & 0xFFFC | 0x2
                : (int)((Hull.Temperature + 46.85) / 175.72 * 65536.0) & 0xFFFC;
            byte[] reply = new byte[] { (byte)(raw >> 8), (byte)raw, 0 };
            byte crc = 0;
            for (int i = 0; i < 2; i++)
            {
                crc ^= reply[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 0x80) != 0 ? (byte)((crc << 1) ^ 0x31) : (byte)(crc << 1);
            }
            reply[2] = crc;
            Array.Copy(reply, buffer, Math.Min(buffer.Length, reply.Length));
            return buffer.Length;
        }
    }
}
