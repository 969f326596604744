// Stand-in for the board that RenviDex programs: runs the Board stand-in on the device end of a
// pseudo-terminal pair and prints a line per request it receives, until it is stopped.
using System;
using System.Threading;

namespace DeviceStandIn
{
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2 || (args[1] != "arm9" && args[1] != "h8"))
            {
                Console.Error.WriteLine("usage: DeviceStandIn PORT arm9|h8 [--app-clear-unanswered] [--fail LOADER_COMMAND]");
                return 2;
            }
            int fail = Array.IndexOf(args, "--fail");
            Board board = new Board(args[1] == "h8", Array.IndexOf(args, "--app-clear-unanswered") >= 0,
                fail >= 0 && fail + 1 < args.Length ? args[fail + 1] : null);
            board.Logged = line => Console.WriteLine(line.StartsWith("IMAGE") ? line + Ranges(board) : line);
            board.Start(args[0]);
            Console.WriteLine(args[1] + " board on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        /// <summary>
        /// The address ranges the board's memory holds, as " start+length".
        /// </summary>
        static string Ranges(Board board)
        {
            string ranges = "";
            int start = -1;
            int next = -1;
            foreach (int address in board.Memory.Keys)
            {
                if (address != next)
                {
                    ranges += start < 0 ? "" : " " + start.ToString("X6") + "+" + (next - start);
                    start = address;
                }
                next = address + 1;
            }
            return start < 0 ? ranges : ranges + " " + start.ToString("X6") + "+" + (next - start);
        }
    }
}
