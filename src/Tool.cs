/*
 * Static helpers for a Windows desktop program. They cover INI values through the kernel32 profile
 * APIs, dated text logs, CSV lines, serial-port commands, a line-based TCP client, XML
 * serialization, coloured messages in a RichTextBox, one launched child process, and WMI lookups
 * of the CPU id and MAC addresses. Most methods catch exceptions and report failure as false, an
 * empty string or null. Some let exceptions propagate, such as XmlWrite, XmlRead, GetSerialNumber
 * and the host-address lookups. The typed ReadIni and WriteIni overloads funnel through the string
 * versions, and the INI, log and CSV writers first call CreateDirectory so missing parent folders
 * get made. State shared across calls is the log lock, the XML lock and the last started Process.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Linq;
using System.Threading;
using System.Diagnostics;

using System.Xml.Serialization;

using HalconDotNet;
using HslCommunication.ModBus;

using System.Windows.Forms;
using System.Drawing;

using System.Net.NetworkInformation;
using System.Management;

using System.Reflection;

namespace ToolDll
{
    public class Tool
    {
        public static string[] SYSTEM_CODE = new string[] {"02:00:00:00:00:01","02:00:00:00:00:02",""};
        public const string IsTest = "0";
        /// <summary>
        /// Every ReadIni and WriteIni overload uses this section whenever the caller passes an
        /// empty section name.
        /// </summary>
        public const string sConfig = "Config";
        #region Config.ini 配置文件操作
        #region API导入
        /// <summary>
        /// With no CharSet the ANSI entry points are bound, so INI text is exchanged as bytes in
        /// the system code page.
        /// </summary>
        [DllImport("kernel32")]
        private static extern bool WritePrivateProfileString(string section, string key, string val, string filePath);
        /// <summary>
        /// Returns the number of characters copied, excluding the terminating null. The default
        /// string is used when the section or key is missing.
        /// </summary>
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, Byte[] retVal, int size, string filePath);
        #endregion
        #region 获取本机IP地址
        /// <summary>
        /// Returns every local IPv4 address as text, with IPv6 entries skipped. An empty host name
        /// makes GetHostAddresses return the local machine's own addresses.
        /// </summary>
        public static ArrayList fcGetHostIPAddress()
        {
            ArrayList MyAddress = new ArrayList();

            string HostName = Dns.GetHostName();
            //ipv4，ipv6
            IPHostEntry ipHostEntry = Dns.GetHostEntry(HostName);

            //获取主机所有IP地址
            IPAddress[] addressesip = Dns.GetHostAddresses("");
            foreach (IPAddress address in addressesip)
            {
                //判断是否为IPv4地址
                if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    MyAddress.Add(address.ToString());
                }
            }
            return MyAddress;
        }
        /// <summary>
        /// 获取本机IP地址
        /// </summary>
        public static string fcGetHostIPAddress(string s_System_IP)
        {
            string HostIpAddress = "";

            string HostName = Dns.GetHostName();
            //ipv4，ipv6
            IPHostEntry ipHostEntry = Dns.GetHostEntry(HostName);

            //获取主机所有IP地址
            IPAddress[] addressesip = Dns.GetHostAddresses("");
            foreach (IPAddress address in addressesip)
            {
                //判断是否为IPv4地址
                if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    if (address.ToString().StartsWith(s_System_IP))
                    {
                        HostIpAddress = address.ToString();
                        break;//只需要一个，找到匹配的就退出
                    }
                }
            }

            return HostIpAddress;
        }


        #endregion
        #region 创建文件夹目录
        /// <summary>
        /// Takes a file path, not a folder. When the file does not exist, its parent folder is
        /// created, which does nothing if the folder already exists. A bare file name has an empty
        /// directory part, so CreateDirectory throws and false is returned.
        /// </summary>
        public static bool CreateDirectory(string AFileName)
        {
            try
            {
                //文本路不存在创建文件路径
                if (!File.Exists(AFileName))
                    Directory.CreateDirectory(Path.GetDirectoryName(AFileName));
                return true;
            }
            catch (Exception ex)
            {

                return false;
            }
        }
        /// <summary>
        /// Deletes the folder and everything in it recursively. A missing folder counts as success,
        /// and any IO or permission error yields false.
        /// </summary>
        public static bool DeleteDirectory(string FolderPath)
        {
            try
            {
                if (Directory.Exists(FolderPath))
                    Directory.Delete(FolderPath, true);
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        #endregion
        #region Ini Write API
        /// <summary>
        /// Ini格式文件写入内容
        /// </summary>
        /// <param name="Section">段名,如不知道索性写成“Config”；</param>
        /// <param name="Ident">Tag、标记、项目，建议使用“AppName.Key”命名，以免冲突；</param>
        /// <param name="Value">Value、值、属性，支持一级缩进，直接使用TAB键；</param>
        /// <param name="FileName">文件路径，注意必须包含路径，否则将会写入Windows目录；</param>
        public static bool WriteIni(string Section, string Ident, string Value, string FileName)
        {
            // Nothing is written when the parent folder can't be made. WritePrivateProfileString
            // creates the file and the section as needed.
            if (CreateDirectory(FileName))
            {
                return WritePrivateProfileString((Section == "") ? sConfig : Section, Ident, Value, FileName);
            }
            else
            {
                return false;
            }
            
        }
        /// <summary>
        /// Ini格式文件读取内容
        /// </summary>
        /// <param name="Section">段名,如不知道索性写成“Config”；</param>
        /// <param name="Ident">Tag、标记、项目，建议使用“AppName.Key”命名，以免冲突；</param>
        /// <param name="FileName">文件路径，注意必须包含路径，否则将会读取Windows目录；</param>
        /// <param name="strValue">contentvalue</param>
        public static bool ReadIni(string Section, string Ident, string FileName, ref string strValue)
        {
            strValue = "";
            // Unlike WriteIni, a missing file returns false at once, with strValue left empty.
            if (!File.Exists(FileName))
            {
                return false;
            }
            
            Byte[] buffer = new Byte[65535];
            // The size passed is GetUpperBound(0), which is 65534, leaving room for the
            // terminator. A missing key yields the empty default and so a bufLen of 0.
            int bufLen = GetPrivateProfileString((Section == "") ? sConfig : Section, Ident, "", buffer, buffer.GetUpperBound(0), FileName);
            // Only the byte count the API returned is decoded with the default code page, so a
            // multi-byte code page keeps no trailing NUL characters.
            strValue = System.Text.Encoding.GetEncoding(0).GetString(buffer, 0, bufLen);
            strValue = strValue.Trim();
            // Surrounding whitespace is trimmed first, so a missing or blank value returns false.
            return ((strValue == "" || strValue.Equals(null))) ? false : true;
        }
        /// <summary>
        /// Ini格式文件读取内容
        /// </summary>
        /// <param name="Section">段名,如不知道索性写成“Config”；</param>
        /// <param name="Ident">Tag、标记、项目，建议使用“AppName.Key”命名，以免冲突；</param>
        /// <param name="FileName">文件路径，注意必须包含路径，否则将会读取Windows目录；</param>
        /// <param name="intValue">contentvalue</param>
        public static bool ReadIni(string Section, string Ident, string FileName, ref int intValue)
        {
            string strValue = "";
            if (ReadIni((Section == "") ? sConfig : Section, Ident, FileName, ref strValue))
            {
                // The TryParse result is ignored. A value that is present but not an integer, such
                // as "abc", still returns true with intValue set to 0.
                Int32.TryParse(strValue, out intValue);
                return true;
            }
            else
            {
                intValue = 0;
                return false;
            }
        }
        /// <summary>
        /// Ini格式文件写入内容
        /// </summary>
        /// <param name="Section">段名,如不知道索性写成“Config”；</param>
        /// <param name="Ident">Tag、标记、项目，建议使用“AppName.Key”命名，以免冲突；</param>
        /// <param name="Value">Value、值、属性，支持一级缩进，直接使用TAB键；</param>
        /// <param name="FileName">文件路径，注意必须包含路径，否则将会写入Windows目录；</param>
        public static bool WriteIni(string Section, string Ident, int Value, string FileName)
        {
            return WriteIni((Section == "") ? sConfig : Section, Ident, Value.ToString(), FileName);
        }
        /// <summary>
        /// Ini格式文件读取内容
        /// </summary>
        /// <param name="Section">段名,如不知道索性写成“Config”；</param>
        /// <param name="Ident">Tag、标记、项目，建议使用“AppName.Key”命名，以免冲突；</param>
        /// <param name="FileName">文件路径，注意必须包含路径，否则将会读取Windows目录；</param>
        /// <param name="bValue">contentvalue</param>
        public static bool ReadIni(string Section, string Ident, string FileName, ref bool bValue)
        {
            string strValue = "";
            if (ReadIni((Section == "") ? sConfig : Section, Ident, FileName, ref strValue))
            {
                try
                {
                    // Convert.ToBoolean accepts only "True" or "False", in any case and with
                    // surrounding spaces. Other text such as "1" throws, and the catch falls
                    // through to false.
                    bValue = Convert.ToBoolean(strValue); //转换成功返回成功与否
                    return true;
                }
                catch (Exception ex)
                {
                    
                }
            }
            bValue = false;
            return false;
        }
        /// <summary>
        /// Ini格式文件写入内容
        /// </summary>
        /// <param name="Section">段名,如不知道索性写成“Config”；</param>
        /// <param name="Ident">Tag、标记、项目，建议使用“AppName.Key”命名，以免冲突；</param>
        /// <param name="Value">Value、值、属性，支持一级缩进，直接使用TAB键；</param>
        /// <param name="FileName">文件路径，注意必须包含路径，否则将会写入Windows目录；</param>
        public static bool WriteIni(string Section, string Ident, bool Value, string FileName)
        {
            // Convert.ToString writes "True" or "False", which the bool ReadIni parses back.
            return WriteIni((Section == "") ? sConfig : Section, Ident, Convert.ToString(Value), FileName);
        }
        /// <summary>
        /// Ini格式文件读取内容
        /// </summary>
        /// <param name="Section">段名,如不知道索性写成“Config”；</param>
        /// <param name="Ident">Tag、标记、项目，建议使用“AppName.Key”命名，以免冲突；</param>
        /// <param name="FileName">文件路径，注意必须包含路径，否则将会读取Windows目录；</param>
        /// <param name="dValue">contentvalue</param>
        public static bool ReadIni(string Section, string Ident, string FileName, ref double dValue)
        {
            string strValue = "";
            if (ReadIni((Section == "") ? sConfig : Section, Ident, FileName, ref strValue))
            {
                try
                {
                    // Parsing uses the current culture, as does the double WriteIni. A value
                    // written under one decimal separator may not read back under another.
                    dValue = Convert.ToDouble(strValue); //转换成功返回成功与否
                    return true;
                }
                catch (Exception ex)
                {
                   
                }
            }
            dValue = 0.0;
            return false; 
        }
        /// <summary>
        /// Ini格式文件写入内容
        /// </summary>
        /// <param name="Section">段名,如不知道索性写成“Config”；</param>
        /// <param name="Ident">Tag、标记、项目，建议使用“AppName.Key”命名，以免冲突；</param>
        /// <param name="Value">Value、值、属性，支持一级缩进，直接使用TAB键；</param>
        /// <param name="FileName">文件路径，注意必须包含路径，否则将会写入Windows目录；</param>
        public static bool WriteIni(string Section, string Ident, double Value, string FileName)
        {
            return WriteIni((Section == "") ? sConfig : Section, Ident, Convert.ToString(Value), FileName);
        }
        /// <summary>
        /// Ini格式文件写入内容
        /// </summary>
        /// <param name="Section">段名,如不知道索性写成“Config”；</param>
        /// <param name="Ident">Tag、标记、项目，建议使用“AppName.Key”命名，以免冲突；</param>
        /// <param name="Value">Value、值、属性，支持一级缩进，直接使用TAB键；</param>
        /// <param name="FileName">文件路径，注意必须包含路径，否则将会写入Windows目录；</param>
        public static bool WriteIni(string Section, string Ident, float Value, string FileName)
        {
            return WriteIni((Section == "") ? sConfig : Section, Ident, Convert.ToString(Value), FileName);
        }
        /// <summary>
        /// Ini格式文件读取内容
        /// </summary>
        /// <param name="Section">段名,如不知道索性写成“Config”；</param>
        /// <param name="Ident">Tag、标记、项目，建议使用“AppName.Key”命名，以免冲突；</param>
        /// <param name="FileName">文件路径，注意必须包含路径，否则将会读取Windows目录；</param>
        /// <param name="dValue">contentvalue</param>
        public static bool ReadIni(string Section, string Ident, string FileName, ref float dValue)
        {
            string strValue = "";
            if (ReadIni((Section == "") ? sConfig : Section, Ident, FileName, ref strValue))
            {
                dValue = 0;
                // As in the int overload, text that fails to parse gives 0 and still returns true.
                float.TryParse(strValue, out dValue);
                return true;
            }
            else
            {
                dValue = 0f;
                return false;
            }
            
        }
        #endregion
        #endregion
        #region Log系列 文本操作

        /// <summary>
        /// Serializes writeLog callers, so lines from different threads do not interleave in the
        /// same file.
        /// </summary>
        private static object logLock = new object();
        /// <summary>
        /// 日志存放路径, WriteTxt 在其下按年月日建文件
        /// </summary>
        private static string sLog = Directory.GetCurrentDirectory() + "\\Log";
        /// <summary>
        /// 写入本地log 带时间
        /// </summary>
        /// <param name="TxtContent"></param>
        /// <param name="TxtPath"></param>
        private static void WriteTxt(string TxtContent, string TxtPath)
        {
            // Appends the date part to the folder, giving <TxtPath>\<year>年<month>月\<day>日.txt.
            // Each day starts a new file and each month a new folder.
            TxtPath += "\\" + DateTime.Now.Year.ToString("0000") + "年" + DateTime.Now.Month.ToString("00") + "月\\" +
                                         DateTime.Now.Day.ToString("00") + "日.txt";
            if (CreateDirectory(TxtPath))
            {
                // Opens in append mode with Encoding.Default. A failure to open throws out of this
                // method and out of writeLog, while an error during the write is swallowed.
                StreamWriter sw = new StreamWriter(TxtPath, true, Encoding.Default);
                try
                {
                    sw.Write(TxtContent);
                    sw.Close();
                }
                catch
                {
                    
                }
            }

        }
        /// <summary>
        /// 写本地日志log.txt
        /// </summary>日志可由外部传入
        /// <param name="TxtContent"></param>
        /// <param name="TxtPath"></param>默认写入位置“Log/年/月”
        public static void writeLog(string TxtContent, string TxtPath)
        {
            lock (logLock)
            {
                // CR and LF are removed so each message stays on one log line; "a\r\nb" is logged
                // as "ab".
                TxtContent = TxtContent.Replace("\r", "");
                TxtContent = TxtContent.Replace("\n", "");
                // The zero-padded timestamp reads year/month/day hour:minute:second-milliseconds.
                // It is followed by two spaces, the message and CR LF.
                string time = DateTime.Now.Year.ToString("0000") + "/" + DateTime.Now.Month.ToString("00") + "/" + DateTime.Now.Day.ToString("00") + " " +
                              DateTime.Now.Hour.ToString("00") + ":" + DateTime.Now.Minute.ToString("00") + ":" + DateTime.Now.Second.ToString("00") + "-" + DateTime.Now.Millisecond.ToString("000");
                // An empty TxtPath selects sLog, the Log folder under the working directory,
                // captured once when the type is initialized.
                WriteTxt(string.Format("{0}  {1}\r\n", time, TxtContent), TxtPath=="" ? sLog : TxtPath);
            }
        }
        #endregion
        #region CSV 文件 读写
        /// <summary>
        /// 写入csv
        /// </summary>
        /// <param name="message"></param>
        /// <param name="filePath"></param>初始化或添加进入
        public static bool writeCSV(string message, string filePath)
        {
            if (CreateDirectory(filePath))
            {
                try
                {
                    // Appends the message plus Environment.NewLine and creates the file if needed.
                    // No quoting or escaping is done, so the caller supplies a ready CSV line.
                    System.IO.File.AppendAllText(filePath, string.Format("{0}", message) + System.Environment.NewLine, Encoding.Default);
                    return true;
                }
                catch (Exception ex)
                {
                    return false;
                }
            }
            return false;
        }
        /// <summary>
        /// 读取csv的数据 以行
        /// </summary>
        /// <param name="filePath">文件路径</param>
        /// <param name="csvList">读取的非空行</param>
        public static bool readLineCSV(string filePath, ref ArrayList csvList)
        {
            try
            {
                // The list is cleared first, so a read error midway leaves a partial list, and a
                // null list ends in the catch as false. Lines are kept untrimmed, and only
                // whitespace-only lines are skipped.
                csvList.Clear();
                StreamReader csvReader = new StreamReader(filePath, Encoding.Default);

                string inputLine = "";
                while ((inputLine = csvReader.ReadLine()) != null)
                {
                    if (inputLine.Trim()!= "")
                        csvList.Add(inputLine);
                }
                csvReader.Close();
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }


        #endregion
        #region 串口操作
        /// <summary>
        /// 参数设置 用于打开
        /// </summary>
        /// <param name="serialPort"></param>
        /// <param name="ProtName">端口名称 例如"COM1"</param>
        /// <param name="BaudRate">波特率 例如 9600</param>
        /// <param name="DataBits">数据位 例如 8</param>
        /// <param name="Parity">校验位 例如 "None","Odd","Even",</param>
        /// <param name="StopBits">停止位 例如 "One","Two"</param>
        public static bool OpenCom(ref SerialPort serialPort, string ProtName, int BaudRate, int DataBits,
                                    string Parity, string StopBits)
        {
            try
            {
                // Any open port is closed first, so a parameter rejected below leaves the port
                // closed rather than in its old state.
                if (serialPort.IsOpen)
                    serialPort.Close();
                // The name is trimmed and upper-cased and only has to contain "COM", so " com3 "
                // becomes "COM3".
                if (!ProtName.Trim().ToUpper().Contains("COM"))
                {
                    return false;
                }
                else
                {
                    serialPort.PortName = ProtName.Trim().ToUpper();
                }
                // An out-of-range baud rate or data-bit count makes the property setter throw, and
                // the catch returns false.
                serialPort.BaudRate = BaudRate;
                serialPort.DataBits = DataBits;

                // Parity and stop-bit names must match exactly, including case. Anything else
                // returns false before Open is reached.
                switch (Parity.Trim())
                {
                    case "None":
                        serialPort.Parity = System.IO.Ports.Parity.None;
                        break;
                    case "Odd":
                        serialPort.Parity = System.IO.Ports.Parity.Odd;
                        break;
                    case "Even":
                        serialPort.Parity = System.IO.Ports.Parity.Even;
                        break;
                    default:
                        return false;
                }

                switch (StopBits.Trim())
                {
                    case "One":
                        serialPort.StopBits = System.IO.Ports.StopBits.One;
                        break;
                    case "Two":
                        serialPort.StopBits = System.IO.Ports.StopBits.Two;
                        break;
                    default:
                        return false;
                }

                // Open throws if the port does not exist or is already in use, which returns
                // false.
                serialPort.Open();
            }
            catch (Exception ex)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// 关闭串口
        /// </summary>
        /// <param name="serialPort"></param>
        public static bool CloseCom(ref SerialPort serialPort)
        {
            try
            {
                if (serialPort.IsOpen)
                    serialPort.Close();
            }
            catch (Exception ex)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// 字符串转字节数组/*16转10*/
        /// </summary>
        /// <param name="_sCmd">16进制字符</param>
        private static byte[] ToolstringToByte(string _sCmd)
        {
            // Converts a hex string two digits at a time, so "0A1F" gives {0x0A, 0x1F}. An odd
            // final digit is ignored, and a non-hex pair throws FormatException to the caller.
            string MyHexStr = _sCmd;
            int MyHexLen = MyHexStr.Length / 2;//得到指令长度
            byte[] MyData = new byte[MyHexLen];
            string hexstr;
            for (int i = 0, j = 0; i < MyData.Length; i++, j = j + 2)
            {
                hexstr = new string(new char[] { MyHexStr[j], MyHexStr[j + 1] });
                MyData[i] = byte.Parse(hexstr, System.Globalization.NumberStyles.HexNumber);
            }
            return MyData;
        }
        /// <summary>
        /// 发送激光码
        /// </summary>
        /// <param name="serialPort"></param>
        public static bool SendSerialPort16540D(ref SerialPort serialPort)
        {
            // Returns false without sending when the port is closed. The fixed command is parsed
            // from hex one byte per two digits, the same way as ToolstringToByte.
            if (serialPort.IsOpen == false) return false;
            try
            {
                string MyHexStr = "16540D"; 
                int MyHexLen = MyHexStr.Length / 2;//得到指令长度
                byte[] MyData = new byte[MyHexLen];
                string hexstr;
                //16进制转 16进制字节数组
                for (int i = 0, j = 0; i < MyData.Length; i++, j = j + 2)
                {
                    hexstr = new string(new char[] { MyHexStr[j], MyHexStr[j + 1] });
                    MyData[i] = byte.Parse(hexstr, System.Globalization.NumberStyles.HexNumber);
                }
                serialPort.Write(MyData, 0, MyData.Length);
            }
            catch (Exception ex)
            {
                return false;
            }

            return true;
        }
        /// <summary>
        ///16550d发送后读码 
        /// </summary>
        /// <param name="serialPort"></param>
        /// <param name="sCode"></param>
        public static bool ReadSerialPort16550d(ref SerialPort serialPort, ref string sCode, int icodeLength, int itimes)
        {
            // Polls every 10 ms, appending whatever text has arrived. It stops once at least
            // icodeLength characters are collected or itimes seconds pass; itimes 3 gives a 3000
            // ms limit.
            DateTime dtime = DateTime.Now;
            sCode = "";
            try
            {

                while (true)
                {
                    TimeSpan dtimespan = (DateTime.Now - dtime);
                    // On timeout a second hex command is written to the port before false is
                    // returned. sCode keeps whatever partial text arrived.
                    if (dtimespan.TotalMilliseconds > itimes * 1000)
                    {
                        string MyHexStr = "16550d";
                        int MyHexLen = MyHexStr.Length / 2;//得到指令长度
                        byte[] MyData = new byte[MyHexLen];
                        string hexstr;
                        //16进制转 16进制字节数组
                        for (int i = 0, j = 0; i < MyData.Length; i++, j = j + 2)
                        {
                            hexstr = new string(new char[] { MyHexStr[j], MyHexStr[j + 1] });
                            MyData[i] = byte.Parse(hexstr, System.Globalization.NumberStyles.HexNumber);
                        }

                        serialPort.Write(MyData, 0, MyData.Length);

                        return false;
                    }

                    sCode = sCode + serialPort.ReadExisting();

                    // The length is checked before whitespace is removed, so the returned code can
                    // be shorter than icodeLength.
                    if (sCode.Length >= icodeLength)
                    {
                        sCode = System.Text.RegularExpressions.Regex.Replace(sCode, @"\s", ""); //去除空格和回车
                        return true;

                    }
                    Thread.Sleep(10);
                }
            }
            catch (Exception ex)
            {
                return false;
            }

        }
        /// <summary>
        /// 发送16550d指令
        /// </summary>
        /// <param name="serialPort"></param>
        public static void closeser(ref SerialPort serialPort)
        {
            // Writes the same hex command that ReadSerialPort16550d sends on timeout. Write errors
            // are ignored.
            try
            {
                string MyHexStr = "16550d";
                int MyHexLen = MyHexStr.Length / 2;//得到指令长度
                byte[] MyData = new byte[MyHexLen];
                string hexstr;
                //16进制转 16进制字节数组
                for (int i = 0, j = 0; i < MyData.Length; i++, j = j + 2)
                {
                    hexstr = new string(new char[] { MyHexStr[j], MyHexStr[j + 1] });
                    MyData[i] = byte.Parse(hexstr, System.Globalization.NumberStyles.HexNumber);
                }

                serialPort.Write(MyData, 0, MyData.Length);
            }
            catch (Exception ex)
            {

            }
            
        }
        #endregion
        #region TCP (socket)通信
        /// <summary>
        /// 客户端socket 连接
        /// </summary>
        /// <param name="TcpSocket"></param>
        /// <param name="sTcpSeriveIp">IP地址</param>
        /// <param name="iTcpSerivePort">端口号</param>
        /// <returns>连接的true or false</returns>
        public static bool TCP_Client_Connect(ref Socket TcpSocket, string sTcpSeriveIp, int iTcpSerivePort)
        {

            // A bad address throws from Parse before the old socket is replaced. The catch then
            // closes the old socket, so it is closed either way.
            try
            {

                //实例化 IP 和端口
                IPEndPoint _IpEndPoint = new IPEndPoint(IPAddress.Parse(sTcpSeriveIp), iTcpSerivePort);
                //旧的Socket先关闭
                if (TcpSocket != null) TcpSocket.Close();
                //创建一个负责通信的Socket
                TcpSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                //服务器通信的Socket
                TcpSocket.Connect(_IpEndPoint);
            }
            catch (Exception ex)
            {
                //连接失败的Socket关闭
                if (TcpSocket != null) TcpSocket.Close();
            }
            // Success is read from the socket's Connected state, so callers check the return value
            // instead of catching exceptions.
            return TcpSocket != null && TcpSocket.Connected;
        }
        /// <summary>
        /// TCP客户端发送数据
        /// </summary>
        /// <param name="TcpSocket"></param>
        /// <param name="str"></param>
        public static bool TCP_Client_Send(ref Socket TcpSocket, string str)
        {
            // TcpSocket must not be null, because Connected is read outside the try. Text is
            // encoded as ASCII, so characters outside ASCII are sent as '?'.
            if (TcpSocket.Connected == true)
            {
                byte[] _Buffer;

                //发送最后\r\n为了客户端读取接收
                _Buffer = Encoding.ASCII.GetBytes(str + "\r\n");
                try
                {
                    TcpSocket.Send(_Buffer);
                    return true;
                }
                catch (Exception ex)
                {
                    return false;
                }
            }
            return false;
        }
        /// <summary>
        /// TCP客户端读取数据
        /// </summary>
        /// <param name="TcpSocket"></param>
        /// <param name="iTcpTimes">读取延时</param>
        /// <param name="strResult">读取的结果</param>
        public static bool TCP_Client_Receive(ref Socket TcpSocket, int iTcpTimes, ref string strResult)
        {
            strResult = "";
            DateTime dTime = DateTime.Now;
            //读取服务器端
            try
            {
                // 读取超时: 对端连着却不回答时, Receive 到时抛出异常, 返回 false
                TcpSocket.ReceiveTimeout = iTcpTimes * 1000;
                // The elapsed-time check runs only between receives. While Receive is blocked,
                // ReceiveTimeout bounds the wait instead.
                while (true)
                {
                    TimeSpan dTimeSpan = DateTime.Now - dTime;
                    if (dTimeSpan.TotalMilliseconds > iTcpTimes * 1000)
                    {
                        return false;
                    }
                    int iRecvLen = 0;
                    // A new 2 MiB buffer is allocated for every receive.
                    byte[] buffer = new byte[1024 * 1024 * 2];
                    iRecvLen = TcpSocket.Receive(buffer);
                    // Receive returns 0 when the peer has closed the connection. The loop then
                    // spins without sleeping until the time limit returns false.
                    if (iRecvLen == 0)
                        continue;
                    strResult = strResult + Encoding.UTF8.GetString(buffer, 0, iRecvLen);
                    // Text accumulates across receives until it contains CR LF, and then every CR
                    // LF pair is removed, so "OK\r\n" gives "OK". Anything received after the
                    // terminator in the same chunk stays in the result.
                    if (strResult.Contains("\r\n"))
                    {
                        strResult = strResult.Replace("\r\n", "");
                        return true;
                    }
                    Thread.Sleep(10);
                }
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        #endregion


        #region  xml文件序列化
        /// <summary>
        /// Static lock shared by XmlWrite and XmlRead, separate from ModbusAPI's instance lock of
        /// the same name.
        /// </summary>
        private static Object lockObj = new Object();
        /// <summary>
        /// 写入xml文件
        /// </summary>
        public static bool XmlWrite<T>(string XmlURL, T Obj)
        {
            lock (lockObj)
            {
                // The file is overwritten, or created inside a folder that already exists.
                // Serializer and IO exceptions are not caught, so true is returned only when
                // writing completed.
                XmlSerializer xs = new XmlSerializer(typeof(T));
                using (TextWriter tw = new StreamWriter(XmlURL))
                {
                    xs.Serialize(tw, Obj);
                }


            }
            return true;

        }
        /// <summary>
        /// 读取xml文件
        /// </summary>
        public static bool XmlRead<T>(string XmlURL, ref T Obj)
        {
            // A missing file returns false with Obj unchanged. Otherwise Obj is replaced by a
            // newly deserialized instance, and malformed XML throws to the caller.
            if (!File.Exists(XmlURL))
                return false;
            lock (lockObj)
            {
                XmlSerializer xs = new XmlSerializer(typeof(T));
                using (TextReader tr = new StreamReader(XmlURL))
                {
                    Obj = (T)xs.Deserialize(tr);
                }
            }

            return true;
        }
        #endregion 


        #region 输出消息到RTB
        public static void RunMessage(RichTextBox RTB, string Message, string FontColor,bool SaveLog = false,string spath = "")////运行记录
        {
            try
            {
                // The timestamp is taken on the caller's thread before any marshalling, in the
                // form yyyy-MM-dd HH:mm:ss.
                string sDatetime = string.Format("{0}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                // Invoke runs the update on the control's UI thread and waits for it, so the
                // optional log write below happens after the text is appended.
                if (RTB.InvokeRequired)
                {
                    RTB.Invoke(new MethodInvoker(delegate
                    {
                        // Past 200000 characters the text is cut back to its first 100000, keeping
                        // the oldest lines. Only this cross-thread branch trims.
                        if (RTB.TextLength > 200000)
                        {
                            RTB.Text = RTB.Text.Remove(100000);
                        }
                        // Each colour key sets SelectionColor and then appends the timestamped
                        // line. "空" appends a spaces-only line with no time, and an unknown key
                        // appends nothing, though the box still scrolls.
                        switch (FontColor)
                        {
                            case "红":
                                RTB.SelectionColor = Color.Red;
                                RTB.AppendText(sDatetime + "  " + Message + "\r\n");
                                break;
                            case "紫":
                                RTB.SelectionColor = Color.Fuchsia;
                                RTB.AppendText(sDatetime + "  " + Message + "\r\n");
                                break;
                            case "绿":
                                RTB.SelectionColor = Color.Green;
                                RTB.AppendText(sDatetime + "  " + Message + "\r\n");
                                break;
                            case "蓝":
                                RTB.SelectionColor = Color.Blue;
                                RTB.AppendText(sDatetime + "  " + Message + "\r\n");
                                break;
                            case "白":
                                RTB.SelectionColor = Color.White;
                                RTB.AppendText(sDatetime + "  " + Message + "\r\n");
                                break;
                            case "黄":
                                RTB.SelectionColor = Color.Yellow;
                                RTB.AppendText(sDatetime + "  " + Message + "\r\n");
                                break;
                            case "黑":
                                RTB.SelectionColor = Color.Black;
                                RTB.AppendText(sDatetime + "  " + Message + "\r\n");
                                break;
                            case "空":
                                RTB.AppendText("              \r\n");
                                break;
                            default:
                                break;
                        }
                        RTB.ScrollToCaret();

                    }));
                }
                else
                {
                    // Same-thread branch, with identical colour handling and no length trim.
                    switch (FontColor)
                    {
                        case "红":
                            RTB.SelectionColor = Color.Red;
                            RTB.AppendText(sDatetime + "  " + Message + "\r\n");
                            break;
                        case "紫":
                            RTB.SelectionColor = Color.Fuchsia;
                            RTB.AppendText(sDatetime + "  " + Message + "\r\n");
                            break;
                        case "绿":
                            RTB.SelectionColor = Color.Green;
                            RTB.AppendText(sDatetime + "  " + Message + "\r\n");
                            break;
                        case "蓝":
                            RTB.SelectionColor = Color.Blue;
                            RTB.AppendText(sDatetime + "  " + Message + "\r\n");
                            break;
                        case "白":
                            RTB.SelectionColor = Color.White;
                            RTB.AppendText(sDatetime + "  " + Message + "\r\n");
                            break;
                        case "黄":
                            RTB.SelectionColor = Color.Yellow;
                            RTB.AppendText(sDatetime + "  " + Message + "\r\n");
                            break;
                        case "黑":
                            RTB.SelectionColor = Color.Black;
                            RTB.AppendText(sDatetime + "  " + Message + "\r\n");
                            break;
                        case "空":
                            RTB.AppendText("              \r\n");
                            break;
                        default:
                            break;
                    }
                    RTB.ScrollToCaret();
                }
            }
            catch (Exception ex) { }
            // Runs even when the UI update threw, since that exception is swallowed above. An
            // empty spath logs under the default Log folder.
            if (SaveLog)
                writeLog(Message, spath);
            return;
        }
        #endregion


        #region 打开exe进程
        /// <summary>
        /// The last process started by StartProcess, shared with ColseProcess. It is never reset,
        /// so it may refer to a process that has already exited.
        /// </summary>
        private static Process pStart;
        /// <summary>
        /// Only paths ending in ".exe" are launched, and the check is case-sensitive. A second
        /// launch is refused while the last started process is still running and responds, yet the
        /// method still returns true.
        /// </summary>
        public static bool StartProcess(string strFile)
        {
            if (!strFile.EndsWith(".exe")) return false;
            try
            {
                
                // A previous process that no longer responds does not block a new launch; its
                // handle is simply replaced by the new one.
                if(pStart == null || pStart.HasExited || !pStart.Responding)
                    pStart = Process.Start(strFile);
                else
                    MessageBox.Show("该进程已启动，请勿重新启动！");
                return true;
            }
            catch (Exception ex)
            {
                
                return false;
            }
        }
        public static void ColseProcess()
        {
            if (pStart == null) return;
            try
            {
                // A responsive process is asked to close its main window, a request it may ignore.
                // An unresponsive one is killed. Any exception is ignored.
                if(pStart.Responding)
                    pStart.CloseMainWindow();
                else
                    pStart.Kill();
            }
            catch (Exception ex)
            {
                
            }

        }
        #endregion
        #region cpuid
        /// <summary>
        /// 取cpu的序列号
        /// </summary>
        public static string GetSerialNumber()
        {
            string strCpu = string.Empty;
            // Queries WMI Win32_Processor and returns the ProcessorId of the first instance, or ""
            // if there is none. WMI errors are not caught here.
            ManagementClass myCpu = new ManagementClass("Win32_Processor");
            ManagementObjectCollection myCpuConnection = myCpu.GetInstances();
            foreach (ManagementObject myObject in myCpuConnection)
            {
                strCpu = myObject["ProcessorId"].ToString();
                break;
            }
            myCpu.Dispose();
            myCpuConnection.Dispose();
            return strCpu;
        }
        #endregion

        #region 获取Mac地址
        /// <summary>
        /// 获取客户端MAC列表,考虑本方法如果未判断IPENABLED的有效性，
        /// 则即使网卡没有插入网线，本地地址依然能正确返回本地MAC地址。
        /// </summary>
        /// <returns>MAC地址列表，出错返回NUll</returns>
        public static ArrayList GetMacAddress()
        {
            try
            {
                //用于查询一些如系统信息的管理对象
                ManagementClass _objMC = new ManagementClass("Win32_NetworkAdapterConfiguration");
                //WMI对象搜索管理查询的结果繁殖
                ManagementObjectCollection _objMOC = _objMC.GetInstances();
                ArrayList _macAddresses = new ArrayList();
                //网卡IP已启动有效性测试
                foreach (ManagementObject _objMO in _objMOC)
                {
                    // Unboxes IPEnabled and keeps only the adapters where it is true. Any WMI or
                    // cast error makes the whole method return null rather than a partial list.
                    if ((bool)_objMO["IPEnabled"])
                        _macAddresses.Add(_objMO["MacAddress"].ToString());
                }
                _objMOC = null;
                _objMC = null;

                return _macAddresses;
            }
            catch
            {
                return null;
            }
            finally
            {
            }
        }



        #endregion


    }
}
