#!/usr/bin/env python3
"""Stands in for the watchdog program that supervises the agent (not part of this code base).

It listens on 127.0.0.1:PORT (default 4444, the agent's WatchdogPort) for the agent window, which connects
when AutoWatchdogConnect is on. It then asks each status in the XMLCOMM framing (an XML message ended by
NUL, whose first element in the root names the status), reads the NUL-ended StatusUpdate answers and prints
"<status> <StatusCode>" per answer. ROUNDS rounds (default 1; 0 = until stopped), INTERVAL seconds apart.

    python3 stubs/watchdog.py [PORT] [ROUNDS] [INTERVAL]
"""
import socket
import sys
import time
import xml.etree.ElementTree as ET

STATUSES = ["IsAlive", "HandleCount", "ThreadCount", "IdleMessageTime", "LumoAgentState"]
NS = "{http://www.paymentterminal.example/EMVLumo}"


def ask(conn, buf, status):
    conn.sendall(("<EMVLumo><%s/></EMVLumo>" % status).encode("utf-8") + b"\0")
    while b"\0" not in buf:
        data = conn.recv(4096)
        if not data:
            raise ConnectionError("the agent closed the connection")
        buf += data
    answer, buf = buf.split(b"\0", 1)
    update = ET.fromstring(answer.decode("utf-8-sig")).find(NS + "StatusUpdate")
    info, code = update.findtext(NS + "StatusInfo"), update.findtext(NS + "StatusCode")
    if info != status:
        raise ValueError("asked %s, answered %s" % (status, info))
    return buf, code


def main():
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 4444
    rounds = int(sys.argv[2]) if len(sys.argv) > 2 else 1
    interval = float(sys.argv[3]) if len(sys.argv) > 3 else 5
    server = socket.create_server(("127.0.0.1", port))
    print("watchdog listening on 127.0.0.1:%d" % port, flush=True)
    conn, addr = server.accept()
    conn.settimeout(30)
    print("agent connected from %s:%d" % addr, flush=True)
    buf, n = b"", 0
    while rounds == 0 or n < rounds:
        for status in STATUSES:
            buf, code = ask(conn, buf, status)
            print("%s %s" % (status, code), flush=True)
        n += 1
        if rounds == 0 or n < rounds:
            time.sleep(interval)
    conn.close()


if __name__ == "__main__":
    main()
