/*
 * Exercises Tool's file, network, UI and system helpers, each test working in its own scratch
 * directory from Help.NewDir. XML, CSV, log and INI files go through Tool's writers and readers
 * and are then compared with what is on disk. TCP is tested against a local listener, and
 * RunMessage against a live Form. Other tests start and end a freshly compiled executable and
 * compare hardware ids with /sys/class/net, so those parts depend on a Linux host.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.CSharp;
using Xunit;

namespace ToolDll.Tests
{
    public class ToolTests
    {
        /// <summary>
        /// A new directory for each test, as xUnit builds a new ToolTests for every test.
        /// </summary>
        private readonly string dir = Help.NewDir();

        [Fact]
        public void XmlWriteThenReadGivesTheSameSettings()
        {
            // Includes a negative double and a true bool next to the two arrays, so the round trip
            // must keep sign and flag values as well as arrays.
            var p = new Model_Property { minScore = 0.75, Point_Size = 7, IsModelOrLine = true, Create_Model_AngleStart = -0.39 };
            p.Elements = new[] { 3, 4 };
            p.Transition = new[] { "positive", "negative" };
            string file = Path.Combine(dir, "model.xml");
            Assert.True(Tool.XmlWrite(file, p));

            var back = new Model_Property();
            Assert.True(Tool.XmlRead(file, ref back));
            Assert.Equal(new[] { 3, 4 }, back.Elements);
            Assert.Equal(new[] { "positive", "negative" }, back.Transition);
            Assert.True(back.IsModelOrLine);
            Assert.Equal(0.75, back.minScore);
            Assert.Equal(-0.39, back.Create_Model_AngleStart);
            Assert.Equal(7, back.Point_Size);
            // A missing file makes XmlRead return false.
            Assert.False(Tool.XmlRead(Path.Combine(dir, "missing.xml"), ref back));
        }

        [Fact]
        public void CsvAppendsLinesAndReadsTheNonEmptyOnes()
        {
            // The folder named new does not exist yet, so the first writeCSV has to create it.
            string file = Path.Combine(dir, "new", "data.csv");
            Assert.True(Tool.writeCSV("a,1", file));
            Assert.True(Tool.writeCSV("", file));
            Assert.True(Tool.writeCSV("b,2", file));

            var lines = new ArrayList { "old" };
            // The list starts with old to show that readLineCSV replaces its contents; the blank
            // line written above is left out.
            Assert.True(Tool.readLineCSV(file, ref lines));
            Assert.Equal(new object[] { "a,1", "b,2" }, lines.ToArray());
            Assert.False(Tool.readLineCSV(Path.Combine(dir, "missing.csv"), ref lines));
        }

        [Fact]
        public void WriteLogWritesOneTimestampedLineACallIntoTheDaysFile()
        {
            // The embedded CR LF is removed, so this entry ends up as firstline on a single line.
            Tool.writeLog("first\r\nline", dir);
            Tool.writeLog("second", dir);

            DateTime now = DateTime.Now;
            // Expected path: a folder named from the year and month with 年 and 月, holding a file
            // named from the day with 日.txt.
            string file = Path.Combine(dir, now.ToString("yyyy") + "年" + now.ToString("MM") + "月", now.ToString("dd") + "日.txt");
            // A byte-order mark at the start of the file is stripped before matching.
            string[] lines = File.ReadAllLines(file).Select(l => l.TrimStart('\uFEFF')).ToArray();
            Assert.Equal(2, lines.Length);
            // The timestamp has milliseconds after a dash, then two spaces before the text.
            Assert.Matches(@"^\d{4}/\d\d/\d\d \d\d:\d\d:\d\d-\d{3}  firstline$", lines[0]);
            Assert.EndsWith("  second", lines[1]);
        }

        [Fact]
        public void CreateDirectoryMakesTheParentOfAFileAndDeleteDirectoryRemovesATree()
        {
            string sub = Path.Combine(dir, "a", "b");
            // Given a file path, CreateDirectory makes only its folder a/b and never the file.
            Assert.True(Tool.CreateDirectory(Path.Combine(sub, "file.txt")));
            Assert.True(Directory.Exists(sub));
            Assert.False(File.Exists(Path.Combine(sub, "file.txt")));

            Assert.True(Tool.DeleteDirectory(Path.Combine(dir, "a")));
            Assert.False(Directory.Exists(Path.Combine(dir, "a")));
            // Deleting a folder that is already gone still counts as success.
            Assert.True(Tool.DeleteDirectory(Path.Combine(dir, "a")));
        }

        [Fact]
        public void HostIPv4AddressesAndThePrefixLookup()
        {
            var all = Tool.fcGetHostIPAddress().Cast<string>().ToList();
            Assert.NotEmpty(all);
            Assert.All(all, a => Assert.Equal(AddressFamily.InterNetwork, IPAddress.Parse(a).AddressFamily));
            string first = all[0];
            // The prefix is the first address up to and including its last dot, so the lookup must
            // return that same first address; 300. matches no IPv4 address and gives an empty
            // string.
            Assert.Equal(first, Tool.fcGetHostIPAddress(first.Substring(0, first.LastIndexOf('.') + 1)));
            Assert.Equal("", Tool.fcGetHostIPAddress("300."));
        }

        [Fact]
        public void TcpClientSendsWithCrLfAndReceivesALine()
        {
            // Port 0 lets the operating system pick a free port, which is read back from
            // LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Socket socket = null;
            Assert.True(Tool.TCP_Client_Connect(ref socket, "127.0.0.1", port));
            using (Socket peer = listener.AcceptSocket())
            {
                Assert.True(Tool.TCP_Client_Send(ref socket, "T1,OK"));
                var buf = new byte[64];
                // TCP may deliver the text in pieces, so the loop keeps receiving until the CR LF
                // added by TCP_Client_Send has arrived.
                int n = 0;
                while (!Encoding.ASCII.GetString(buf, 0, n).EndsWith("\r\n")) n += peer.Receive(buf, n, 64 - n, SocketFlags.None);
                Assert.Equal("T1,OK\r\n", Encoding.ASCII.GetString(buf, 0, n));

                peer.Send(Encoding.UTF8.GetBytes("X=1.5\r\n"));
                string reply = null;
                // The peer's trailing CR LF is stripped from the reply.
                Assert.True(Tool.TCP_Client_Receive(ref socket, 3, ref reply));
                Assert.Equal("X=1.5", reply);

                // 对端连着却不回答: 等到超时为 false
                var watch = Stopwatch.StartNew();
                string none = null;
                // Run on a task so that a hang fails at Wait(5000) instead of stalling the test;
                // with a limit of 1 the call must take at least 1000 ms and return false.
                var wait = Task.Run(() => Tool.TCP_Client_Receive(ref socket, 1, ref none));
                Assert.True(wait.Wait(5000));
                Assert.False(wait.Result);
                Assert.True(watch.ElapsedMilliseconds >= 1000);
            }
            listener.Stop();

            Socket closed = null;
            // Nothing listens on a fresh free port, and a host that is not an IP string is refused
            // as well.
            Assert.False(Tool.TCP_Client_Connect(ref closed, "127.0.0.1", Help.FreePort()));
            Socket unset = null;
            Assert.False(Tool.TCP_Client_Connect(ref unset, "not-an-ip", 1));
        }

        [Fact]
        public void RunMessageColoursTextAddsBlankLinesAndWorksFromAWorkerThread()
        {
            using (var form = new Form())
            {
                var rtb = new RichTextBox { Dock = DockStyle.Fill };
                form.Controls.Add(rtb);
                form.Show();
                // 超过 200000 字时从线程写入: 先截到 100000 字 (放在前面: Mono 排过全是空格的行后, 大段文字排版很慢)
                rtb.Text = string.Concat(Enumerable.Repeat(new string('x', 99) + "\n", 2001));
                Task worker = Task.Run(() => Tool.RunMessage(rtb, "截断", "绿"));
                // The UI thread polls with Help.PumpUntil for the worker instead of blocking on
                // it.
                Assert.True(Help.PumpUntil(() => worker.IsCompleted, 10));
                Assert.InRange(rtb.TextLength, 100000, 100100);
                rtb.Clear();

                Tool.RunMessage(rtb, "红色消息", "红");
                // An empty message adds a line of spaces after the first entry, as the second line
                // of the pattern requires.
                Tool.RunMessage(rtb, "", "空");
                // Each entry starts with a yyyy-MM-dd HH:mm:ss stamp followed by two spaces.
                Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d  红色消息\r?\n +\r?\n$", rtb.Text);
                rtb.Select(rtb.Text.IndexOf("红色消息"), 4);
                // The colour name 红 must give exactly Color.Red on the message text.
                Assert.Equal(Color.Red.ToArgb(), rtb.SelectionColor.ToArgb());
                rtb.Select(rtb.TextLength, 0);   // 光标回到末尾, 像用户没有动过一样

                // The extra true and dir also write the message to a log file under dir, checked
                // below as the only .txt file there.
                worker = Task.Run(() => Tool.RunMessage(rtb, "来自线程", "蓝", true, dir));
                Assert.True(Help.PumpUntil(() => worker.IsCompleted, 10));
                Assert.Contains("来自线程", rtb.Text);
                rtb.Select(rtb.Text.IndexOf("来自线程"), 4);
                Assert.Equal(Color.Blue.ToArgb(), rtb.SelectionColor.ToArgb());
                Assert.Contains("来自线程", File.ReadAllText(Directory.GetFiles(dir, "*.txt", SearchOption.AllDirectories).Single()));
            }
        }

        [Fact]
        public void StartProcessRunsAnExeAndColseProcessEndsIt()
        {
            string exe = Path.Combine(dir, "Waiter.exe"), started = Path.Combine(dir, "started");
            // Compiles a small program that writes its process id to started and then sleeps 60
            // seconds, far longer than the 10-second wait below, so that wait passes only if
            // ColseProcess ends it.
            var options = new CompilerParameters(new[] { "System.dll" }, exe) { GenerateExecutable = true };
            CompilerResults built = new CSharpCodeProvider().CompileAssemblyFromSource(options,
                "class W { static void Main() { System.IO.File.WriteAllText(@\"" + started + "\", " +
                "System.Diagnostics.Process.GetCurrentProcess().Id.ToString()); System.Threading.Thread.Sleep(60000); } }");
            Assert.False(built.Errors.HasErrors, string.Join("\n", built.Errors.Cast<CompilerError>()));

            // A .bat path, which does not exist here, is refused.
            Assert.False(Tool.StartProcess(Path.Combine(dir, "Waiter.bat")));
            Assert.True(Tool.StartProcess(exe));
            // Waits until the file also holds the id, since it can exist before its text is
            // written.
            Assert.True(Help.PumpUntil(() => File.Exists(started) && File.ReadAllText(started) != "", 20));
            Process p = Process.GetProcessById(int.Parse(File.ReadAllText(started)));

            Tool.ColseProcess();
            Assert.True(p.WaitForExit(10000));
        }

        [Fact]
        public void IniWritesAndReadsEveryTypeWithConfigAsTheDefaultSection()
        {
            string file = Path.Combine(dir, "cfg", "set.ini");
            // An empty section name is stored as Config.
            Assert.True(Tool.WriteIni("", "Name", "相机 A", file));
            Assert.True(Tool.WriteIni("Axis", "Count", 12, file));
            Assert.True(Tool.WriteIni("Axis", "Enable", true, file));
            Assert.True(Tool.WriteIni("Axis", "Gain", 1.25, file));
            Assert.True(Tool.WriteIni("Axis", "Speed", 2.5f, file));
            // Section and key match without regard to case: this overwrites Count under Axis with
            // 13, and the file keeps the first spelling.
            Assert.True(Tool.WriteIni("axis", "count", 13, file));

            string s = "";
            int i = 0;
            bool b = false;
            double d = 0;
            float f = 0;
            Assert.True(Tool.ReadIni("Config", "Name", file, ref s));
            Assert.Equal("相机 A", s);
            Assert.True(Tool.ReadIni("AXIS", "Count", file, ref i));
            Assert.Equal(13, i);
            Assert.True(Tool.ReadIni("Axis", "Enable", file, ref b));
            Assert.True(b);
            Assert.True(Tool.ReadIni("Axis", "Gain", file, ref d));
            Assert.Equal(1.25, d);
            Assert.True(Tool.ReadIni("Axis", "Speed", file, ref f));
            Assert.Equal(2.5f, f);
            // Whole-file check: CRLF line ends, the bool written as True, and 1.25 and 2.5 written
            // with a dot.
            Assert.Equal("[Config]\r\nName=相机 A\r\n[Axis]\r\nCount=13\r\nEnable=True\r\nGain=1.25\r\nSpeed=2.5\r\n", File.ReadAllText(file));
        }

        [Fact]
        public void IniMissingValuesAreFalseAndClearedAndANonNumberReadsAsZero()
        {
            string file = Path.Combine(dir, "set.ini");
            string s = "old";
            int i = 5;
            bool b = true;
            // With a missing file the read is false and the string is cleared to empty.
            Assert.False(Tool.ReadIni("Config", "Name", file, ref s));
            Assert.Equal("", s);
            Assert.True(Tool.WriteIni("", "Text", "abc", file));
            // A missing key gives false and resets the int to 0.
            Assert.False(Tool.ReadIni("", "Other", file, ref i));
            Assert.Equal(0, i);
            Assert.False(Tool.ReadIni("Config", "Text", Path.Combine(dir, "none.ini"), ref s));
            // A value that is not a number reads as an int with success and 0, but as a bool it
            // fails and clears to false.
            Assert.True(Tool.ReadIni("", "Text", file, ref i));
            Assert.Equal(0, i);
            Assert.False(Tool.ReadIni("", "Text", file, ref b));
            Assert.False(b);
        }

        [Fact]
        public void HardwareIdsComeFromThisMachine()
        {
            string cpu = Tool.GetSerialNumber();
            // The CPU serial is 16 upper-case hex digits and must be the same on a second call.
            Assert.Matches("^[0-9A-F]{16}$", cpu);
            Assert.Equal(cpu, Tool.GetSerialNumber());

            var macs = Tool.GetMacAddress().Cast<string>().ToList();
            // Each MAC is six upper-case hex pairs joined by colons.
            Assert.All(macs, m => Assert.Matches("^([0-9A-F]{2}:){5}[0-9A-F]{2}$", m));
            // 本机已启用的网卡 (有 IPv4 地址) 都在其中
            var up = Directory.GetDirectories("/sys/class/net")
                .Where(n => File.ReadAllText(Path.Combine(n, "operstate")).Trim() == "up")
                .Select(n => File.ReadAllText(Path.Combine(n, "address")).Trim().ToUpper());
            // Subset(macs, up) checks that every interface whose operstate is up has its address
            // among the returned MACs, not the reverse.
            Assert.Subset(macs.ToHashSet(), up.ToHashSet());
            Assert.NotEmpty(macs);
        }
    }
}
