using System;
using System.Diagnostics;
using System.IO;
using DeviceStandIn;
using Xunit;

namespace RenviDex.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void Job10_TheProgramRunsAnArm9ImageToTheEndAndExitsWithZero()
        {
            using (Line line = new Line(new Board(false, false, null)))
            {
                ProcessStartInfo start = new ProcessStartInfo("dotnet");
                // Part.dll is taken from the test assembly's own output folder, so the program
                // must be built next to the tests.
                start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Part.dll"));
                foreach (string arg in new[] { "--port", line.Host, "--file", line.WriteFile("image.tgz", Line.Bytes(300, 16)), "--exit-prog-mode" })
                {
                    start.ArgumentList.Add(arg);
                }
                start.RedirectStandardOutput = true;
                using (Process program = Process.Start(start))
                {
                    // Standard output is read to its end before WaitForExit, so the child cannot
                    // block on a full pipe while the test waits for it to exit.
                    string output = program.StandardOutput.ReadToEnd();
                    Assert.True(program.WaitForExit(60000));
                    Assert.Equal(0, program.ExitCode);
                    Assert.StartsWith("RenviDex " + new ApplProgrammer().Version + "\n", output);
                    Assert.Contains("\nEntered programming mode.\n", output);
                    Assert.Contains("\n100 %\n", output);
                    Assert.EndsWith("\nError 0: Finished\n", output);
                    // The image is 300 random bytes, so a memory of 300 entries means every byte
                    // of the file reached the board.
                    Assert.Equal(300, line.Board.Memory.Count);
                }
            }
        }
    }
}
