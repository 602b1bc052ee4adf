#!/usr/bin/env python3
"""Stand-in for the USB CAN adapter that CAN.CANview drives, speaking the serial protocol of CAN_API.cs.

python3 stubs/can_adapter.py PORT FRAMES_FILE [--error XXXX]
Makes a pty, sets it raw and links its name to PORT (under /dev/ttyUSB* so that the scan finds it).
Commands are 43 LEN CMD [payload] XOR 0D and replies 43 LEN CMD DATA XOR 0D, LEN counting CMD and
DATA, XOR over everything before it. While serial output is on, each line "ID DATA" (hex) of
FRAMES_FILE goes out once a second as a CAN frame; IDs above 0x7FF are 29-bit.
"""
import os, select, sys, time
from serial_pty import open_port, send

NAME = b"CANview - USB"
BTR = [(0x9D, 0x7F, 0xCE), (0x0D, 0x7F, 0xCE), (0x04, 0x7F, 0xCE), (0x04, 0x7F, 0xBE),
       (0x04, 0x7F, 0xCE), (0x04, 0x7F, 0xCE), (0x03, 0x7F, 0xCE), (0x02, 0x7F, 0xCE)]  # 10 .. 1000 kbps
START = {"cia": 3, "timestamp": 0x00, "output": 0}


def xor(data):
    x = 0
    for b in data:
        x ^= b
    return x


def frame(cmd, data):
    body = bytes([0x43, len(data) + 1, cmd]) + bytes(data)
    return body + bytes([xor(body), 0x0D])


def main():
    port, path = sys.argv[1], sys.argv[2]
    error = bytes.fromhex(sys.argv[sys.argv.index("--error") + 1]) if "--error" in sys.argv else b"\0\0"
    with open(path) as f:
        frames = [(int(w[0], 16), bytes.fromhex("".join(w[1:]))) for w in map(str.split, f) if w]
    master = open_port(port)
    state, buf = dict(START), b""
    started = last = next_send = 0.0

    try:
        while True:
            now = time.monotonic()
            if state["output"] and now >= next_send:
                for can_id, data in frames:
                    ms = int(1000 * (now - (last if state["timestamp"] & 0x0F == 0x03 else started)))
                    ext = can_id > 0x7FF
                    payload = can_id.to_bytes(4 if ext else 2, "big") + data
                    if state["timestamp"] & 0x0F:
                        send(master, frame(0x03 if ext else 0x01, payload + (ms & 0xFFFFFFFF).to_bytes(4, "big")))
                    else:
                        send(master, frame(0x02 if ext else 0x00, payload))
                    last = now
                next_send = now + 1
            wait = max(0, next_send - now) if state["output"] else None
            if not select.select([master], [], [], wait)[0]:
                continue
            buf += os.read(master, 1024)
            while len(buf) >= 2:
                if buf[0] != 0x43:
                    buf = buf[1:]
                    continue
                n = buf[1]
                if len(buf) < n + 4:
                    break
                msg, buf = buf[:n + 4], buf[n + 4:]
                if xor(msg[:n + 2]) != msg[n + 2] or msg[n + 3] != 0x0D:
                    buf = msg[1:] + buf
                    continue
                cmd, arg = msg[2], msg[3:n + 2]
                print("command %02X %s" % (cmd, arg.hex()), flush=True)
                if cmd == 0x40:
                    reply = NAME + b"\x00\x01\x23"
                elif cmd == 0x41:
                    reply = bytes([2, 5, 1, 12, 1, 0])
                elif cmd == 0x42:
                    reply = error
                elif cmd == 0x58:
                    error = reply = b"\0\0"
                elif cmd in (0x56, 0x57):
                    if cmd == 0x57:
                        state["cia"] = arg[0]
                    reply = bytes((state["cia"],) + BTR[state["cia"]])
                elif cmd in (0xA1, 0x61):
                    key = "timestamp" if cmd == 0xA1 else "output"
                    if arg:
                        state[key] = arg[0]
                        if key == "output":
                            started = last = time.monotonic()
                            next_send = started + 1
                    reply = bytes([state[key]])
                elif cmd == 0xC0:
                    state, reply = dict(START), b""
                else:
                    continue
                send(master, frame(cmd, reply))
    finally:
        os.remove(port)


if __name__ == "__main__":
    main()
