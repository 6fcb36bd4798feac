# 替身: 串口扫码枪。由 socat 接在伪终端 (如 COM7) 的另一端, 标准输入输出即串口。
# 收到触发 16 54 0D 时回答命令行给出的条码加 CR LF (没有条码则不回答); 收到 16 55 0D 停止扫描。
# 每条收到的命令 ("trigger" / "stop") 记一行到第一个参数给出的文件。
# 用法: socat PTY,link=COM7,raw,echo=0 EXEC:"/usr/bin/python3 scanner.py LOG [CODE]"
import os
import sys

log, code = sys.argv[1], " ".join(sys.argv[2:]).encode()
buf = b""
while True:
    data = os.read(0, 64)
    if not data:
        break
    buf += data
    while b"\r" in buf:
        cmd, buf = buf.split(b"\r", 1)
        name = {b"\x16\x54": "trigger", b"\x16\x55": "stop"}.get(cmd[-2:], cmd.hex())
        with open(log, "a") as f:
            f.write(name + "\n")
        if name == "trigger" and code:
            os.write(1, code + b"\r\n")
