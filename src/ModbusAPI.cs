/*
 * Wraps one HslCommunication ModbusTcpNet client to read and write PLC registers, coils and text
 * blocks. Each call reports its outcome as a bool and as an OperateResult passed by ref.
 * ModbusConnect must succeed first. Every read or write checks isConnectPLC, and while it is false
 * the call fails with a fresh OperateResult carrying a not-connected message and never touches the
 * network. The register, string and close methods serialize on one private lock. The coil
 * overloads add a fixed offset to the caller's address before calling the client.
 */
using HslCommunication;
using HslCommunication.ModBus;
using System;
using System.Text;

namespace ToolDll
{
    public class ModbusAPI
    {
        /// <summary>
        /// Set from the connect outcome and cleared by ModbusClose. A later failed read or write
        /// does not change it, so it records the last connect result rather than the live link
        /// state.
        /// </summary>
        public bool isConnectPLC = false;
        public ModbusTcpNet busTcpClient;
        /// <summary>
        /// Port 502, the default, is the standard Modbus TCP port.
        /// </summary>
        public bool ModbusConnect(string IP, int iNumber = 502)
        {
            //重连前关闭旧的连接
            if (busTcpClient != null) busTcpClient.ConnectClose();
            busTcpClient = new ModbusTcpNet(IP, iNumber);
            busTcpClient.ConnectServer();

            // The outcome of this second ConnectServer call alone decides isConnectPLC and the
            // return value. The earlier call's result is discarded.
            var connect = busTcpClient.ConnectServer();

            isConnectPLC = connect.IsSuccess;
            return isConnectPLC;
        }
        public bool ModbusClose()
        {
            //与读写共用一把锁, 读写中途不会被清掉连接
            lock (lockObj)
            {
                // If ModbusConnect was never called, busTcpClient is null and ConnectClose throws.
                // The exception is caught and false is returned, with isConnectPLC left unchanged.
                try
                {
                    busTcpClient.ConnectClose();
                    busTcpClient = null;
                    isConnectPLC = false;
                    return true;

                }
                catch (Exception ex)
                {
                    return false;
                }
            }
        }
        /// <summary>
        /// Shared lock for the register and string methods and ModbusClose, so calls from several
        /// threads do not interleave requests on the one busTcpClient.
        /// </summary>
        private object lockObj = new object();

        /// <summary>
        /// 从PLC读取绝对地址数据、
        /// </summary>
        /// <param name="nStartAddr">绝对地址</param>
        /// <param name="D">读取的D地址存储变量</param>
        /// <param name="result">操作结果</param>
        /// <returns>返回操作结果</returns>
        public bool ModbusRead(int nStartAddr, ref int D, ref OperateResult result)
        {
            lock (lockObj)
            {
                if (!isConnectPLC)
                {
                    result = new OperateResult();
                    result.IsSuccess = false;
                    result.Message = "PLC未建立连接";
                    return false;
                }
                OperateResult<Int16> read;
                // The address is sent as its decimal text, so 100 becomes "100", and one signed
                // 16-bit register is read. D receives it widened to int, so its range is -32768 to
                // 32767.
                read = busTcpClient.ReadInt16(nStartAddr.ToString());
                // The typed result is handed back, so the caller sees its IsSuccess and Message
                // even when the read failed.
                result = read;
                D = read.Content;
                return read.IsSuccess;
            }
        }
        /// <summary>
        /// 从PLC写入绝对地址数据、
        /// </summary>
        /// <param name="nStartAddr">绝对地址</param>
        /// <param name="pValue">需要写入的值</param>
        /// <param name="result">操作结果</param>
        /// <returns>返回操作结果</returns>
        public bool ModbusWrite(int nStartAddr, int pValue, ref OperateResult result)
        {
            lock (lockObj)
            {
                if (!isConnectPLC)
                {
                    result = new OperateResult();
                    result.IsSuccess = false;
                    result.Message = "PLC未建立连接";
                    return false;
                }
                // pValue is cast to short, and outside -32768..32767 it wraps in the default
                // unchecked context. For example, 40000 is written as -25536.
                result = busTcpClient.Write(nStartAddr.ToString(), (short)pValue);
                return result.IsSuccess;
            }
        }


        #region 普通 PLC的M区

        /// <summary>
        /// Every coil overload adds this to the caller's M address before sending it, so M5 goes
        /// out as address "8197".
        /// </summary>
        private const int Mstart = 8192;//从0x2000开始,十进制为8192

        /// <summary>
        /// 从PLC读取数据
        /// </summary>
        public bool ModbusRead(int address, ref bool value, ref OperateResult result)
        {
            if (!isConnectPLC)
            {
                result = new OperateResult();
                result.IsSuccess = false;
                result.Message = "PLC未建立连接";
                return false;
            }
            address = address + Mstart;
            // One coil is read at the offset address, and its value is copied to the ref parameter
            // whatever IsSuccess is.
            OperateResult<bool> read = busTcpClient.ReadCoil(address.ToString());
            result = read;
            value = read.Content;
            return read.IsSuccess;
        }

        /// <summary>
        /// 向PLC写入数据
        /// </summary>
        public bool ModbusWrite(int address, bool value, ref OperateResult result)
        {
            if (!isConnectPLC)
            {
                result = new OperateResult();
                result.IsSuccess = false;
                result.Message = "PLC未建立连接";
                return false;
            }
            address = address + Mstart;
            // A single coil is written at the offset address.
            result = busTcpClient.WriteCoil(address.ToString(), value);
            return result.IsSuccess;
        }
        /// <summary>
        /// 从PLC读取数据
        /// </summary>
        /// <param name="iSize">iSize数量</param>
        public bool ModbusRead(int address, ushort iSize, ref bool[] value, ref OperateResult result)
        {
            if (!isConnectPLC)
            {
                result = new OperateResult();
                result.IsSuccess = false;
                result.Message = "PLC未建立连接";
                return false;
            }
            address = address + Mstart;
            // iSize coils are read starting at the offset address. value is replaced by the
            // returned array, not filled in place.
            OperateResult<bool[]> read = busTcpClient.ReadCoil(address.ToString(), iSize);
            result = read;
            value = read.Content;
            return read.IsSuccess;
        }
        /// <summary>
        /// 向PLC批量写入数据
        /// </summary>
        public bool ModbusWrite(int address, bool[] value, ref OperateResult result)
        {
            if (!isConnectPLC)
            {
                result = new OperateResult();
                result.IsSuccess = false;
                result.Message = "PLC未建立连接";
                return false;
            }
            address = address + Mstart;
            // The whole array is written starting at the offset address, one coil per element.
            result = busTcpClient.WriteCoil(address.ToString(), value);
            return result.IsSuccess;
        }
        #endregion
        /// <summary>
        /// 发送的数据 单字节数组或则字符串
        /// true 字符串 false单字节数据
        /// </summary>
        public bool ModbusWrite(int nStartAddr, string strCode, ref OperateResult result, bool IsByteOrString = false)
        {
            lock (lockObj)
            {
                if (!isConnectPLC)
                {

                    result = new OperateResult();
                    result.IsSuccess = false;
                    result.Message = "PLC未建立连接";
                    return false;

                }
                // true passes the text to the library's string write. false first encodes it with
                // Encoding.Default and writes those raw bytes, so the byte count depends on the
                // system's default encoding.
                if (IsByteOrString)
                    result = busTcpClient.Write(nStartAddr.ToString(), strCode);
                else
                {
                    byte[] bytBuffer = System.Text.Encoding.Default.GetBytes(strCode);
                    result = busTcpClient.Write(nStartAddr.ToString(), bytBuffer);
                }
                return result.IsSuccess;
            }
        }
        /// <summary>
        /// 返回的数据 单字节数组或则字符串
        /// true 字符串 false单字节数据
        /// </summary>
        public bool ModbusRead(int address, int size, ref string sInfo, ref OperateResult result, bool IsByteOrString = false)
        {
            lock (lockObj)
            {
                if (!isConnectPLC)
                {
                    result = new OperateResult();
                    result.IsSuccess = false;
                    result.Message = "PLC未建立连接";
                    return false;
                }
                if (IsByteOrString)
                {
                    // size is cast to ushort, so values above 65535 wrap. In this branch sInfo
                    // takes Content even when the read failed.
                    var strResult = busTcpClient.ReadString(address.ToString(), (ushort)size);
                    result = strResult;
                    sInfo = strResult.Content;

                }
                else
                {

                    OperateResult<byte[]> initresult = busTcpClient.Read(address.ToString(), (ushort)size);
                    result = initresult;
                    // On failure sInfo is set to empty, so callers never see stale text from this
                    // branch. On success the raw bytes are decoded with the same default encoding
                    // the write uses.
                    if (initresult.IsSuccess)
                    {
                        sInfo = Encoding.Default.GetString(initresult.Content);
                        sInfo = sInfo.Replace("\0", "");//去掉空字符,注意转义使用
                    }
                    else
                        sInfo = "";
                }
                return result.IsSuccess;
            }
        }
    }


}
