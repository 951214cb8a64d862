#!/usr/bin/env python3
"""Stand-in for the payment gateways (Lakala open platform v3 and Yeepay), for tests and tries.
Not the real gateways: it never takes money.

Listens on 127.0.0.1 only. Every payment is answered "not paid":
- Lakala  POST /api/v3/labs/trans/micropay     -> code BBS11112 (waiting for the customer), the order is kept
          POST /api/v3/labs/query/tradequery   -> code BBS00000, trade_state DEAL (not paid) or SUCCESS once marked
          POST /api/v3/labs/relation/refund    -> refused (code BBS99999) unless the original order was marked
                                                  paid and the refunds stay within its amount
  Requests without an "LKLAPI-SHA256withRSA" Authorization header are refused (code BBS10001).
- Yeepay  POST /rest/v1.0/aggpay/pre-pay, /rest/v1.0/aggpay/pay -> result.code 00000, status PROCESSING
          POST /rest/v1.0/trade/order/query     -> status PROCESSING, or SUCCESS once marked
- Control (tests only): POST /_control/mark-paid {"orderId": "..."} marks one known order paid.

Usage: python3 pay_gateway.py --port N   (port 0 = pick a free port; the port is printed)
Point the till at it: config keys lk_url and yb_url = http://127.0.0.1:N
"""
import argparse
import json
import sys
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs

LOCK = threading.Lock()
ORDERS = {}   # out_trade_no / orderId -> {"amount": cents or yuan text, "paid": bool, "refunded": cents}


class Handler(BaseHTTPRequestHandler):
    def _reply(self, status, obj):
        body = json.dumps(obj, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def _lakala(self, code, msg, data=None):
        self._reply(200, {"code": code, "msg": msg, "resp_data": data or {}})

    def do_POST(self):
        raw = self.rfile.read(int(self.headers.get("Content-Length") or 0)).decode("utf-8")
        path = self.path.split("?")[0]
        if path == "/_control/mark-paid":
            oid = json.loads(raw or "{}").get("orderId", "")
            with LOCK:
                if oid not in ORDERS:
                    return self._reply(404, {"ok": False, "message": "unknown order"})
                ORDERS[oid]["paid"] = True
            return self._reply(200, {"ok": True})
        if path.startswith("/api/v3/labs/"):
            if not (self.headers.get("Authorization") or "").startswith("LKLAPI-SHA256withRSA "):
                return self._lakala("BBS10001", "签名缺失")
            d = json.loads(raw).get("req_data", {})
            with LOCK:
                if path.endswith("/trans/micropay"):
                    ORDERS[d["out_trade_no"]] = {"amount": int(d["total_amount"]), "paid": False, "refunded": 0}
                    return self._lakala("BBS11112", "等待用户输入密码", {"out_trade_no": d["out_trade_no"]})
                if path.endswith("/query/tradequery"):
                    o = ORDERS.get(d.get("out_trade_no"))
                    if o is None:
                        return self._lakala("BBS11000", "订单不存在")
                    return self._lakala("BBS00000", "成功", {"out_trade_no": d["out_trade_no"],
                                                            "total_amount": str(o["amount"]),
                                                            "trade_state": "SUCCESS" if o["paid"] else "DEAL"})
                if path.endswith("/relation/refund"):
                    o = ORDERS.get(d.get("origin_out_trade_no"))
                    amt = int(d.get("refund_amount") or 0)
                    if o is None or not o["paid"]:
                        return self._lakala("BBS99999", "原交易未支付，不能退款")
                    if amt <= 0 or o["refunded"] + amt > o["amount"]:
                        return self._lakala("BBS99999", "退款金额超过可退金额")
                    o["refunded"] += amt
                    return self._lakala("BBS00000", "成功", {"out_trade_no": d.get("out_trade_no")})
            return self._lakala("BBS10404", "接口不存在")
        if path.startswith("/rest/v1.0/"):
            p = {k: v[0] for k, v in parse_qs(raw).items()}
            oid = p.get("orderId", "")
            with LOCK:
                if path in ("/rest/v1.0/aggpay/pre-pay", "/rest/v1.0/aggpay/pay"):
                    ORDERS[oid] = {"amount": p.get("orderAmount"), "paid": False, "refunded": 0}
                    res = {"code": "00000", "message": "成功", "orderId": oid, "status": "PROCESSING"}
                    if path.endswith("pre-pay"):
                        res["prePayTn"] = "stub://pay/" + oid
                    return self._reply(200, {"result": res})
                if path == "/rest/v1.0/trade/order/query":
                    o = ORDERS.get(oid)
                    if o is None:
                        return self._reply(200, {"result": {"code": "OPR10001", "message": "订单不存在"}})
                    return self._reply(200, {"result": {"code": "00000", "message": "成功", "orderId": oid,
                                                        "status": "SUCCESS" if o["paid"] else "PROCESSING"}})
        self._reply(404, {"message": "not found"})

    def log_message(self, fmt, *args):
        sys.stderr.write("pay-gateway: " + (fmt % args) + "\n")


def main():
    ap = argparse.ArgumentParser(description="payment gateway stand-in (every payment stays unpaid)")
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
