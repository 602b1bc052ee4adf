#!/usr/bin/env python3
"""Stand-in for the GPS receiver: an NMEA receiver with SiRF's $PSRF103 / $PSRF100 input sentences.

python3 stubs/gps_receiver.py PORT SENTENCES_FILE
Makes a pty, sets it raw and links its name to PORT. Once a second it writes the file's sentences,
each ending in CR LF. Each sentence the host sends is printed with whether its checksum is right; a
right $PSRF103 sets the rate of its message type (0 stops it, n sends it every n seconds), and a
$PSRF100 is printed only (a pty has no baud rate).
"""
import os, select, sys, time
from serial_pty import open_port, send

TYPES = ["GGA", "GLL", "GSA", "GSV", "RMC", "VTG"]  # message types of $PSRF103, in order


def checksum_ok(sentence):
    body, _, cs = sentence[1:].partition("*")
    x = 0
    for c in body:
        x ^= ord(c)
    return cs.upper() == "%02X" % x


def main():
    port, path = sys.argv[1], sys.argv[2]
    with open(path) as f:
        sentences = [l.strip() for l in f if l.strip()]
    master = open_port(port)
    rates, tick, buf, next_send = {}, 0, b"", time.monotonic()
    try:
        while True:
            if time.monotonic() >= next_send:
                for s in sentences:
                    n = rates.get(s[3:6], 1)
                    if n and tick % n == 0:
                        send(master, (s + "\r\n").encode())
                tick, next_send = tick + 1, next_send + 1
            if select.select([master], [], [], max(0, next_send - time.monotonic()))[0]:
                buf += os.read(master, 1024)
                while b"\n" in buf:
                    line, buf = buf.split(b"\n", 1)
                    s = line.decode("latin-1").strip()
                    if not s.startswith("$"):
                        continue
                    ok = checksum_ok(s)
                    print(s, "checksum", "ok" if ok else "wrong", flush=True)
                    fields = s.split("*")[0].split(",")
                    if ok and fields[0] == "$PSRF103":
                        rates[TYPES[int(fields[1])]] = int(fields[3])
    finally:
        os.remove(port)


if __name__ == "__main__":
    main()
