using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace DuoPinball.Tests
{
    // Each test starts the built program as a user does, with the stand-ins of stubs/, and reads
    // what it prints: the table on standard output, the virtual pad's controls on standard error.
    public class ProgramTests : IDisposable
    {
        const string Plain = "/dev/ttyS0\tACPI\\PNP0501\\0\tCommunications Port (COM1)\n";
        const string AtRest = "connected\nRightThumbY 0\nLeftTrigger 0\nRightTrigger 0\n";
        /// <summary>
        /// Walks up from the test binary's folder until one holds stubs/controller.py. Both
        /// processes run there, so the relative script path in StartController resolves. At the
        /// filesystem root GetDirectoryName gives null and Path.Combine throws.
        /// </summary>
        static readonly string Root = FindRoot(AppContext.BaseDirectory);
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder for
        /// ports.tsv and the link.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("duo").FullName;
        readonly string link;

        public ProgramTests() => link = Path.Combine(dir, "pinball.tty");

        static string FindRoot(string path) =>
            File.Exists(Path.Combine(path, "stubs", "controller.py")) ? path : FindRoot(Path.GetDirectoryName(path));

        Started Program(string table)
        {
            string file = Path.Combine(dir, "ports.tsv");
            if (table != null) File.WriteAllText(file, table);
            return new Started("dotnet", typeof(DuoPinball.Program).Assembly.Location,
                ("WIN32_SERIALPORT", file), ("LD_PRELOAD", Path.Combine(Root, "stubs", "carrier.so")));
        }

        /// <summary>
        /// The plain port comes first. The second line has the link as DeviceID and a BTHENUM
        /// PNPDeviceID, which the program is expected to pick out.
        /// </summary>
        string Controller => Plain + link + "\tBTHENUM\\{00001101-0000-1000-8000-00805F9B34FB}_VID&00010039_PID&5035\\0\tCOM5\n";

        /// <summary>
        /// Polls up to 200 times at 50 ms, about ten seconds, for the script to create the link. It
        /// returns even if the link never appears, and the next Expect then fails.
        /// </summary>
        Started StartController()
        {
            var controller = new Started("python3", "stubs/controller.py " + link);
            for (int i = 0; i < 200 && !File.Exists(link); i++) Thread.Sleep(50);
            return controller;
        }

        [Fact]
        public void StartPutsConnectedPadAtRest()
        {
            using var program = Program(Plain);
            program.Expect(program.Error, AtRest);
        }

        [Fact]
        public void FindsControllerPortAfterPlainOne()
        {
            using var program = Program(Controller);
            // No controller runs here, so the program finds the port, gets no response, and
            // searches again.
            program.Expect(program.Output, "Duo Pinball ID found on " + link + ", No response!", "Searching for Duo Pinball");
        }

        [Fact]
        public void WithoutControllerPortSearchesAgain()
        {
            using var program = Program(Plain);
            // A second "Unable to find" after the new search shows at least two rounds.
            Assert.DoesNotContain("ID found",
                program.Expect(program.Output, "Unable to find the Duo Pinball COM port", "Searching for Duo Pinball", "Unable to find"));
        }

        [Fact]
        public void UnreadableTableIsReportedAsWmiFailure()
        {
            using var program = Program(null);
            program.Expect(program.Output, "Unable to read list of COM ports from WMI!", "Unable to find the Duo Pinball COM port");
        }

        [Fact]
        public void LogWritesOneTimestampedEntry()
        {
            var writer = new StringWriter();
            DuoPinball.Program.Log("Connected", writer);
            // The first newline must be CRLF, the later ones may be either. The timestamp must be
            // two space-separated parts.
            Assert.Matches(@"^\r\nLog Entry : .+ .+\r?\n  :\r?\n  :Connected\r?\n-+\r?\n$", writer.ToString());
        }

        [Fact]
        public void FlippersPressTriggers()
        {
            using var controller = StartController();
            using var program = Program(Controller);
            program.Expect(program.Output, "Connected!");
            // The last frame, left flipper, is sent a byte at a time, each byte its own data event.
            controller.Send("lrbnZ?\u0001\u0001\0\0");
            // Each of the five frames gives two stub lines: left only, right only, both, released,
            // then left again from the byte-split frame.
            program.Expect(program.Error, AtRest + "LeftTrigger 255\nRightTrigger 0\nRightTrigger 255\nLeftTrigger 0\n"
                + "LeftTrigger 255\nRightTrigger 255\nLeftTrigger 0\nRightTrigger 0\nLeftTrigger 255\nRightTrigger 0\n");
            program.Expect(program.Output, "| Left Flipper           | Left Trigger Fully Depressed  |",
                "| Right Flipper          | Right Trigger Fully Depressed |",
                "| Both Flippers          | Left & Right Triggers Pressed |",
                "| Flippers Released      | Left & Right Trigger Released |");
        }

        [Fact]
        public void LauncherMovesRightStickAndStrayByteChangesNothing()
        {
            using var controller = StartController();
            using var program = Program(Controller);
            program.Expect(program.Output, "Connected!");
            controller.Send("5x0");
            // This is one contiguous string, so any stub line between these two makes the test
            // fail.
            program.Expect(program.Error, AtRest + "RightThumbY -32768\nRightThumbY 0\n");
            program.Expect(program.Output, "| Ball Launcher 5\t   |     Right Stick Y Axis -32768 |",
                "| Ball Launcher Button   |     Right Stick Released      |");
        }

        [Fact]
        public void SleepingControllerIsSearchedAgainAndReconnected()
        {
            using var program = Program(Controller);
            using (var controller = StartController())
            {
                program.Expect(program.Output, "Connected!");
                // After this the using block ends and kills the script. The program must then
                // report sleep, search again and get no response.
                controller.Send("q");
                program.Expect(program.Output, "Connected!", "Duo Pinball fell asleep, out of range or battery failure.",
                    "Searching for Duo Pinball", "No response!");
            }
            using var back = StartController();
            // The new script uses the same link, so a second "Connected!" after the sleep message
            // shows a reconnect.
            program.Expect(program.Output, "Connected!", "fell asleep", "Connected!");
        }

        /// <summary>
        /// The processes declared with using in a test are disposed when the test method ends,
        /// before this runs. The folder is therefore no longer in use.
        /// </summary>
        public void Dispose() => Directory.Delete(dir, true);

        sealed class Started : IDisposable
        {
            readonly Process process;
            /// <summary>
            /// The reader threads and Expect both lock these builders.
            /// </summary>
            public readonly StringBuilder Output = new(), Error = new();

            public Started(string file, string arguments, params (string Name, string Value)[] environment)
            {
                var info = new ProcessStartInfo(file, arguments)
                {
                    WorkingDirectory = Root,
                    RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                };
                foreach (var (name, value) in environment) info.Environment[name] = value;
                process = Process.Start(info);
                Read(process.StandardOutput, Output);
                Read(process.StandardError, Error);
            }

            /// <summary>
            /// Reads one char at a time, so text without a newline is seen at once. Draining both
            /// pipes keeps the child from blocking on a full one. The threads are background
            /// threads, so they don't keep the test host alive.
            /// </summary>
            static void Read(StreamReader reader, StringBuilder into) => new Thread(() =>
            {
                int c;
                while ((c = reader.Read()) >= 0) lock (into) into.Append((char)c);
            }) { IsBackground = true }.Start();

            public void Send(string keys)
            {
                process.StandardInput.Write(keys);
                // Without Flush, the keys could stay in the writer's buffer.
                process.StandardInput.Flush();
            }

            // Waits until the texts stand in this order in what the process printed, and returns that.
            public string Expect(StringBuilder printed, params string[] texts)
            {
                string text = "";
                // 300 checks at 50 ms is about fifteen seconds. The sleep is in the increment, so
                // the first check comes at once.
                for (int i = 0; i < 300; i++, Thread.Sleep(50))
                {
                    lock (printed) text = printed.ToString();
                    int at = 0;
                    foreach (string expected in texts)
                        if (at >= 0 && (at = text.IndexOf(expected, at, StringComparison.Ordinal)) >= 0) at += expected.Length;
                    if (at >= 0) return text;
                }
                // Assert.Fail throws, so the return below is never reached.
                Assert.Fail("Not printed in order: " + string.Join(" | ", texts) + "\nPrinted:\n" + text);
                return text;
            }

            public void Dispose()
            {
                // Kills the whole process tree, then waits so the process has exited before the
                // folder is deleted.
                process.Kill(true);
                process.WaitForExit();
            }
        }
    }
}
