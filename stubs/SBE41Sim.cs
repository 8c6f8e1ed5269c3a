// Stand-in for the SBE41 CTD on COM4, reading the simulated float. It answers the commands that
// src/SBE41.cs sends, ended CR: the wake (LF CR) with "S>", fp with the pressure, pts with
// "p, t, s", ds, dc, startprofile (then a PTS line every 3 s from the pump's start, about 10 s
// later, each kept), stopprofile, and dd with the kept lines.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Host
{
    public class SBE41Ctd : SerialDevice
    {
        const int AnswerMs = 50;
        const int PumpStartMs = 10000;
        const int SamplePeriodMs = 3000;

        readonly List<string> kept = new List<string>();
        readonly Timer sampler;
        bool profiling;

        public SBE41Ctd() : base("COM4", '\r')
        {
            sampler = new Timer(SampleWhileProfiling, null, Timeout.Infinite, Timeout.Infinite);
        }

        static string PTSLine()
        {
            double p = FloatModel.MeasuredPressure;
            return string.Format("{0,7:F2}, {1,7:F4}, {2,7:F4}", p,
                FloatModel.WaterTemperature(p), FloatModel.WaterSalinity(p));
        }

        protected override void Command(string command)
        {
            command = command.Trim();
            if (command.Length == 0)
                Reply("S>", AnswerMs);
            else if (command == "fp")
                Reply(" " + FloatModel.MeasuredPressure.ToString("F2").PadLeft(7), AnswerMs);
            else if (command == "pts")
                Reply(PTSLine(), AnswerMs);
            else if (command == "ds")
            {
                Reply("SBE 41 V 2.0  SERIAL NO. 4127", AnswerMs);
                Reply("real-time output is PTS", AnswerMs);
            }
            else if (command == "dc")
                Reply("POFFSET = 0.000000e+00", AnswerMs);
            else if (command.StartsWith("startprofile"))
            {
                lock (kept)
                {
                    kept.Clear();
                    profiling = true;
                }
                Reply("profile started", AnswerMs);
                sampler.Change(PumpStartMs, SamplePeriodMs);
            }
            else if (command == "stopprofile")
            {
                lock (kept)
                {
                    profiling = false;
                }
                sampler.Change(Timeout.Infinite, Timeout.Infinite);
                Reply("profile stopped", AnswerMs);
            }
            else if (command == "dd")
            {
                lock (kept)
                {
                    foreach (string line in kept)
                        Reply(line, 5);
                }
                Reply("upload complete", AnswerMs);
            }
        }

        void SampleWhileProfiling(object state)
        {
            lock (kept)
            {
                if (!profiling)
                    return;
                string line = PTSLine();
                kept.Add(line);
                Reply(line, 0);
            }
        }
    }
}
