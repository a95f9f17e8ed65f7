#!/usr/bin/env python3
"""Stand-in for the restaurant system (the "Oscar" of FineDining.cs), the local system that
holds the open bills of a pay-at-table terminal.

FineDining connects to it on 127.0.0.1:<RFP port> and sends <GetRFP TerminalId="serial">bill</GetRFP>
(ISO-8859-15, no terminator). For a bill it holds it answers <SetRFPError>0</SetRFPError> and then
starts the payment through the agent's DoPay port (amount of the bill, bill number as archive id) and
prints the DoPay answer on stdout; the bill is closed while it is paid, and open again if the payment
fails. For any other bill it answers <SetRFPError>Bill <n> not found</SetRFPError>, which FineDining
shows on the terminal.

  restaurant.py --rfp-port 1025 --dopay-port 1024 4711=1500 4712=2350
"""
import argparse, re, socket, sys, threading

ENC = "iso-8859-15"


def log(*a):
    print(*a, flush=True)


def recv_until(conn, end):
    data = b""
    while end not in data:
        chunk = conn.recv(1024)
        if not chunk:
            break
        data += chunk
    return data.decode(ENC, "replace")


def pay(args, bills, bill, amount):
    req = "<EmvCard><DoPay>1</DoPay><SetAmount>%d</SetAmount><SetArchieve>%s</SetArchieve></EmvCard>" % (amount, bill)
    with socket.create_connection((args.host, args.dopay_port)) as s:
        s.sendall(req.encode(ENC))
        data = b""
        while True:  # the agent closes after its answer
            chunk = s.recv(4096)
            if not chunk:
                break
            data += chunk
    answer = data.decode(ENC, "replace")
    log("DOPAY %s %s" % (bill, answer))
    if "<DoPay>True</DoPay>" not in answer:
        bills[bill] = amount  # not paid: the bill is open again


def serve(args, bills):
    srv = socket.socket()
    srv.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    srv.bind((args.host, args.rfp_port))
    srv.listen(5)
    log("LISTENING %s:%d" % (args.host, args.rfp_port))
    while True:
        conn, _ = srv.accept()
        with conn:
            text = recv_until(conn, b"</GetRFP>")
            m = re.search(r'<GetRFP\s+TerminalId="([^"]*)"\s*>(.*?)</GetRFP>', text, re.S)
            bill = m.group(2).strip() if m else ""
            log("GETRFP terminal=%s bill=%s" % (m.group(1) if m else "?", bill))
            amount = bills.pop(bill, None)  # a bill being paid is not offered twice
            reply = "0" if amount is not None else "Bill %s not found" % bill
            conn.sendall(("<SetRFPError>%s</SetRFPError>" % reply).encode(ENC))
        if amount is not None:
            threading.Thread(target=pay, args=(args, bills, bill, amount), daemon=True).start()


def main():
    p = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    p.add_argument("--host", default="127.0.0.1")
    p.add_argument("--rfp-port", type=int, default=1025)
    p.add_argument("--dopay-port", type=int, default=1024)
    p.add_argument("bills", nargs="*", help="BILL=AMOUNT (amount in cents)")
    args = p.parse_args()
    bills = dict((b, int(a)) for b, a in (x.split("=", 1) for x in args.bills))
    try:
        serve(args, bills)
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    sys.exit(main())
