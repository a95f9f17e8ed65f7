#!/usr/bin/env python3
"""Stands in for the Sagem payment terminal on its serial line (Sagem.cs talks to it).

Usage: sagem_terminal.py <info file> <payment host port> [--no-startup]
It opens a pty pair and writes two lines to <info file>: the pty path (give it to SerialPort) and
its control port. When the agent opens the pty (seen as a termios change) it sends the start-up.
Frames: 'S' 'W' 0x02, length (4, BE), payload, CRC-16/CCITT-FALSE (2, BE); payload = command (2, BE),
command id (2), transaction id (2), status (1), TLV length (4, BE), TLVs tag (4, BE) length (4, BE)
value. Command numbers and request tags follow SagemMessage.cs. A purchase is authorized
online: a framed HTTP request to 127.0.0.1:<payment host port> through the agent.

Control channel: TCP on 127.0.0.1:<control port>, one command per line, one reply line per command
(backslash escapes, e.g. \\n):
  ask <Question>     the next transaction puts it (CardPresent, VisualIdentification, HotCard,
                     Refund, PinBypass, ManualAuthorization)                         -> ok
  get <key>          answer.<Question> ("1"/"0", refund "accepted,full", manual auth code),
                     keys, display, printed, language, menu, carddelay, bonusdelay, requests (host
                     commands received, comma separated), hostreply (last payment host answer),
                     state (terminal state number)                                    -> value
  set <key> <value>  keys (digits keyed for input), button, menuitem, carddelay (ms),
                     bonusdelay (ms until a loyalty card is read)                     -> ok
  startup            sends the start-up sequence (ContinueStartUp) now                -> ok
"""
import os, sys, tty, termios, struct, threading, time, queue, socketserver

HOST_REQUESTS = ['ContinueStartUp', 'GetTerminalProperties', 'GetTerminalState', 'ReportCurrentTime',
                 'RestartTerminal', 'MakeTransaction', 'CancelTransaction', 'ReadBonusInformation',
                 'RequestMagStripe', 'CreateBonusTransaction', 'PinVerification', 'SendTransactions',
                 'PrintPreviousReceipt', 'PrintMerchantInfo', 'PrintPreviousPaymentReceipt',
                 'GetPreviousPaymentParameters', 'MakeUpdateCheck', 'DoDisplay', 'DoDisplayMenu', 'DoPrint',
                 'GetNumberInput', 'GetAmountInput', 'GetButton', 'EnableDisableMenu', 'SetDefaultLanguage']
TERMINAL_MESSAGES = ['IdleState', 'RestartingTerminal', 'PrintTransactionReceipt', 'PrintTransmissionReceipt',
                     'GenericPrintRequest', 'SendingTransmissionData', 'Send_Logs', 'RequestPINBypass',
                     'CardVisualIdentification', 'IsCardPresent', 'AcceptRefund', 'HotCardAction',
                     'ManualAuthorization']
CMD = dict([(n, 1 + i) for i, n in enumerate(HOST_REQUESTS)] + [(n, 0x40 + i) for i, n in enumerate(TERMINAL_MESSAGES)]
           + [('Framed_HTTP_Request', 0x100)])
NAME = {v: k for k, v in CMD.items()}
REQUEST, OK_LAST, NOK_LAST, ASYNC_OK = 1, 2, 3, 4
ACK, EOT, CAN, CHUNK = 0x06, 0x04, 0x18, 1024
# TransactionStates / terminal states / reboot reasons as in SagemMessage.cs (fi.zenleren.EMVLumoAPI)
INITIATED, READING_CARD, ENTERING_PIN, CANCELLED, COMPLETE = 1, 2, 3, 6, 8
APPROVED, FAILED = 0, 1
# card data: the same values as tests/Support/TerminalStandIn.cs
PAN, MASKED, CARDNAME = '4920180000001234', '492018******1234', 'TESTCARD DEBIT'
TRACK2 = PAN + '=28121010000012300000'
LOYALTY = ('6046420000005678', 2, 'STL01', 'GOLD', '2812')
FLEET_PIN = '1234'
PROPS = ['SN20180001', '1.02', 'ML30', 'MID4711', 'POS1', 'TID0815']
HEADER, CURRENCY, CURRENCY_CODE = 'STAND-IN SHOP', 'EUR', '978'
CODES = {'978': 'EUR', '752': 'SEK', '578': 'NOK', '208': 'DKK', '840': 'USD'}   # ISO 4217 numeric -> letters


def crc16(data):
    crc = 0xFFFF
    for b in data:
        crc ^= b << 8
        for _ in range(8):
            crc = ((crc << 1) ^ 0x1021) & 0xFFFF if crc & 0x8000 else (crc << 1) & 0xFFFF
    return crc


def tlv(tag, value): return struct.pack('>II', tag, len(value)) + value
def i32(v): return struct.pack('>i', v)
def le32(v): return struct.pack('<i', v)
def s(x): return x.encode('latin-1')
def num(b): return struct.unpack('>i', b)[0] if len(b) == 4 else 0
def text(b): return b.decode('latin-1')


def tlvs(d):
    out, i = {}, 0
    while i + 8 <= len(d):
        t, n = struct.unpack('>II', d[i:i + 8])
        out[t] = d[i + 8:i + 8 + n]
        i += 8 + n
    return out


def log(*a):
    print('sagem_terminal: [%7.3f]' % (time.time() - T0), *a, file=sys.stderr, flush=True)


class Link:
    """The serial link layer of notes/02 section 6.2 on the pty master."""
    def __init__(self, fd, on_frame):
        self.fd, self.on_frame = fd, on_frame
        self.wlock, self.slock, self.acks = threading.Lock(), threading.Lock(), queue.Queue()
        self.sending, self.receiving, self.deferred = False, False, []
        threading.Thread(target=self.reader, daemon=True).start()

    def reply_byte(self, b):
        with self.wlock:
            if self.sending: self.deferred.append(b)   # never inside our own outgoing frame
            else: os.write(self.fd, bytes([b]))

    def readn(self, n):
        out = b''
        while len(out) < n: out += os.read(self.fd, n - len(out))
        return out

    def reader(self):
        while True:
            b = os.read(self.fd, 1)[0]
            if b != ord('S'):
                self.acks.put(b)
                continue
            self.receiving = True
            hdr = b'S' + self.readn(6)
            if hdr[1:3] != b'W\x02':
                log('bad header', hdr.hex()); self.receiving = False; continue
            total, got, rest = 7 + struct.unpack('>I', hdr[3:7])[0] + 2, 7, b''
            while got < total:
                k = min(CHUNK - got % CHUNK, total - got)
                rest += self.readn(k); got += k
                if got % CHUNK == 0 and got < total: self.reply_byte(ACK)
            ok = crc16(hdr + rest[:-2]) == struct.unpack('>H', rest[-2:])[0]
            self.receiving = False
            self.reply_byte(EOT if ok else CAN)
            p = rest[:-2]
            if not ok or len(p) < 11:
                log('bad frame from host'); continue
            cmd, st = struct.unpack('>H', p[:2])[0], p[6]
            self.on_frame(NAME.get(cmd, str(cmd)), st, tlvs(p[11:]))

    def send(self, cmd, status=OK_LAST, data=b''):
        payload = struct.pack('>H', CMD[cmd]) + b'\0\0\0\0' + bytes([status]) + struct.pack('>I', len(data)) + data
        body = b'SW\x02' + struct.pack('>I', len(payload)) + payload
        f = body + struct.pack('>H', crc16(body))
        with self.slock:
            for attempt in range(3):
                if self._send(f): log('sent', cmd, status); return True
            log('giving up on', cmd); return False

    def _send(self, f):
        while not self.acks.empty(): self.acks.get()
        while self.receiving: time.sleep(0.005)
        with self.wlock: self.sending = True
        try:
            for off in range(0, len(f), CHUNK):
                with self.wlock: os.write(self.fd, f[off:off + CHUNK])
                try: a = self.acks.get(timeout=3)
                except queue.Empty: return False
                if a == CAN or (off + CHUNK < len(f) and a != ACK): return False
            return True
        finally:
            with self.wlock:
                self.sending = False
                for b in self.deferred: os.write(self.fd, bytes([b]))
                self.deferred = []


class Terminal:
    def __init__(self, link_fd, host_port, slave):
        self.host_port, self.slave = host_port, slave
        self.state = {'keys': '1234', 'display': '', 'printed': '', 'language': '', 'menu': '1',
                      'button': '1', 'menuitem': '1', 'carddelay': '300', 'bonusdelay': '0', 'requests': '', 'state': '4'}
        self.questions, self.batch, self.last, self.rows = [], [], None, {}
        self.cancel, self.running, self.archive_no, self.told = False, False, 0, False
        self.waiting, self.replies = None, queue.Queue()
        self.jobs = queue.Queue()
        self.link = Link(link_fd, self.on_frame)
        threading.Thread(target=self.worker, daemon=True).start()

    def send(self, cmd, status=OK_LAST, data=b''): return self.link.send(cmd, status, data)

    # frames from the host: answers a transaction step waits for go to it, the rest to the worker
    def on_frame(self, cmd, status, t):
        log('host ->', cmd, {k: v[:24] for k, v in t.items()})
        self.state['requests'] += cmd + ','
        if cmd == 'Framed_HTTP_Request' and t.get(0) == i32(1):
            return                                           # keep-alive while the agent waits for the host
        if cmd == self.waiting:
            self.waiting = None; self.replies.put(t)
        elif cmd == 'CancelTransaction':
            self.cancel = self.running
            threading.Thread(target=self.send, args=(cmd,), daemon=True).start()
        else:
            self.jobs.put((cmd, t))

    def ask(self, cmd, data=b'', timeout=30):
        self.waiting = cmd
        self.send(cmd, REQUEST, data)
        try: return self.replies.get(timeout=timeout)
        except queue.Empty: self.waiting = None; return None

    def worker(self):
        while True:
            cmd, t = self.jobs.get()
            try: getattr(self, 'do_' + cmd, self.do_other)(cmd, t)
            except Exception as e: log('error in', cmd, repr(e))

    def startup(self):
        self.told = False
        self.send('ContinueStartUp', REQUEST, tlv(0, i32(1)))

    # ---- start-up and terminal information
    def do_ContinueStartUp(self, cmd, t):
        self.send(cmd)                                       # no TLVs: they would re-arm the host's wait
        time.sleep(0.2)
        self.send('IdleState', REQUEST)

    def do_GetTerminalProperties(self, cmd, t):
        self.send(cmd, data=b''.join(tlv(i, s(v)) for i, v in enumerate(PROPS)) + tlv(0x0A, i32(0)))
        attr = termios.tcgetattr(self.slave)                 # the agent's open sets a speed: not B75
        opened, attr[4], attr[5] = attr[4] != termios.B75, termios.B75, termios.B75
        termios.tcsetattr(self.slave, termios.TCSANOW, attr)
        if self.told and not opened: self.send('IdleState', REQUEST)   # read again (LoadParameters): back to idle
        self.told = True                                     # the first read after an open opens the connection

    def do_GetTerminalState(self, cmd, t):
        self.send(cmd, data=tlv(0, i32(int(self.state['state']))))

    def do_ReportCurrentTime(self, cmd, t):
        self.send(cmd, data=b''.join(tlv(i, i32(v)) for i, v in enumerate(time.localtime()[:6])))

    def do_RestartTerminal(self, cmd, t):
        self.send(cmd)
        time.sleep(0.5)
        self.send('RestartingTerminal', REQUEST, tlv(0, b'\x03'))   # RestartingDeviceAfterXSeconds
        time.sleep(1)
        self.startup()

    # ---- transactions
    def do_MakeTransaction(self, cmd, t):
        kind, amount, archive = num(t.get(0, b'')), num(t.get(1, b'')), text(t.get(3, b''))
        others = []                                          # a multi-currency price: tag 0x10 "currency=amount;..."
        for item in filter(None, text(t.get(0x10, b'')).split(';')):
            code, _, cents = item.partition('=')
            if code.upper() in (CURRENCY, CURRENCY_CODE): amount = int(cents)   # charged in its own currency
            else: others.append(money(int(cents), CODES.get(code, code.upper())))
        if not archive:
            self.archive_no += 1; archive = 'A%06d' % self.archive_no
        self.running, self.cancel, self.state['state'] = True, False, '7'
        head = tlv(0, i32(kind)) + tlv(1, i32(amount))
        result, code = APPROVED, ''
        self.send(cmd, ASYNC_OK, head + tlv(7, i32(INITIATED)))
        end = time.time() + int(self.state['carddelay']) / 1000.0
        while time.time() < end and not self.cancel: time.sleep(0.05)
        if not self.cancel:
            self.send(cmd, ASYNC_OK, head + tlv(7, i32(READING_CARD)))
        for q in list(self.questions):
            if self.cancel: break
            self.questions.remove(q)
            data = {'VisualIdentification': tlv(0, s(CARDNAME)),
                    'HotCard': tlv(0, i32(1)) + tlv(1, s('CALL ISSUER')) + tlv(2, s('ACCEPT CARD?')),
                    'ManualAuthorization': tlv(0, s(PROPS[3])) + tlv(1, s(MASKED)) + tlv(2, s(money(amount))) + tlv(3, s('0800123456'))}.get(q, b'')
            name = {'CardPresent': 'IsCardPresent', 'VisualIdentification': 'CardVisualIdentification', 'HotCard': 'HotCardAction',
                    'Refund': 'AcceptRefund', 'PinBypass': 'RequestPINBypass', 'ManualAuthorization': 'ManualAuthorization'}[q]
            a = self.ask(name, data)
            if a is None: continue
            if q == 'ManualAuthorization':
                code = text(a.get(0, b''))
                self.state['answer.' + q] = code
                if not code: result = FAILED
            else:
                yes = [str(num(a.get(i, b''))) for i in sorted(a)]
                self.state['answer.' + q] = ','.join(yes)
                if q in ('VisualIdentification', 'HotCard', 'Refund') and yes[:1] != ['1']: result = FAILED
        if self.cancel:
            self.send(cmd, ASYNC_OK, head + tlv(7, i32(CANCELLED)))
            return self.finish(head + tlv(2, s(archive)) + tlv(3, i32(FAILED)), 'TransactionCancelled')
        self.send(cmd, ASYNC_OK, head + tlv(7, i32(ENTERING_PIN)))
        if result == APPROVED and not code and kind == 0:
            result, code = self.authorize(kind, amount, archive)
        receipt = lambda copy: receipt_data(copy, kind, amount, archive, result, code, others)
        self.send('PrintTransactionReceipt', REQUEST, receipt('0'))
        self.send('PrintTransactionReceipt', REQUEST, receipt('1'))
        if result == APPROVED: self.batch.append(amount if kind != 1 else -amount)
        self.last = (archive, receipt('1'))
        an = tlv(8, s('%010d' % len(self.batch))) if result == APPROVED else b''  # receiver AN: the batch's count
        self.finish(head + tlv(2, s(archive)) + tlv(3, i32(result)) + tlv(4, i32(0)) + an + tlv(0x13, s('SYNC' + archive))
                    + tlv(0x14, s(MASKED)) + tlv(0x15, s(CURRENCY)), 'Complete')

    def finish(self, data, how):
        self.send('MakeTransaction', OK_LAST, data + tlv(7, i32(COMPLETE)))
        self.running, self.cancel, self.state['state'] = False, False, '4'
        log('transaction', how)
        self.send('IdleState', REQUEST)

    def authorize(self, kind, amount, archive):
        form = 'type=%d&amount=%d&archive=%s&pan=%s' % (kind, amount, archive, MASKED)
        req = ('POST /authorize HTTP/1.1\r\nHost: 127.0.0.1:%d\r\nContent-Type: application/x-www-form-urlencoded\r\n'
               'Content-Length: %d\r\n\r\n%s' % (self.host_port, len(form), form))
        a = self.ask('Framed_HTTP_Request', tlv(0, s('127.0.0.1')) + tlv(1, i32(self.host_port)) + tlv(2, i32(1)) + tlv(3, s(req)), 60)
        body = text(a.get(0, b'')).partition('\r\n\r\n')[2] if a else ''
        reply = dict(p.partition('=')[::2] for p in body.split('&'))
        self.state['hostreply'] = body
        return (APPROVED if reply.get('RESULT') == 'APPROVED' else FAILED), reply.get('CODE', '')

    def do_CreateBonusTransaction(self, cmd, t):
        amount, archive = num(t.get(5, b'')), text(t.get(2, b'')) or 'B%06d' % len(self.batch)
        self.send(cmd, data=tlv(0, t.get(3, b'')) + tlv(1, i32(num(t.get(4, b'')))) + tlv(2, i32(amount)) + tlv(3, t.get(6, b''))
                  + tlv(4, le32(APPROVED)) + tlv(6, s(archive)) + tlv(7, i32(0)))

    def do_ReadBonusInformation(self, cmd, t):
        if num(t.get(0, b'')): return self.send(cmd)         # cancelled: nothing read
        pan, kind, settle, segment, valid = LOYALTY
        send = lambda: self.send(cmd, data=tlv(0, s(pan)) + tlv(1, i32(kind)) + tlv(2, s(settle)) + tlv(4, s(segment))
                  + tlv(5, s(valid[2:] + valid[:2])) + tlv(6, i32(num(t.get(1, b'')))) + tlv(7, i32(1)))
        delay = int(self.state['bonusdelay']) / 1000.0
        if not delay: return send()
        threading.Thread(target=lambda: (time.sleep(delay), send()), daemon=True).start()   # the card is shown later

    def do_RequestMagStripe(self, cmd, t):
        self.send(cmd, data=b'' if num(t.get(0, b'')) else tlv(0, s(TRACK2)) + tlv(3, i32(1)))

    def do_PinVerification(self, cmd, t):
        tries = num(t.get(1, b''))
        ok = self.state['keys'] == FLEET_PIN
        self.send(cmd, data=tlv(1, s(TRACK2)) + tlv(2, t.get(2, b'')) + tlv(3, i32(0 if ok else 1)) + tlv(4, i32(tries if ok else tries - 1)))

    def do_SendTransactions(self, cmd, t):
        self.state['state'] = '3'
        self.send('SendingTransmissionData', REQUEST, tlv(0, i32(0x00)))
        batch, self.batch = self.batch, []
        self.send(cmd, ASYNC_OK, tlv(0, le32(1 if batch else 0)) + tlv(0x10, i32(0)) + tlv(0x11, le32(0)) + tlv(0x12, le32(1)))
        rcpt = s('TRANSMISSION %d\nCOUNT %d\nTOTAL %s\n' % (num(t.get(0, b'')), len(batch), money(sum(batch))))
        self.send('PrintTransmissionReceipt', REQUEST, struct.pack('>II', 0, len(rcpt)) + rcpt)
        self.send('SendingTransmissionData', REQUEST, tlv(0, i32(0xF0)))
        self.state['state'] = '4'
        self.send('IdleState', REQUEST)

    def do_PrintPreviousPaymentReceipt(self, cmd, t):
        self.send(cmd, data=self.last[1] if self.last else b'')
        self.send('IdleState', REQUEST)

    def do_GetPreviousPaymentParameters(self, cmd, t):
        if not self.last: return self.send(cmd)
        a = self.last[0]
        self.send(cmd, data=tlv(0, s(a)) + tlv(1, s(PROPS[0])) + tlv(2, s(MASKED)) + tlv(3, i32(0)) + tlv(4, i32(0))
                  + tlv(5, s('BATCH%d' % len(self.batch))) + tlv(6, s('SYNC' + a)))

    # ---- display, keys and printer
    def do_GetNumberInput(self, cmd, t):
        self.send(cmd, data=b''.join(tlv(i, t.get(i, i32(0))) for i in range(5)) + tlv(5, s(self.state['keys'])))
    do_GetAmountInput = do_GetNumberInput

    def do_GetButton(self, cmd, t):
        self.send(cmd, data=tlv(0, t.get(0, i32(0))) + tlv(1, i32(int(self.state['button']))))

    def do_DoDisplayMenu(self, cmd, t):
        items = [i for i in text(t.get(2, b'')).replace('\r', '').split('\n') if i]
        self.send(cmd, data=tlv(3, i32(min(int(self.state['menuitem']), max(len(items), 1)))))

    def do_DoDisplay(self, cmd, t):
        blob, i = t.get(0, b'\0\0\0\0\0'), 5
        if not blob[0]: self.rows = {}                       # clear flag: 0 clears (as Sagem.cs reads it)
        while i + 3 <= len(blob):
            n = blob[i + 2]; self.rows[blob[i]] = text(blob[i + 3:i + 3 + n]); i += 3 + n
        self.state['display'] = '\n'.join(self.rows[r] for r in sorted(self.rows))
        self.send(cmd, data=tlv(0, blob) + tlv(1, t.get(1, i32(0))))
        if not num(t.get(1, i32(0))): self.send('IdleState', REQUEST)  # a passive display: back to idle

    def do_DoPrint(self, cmd, t):
        self.state['printed'] = text(t.get(0, b''))
        self.send(cmd, data=tlv(0, t.get(0, b'')))

    def do_SetDefaultLanguage(self, cmd, t):
        self.state['language'] = text(t.get(0, b''))
        self.send(cmd, data=tlv(0, t.get(0, b'')))

    def do_EnableDisableMenu(self, cmd, t):
        self.state['menu'] = str(num(t.get(0, b'')))
        self.send(cmd)

    def do_PrintPreviousReceipt(self, cmd, t):               # on the terminal's own printer
        self.state['printed'] = ('COPY Archive: ' + self.last[0]) if self.last else ''
        self.send(cmd)
        self.send('IdleState', REQUEST)

    def do_PrintMerchantInfo(self, cmd, t):                  # the host prints it: a generic print request
        info = s('Merchant:%s\nPOS:%s\nTerminal:%s' % (PROPS[3], PROPS[4], PROPS[5]))
        self.send(cmd)
        self.send('GenericPrintRequest', REQUEST, struct.pack('>II', 0, len(info)) + info)

    def do_other(self, cmd, t):                              # MakeUpdateCheck: no update to make
        self.send(cmd) if cmd in CMD else log('unknown command', cmd)


def money(cents, currency=CURRENCY): return '%s%d,%02d %s' % ('-' if cents < 0 else '', abs(cents) // 100, abs(cents) % 100, currency)


def receipt_data(copy, kind, amount, archive, result, code, others=()):
    """Receipt as Sagem's TLVTagsForReceipt reads it: outer tag/length, then 4-char tag, 4 hex length, value."""
    items = [('0062', copy), ('0005', 'Merchant'), ('0006', PROPS[3]), ('0007', 'Terminal'), ('0008', PROPS[5]),
             ('000D', 'Card'), ('000E', MASKED), ('0015', 'Refund' if kind == 1 else 'Purchase'), ('0016', money(amount)),
             ('0019', 'Archive'), ('001A', archive), ('001D', ('APPROVED ' + code) if result == APPROVED else 'DECLINED'),
             ('001E', 'TOTAL'), ('001F', money(amount))]
    if others: items.append(('0075', 'Also: ' + ', '.join(others)))   # the price in the other currencies
    if copy == '0': items.append(('0000', HEADER))
    inner = b''.join(s(k) + s('%04X' % len(v)) + s(v) for k, v in items)
    return struct.pack('>II', 0, len(inner)) + inner


class Control(socketserver.StreamRequestHandler):
    def handle(self):
        for line in self.rfile:
            words = line.decode().strip().split(' ', 2)
            term, out = self.server.terminal, 'ok'
            if words[0] == 'ask': term.questions.append(words[1]); term.state.pop('answer.' + words[1], None)
            elif words[0] == 'get': out = term.state.get(words[1], '')
            elif words[0] == 'set': term.state[words[1]] = words[2] if len(words) > 2 else ''
            elif words[0] == 'startup': term.startup()
            else: out = 'unknown command'
            self.wfile.write((out.replace('\\', '\\\\').replace('\r', '\\r').replace('\n', '\\n') + '\n').encode())


def main():
    master, slave = os.openpty()
    tty.setraw(slave)
    attr = termios.tcgetattr(slave)
    attr[4] = attr[5] = termios.B50                          # a speed no owner sets: a change means "opened"
    termios.tcsetattr(slave, termios.TCSANOW, attr)
    term = Terminal(master, int(sys.argv[2]), slave)
    socketserver.ThreadingTCPServer.daemon_threads = True
    ctl = socketserver.ThreadingTCPServer(('127.0.0.1', 0), Control)
    ctl.terminal = term
    threading.Thread(target=ctl.serve_forever, daemon=True).start()
    with open(sys.argv[1] + '.tmp', 'w') as f: f.write('%s\n%d\n' % (os.ttyname(slave), ctl.server_address[1]))
    os.rename(sys.argv[1] + '.tmp', sys.argv[1])
    while termios.tcgetattr(slave)[4] == termios.B50: time.sleep(0.1)
    log('port opened by the agent')
    if '--no-startup' not in sys.argv:
        time.sleep(1)
        term.startup()
    threading.Event().wait()


T0 = time.time()
main()
