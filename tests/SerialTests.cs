/*
 * Tests Tool's serial-port helpers against a simulated barcode scanner. Scanner has socat create a
 * pseudo-terminal under a COM-style name in the working directory and attach scanner.py to its
 * other end. That script logs each command it receives to a file, and Commands reads the file
 * afterwards so the exact trigger and stop sequence can be checked. Each test opens the port,
 * sends a trigger, reads or times out, then closes, and the scanner is disposed at the end of the
 * using block.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using Xunit;

namespace ToolDll.Tests
{
    /// <summary>socat 的伪终端 (当前目录下名为 COMn 的链接), 另一端是 stubs/scanner.py。需要 LD_PRELOAD 的 libptyshim.so。</summary>
    sealed class Scanner : IDisposable
    {
        public readonly string Log = Path.Combine(Help.NewDir(), "scanner.log");
        private readonly Process socat;
        private readonly string link;

        public Scanner(string port, string code)
        {
            link = Path.Combine(Directory.GetCurrentDirectory(), port);
            // Removes any leftover link, so the wait below sees only the link made by this socat.
            File.Delete(link);
            // The python command is quoted so that socat takes the whole EXEC command line, with
            // the log path and code as script arguments, as one address.
            socat = Help.Start("socat", "PTY,link=" + link + ",raw,echo=0 \"EXEC:/usr/bin/python3 " + Help.Stub("scanner.py") + " " + Log + " " + code + "\"");
            Assert.True(Help.PumpUntil(() => File.Exists(link), 10));
        }

        public string Commands()
        {
            // Waits up to the limit of 3 for stop to be logged; if it never arrives, the log (or
            // an empty string) is still returned so the assertion shows what was received.
            Help.PumpUntil(() => File.Exists(Log) && File.ReadAllText(Log).Contains("stop"), 3);
            return File.Exists(Log) ? File.ReadAllText(Log) : "";
        }

        public void Dispose()
        {
            Help.Stop(socat);
            File.Delete(link);
        }
    }

    public class SerialTests
    {
        /// <summary>
        /// Each test gets a new SerialPort because xUnit builds a new SerialTests for each test.
        /// </summary>
        private SerialPort port = new SerialPort();

        [Fact]
        public void ScannerTriggerReadsTheCodeAndCloses()
        {
            using (var scanner = new Scanner("COM7", "AB 1234"))
            {
                // Surrounding spaces and lower-case com7 are accepted and match the link named
                // COM7.
                Assert.True(Tool.OpenCom(ref port, " com7 ", 9600, 8, "None", "One"));
                Assert.True(port.IsOpen);
                Assert.True(Tool.SendSerialPort16540D(ref port));
                string code = "";
                // The scanner's code AB 1234 comes back as AB1234, with the space dropped.
                Assert.True(Tool.ReadSerialPort16550d(ref port, ref code, 9, 5));
                Assert.Equal("AB1234", code);

                Tool.closeser(ref port);
                // The log must hold exactly one trigger followed by one stop.
                Assert.Equal("trigger\nstop\n", scanner.Commands());
                Assert.True(Tool.CloseCom(ref port));
                Assert.False(port.IsOpen);
                Assert.False(Tool.SendSerialPort16540D(ref port));
            }
        }

        [Fact]
        public void ReadTimesOutAndStopsAScannerWithNoCode()
        {
            using (var scanner = new Scanner("COM8", ""))
            {
                Assert.True(Tool.OpenCom(ref port, "COM8", 9600, 8, "Even", "Two"));
                Assert.True(Tool.SendSerialPort16540D(ref port));
                string code = null;
                var watch = Stopwatch.StartNew();
                // With an empty code the scanner answers nothing. Given a final argument of 1, the
                // read must fail only after at least 1000 ms and must still send stop.
                Assert.False(Tool.ReadSerialPort16550d(ref port, ref code, 6, 1));
                Assert.True(watch.ElapsedMilliseconds >= 1000);
                Assert.Equal("trigger\nstop\n", scanner.Commands());
                Tool.CloseCom(ref port);
            }
        }

        [Fact]
        public void OpenComRefusesBadNamesParityAndStopBits()
        {
            using (new Scanner("COM9", "X"))
            {
                Assert.False(Tool.OpenCom(ref port, "TTY9", 9600, 8, "None", "One"));
                // Parity and stop-bit names must match exactly: lower-case none and numeric 1 are
                // refused, as is a name that does not start with COM.
                Assert.False(Tool.OpenCom(ref port, "COM9", 9600, 8, "none", "One"));
                Assert.False(Tool.OpenCom(ref port, "COM9", 9600, 8, "None", "1"));
                Assert.False(port.IsOpen);
            }
        }
    }
}
