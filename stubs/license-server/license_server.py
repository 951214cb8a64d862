#!/usr/bin/env python3
"""Stand-in for the licence server ("注册机"), for tests and tries. Not the real server.

Listens on 127.0.0.1 only.
- Every licence request (POST /api/... : licence status and apply, password reset request/status/confirm,
  feedback submit/list/seen) is refused: HTTP 403 {"ok": false, "message": "..."}. It never hands out
  a licence code, a reset code or a first-seen time.
- GET /upgrade/... serves files from --root (the upgrade check reads
  /upgrade/win-{prod|test}/version.json and the installer beside it from the same root).
- Anything else: 404.

Usage: python3 license_server.py --port N [--root DIR]   (port 0 = pick a free port; the port is printed)
Point the till at it: POST /api/license/server-url {"serverUrl": "http://127.0.0.1:N"} on the local API
(or set config key license_server to that URL).
"""
import argparse
import json
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

REFUSAL = "注册机拒绝了本次请求（测试替身，不签发授权）"


class Handler(BaseHTTPRequestHandler):
    root = None

    def _send(self, status, body, ctype):
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(body)

    def _refuse(self):
        length = int(self.headers.get("Content-Length") or 0)
        if length:
            self.rfile.read(length)
        body = json.dumps({"ok": False, "message": REFUSAL}, ensure_ascii=False).encode("utf-8")
        self._send(403, body, "application/json; charset=utf-8")

    def _file(self):
        path = self.path.split("?", 1)[0]
        base = os.path.realpath(self.root)
        full = os.path.realpath(os.path.join(base, path.lstrip("/")))
        if not path.startswith("/upgrade/") or not full.startswith(base + os.sep) or not os.path.isfile(full):
            self._send(404, b"not found", "text/plain")
            return
        with open(full, "rb") as f:
            data = f.read()
        ctype = "application/json" if full.endswith(".json") else "application/octet-stream"
        self._send(200, data, ctype)

    def do_GET(self):
        if self.path.startswith("/api/"):
            self._refuse()
        else:
            self._file()

    do_HEAD = do_GET

    def do_POST(self):
        if self.path.startswith("/api/"):
            self._refuse()
        else:
            self._send(404, b"not found", "text/plain")

    def log_message(self, fmt, *args):
        sys.stderr.write("license-server: " + (fmt % args) + "\n")


def main():
    ap = argparse.ArgumentParser(description="licence-server stand-in (refuses every licence request)")
    ap.add_argument("--port", type=int, required=True)
    ap.add_argument("--root", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "root"),
                    help="folder holding upgrade/win-{channel}/version.json and setup.exe")
    args = ap.parse_args()
    Handler.root = args.root
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print("listening on http://127.0.0.1:%d" % server.server_address[1], flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
