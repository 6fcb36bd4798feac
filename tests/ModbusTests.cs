/*
 * Tests ModbusAPI against a pymodbus server that the Plc fixture starts as a separate Python
 * process and stops when it is disposed. Every test opens its own connection to that one server,
 * so values written in one test stay in its registers and coils for later tests. Results are
 * checked through ModbusAPI's own reads and, for coils, through a second pymodbus client in Coil.
 * That way a write is compared against the server's real state, not only against ModbusAPI reading
 * back what it wrote.
 */
using System;
using System.Diagnostics;
using System.Net.Sockets;
using HslCommunication;
using Xunit;

namespace ToolDll.Tests
{
    /// <summary>stubs/plc_server.py (pymodbus) 作为 PLC, 在空闲端口上启动。</summary>
    public sealed class Plc : IDisposable
    {
        /// <summary>
        /// Chosen before the server starts and passed to it on the command line; tests connect to
        /// this same port.
        /// </summary>
        public readonly int Port = Help.FreePort();
        private readonly Process server;

        public Plc()
        {
            server = Help.Start("/usr/bin/python3", Help.Stub("plc_server.py") + " " + Port);
            // Tries a throwaway TCP connection until the server accepts one, so no test runs
            // before pymodbus is listening. A SocketException means not yet, and the fixture fails
            // if the limit of 20 given to Help.PumpUntil runs out.
            Assert.True(Help.PumpUntil(() => { try { new TcpClient("127.0.0.1", Port).Close(); return true; } catch (SocketException) { return false; } }, 20));
        }

        /// <summary>用 pymodbus 自己的客户端读一个线圈, 与 ModbusAPI 无关。</summary>
        public string Coil(int address)
        {
            // A one-line Python script that connects its own client and prints the first bit of a
            // one-coil read; Python prints it as True or False, which callers compare against.
            string code = "from pymodbus.client import ModbusTcpClient as C; c = C('127.0.0.1', port=" + Port + "); c.connect(); " +
                          "print(c.read_coils(" + address + ", 1).bits[0])";
            Process p = Process.Start(new ProcessStartInfo("/usr/bin/python3", "-c \"" + code + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            // All output is read before WaitForExit, so the child never blocks on a full stdout
            // pipe while the test waits for it.
            string output = p.StandardOutput.ReadToEnd().Trim();
            p.WaitForExit();
            return output;
        }

        public void Dispose() { Help.Stop(server); }
    }

    /// <summary>
    /// IClassFixture gives every test in this class the same Plc instance, while xUnit builds a new
    /// ModbusTests for each test, so api and r start fresh each time.
    /// </summary>
    public class ModbusTests : IClassFixture<Plc>
    {
        private readonly Plc plc;
        private readonly ModbusAPI api = new ModbusAPI();
        private OperateResult r = null;

        public ModbusTests(Plc plc)
        {
            this.plc = plc;
        }

        [Fact]
        public void ConnectAndClose()
        {
            // Closing with no connection and connecting to a port where nothing listens both
            // report false; after a real connect, only the first close succeeds.
            Assert.False(new ModbusAPI().ModbusClose());
            Assert.False(new ModbusAPI().ModbusConnect("127.0.0.1", Help.FreePort()));
            Assert.True(api.ModbusConnect("127.0.0.1", plc.Port));
            Assert.True(api.ModbusClose());
            Assert.False(api.ModbusClose());
        }

        [Fact]
        public void EveryCallBeforeConnectingIsRefused()
        {
            int i = 0;
            bool b = false;
            bool[] bits = null;
            string s = "";
            var calls = new Func<bool>[]
            {
                () => api.ModbusRead(1, ref i, ref r), () => api.ModbusWrite(1, 5, ref r),
                () => api.ModbusRead(1, ref b, ref r), () => api.ModbusWrite(1, true, ref r),
                () => api.ModbusRead(1, 2, ref bits, ref r), () => api.ModbusWrite(1, new[] { true }, ref r),
                () => api.ModbusWrite(1, "AB", ref r), () => api.ModbusRead(1, 1, ref s, ref r),
            };
            foreach (var call in calls)
            {
                // Cleared before each call, so the assertions below prove that this call itself
                // filled r, not an earlier one.
                r = null;
                Assert.False(call());
                Assert.False(r.IsSuccess);
                Assert.Equal("PLC未建立连接", r.Message);
            }
        }

        [Fact]
        public void HoldingRegisterWriteThenRead()
        {
            Assert.True(api.ModbusConnect("127.0.0.1", plc.Port));
            int v = 0;
            Assert.True(api.ModbusWrite(100, 1234, ref r));
            Assert.True(api.ModbusRead(100, ref v, ref r));
            Assert.Equal(1234, v);
            // 40000 does not fit a signed 16-bit value; read back it becomes 40000 − 65536 =
            // -25536, so the int overload reads a register as signed.
            Assert.True(api.ModbusWrite(101, 40000, ref r));
            Assert.True(api.ModbusRead(101, ref v, ref r));
            Assert.Equal(-25536, v);

            // 地址超出 PLC 的寄存器: 异常应答
            string s = "";
            // Reading 2 registers from 65535 runs past the server's register range; the exception
            // reply comes back as false with the message checked below.
            Assert.False(api.ModbusRead(65535, 2, ref s, ref r));
            Assert.Contains("异常", r.Message);
            api.ModbusClose();
        }

        [Fact]
        public void MAreaCoilsSingleAndBatch()
        {
            Assert.True(api.ModbusConnect("127.0.0.1", plc.Port));
            Assert.True(api.ModbusWrite(10, true, ref r));
            // The test expects address 10 to map to coil 8202, that is 8192 + 10; the same offset
            // gives 8192 + 28 for bits[8] written at 20 + 8 below.
            Assert.Equal("True", plc.Coil(8202));
            bool b = false;
            Assert.True(api.ModbusRead(10, ref b, ref r));
            Assert.True(b);

            // Nine values, one more than a byte holds, so the batch write and read span a byte
            // boundary.
            var bits = new[] { true, false, true, true, false, false, false, false, true };
            Assert.True(api.ModbusWrite(20, bits, ref r));
            bool[] back = null;
            Assert.True(api.ModbusRead(20, (ushort)bits.Length, ref back, ref r));
            Assert.Equal(bits, back);
            Assert.Equal("True", plc.Coil(8192 + 28));
            api.ModbusClose();
        }

        [Fact]
        public void TextInByteModeAndStringMode()
        {
            Assert.True(api.ModbusConnect("127.0.0.1", plc.Port));
            string s = "";
            // Characters pack two per register with the first in the high byte; reading 3
            // registers in this mode still gives back just AB12.
            Assert.True(api.ModbusWrite(200, "AB12", ref r));
            Assert.True(api.ModbusRead(200, 3, ref s, ref r));
            Assert.Equal("AB12", s);
            int high = 0;
            Assert.True(api.ModbusRead(200, ref high, ref r));
            Assert.Equal(('A' << 8) | 'B', high);   // 高字节在前

            // With the trailing true, 5 characters read back over 3 registers come as 6 bytes, the
            // last one a \0 pad, unlike byte mode above.
            Assert.True(api.ModbusWrite(300, "HELLO", ref r, true));
            Assert.True(api.ModbusRead(300, 3, ref s, ref r, true));
            Assert.Equal("HELLO\0", s);
            api.ModbusClose();
        }
    }
}
