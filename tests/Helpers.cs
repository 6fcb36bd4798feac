/*
 * Shared helpers for the tests: unique temp folders, a loopback port picked by the OS, a message
 * pump with a timeout, starting and stopping processes from the test folder, stub paths and
 * reading one pixel as text. The assembly attribute runs all tests one at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using HalconDotNet;
using Xunit;

// 窗体和共享的静态状态 (Tool 的进程、日志锁) 不宜并行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ToolDll.Tests
{
    static class Help
    {
        public static string NewDir()
        {
            string d = Path.Combine(Path.GetTempPath(), "tooldll-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        public static int FreePort()
        {
            // Port 0 lets the OS choose a free port, which is read back before the listener is
            // stopped.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>处理窗体消息, 直到条件成立或超时。</summary>
        public static bool PumpUntil(Func<bool> done, double seconds)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!done() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            // Checks once more after the loop, so a condition that becomes true right at the
            // deadline still counts.
            return done();
        }

        public static Process Start(string file, string args)
        {
            return Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory });
        }

        public static string Stub(string name)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stubs", name);
        }

        /// <summary>一个像素各通道的灰度, 如 "195" 或 "[10, 200, 30]"。</summary>
        public static string Gray(HObject img, int row, int col)
        {
            HOperatorSet.GetGrayval(img, row, col, out HTuple g);
            return g.ToString();
        }

        public static void Stop(Process p)
        {
            // Kill and WaitForExit throw InvalidOperationException when no process is associated
            // with the object, and the helper swallows that.
            try { if (!p.HasExited) p.Kill(); p.WaitForExit(5000); } catch (InvalidOperationException) { }
        }
    }
}
