#!/usr/bin/env python3
"""Stand-in for the licence worker that LicenseSecurityManager calls (WorkerBaseUrl), for runs
and tests on this machine. It is not the real licence server and never grants anything:
  GET  /api/time, /health            -> {"now": <current time in ms>} from this machine's clock
  HEAD /                             -> 200 with a Date header (the official-site time source)
  POST /api/activate, /api/referral-upgrade -> 403 {"ok":false,"error":"REVOKED"}
Usage: python3 stubs/licence_worker.py PORT   (listens on 127.0.0.1)
"""
import json
import sys
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class Handler(BaseHTTPRequestHandler):
    def reply(self, status, payload):
        body = json.dumps(payload, separators=(",", ":")).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(body)

    def do_GET(self):
        if self.path in ("/api/time", "/health"):
            self.reply(200, {"now": int(time.time() * 1000)})
        else:
            self.reply(404, {"ok": False, "error": "NOT_FOUND"})

    def do_HEAD(self):
        self.reply(200, {})

    def do_POST(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if self.path in ("/api/activate", "/api/referral-upgrade"):
            self.reply(403, {"ok": False, "error": "REVOKED"})
        else:
            self.reply(404, {"ok": False, "error": "NOT_FOUND"})

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
