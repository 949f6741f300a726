/*
 * Tests CWIPort against board.py, a Python script that StandInBoard starts for each test. Where no
 * device is needed, bytes are fed straight into the port's LineSplitter instead. The tests cover
 * connecting, the parsed version answer, the force stream, motor acknowledgements, logged error
 * answers and line splitting across blocks. A MemoryAppender captures the library's log for Logged
 * to search.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using log4net;
using log4net.Appender;
using log4net.Config;
using Xunit;
using ZALVAVIA.CWIBoard.CWIBoard;
using ZALVAVIA.CWIBoard.Port;

namespace ZALVAVIA.CWIBoard.Tests
{
    /// <summary>
    /// Runs stubs/cwiboard/board.py and hands on the device path that it prints.
    /// </summary>
    public sealed class StandInBoard : IDisposable
    {
        private readonly Process _process;

        public string DevicePath { get; }

        public StandInBoard()
        {
            string dir = AppContext.BaseDirectory;
            // Searches upward from the test output folder for the folder that holds
            // stubs/cwiboard/board.py.
            while (!File.Exists(Path.Combine(dir, "stubs", "cwiboard", "board.py")))
                dir = Path.GetDirectoryName(dir);
            _process = Process.Start(new ProcessStartInfo("python3", Path.Combine(dir, "stubs", "cwiboard", "board.py"))
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
            });
            // The script's first output line is taken as the device path; this read blocks until
            // the script prints it.
            DevicePath = _process.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
        }
    }

    public class CWIPortTests
    {
        private static readonly MemoryAppender Log = new MemoryAppender();

        static CWIPortTests()
        {
            // The static constructor runs once for this class and attaches the memory appender to
            // the log repository of the assembly holding CWIPort.
            BasicConfigurator.Configure(LogManager.GetRepository(typeof(CWIPort).Assembly), Log);
        }

        private static bool Logged(string text)
        {
            // Matches any captured event whose rendered message contains the text. Events from
            // earlier tests stay in the shared appender.
            return Log.GetEvents().Any(e => e.RenderedMessage.Contains(text));
        }

        private static bool WaitFor(Func<bool> condition)
        {
            // Polls the condition and returns false after five seconds, so a failed wait fails the
            // assertion instead of hanging.
            return SpinWait.SpinUntil(condition, TimeSpan.FromSeconds(5));
        }

        /// <summary>
        /// A port whose raised lines are collected in lines.
        /// </summary>
        private static CWIPort Listening(ConcurrentQueue<string> lines)
        {
            var port = new CWIPort();
            port.LineReceived += (s, e) => lines.Enqueue(e.Line);
            return port;
        }

        private static void Feed(CWIPort port, string text)
        {
            // The bytes go directly into the splitter as one block, as if the port had received
            // them.
            port.LineSplitter.OnIncomingBinaryBlock(port, Encoding.ASCII.GetBytes(text));
        }

        [Fact]
        public void Connect_then_version_query_fills_the_board_identity()
        {
            using (var board = new StandInBoard())
            {
                var port = new CWIPort();
                bool connected = false;
                port.Connected += (s, e) => connected = true;

                Assert.True(port.Connect(board.DevicePath));
                Assert.True(connected);
                Assert.True(port.IsOpen);

                new CommandSender(port).Send("V");

                // The answer "CWI 2.0 V1.3" is kept whole and split into hardware 2.0 and firmware
                // 1.3. Firmware is awaited on its own before the versions are compared.
                Assert.True(WaitFor(() => port.ValidResponse));
                Assert.Equal("CWI 2.0 V1.3", port.CWIResponse);
                Assert.True(WaitFor(() => port.FirmwareVersion != null));
                Assert.Equal("2.0", port.HardwareVersion);
                Assert.Equal("1.3", port.FirmwareVersion);
                port.Dispose();
            }
        }

        [Fact]
        public void Force_stream_comes_as_lines_until_stopped()
        {
            using (var board = new StandInBoard())
            {
                var lines = new ConcurrentQueue<string>();
                CWIPort port = Listening(lines);
                Assert.True(port.Connect(board.DevicePath));
                var sender = new CommandSender(port);

                // After F stop, a 300 ms pause lets the lines already sent arrive, and the count
                // must then stay unchanged for another 300 ms.
                sender.Send("F start static");
                Assert.True(WaitFor(() => lines.Count >= 3));
                sender.Send("F stop");
                Thread.Sleep(300);
                int count = lines.Count;
                Thread.Sleep(300);

                Assert.Equal(count, lines.Count);
                // Substring(2) drops the "F:" prefix, leaving six fields: time, angle and four
                // sensor values. The script reports angle 90 and sensor value 2047.
                string[] fields = lines.First().Substring(2).Split(',');
                Assert.StartsWith(CWIConstants.CWIForcePrefix, lines.First());
                Assert.Equal(6, fields.Length);
                Assert.Equal("90", fields[1]);
                Assert.Equal("2047", fields[2]);
                port.Dispose();
            }
        }

        [Fact]
        public void Motor_move_is_acknowledged_on_arrival()
        {
            using (var board = new StandInBoard())
            {
                var lines = new ConcurrentQueue<string>();
                CWIPort port = Listening(lines);
                Assert.True(port.Connect(board.DevicePath));
                var sender = new CommandSender(port);

                sender.Send("M r 1");
                sender.Send("M a 135");
                // No line comes within 50 ms of the commands; ACK arrives later.
                Thread.Sleep(50);
                Assert.Empty(lines);

                Assert.True(WaitFor(() => lines.Contains(CWIConstants.CWIAckResponse)));
                port.Dispose();
            }
        }

        [Fact]
        public void Error_answer_is_logged_and_not_raised_as_a_line()
        {
            using (var board = new StandInBoard())
            {
                var lines = new ConcurrentQueue<string>();
                CWIPort port = Listening(lines);
                Assert.True(port.Connect(board.DevicePath));

                new CommandSender(port).Send("X unknown");

                // The ERR line is logged after the CWI_ERROR prefix, and LineReceived is not
                // raised for it.
                Assert.True(WaitFor(() => Logged("CWI_ERROR: ERR X unknown")));
                Assert.Empty(lines);
                port.Dispose();
            }
        }

        [Fact]
        public void Connect_to_a_missing_port_returns_false()
        {
            var port = new CWIPort();

            // Connect reports failure by returning false, both for a missing device and for an
            // empty name.
            Assert.False(port.Connect("/dev/no-such-cwi-port"));
            Assert.False(port.IsOpen);
            // A name that is no port name at all.
            Assert.False(port.Connect(""));
            Assert.False(port.IsOpen);
        }

        [Fact]
        public void Line_splitter_joins_split_lines_and_splits_joined_ones()
        {
            var lines = new ConcurrentQueue<string>();
            CWIPort port = Listening(lines);

            // A partial line waits in the splitter. The next block completes it, carries one whole
            // line and starts a third line, which the last block ends.
            Feed(port, "F:20,9");
            Assert.Empty(lines);
            Feed(port, "0,1,2,3,4\nACK\nF:40");
            Feed(port, ",90,1,2,3,4\n");

            Assert.Equal(new[] { "F:20,90,1,2,3,4", "ACK", "F:40,90,1,2,3,4" }, lines.ToArray());
        }

        [Fact]
        public void Short_version_answer_stays_valid_and_is_logged()
        {
            var port = new CWIPort();

            // A version answer without the firmware part still counts as valid and keeps its full
            // text, but the failed parse is logged.
            Feed(port, "CWI 2.0\n");

            Assert.True(port.ValidResponse);
            Assert.Equal("CWI 2.0", port.CWIResponse);
            Assert.True(Logged("Error reading line from CWI"));
        }
    }
}
