# 替身: 现场 PLC。Debian 的 pymodbus (python3-pymodbus) Modbus TCP 服务器, 线圈与保持寄存器各 65536 个 (M 区从 8192 起)。
# 用法: /usr/bin/python3 plc_server.py PORT   (只监听 127.0.0.1)
import logging
import sys
from pymodbus.datastore import ModbusSequentialDataBlock, ModbusServerContext, ModbusSlaveContext
from pymodbus.server import StartTcpServer

logging.disable(logging.ERROR)   # 客户端断开时 pymodbus 记 ERROR, 不是故障
block = lambda: ModbusSequentialDataBlock(0, [0] * 65536)
slave = ModbusSlaveContext(co=block(), hr=block(), zero_mode=True)
StartTcpServer(context=ModbusServerContext(slaves=slave, single=True), address=("127.0.0.1", int(sys.argv[1])))
