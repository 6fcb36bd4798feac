// 替身: HslCommunication 的 Modbus TCP 客户端 (OperateResult, ModbusTcpNet), NuGet 在本机不提供。
// 一个真正的 Modbus TCP 客户端: 经套接字收发 MBAP 报文 (功能码 01, 03, 05, 06, 0F, 10)。地址为十进制的线圈号或寄存器号;
// 文本与字节每两个字节占一个寄存器, 高字节在前。连接失败、连接断开或异常应答都给出 IsSuccess = false 和原因。
using System;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace HslCommunication
{
    public class OperateResult
    {
        public bool IsSuccess { get; set; }
        public string Message { get; set; } = "";

        internal static OperateResult<T> Fail<T>(string message)
        {
            return new OperateResult<T> { IsSuccess = false, Message = message };
        }

        internal static OperateResult<T> Ok<T>(T content)
        {
            return new OperateResult<T> { IsSuccess = true, Message = "成功", Content = content };
        }
    }

    public class OperateResult<T> : OperateResult
    {
        public T Content { get; set; }
    }
}

namespace HslCommunication.ModBus
{
    public class ModbusTcpNet
    {
        private readonly string ip;
        private readonly int port;
        private TcpClient client;
        private ushort transaction;
        private readonly object sync = new object();

        public ModbusTcpNet(string ipAddress, int port = 502)
        {
            ip = ipAddress;
            this.port = port;
        }

        public OperateResult ConnectServer()
        {
            lock (sync)
            {
                Close();
                var c = new TcpClient();
                try
                {
                    if (!c.ConnectAsync(ip, port).Wait(3000)) throw new TimeoutException("连接 " + ip + ":" + port + " 超时");
                    c.ReceiveTimeout = c.SendTimeout = 3000;
                    client = c;
                    return OperateResult.Ok(true);
                }
                catch (Exception ex)
                {
                    c.Close();
                    return OperateResult.Fail<bool>((ex.InnerException ?? ex).Message);
                }
            }
        }

        public OperateResult ConnectClose()
        {
            lock (sync) Close();
            return OperateResult.Ok(true);
        }

        private void Close()
        {
            if (client != null) client.Close();
            client = null;
        }

        /// <summary>发送一个请求 PDU, 返回应答 PDU 中功能码之后的部分。</summary>
        private OperateResult<byte[]> Request(byte function, string address, byte[] body)
        {
            lock (sync)
            {
                try
                {
                    if (client == null) return OperateResult.Fail<byte[]>("未连接到 " + ip + ":" + port);
                    ushort start = ushort.Parse(address);
                    var pdu = new byte[] { function, (byte)(start >> 8), (byte)start }.Concat(body).ToArray();
                    ushort id = ++transaction;
                    var adu = new byte[] { (byte)(id >> 8), (byte)id, 0, 0, (byte)((pdu.Length + 1) >> 8), (byte)(pdu.Length + 1), 1 }
                        .Concat(pdu).ToArray();
                    NetworkStream stream = client.GetStream();
                    stream.Write(adu, 0, adu.Length);
                    byte[] head = ReadExactly(stream, 7);
                    byte[] reply = ReadExactly(stream, ((head[4] << 8) | head[5]) - 1);
                    if (((head[0] << 8) | head[1]) != id) return OperateResult.Fail<byte[]>("应答的事务号不对");
                    if (reply[0] == (function | 0x80)) return OperateResult.Fail<byte[]>("PLC 异常应答, 异常码 " + reply[1]);
                    if (reply[0] != function) return OperateResult.Fail<byte[]>("应答的功能码不对: " + reply[0]);
                    return OperateResult.Ok(reply.Skip(1).ToArray());
                }
                catch (Exception ex)
                {
                    if (!(ex is FormatException || ex is OverflowException)) Close();
                    return OperateResult.Fail<byte[]>(ex.Message);
                }
            }
        }

        private static byte[] ReadExactly(NetworkStream stream, int count)
        {
            var buf = new byte[count];
            for (int got = 0; got < count;)
            {
                int n = stream.Read(buf, got, count - got);
                if (n == 0) throw new SocketException((int)SocketError.ConnectionReset);
                got += n;
            }
            return buf;
        }

        private static byte[] Count(int count)
        {
            return new[] { (byte)(count >> 8), (byte)count };
        }

        private static OperateResult<T> Map<S, T>(OperateResult<S> r, Func<S, T> content)
        {
            return r.IsSuccess ? OperateResult.Ok(content(r.Content)) : OperateResult.Fail<T>(r.Message);
        }

        /// <summary>读 length 个保持寄存器, 返回 2*length 个字节。</summary>
        public OperateResult<byte[]> Read(string address, ushort length)
        {
            return Map(Request(0x03, address, Count(length)), pdu => pdu.Skip(1).Take(pdu[0]).ToArray());
        }

        public OperateResult<short> ReadInt16(string address)
        {
            return Map(Read(address, 1), b => (short)((b[0] << 8) | b[1]));
        }

        /// <summary>读 length 个寄存器, 按 ASCII 解码 (不去掉空字符)。</summary>
        public OperateResult<string> ReadString(string address, ushort length)
        {
            return Map(Read(address, length), b => Encoding.ASCII.GetString(b));
        }

        public OperateResult Write(string address, short value)
        {
            return Request(0x06, address, new[] { (byte)(value >> 8), (byte)value });
        }

        /// <summary>写多个寄存器; 奇数个字节时补一个 0。</summary>
        public OperateResult Write(string address, byte[] value)
        {
            byte[] data = value.Length % 2 == 0 ? value : value.Concat(new byte[1]).ToArray();
            return Request(0x10, address, Count(data.Length / 2).Concat(new[] { (byte)data.Length }).Concat(data).ToArray());
        }

        public OperateResult Write(string address, string value)
        {
            return Write(address, Encoding.ASCII.GetBytes(value));
        }

        public OperateResult<bool[]> ReadCoil(string address, ushort length)
        {
            return Map(Request(0x01, address, Count(length)),
                pdu => Enumerable.Range(0, length).Select(i => (pdu[1 + i / 8] & (1 << (i % 8))) != 0).ToArray());
        }

        public OperateResult<bool> ReadCoil(string address)
        {
            return Map(ReadCoil(address, 1), bits => bits[0]);
        }

        public OperateResult WriteCoil(string address, bool value)
        {
            return Request(0x05, address, new byte[] { (byte)(value ? 0xFF : 0x00), 0 });
        }

        public OperateResult WriteCoil(string address, bool[] values)
        {
            var packed = new byte[(values.Length + 7) / 8];
            for (int i = 0; i < values.Length; i++)
                if (values[i]) packed[i / 8] |= (byte)(1 << (i % 8));
            return Request(0x0F, address, Count(values.Length).Concat(new[] { (byte)packed.Length }).Concat(packed).ToArray());
        }
    }
}
