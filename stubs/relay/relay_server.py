#!/usr/bin/env python3
"""Stand-in for the cloud relay server, for tests and tries. Not the real server.

Listens on 127.0.0.1 only. It speaks the long-poll protocol of Core/Cloud/RelayClient.cs:
- Till side:   POST /relay/register {machineCode, shopName, ...}  -> {"ok": true}
               GET  /relay/poll?mc=MC    -> 200 {id, method, path, token, body} or 204 after ~20 s
               POST /relay/reply?mc=MC {id, status, body}
- Cloud side:  ANY  /till/MC/<path?query>  is queued for till MC (404 if MC never registered) and answered
               with the till's reply (504 after 30 s). The x-auth-token header, if any, is passed on.
               GET  /relay/tills  -> {"tills": {mc: identity}} (what has registered)

Usage: python3 relay_server.py --port N   (port 0 = pick a free port; the port is printed)
Point the till at it: config keys cloud_relay_host = 127.0.0.1, cloud_relay_port = N, cloud_enabled = 1
(POST /api/settings/cloud {saasUrl, relayHost, relayPort} sets all three).
"""
import argparse
import itertools
import json
import queue
import sys
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

LOCK = threading.Lock()
TILLS = {}     # mc -> identity
QUEUES = {}    # mc -> queue of jobs
WAITERS = {}   # job id -> [event, reply]
IDS = itertools.count(1)


class Handler(BaseHTTPRequestHandler):
    def _send(self, status, body, ctype="application/json; charset=utf-8"):
        data = body.encode("utf-8") if isinstance(body, str) else body
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def _json(self, status, obj):
        self._send(status, json.dumps(obj, ensure_ascii=False))

    def _body(self):
        return self.rfile.read(int(self.headers.get("Content-Length") or 0)).decode("utf-8")

    def _handle(self):
        url = urlsplit(self.path)
        mc = parse_qs(url.query).get("mc", [""])[0]
        body = self._body()
        if url.path == "/relay/register" and self.command == "POST":
            ident = json.loads(body)
            with LOCK:
                TILLS[ident.get("machineCode", "")] = ident
                QUEUES.setdefault(ident.get("machineCode", ""), queue.Queue())
            return self._json(200, {"ok": True})
        if url.path == "/relay/tills":
            with LOCK:
                return self._json(200, {"tills": dict(TILLS)})
        if url.path == "/relay/poll":
            with LOCK:
                q = QUEUES.get(mc)
            if q is None:
                return self._json(404, {"message": "not registered"})
            try:
                job = q.get(timeout=20)
            except queue.Empty:
                return self._send(204, b"")
            return self._json(200, job)
        if url.path == "/relay/reply" and self.command == "POST":
            r = json.loads(body)
            with LOCK:
                w = WAITERS.get(r.get("id"))
            if w is not None:
                w[1] = r
                w[0].set()
            return self._json(200, {"ok": True})
        if url.path.startswith("/till/"):
            rest = self.path[len("/till/"):]
            mc, _, tail = rest.partition("/")
            with LOCK:
                q = QUEUES.get(mc)
            if q is None:
                return self._json(404, {"message": "till not registered"})
            job = {"id": next(IDS), "method": self.command, "path": "/" + tail,
                   "token": self.headers.get("x-auth-token") or "", "body": body}
            w = [threading.Event(), None]
            with LOCK:
                WAITERS[job["id"]] = w
            q.put(job)
            done = w[0].wait(30)
            with LOCK:
                WAITERS.pop(job["id"], None)
            if not done:
                return self._json(504, {"message": "till did not answer"})
            return self._send(int(w[1].get("status") or 502), w[1].get("body") or "")
        self._json(404, {"message": "not found"})

    do_GET = do_POST = do_PUT = do_DELETE = _handle

    def log_message(self, fmt, *args):
        sys.stderr.write("relay: " + (fmt % args) + "\n")


def main():
    ap = argparse.ArgumentParser(description="cloud relay stand-in")
    ap.add_argument("--port", type=int, required=True)
    args = ap.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print("listening on http://127.0.0.1:%d" % server.server_address[1], flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
