#!/usr/bin/env python3
"""Stands in for the payment host (the card authorization server the Sagem terminal reaches through the
agent's framed-HTTP path). HTTP/1.1 on 127.0.0.1 only.

Usage: payment_host.py <port> <declined amount in cents>
POST /authorize? with the form body type=..&amount=..&archive=..&pan=.. answers 200 with
RESULT=APPROVED&CODE=<6 digits> or, for the declined amount, RESULT=DECLINED&CODE=05.
"""
import http.server, sys, urllib.parse

PORT, DECLINE = int(sys.argv[1]), int(sys.argv[2])
count = 0

class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def do_POST(self):
        global count
        body = self.rfile.read(int(self.headers.get('Content-Length', 0))).decode('latin-1')
        form = dict(urllib.parse.parse_qsl(body))
        if self.path.rstrip('?') != '/authorize' or 'amount' not in form:
            out = b'RESULT=ERROR'
        elif int(form['amount']) == DECLINE:
            out = b'RESULT=DECLINED&CODE=05'
        else:
            count += 1
            out = ('RESULT=APPROVED&CODE=%06d' % ((int(form['amount']) * 7 + count) % 1000000)).encode()
        self.send_response(200)
        self.send_header('Content-Type', 'text/plain')
        self.send_header('Content-Length', str(len(out)))
        self.end_headers()
        self.wfile.write(out)

    def log_message(self, fmt, *args):
        sys.stderr.write('payment_host: ' + fmt % args + '\n')

http.server.ThreadingHTTPServer(('127.0.0.1', PORT), Handler).serve_forever()
