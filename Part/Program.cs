/*
 * Reads the options into the shared Global.app programmer, starts one programming run and polls
 * it, printing every message and every new percentage until the run ends. It then prints the last
 * error number and text. The exit code is 0 only when the run started and reached 100 percent, 1
 * otherwise, and 2 for bad usage.
 */
using System;
using System.Threading;
using RenviDex;

/// <summary>
/// The program's start: it creates the shared programmer, hands it the settings from the command
/// line, starts one run and prints its progress until it ends. The library's threads outlive a
/// run, so the process ends through Environment.Exit.
/// </summary>
public class Program
{
    private const string Usage = "usage: Part --port NAME [--file FILE] [--h8-file FILE] [--clear-memory] "
        + "[--tftp-server IP] [--mode SerialMode|TFTPMode] [--detect ARM9|H8|Detecting] [--exit-prog-mode]";

    public static void Main(string[] args)
    {
        Global.app = new RenviDex.ApplProgrammer();
        ProMode mode = ProMode.SerialMode;
        DetectMode detectMode = DetectMode.NotDefined;
        bool detectModeGiven = false;
        bool exitProgMode = false;
        bool portGiven = false;
        for (int i = 0; i < args.Length; i++)
        {
            // value is the next argument, or null after the last one. The two flags use continue,
            // so they skip both the null check below and the i++ that consumes a value.
            string value = i + 1 < args.Length ? args[i + 1] : null;
            bool known = true;
            switch (args[i])
            {
                case "--clear-memory": Global.app.ClearMemory = true; continue;
                case "--exit-prog-mode": exitProgMode = true; continue;
                case "--port": Global.app.PortName = value; portGiven = value != null; break;
                case "--file": Global.app.ProgrammingFileName = value; break;
                case "--h8-file": Global.app.ProgrammingH8FileName = value; break;
                case "--tftp-server": Global.app.TFTPServerIPAddress = value; break;
                // Enum.IsDefined is needed because TryParse also accepts any numeric string, such
                // as "7", that names no member.
                case "--mode": known = Enum.TryParse(value, true, out mode) && Enum.IsDefined(mode); break;
                case "--detect":
                    // detectModeGiven is true only for a parsed, defined mode, so only a valid
                    // --detect selects the three-argument StartProgramming.
                    known = detectModeGiven = Enum.TryParse(value, true, out detectMode) && Enum.IsDefined(detectMode);
                    break;
                default: known = false; break;
            }
            if (!known || value == null)
            {
                Exit(Usage, 2);
            }
            i++;
        }
        if (!portGiven)
        {
            Exit(Usage, 2);
        }

        Console.WriteLine("RenviDex " + Global.app.Version);
        // Setting e.Cancel keeps the process alive after Ctrl+C; the loop below then sees the
        // stopped run and exits normally.
        Console.CancelKeyPress += (sender, e) =>
        {
            e.Cancel = true;
            Global.app.StopProgramming();
        };
        bool started = detectModeGiven
            ? Global.app.StartProgramming((int)mode, exitProgMode, (int)detectMode)
            : Global.app.StartProgramming((int)mode, exitProgMode);

        int pctShown = -1;
        while (true)
        {
            int pctDone;
            string message;
            bool isProgramming;
            Global.app.GetProgressInfo(out pctDone, out message, out isProgramming);
            if (message != null)
            {
                Console.WriteLine(message);
            }
            // A percentage is printed only when it differs from the last one, so slow steps do not
            // repeat the same line.
            if (started && pctDone != pctShown)
            {
                Console.WriteLine(pctDone + " %");
                pctShown = pctDone;
            }
            // The loop ends only when a poll brings no message and the run is over or never
            // started, so queued messages are all printed first.
            if (message == null && (!started || !isProgramming))
            {
                break;
            }
            // The loop sleeps only after an empty poll, so a backlog of messages drains without
            // delay.
            if (message == null)
            {
                Thread.Sleep(100);
            }
        }
        int errorNo;
        string errorMessage;
        Global.app.GetLastErrorInfo(out errorNo, out errorMessage);
        Exit("Error " + errorNo + ": " + errorMessage, started && Global.app.getPctDone() == 100 ? 0 : 1);
    }

    private static void Exit(string line, int exitCode)
    {
        Console.WriteLine(line);
        Environment.Exit(exitCode);
    }
}
