#!/usr/bin/env python3
"""Stand-in for the WeChat Pay APIv3 shopping-receipt upload endpoint, for tests and tries. Not WeChat Pay.

Listens on 127.0.0.1 only.
POST /v3/marketing/shopping-receipt/shoppingreceipts   multipart/form-data: "meta" (JSON) + "file" (image)
- 401 SIGN_ERROR when the Authorization header is not "WECHATPAY2-SHA256-RSA2048 ..." with a signature
  (the signature itself is not checked: no merchant certificate here);
- 400 PARAM_ERROR when meta lacks transaction_id/openid/sha256 or the file's sha256 differs from meta.sha256;
- otherwise the file is kept as --dir/<out_trade_no>-<sha256 prefix><ext> and 200 is answered.

Usage: python3 ereceipt_upload.py --port N [--dir DIR]   (port 0 = pick a free port; the port is printed)
Point the till at it: config key ereceipt_api_base = http://127.0.0.1:N (and ereceipt_upload_enable = 1)
"""
import argparse
import email.parser
import email.policy
import hashlib
import json
import os
import sys
import tempfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PATH = "/v3/marketing/shopping-receipt/shoppingreceipts"


class Handler(BaseHTTPRequestHandler):
    store = None

    def _json(self, status, obj):
        body = json.dumps(obj, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        raw = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if self.path != PATH:
            return self._json(404, {"code": "NOT_FOUND", "message": "not found"})
        auth = self.headers.get("Authorization") or ""
        if not auth.startswith("WECHATPAY2-SHA256-RSA2048 ") or 'signature="' not in auth:
            return self._json(401, {"code": "SIGN_ERROR", "message": "签名缺失"})
        msg = email.parser.BytesParser(policy=email.policy.HTTP).parsebytes(
            b"Content-Type: " + (self.headers.get("Content-Type") or "").encode() + b"\r\n\r\n" + raw)
        parts = {p.get_param("name", header="content-disposition"): p for p in msg.iter_parts()}
        if "meta" not in parts or "file" not in parts:
            return self._json(400, {"code": "PARAM_ERROR", "message": "缺少 meta 或 file"})
        meta = json.loads(parts["meta"].get_payload(decode=True).decode("utf-8"))
        data = parts["file"].get_payload(decode=True)
        for k in ("transaction_id", "openid", "sha256"):
            if not meta.get(k):
                return self._json(400, {"code": "PARAM_ERROR", "message": "meta 缺少 " + k})
        if hashlib.sha256(data).hexdigest() != meta["sha256"].lower():
            return self._json(400, {"code": "PARAM_ERROR", "message": "图片 sha256 与 meta 不一致"})
        ext = os.path.splitext(parts["file"].get_filename() or "")[1]
        name = "%s-%s%s" % (meta.get("out_trade_no", "receipt"), meta["sha256"][:12], ext)
        with open(os.path.join(self.store, os.path.basename(name)), "wb") as f:
            f.write(data)
        self._json(200, {"transaction_id": meta["transaction_id"], "out_trade_no": meta.get("out_trade_no", ""),
                         "sha256": meta["sha256"]})

    def log_message(self, fmt, *args):
        sys.stderr.write("ereceipt-upload: " + (fmt % args) + "\n")


def main():
    ap = argparse.ArgumentParser(description="WeChat Pay e-receipt upload stand-in")
    ap.add_argument("--port", type=int, required=True)
    ap.add_argument("--dir", default=os.path.join(tempfile.gettempdir(), "ereceipt-upload"))
    args = ap.parse_args()
    os.makedirs(args.dir, exist_ok=True)
    Handler.store = args.dir
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print("listening on http://127.0.0.1:%d" % server.server_address[1], flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
