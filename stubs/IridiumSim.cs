// Stand-in for the Iridium modem on COM2 and the shore behind it. It echoes each command and
// answers OK or ERROR, +CSQ:n, READY to AT+SBDWT and then takes the text up to CR (appended to the
// file of the setting CPF_MO, what the float sent), +SBDIX: with the session's status, and
// +SBDRT: with the message from shore: each session takes the first line of the file of the
// setting CPF_MT, one message from shore.
using System;
using System.Collections.Generic;
using System.IO;

namespace Host
{
    public class IridiumModem : SerialDevice
    {
        const int AnswerMs = 100;
        const int SessionMs = 3000;

        readonly Random sky = new Random();
        bool takingText;
        int momsn;
        int mtmsn;
        string mtMessage = "";

        public IridiumModem() : base("COM2", '\r')
        {
        }

        protected override void Command(string command)
        {
            if (takingText)
            {
                takingText = false;
                File.AppendAllText(Settings.MOFile, command + "\n");
                Reply("0", AnswerMs);
                Reply("OK", AnswerMs);
                return;
            }
            // Like a modem, it takes the command from its "AT"; what came before is line noise.
            int at = command.ToUpperInvariant().IndexOf("AT");
            command = (at > 0 ? command.Substring(at) : command).Trim();
            if (command.Length == 0)
                return;
            Reply(command, 20);
            switch (command.ToUpperInvariant())
            {
                case "AT&D0":
                case "AT&K0":
                case "AT+SBDD2":
                    Reply("OK", AnswerMs);
                    break;
                case "AT+CSQ":
                    Reply("+CSQ:" + sky.Next(3, 6).ToString(), AnswerMs);
                    Reply("OK", AnswerMs);
                    break;
                case "AT+SBDWT":
                    takingText = true;
                    Reply("READY", AnswerMs);
                    break;
                case "AT+SBDIX":
                    Session();
                    break;
                case "AT+SBDRT":
                    Reply("+SBDRT:", AnswerMs);
                    Reply(mtMessage, 10);
                    Reply("OK", 10);
                    break;
                default:
                    Reply("ERROR", AnswerMs);
                    break;
            }
        }

        void Session()
        {
            momsn++;
            List<string> fromShore = new List<string>();
            if (File.Exists(Settings.MTFile))
                foreach (string line in File.ReadAllLines(Settings.MTFile))
                    if (line.Trim().Length > 0)
                        fromShore.Add(line.Trim());
            int mtStatus = 0;
            int mtLength = 0;
            if (fromShore.Count > 0)
            {
                mtMessage = fromShore[0];
                fromShore.RemoveAt(0);
                File.WriteAllLines(Settings.MTFile, fromShore);
                mtmsn++;
                mtStatus = 1;
                mtLength = mtMessage.Length;
            }
            Reply(string.Format("+SBDIX: 0, {0}, {1}, {2}, {3}, {4}", momsn, mtStatus, mtmsn, mtLength, fromShore.Count), SessionMs);
            Reply("OK", 10);
        }
    }
}
