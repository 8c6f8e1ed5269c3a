/*
 * End-to-end test of the built program. It runs as a separate dotnet process in a fresh temporary
 * folder, with its SD card, MO and MT files redirected there through environment variables. A
 * background thread copies its standard output into a shared buffer, and the test polls that
 * buffer while typing commands on standard input. After a 6 dbar dive returns to SurfaceOps, the
 * test sends $EXIT. It then checks the order of the milestones on the console, the two log files
 * and the MO file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using CPF;
using Xunit;

namespace CPF.Tests
{
    /// <summary>The built program, started as the README says, run by an operator on its console.</summary>
    public class MissionRunTests
    {
        /// <summary>
        /// Appended by the reader thread and read through Console, both under a lock on this
        /// builder.
        /// </summary>
        readonly StringBuilder console = new StringBuilder();

        string Console
        {
            get { lock (console) { return console.ToString(); } }
        }

        /// <summary>
        /// Polls every 500 ms. All waits share one deadline, so the whole run gets 20 minutes.
        /// </summary>
        bool WaitForConsole(Func<string, bool> condition, DateTime deadline)
        {
            while (!condition(Console))
            {
                if (DateTime.UtcNow > deadline)
                    return false;
                Thread.Sleep(500);
            }
            return true;
        }

        [Fact]
        public void TheProgramStartsDivesToSixDbarAndComesBackToSurfaceOps()
        {
            DateTime deadline = DateTime.UtcNow.AddMinutes(20);
            string folder = Path.Combine(Path.GetTempPath(), "cpf-mission-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // The assembly path is quoted so a path with spaces stays one argument.
            ProcessStartInfo start = new ProcessStartInfo("dotnet", "\"" + typeof(Program).Assembly.Location + "\"")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                WorkingDirectory = folder
            };
            start.Environment["CPF_SD"] = Path.Combine(folder, "SD");
            start.Environment["CPF_MO"] = Path.Combine(folder, "mo.txt");
            start.Environment["CPF_MT"] = Path.Combine(folder, "mt.txt");

            using (Process program = Process.Start(start))
            {
                Thread reader = new Thread(() =>
                {
                    // Reads raw bytes rather than lines, so text without a line end still reaches
                    // the buffer. NULs are removed from the text.
                    Stream output = program.StandardOutput.BaseStream;
                    byte[] buffer = new byte[4096];
                    int count;
                    while ((count = output.Read(buffer, 0, buffer.Length)) > 0)
                        lock (console)
                            console.Append(Encoding.ASCII.GetString(buffer, 0, count).Replace("\0", ""));
                });
                reader.IsBackground = true;
                reader.Start();
                // Standard error is redirected and read but discarded, so the child never blocks
                // on a full error pipe.
                program.ErrorDataReceived += (sender, e) => { };
                program.BeginErrorReadLine();
                try
                {
                    Assert.True(WaitForConsole(c => c.Contains("Engr Logger Initialized"), deadline), "no start-up");
                    program.StandardInput.Write("$T,0\n");
                    program.StandardInput.Flush();
                    // A one-second gap separates the two commands.
                    Thread.Sleep(1000);
                    program.StandardInput.Write("$D,6\n");
                    program.StandardInput.Flush();

                    // Waits for a binavg line with at least one depth, T and S triple and a
                    // SurfaceOps entry after it. On failure, the message lists every state
                    // entered.
                    Assert.True(WaitForConsole(c => Regex.IsMatch(c, @"binavg: (\d+,\d+\.\d\d,\d+\.\d\d,)+") &&
                        c.LastIndexOf("SurfaceOps      \tState Entry") > c.IndexOf("binavg: "), deadline),
                        "no dive back to SurfaceOps; states: " + string.Join(", ",
                        Regex.Matches(Console, @"([^\t\n]+?)\s*\tState Entry").Select(m => m.Groups[1].Value)));
                    program.StandardInput.Write("$EXIT\n");
                    program.StandardInput.Flush();
                    Assert.True(program.WaitForExit(60000), "$EXIT did not end the program");
                }
                finally
                {
                    // A program still running after a failure is killed, so it does not outlive
                    // the test.
                    if (!program.HasExited)
                        program.Kill();
                }
            }

            string run = Console;
            Assert.Contains("descend depth = 6", run);
            int descend = run.IndexOf("Descend         \tState Entry");
            int startProfile = run.IndexOf("Got startprofile response");
            int ascend = run.IndexOf("Ascend          \tState Entry");
            int dumped = run.IndexOf("upload complete");
            int binavg = run.IndexOf("binavg: ");
            // Descend, the startprofile reply, Ascend, the upload and binavg must appear in that
            // order, each found by its first occurrence.
            Assert.True(descend > 0 && descend < startProfile && startProfile < ascend && ascend < dumped && dumped < binavg,
                "the dive went out of order");
            // The PID must be switched on between entering Descend and the startprofile reply.
            Assert.Contains("PID On", run.Substring(descend, startProfile - descend));

            string[] logs = Directory.GetFiles(Path.Combine(folder, "SD"));
            // Exactly two log files, each starting with the column header.
            Assert.Equal(2, logs.Length);
            foreach (string log in logs)
                Assert.StartsWith("$\tDate\tTime\tState\tComment", File.ReadAllText(log));
            Assert.Contains("SBDI Msg Num:1", File.ReadAllText(Path.Combine(folder, "mo.txt")));
            Directory.Delete(folder, true);
        }
    }
}
