// 替身: System.Management (WMI), Mono 的实现抛出 NotImplementedException。只回答 Tool 读的两个类, 数据取自本机:
// Win32_Processor 的 ProcessorId 由 /proc/cpuinfo 算出 (CPUID 1 的 EDX 特性位与 EAX 型号签名, 16 位十六进制);
// Win32_NetworkAdapterConfiguration 每个网卡一个实例, IPEnabled 为"已启用且有 IPv4 地址", MacAddress 形如 AA:BB:CC:DD:EE:FF。
// 其他类与 WMI 一样抛出异常。
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace System.Management
{
    public class ManagementObject
    {
        private readonly Dictionary<string, object> properties;

        internal ManagementObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object this[string propertyName]
        {
            // An unknown property name throws KeyNotFoundException in this stub, unlike
            // System.Management, which throws ManagementException.
            get { return properties[propertyName]; }
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(IEnumerable<ManagementObject> objects)
        {
            this.objects = objects.ToList();
        }

        public IEnumerator GetEnumerator() { return objects.GetEnumerator(); }
        public void Dispose() { }
    }

    public class ManagementClass : IDisposable
    {
        // CPUID 1 的 EDX 各位在 /proc/cpuinfo 中的名字 (空串为保留位)
        private static readonly string[] EdxFlags =
        {
            "fpu", "vme", "de", "pse", "tsc", "msr", "pae", "mce", "cx8", "apic", "", "sep", "mtrr", "pge", "mca", "cmov",
            "pat", "pse36", "pn", "clflush", "", "dts", "acpi", "mmx", "fxsr", "sse", "sse2", "ss", "ht", "tm", "ia64", "pbe",
        };

        private readonly string path;

        public ManagementClass(string path)
        {
            this.path = path;
        }

        public ManagementObjectCollection GetInstances()
        {
            switch (path)
            {
                case "Win32_Processor":
                    return new ManagementObjectCollection(new[] { Props("ProcessorId", ProcessorId()) });
                case "Win32_NetworkAdapterConfiguration":
                    return new ManagementObjectCollection(NetworkInterface.GetAllNetworkInterfaces()
                        .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                        .Select(n => Props("IPEnabled", n.OperationalStatus == OperationalStatus.Up &&
                                               n.GetIPProperties().UnicastAddresses.Any(a => a.Address.AddressFamily == AddressFamily.InterNetwork),
                                           "MacAddress", string.Join(":", n.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2"))))));
                default:
                    // An unknown class throws InvalidOperationException in this stub, unlike
                    // System.Management, which throws ManagementException.
                    throw new InvalidOperationException("WMI: 无效的类 " + path);
            }
        }

        private static ManagementObject Props(params object[] pairs)
        {
            var d = new Dictionary<string, object>();
            for (int i = 0; i < pairs.Length; i += 2) d[(string)pairs[i]] = pairs[i + 1];
            return new ManagementObject(d);
        }

        /// <summary>第一个处理器的 "family/model/stepping/flags" 拼成 EDX 与 EAX 两个 32 位数。</summary>
        private static string ProcessorId()
        {
            var cpu = new Dictionary<string, string>();
            foreach (string line in File.ReadLines("/proc/cpuinfo"))
            {
                if (line.Trim() == "" && cpu.Count > 0) break;
                int colon = line.IndexOf(':');
                if (colon > 0) cpu[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
            Func<string, uint> num = key => cpu.TryGetValue(key, out string v) && uint.TryParse(v, out uint n) ? n : 0;
            uint family = num("cpu family"), model = num("model"), stepping = num("stepping");
            uint eax = (stepping & 0xF) | ((model & 0xF) << 4) | ((Math.Min(family, 15u) & 0xF) << 8)
                     | ((model >> 4) << 16) | ((family > 15 ? family - 15 : 0) << 20);
            var flags = new HashSet<string>((cpu.TryGetValue("flags", out string f) ? f : "").Split(' '));
            uint edx = 0;
            for (int bit = 0; bit < 32; bit++)
                if (EdxFlags[bit] != "" && flags.Contains(EdxFlags[bit])) edx |= 1u << bit;
            return edx.ToString("X8") + eax.ToString("X8");
        }

        public void Dispose() { }
    }
}
