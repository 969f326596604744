using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using DeviceStandIn;
using Xunit;

namespace RenviDex.Tests
{
    /// <summary>
    /// One run a job through Global.app, against the board stand-in on a pty pair.
    /// </summary>
    public class JobTests
    {
        private const int Serial = (int)ProMode.SerialMode;
        /// <summary>
        /// BlockA's 300 bytes at 0x200000 need two 250-byte packages; BlockB's 40 bytes at 0x210000
        /// fit in one.
        /// </summary>
        private static readonly (int, byte[]) BlockA = (0x200000, Line.Bytes(300, 3));
        private static readonly (int, byte[]) BlockB = (0x210000, Line.Bytes(40, 4));

        private static void AssertFinished(ApplProgrammer app)
        {
            Assert.Equal(100, app.getPctDone());
            Assert.Equal((int)ErrorNo.Ok, app.getErrorNo());
            Assert.Equal("Finished", app.getErrorMessage());
        }

        /// <summary>
        /// Reads the same error through GetLastErrorInfo, getErrorNo, LastErrorNumber and
        /// getErrorMessage, so all four readouts must agree.
        /// </summary>
        private static void AssertError(ApplProgrammer app, ErrorNo expected, string text)
        {
            int errorNo;
            string errorMessage;
            app.GetLastErrorInfo(out errorNo, out errorMessage);
            Assert.Equal(((int)expected, text), (errorNo, errorMessage));
            Assert.Equal(errorNo, app.getErrorNo());
            Assert.Equal(errorNo, app.LastErrorNumber);
            Assert.Equal(text, app.getErrorMessage());
        }

        /// <summary>
        /// The board logs each package as "PROGRAM", its address in six hex digits and its byte
        /// count, so this list shows the package layout.
        /// </summary>
        private static List<string> Programs(Board board)
        {
            return board.Log.Where(l => l.StartsWith("PROGRAM")).ToList();
        }

        /// <summary>
        /// Starts an H8 run of blocks A and B; the two-block layout of job 3.
        /// </summary>
        private static ApplProgrammer StartH8(Line line, bool clearMemory)
        {
            ApplProgrammer app = line.NewApp();
            app.ProgrammingFileName = line.WriteFile("image.a37", Line.A37(BlockA, BlockB));
            app.ClearMemory = clearMemory;
            Assert.True(app.StartProgramming(Serial, false, (int)DetectMode.H8));
            return app;
        }

        /// <summary>
        /// 610 bytes split into 250 at 0, 250 at 0xFA (250) and 110 at 0x1F4 (500), then an empty
        /// package at 0x262 (610) ends the image.
        /// </summary>
        [Fact]
        public void Job1_Arm9ImageIsWrittenIn250BytePackagesAndTheBoardHoldsExactlyIt()
        {
            using (Line line = new Line(new Board(false, false, null)))
            {
                byte[] image = Line.Bytes(610, 1);
                ApplProgrammer app = line.NewApp();
                app.ProgrammingFileName = line.WriteFile("image.tgz", image);
                Assert.True(app.StartProgramming(Serial, true));
                Line.Follow(app);

                AssertFinished(app);
                // Keys 0 to 609 with exactly the image's values show that nothing was written
                // twice, skipped or placed outside the image.
                Assert.Equal(Enumerable.Range(0, 610), line.Board.Memory.Keys);
                Assert.Equal(image, line.Board.Memory.Values);
                Assert.Equal(new[] { "PROGRAM 000000 250", "PROGRAM 0000FA 250", "PROGRAM 0001F4 110", "PROGRAM 000262 0" },
                    Programs(line.Board));
                // With exitProgMode true, the run starts with the application restart and ends by
                // leaving command mode.
                Assert.Equal("RESTART", line.Board.Log.First());
                Assert.Equal("EXIT_CMD_MODE", line.Board.Log.Last());
            }
        }

        [Fact]
        public void Job2_ClearAckedByTheApplicationReplacesTheRestartAndSkipsTheLoaderErase()
        {
            // This board answers the application's clear request and reboots into its loader, so
            // the run needs no RESTART and no loader erase.
            using (Line line = new Line(new Board(false, false, null)))
            {
                ApplProgrammer app = line.NewApp();
                app.ProgrammingFileName = line.WriteFile("image.tgz", Line.Bytes(100, 2));
                app.ClearMemory = true;
                Assert.True(app.StartProgramming(Serial, false, (int)DetectMode.ARM9));
                Line.Follow(app);

                AssertFinished(app);
                Assert.Equal("CLEAR", line.Board.Log.First());
                Assert.DoesNotContain("RESTART", line.Board.Log);
                Assert.DoesNotContain(line.Board.Log, l => l.StartsWith("CLEAR_MEM"));
            }
        }

        [Fact]
        public void Job2_ClearUnansweredByTheApplicationRunsTheLoaderEraseBeforeTheImage()
        {
            using (Line line = new Line(new Board(false, true, null)))
            {
                byte[] image = Line.Bytes(100, 2);
                ApplProgrammer app = line.NewApp();
                app.ProgrammingFileName = line.WriteFile("image.tgz", image);
                app.ClearMemory = true;
                Assert.True(app.StartProgramming(Serial, false, (int)DetectMode.ARM9));
                List<string> messages = Line.Follow(app);

                AssertFinished(app);
                Assert.Contains("Clear Memory Done.", messages);
                List<string> log = line.Board.Log;
                Assert.Equal("CLEAR unanswered", log[0]);
                // Two status polls are expected because the board answers the first
                // CLEAR_MEM_STATUS with BUSY and the second with SUCCESS.
                Assert.Equal(new[] { "CLEAR_MEM pattern FF", "CLEAR_MEM_STATUS", "CLEAR_MEM_STATUS", "GO" },
                    log.SkipWhile(l => !l.StartsWith("CLEAR_MEM")).Take(4));
                Assert.Equal(image, line.Board.Memory.Values);
            }
        }

        [Fact]
        public void Job2_H8ClearUnansweredIsSentAgainOnceTheNewApplicationAnswers()
        {
            using (Line line = new Line(new Board(true, true, null)))
            {
                ApplProgrammer app = StartH8(line, true);
                Line.Follow(app);

                AssertFinished(app);
                List<string> log = line.Board.Log;
                Assert.Equal("CLEAR unanswered", log[0]);
                // After the image the H8 board reboots into its application, which now answers.
                // The run sets a variable and sends the clear again, and this time it is
                // acknowledged.
                Assert.Equal(new[] { "IMAGE 340 bytes", "SET_VAR", "CLEAR" }, log.Skip(log.Count - 3));
            }
        }

        [Fact]
        public void Job3_H8BlocksAreWrittenAtTheirAddressesWithTheCrcTrailer()
        {
            using (Line line = new Line(new Board(true, false, null)))
            {
                ApplProgrammer app = StartH8(line, false);
                Line.Follow(app);

                AssertFinished(app);
                Assert.Equal(BlockA.Item2, Line.Read(line.Board, BlockA.Item1, 300));
                Assert.Equal(BlockB.Item2, Line.Read(line.Board, BlockB.Item1, 40));
                // 340 is 300 + 40: on H8 the board drops the last package, the trailer, before it
                // copies packages into Memory.
                Assert.Equal(340, line.Board.Memory.Count);
                Assert.True(line.Board.TrailerCrcOk);
                // 0x2000FA is 0x200000 + 250, 0x210028 is 0x210000 + 40 and holds the 7-byte
                // trailer, and the empty package follows at 0x21002F.
                Assert.Equal(new[] { "PROGRAM 200000 250", "PROGRAM 2000FA 50", "PROGRAM 210000 40", "PROGRAM 210028 7", "PROGRAM 21002F 0" },
                    Programs(line.Board));
            }
        }

        [Theory]
        [InlineData(true, "H8 detected.")]
        [InlineData(false, "ARM9 detected.")]
        public void Job4_DetectingProgramsTheImageOfTheBoardThatAnswers(bool isH8, string detected)
        {
            using (Line line = new Line(new Board(isH8, false, null)))
            {
                byte[] arm9Image = Line.Bytes(260, 5);
                ApplProgrammer app = line.NewApp();
                app.ProgrammingFileName = line.WriteFile("image.tgz", arm9Image);
                app.ProgrammingH8FileName = line.WriteFile("image.a37", Line.A37(BlockB));
                Assert.True(app.StartProgramming(Serial, true, (int)DetectMode.Detecting));
                List<string> messages = Line.Follow(app);

                AssertFinished(app);
                Assert.Contains(detected, messages);
                // Only the detected board's image may appear in Memory; the H8 case holds BlockB
                // alone.
                Assert.Equal(isH8 ? BlockB.Item2 : arm9Image, line.Board.Memory.Values);
                if (!isH8)
                {
                    // The H8 probe went first and the ARM9 loader left it unanswered.
                    Assert.Equal("GO unanswered", line.Board.Log[1]);
                }
            }
        }

        [Theory]
        [InlineData(true, "H8 detected.", "missing.a37")]
        [InlineData(false, "ARM9 detected.", "missing.tgz")]
        public void Job4_DetectedBoardWithoutItsImageFailsWithTheFileError(bool isH8, string detected, string missing)
        {
            using (Line line = new Line(new Board(isH8, false, null)))
            {
                ApplProgrammer app = line.NewApp();
                // Neither file exists; detection still runs, and only then does the missing file
                // of the detected board end the run.
                app.ProgrammingFileName = Path.Combine(line.Folder, "missing.tgz");
                app.ProgrammingH8FileName = Path.Combine(line.Folder, "missing.a37");
                Assert.True(app.StartProgramming(Serial, true, (int)DetectMode.Detecting));
                List<string> messages = Line.Follow(app);

                Assert.Contains(detected, messages);
                Assert.Equal("Programming the device FAILED", messages.Last());
                Assert.NotEqual(100, app.getPctDone());
                AssertError(app, ErrorNo.FileNotFound, "File " + missing + " not found");
                Assert.Empty(Programs(line.Board));
                // The ARM9 board still leaves programming mode.
                Assert.Equal(!isH8, line.Board.Log.Contains("EXIT_CMD_MODE"));
            }
        }

        [Fact]
        public void Job5_TftpTellsTheBoardTheServerAndFile()
        {
            using (Line line = new Line(new Board(false, false, null)))
            {
                ApplProgrammer app = line.NewApp();
                app.TFTPServerIPAddress = "127.0.0.1";
                // In TFTP mode the file name is passed to the board unchanged rather than opened
                // locally.
                app.ProgrammingFileName = "fw/image.tgz";
                Assert.True(app.StartProgramming((int)ProMode.TFTPMode, true));
                Line.Follow(app);

                AssertFinished(app);
                Assert.Equal("127.0.0.1", line.Board.TftpAddress);
                Assert.Equal("fw/image.tgz", line.Board.TftpFile);
                // Each status is polled twice because the board answers BUSY once before SUCCESS;
                // leaving command mode comes last.
                Assert.Equal(new[] { "UPLOAD_STATUS", "UPLOAD_STATUS", "UNPACK_STATUS", "UNPACK_STATUS", "EXIT_CMD_MODE" },
                    line.Board.Log.Skip(line.Board.Log.Count - 5));
            }
        }

        /// <summary>
        /// Follows the run until the message comes.
        /// </summary>
        private static void WaitFor(ApplProgrammer app, string expected)
        {
            // Polls every 10 ms for up to 20 seconds; if the message never comes, the final
            // assertion fails and shows the last message read.
            Stopwatch watch = Stopwatch.StartNew();
            string message = null;
            while (message != expected && watch.Elapsed.TotalSeconds < 20)
            {
                int pctDone;
                bool isProgramming;
                app.GetProgressInfo(out pctDone, out message, out isProgramming);
                Thread.Sleep(10);
            }
            Assert.Equal(expected, message);
        }

        [Fact]
        public void Job6_StopEndsARunNoBoardAnswersAndANewStartWorks()
        {
            // No board is started: the test opens the device end itself, so it sees what the run
            // sends and nothing ever answers.
            using (Line line = new Line(null))
            {
                ApplProgrammer app = line.NewApp();
                app.ProgrammingFileName = line.WriteFile("image.tgz", Line.Bytes(100, 6));
                using (SerialPort device = new SerialPort(line.Device))
                {
                    device.Open();
                    Assert.True(app.StartProgramming(Serial, true));
                    WaitFor(app, "Entering the programming mode...");
                    Thread.Sleep(300);
                    // Bytes waiting after 300 ms show that the run has been sending to the
                    // unanswering device.
                    Assert.NotEqual(0, device.BytesToRead);

                    Stopwatch watch = Stopwatch.StartNew();
                    // StopProgramming must return true and end the run within a second, even
                    // though the run is waiting on a silent device.
                    Assert.True(app.StopProgramming());
                    Assert.False(app.IsProgramming);
                    Assert.InRange(watch.ElapsedMilliseconds, 0, 1000);
                    Thread.Sleep(100);
                    // Bytes already in flight are discarded first; a second of silence afterwards
                    // shows the run no longer writes to the port.
                    device.DiscardInBuffer();
                    Thread.Sleep(1000);
                    Assert.Equal(0, device.BytesToRead);
                }

                // The same programmer and port are then used with a board attached, so the stopped
                // run must leave them reusable.
                line.StartBoard(new Board(false, false, null));
                Assert.True(app.StartProgramming(Serial, true));
                Line.Follow(app);
                AssertFinished(app);
            }
        }

        [Fact]
        public void Job7_ProgressGivesTheFlowsMessagesInOrderAndRisesTo100()
        {
            using (Line line = new Line(new Board(true, false, null)))
            {
                ApplProgrammer app = StartH8(line, false);
                List<int> percents = new List<int>();
                List<string> messages = Line.Follow(app, percents);

                // The list is compared whole, so any extra, missing or reordered message fails the
                // test.
                Assert.Equal(new[]
                {
                    "Verify " + Path.Combine(line.Folder, "image.a37"), "Loading file...", "Exit the application.",
                    "Entering the programming mode...", "Entered programming mode.", "Start serial download process.",
                    "Downloading...", "Serial download process is DONE.",
                }, messages);
                // The percentages must never fall, must end at 100 and must include some value
                // strictly between 6 and 100.
                Assert.Equal(percents.OrderBy(p => p), percents);
                Assert.Equal(100, percents.Last());
                Assert.Contains(percents, p => p > 6 && p < 100);
            }
        }

        [Fact]
        public void Job8_RefusedStartsReportTheirErrorNumberAndText()
        {
            using (Line line = new Line(null))
            {
                ApplProgrammer app = line.NewApp();
                app.ProgrammingFileName = Path.Combine(line.Folder, "missing.tgz");
                // With no board attached, these starts are refused by StartProgramming itself,
                // before any board traffic.
                Assert.False(app.StartProgramming(Serial, false));
                AssertError(app, ErrorNo.FileNotFound, "File missing.tgz not found");

                app.ProgrammingFileName = line.WriteFile("image.tgz", Line.Bytes(10, 7));
                // The file now exists, but it holds plain bytes with a .tgz name, and an H8 run
                // refuses it as the wrong format.
                Assert.False(app.StartProgramming(Serial, false, (int)DetectMode.H8));
                AssertError(app, ErrorNo.WrongeFileType, "Wronge file format");

                Assert.False(app.StartProgramming(Serial, false, (int)DetectMode.NotDefined));
                AssertError(app, ErrorNo.DetectModeNotSuppported, "Dectecting mode is not supported");

                // 300 is outside the 0 to 255 range of an IPv4 octet.
                app.TFTPServerIPAddress = "300.1.2.3";
                Assert.False(app.StartProgramming((int)ProMode.TFTPMode, false));
                AssertError(app, ErrorNo.InvalidTFTPServerIPAddress, "TFTP server IP address 300.1.2.3 invalid");
                Assert.False(app.IsProgramming);
            }
        }

        [Fact]
        public void Job8_StartWhileARunIsInProgressIsRefusedAndLogged()
        {
            using (Line line = new Line(null))
            {
                ApplProgrammer app = line.NewApp();
                app.ProgrammingFileName = line.WriteFile("image.tgz", Line.Bytes(10, 8));
                // The first start is accepted and stays in progress because no board answers it;
                // the second start is refused and leaves a message.
                Assert.True(app.StartProgramming(Serial, false));
                Assert.False(app.StartProgramming(Serial, false));
                // The refused start leaves the run in progress.
                Assert.True(app.IsProgramming);
                WaitFor(app, "Failed to start a new programming, because programming is already in progress.");
                app.StopProgramming();
            }
        }

        [Theory]
        [InlineData("PROGRAM", (int)ProMode.SerialMode, ErrorNo.ProgrammingFailed, "Failed to program the device")]
        [InlineData("UNPACK_STATUS", (int)ProMode.SerialMode, ErrorNo.FailedUnpacking, "Failed to unpack the file")]
        [InlineData("UPLOAD_STATUS", (int)ProMode.TFTPMode, ErrorNo.FailedTFTPDownload, "Failed to download the file via TFTP.")]
        [InlineData("CLEAR_MEM_STATUS", (int)ProMode.SerialMode, ErrorNo.ClearMemFailed, "Clear Memory Failed.")]
        public void Job8_BoardReportedFailureEndsTheRunWithItsError(string failStep, int mode, ErrorNo expected, string text)
        {
            // The loader erase runs only when the application left the clear request unanswered.
            bool clearMemory = failStep == "CLEAR_MEM_STATUS";
            // The board answers the named command with FAILURE. A status poll reports that failure
            // on its first answer, because BUSY only replaces a SUCCESS.
            using (Line line = new Line(new Board(false, clearMemory, failStep)))
            {
                ApplProgrammer app = line.NewApp();
                app.ClearMemory = clearMemory;
                app.ProgrammingFileName = line.WriteFile("image.tgz", Line.Bytes(100, 9));
                // The TFTP address is set in every row; only the TFTPMode row uses it.
                app.TFTPServerIPAddress = "127.0.0.1";
                Assert.True(app.StartProgramming(mode, true));
                List<string> messages = Line.Follow(app);

                Assert.Equal("Programming the device FAILED", messages.Last());
                Assert.NotEqual(100, app.getPctDone());
                AssertError(app, expected, text);
            }
        }

        [Fact]
        public void Job8_H8FileThatFailsToParseFailsTheRunBeforeAnyPackage()
        {
            using (Line line = new Line(new Board(true, false, null)))
            {
                ApplProgrammer app = line.NewApp();
                byte[] file = Line.A37(BlockA, BlockB);
                // The first record's second data byte is no longer hex.
                file[23] = (byte)'Z';
                app.ProgrammingFileName = line.WriteFile("image.a37", file);
                Assert.True(app.StartProgramming(Serial, false, (int)DetectMode.H8));
                Line.Follow(app);

                Assert.NotEqual(100, app.getPctDone());
                AssertError(app, ErrorNo.ParseFile, "Not able to parse the file");
                Assert.Empty(Programs(line.Board));
            }
        }

        [Fact]
        public void Job9_VersionIsMajorDotTwoDigitMinorOfTheAssembly()
        {
            // A fresh programmer replaces Global.app. For example, assembly version 2.3 must give
            // "2.03": the minor part is padded to two digits.
            Global.app = new ApplProgrammer();
            Version version = typeof(ApplProgrammer).Assembly.GetName().Version;
            Assert.Matches(@"^\d+\.\d\d$", Global.app.Version);
            Assert.Equal(version.Major + "." + version.Minor.ToString("00"), Global.app.Version);
        }
    }
}
