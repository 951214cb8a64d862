#!/usr/bin/env python3
"""Stand-in for the AI goods-recognition service used by Core/Ai/AiClient.cs, for tests and tries.
Not a real recogniser: it knows goods only by their sample pictures.

Listens on 127.0.0.1 only.
- POST /recognize {"image": "<base64>"} -> {"items": [{"name", "barcode", "price", "score"}]}
  An item is a candidate when the posted picture is byte-for-byte one of its sample pictures (score 0.99);
  otherwise the list is empty. 400 when the image is missing or not base64.
- GET  (any path) -> {"status": "UP"} (AiClient.Probe only needs an answer).
- With --key K, requests without the header X-Api-Key: K get 401.
The catalogue (--catalog FILE) is a JSON list: [{"name", "barcode", "price", "images": ["a.jpg", ...]}],
image paths relative to the file.

Usage: python3 ai_service.py --port N [--catalog FILE] [--key K]   (port 0 = pick a free port; the port is printed)
Point the till at it: config keys ai_url = http://127.0.0.1:N, ai_path = /recognize, ai_enabled = 1
"""
import argparse
import base64
import binascii
import hashlib
import json
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class Handler(BaseHTTPRequestHandler):
    key = None
    known = {}   # sha256 of a sample picture -> list of goods

    def _json(self, status, obj):
        body = json.dumps(obj, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def _authorised(self):
        if self.key and self.headers.get("X-Api-Key") != self.key:
            self._json(401, {"message": "invalid api key"})
            return False
        return True

    def do_GET(self):
        if self._authorised():
            self._json(200, {"status": "UP"})

    def do_POST(self):
        raw = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if not self._authorised():
            return
        try:
            image = base64.b64decode(json.loads(raw or b"{}").get("image") or "", validate=True)
        except (ValueError, binascii.Error):
            image = b""
        if not image:
            return self._json(400, {"message": "image missing or not base64"})
        goods = self.known.get(hashlib.sha256(image).hexdigest(), [])
        self._json(200, {"items": [dict(g, score=0.99) for g in goods]})

    def log_message(self, fmt, *args):
        sys.stderr.write("ai: " + (fmt % args) + "\n")


def load(catalog):
    known = {}
    if not catalog:
        return known
    base = os.path.dirname(os.path.abspath(catalog))
    with open(catalog, encoding="utf-8") as f:
        for g in json.load(f):
            item = {"name": g.get("name", ""), "barcode": g.get("barcode", ""), "price": g.get("price", 0)}
            for img in g.get("images", []):
                with open(os.path.join(base, img), "rb") as fi:
                    known.setdefault(hashlib.sha256(fi.read()).hexdigest(), []).append(item)
    return known


def main():
    ap = argparse.ArgumentParser(description="AI recognition stand-in")
    ap.add_argument("--port", type=int, required=True)
    ap.add_argument("--catalog", default="")
    ap.add_argument("--key", default="")
    args = ap.parse_args()
    Handler.key = args.key
    Handler.known = load(args.catalog)
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print("listening on http://127.0.0.1:%d" % server.server_address[1], flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
