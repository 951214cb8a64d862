#!/usr/bin/env python3
"""Stand-in for a network receipt / kitchen / label printer (RAW port 9100), for tests and tries.

Listens on 127.0.0.1 only and writes the bytes of each connection (one print job) to its own
file in --out: job-0001-<port>.bin, job-0002-<port>.bin, ...  Each job is also reported on stdout.
Read a receipt capture with: python3 -c "import sys;print(open(sys.argv[1],'rb').read().decode('gbk','replace'))" FILE

Usage: python3 stubs/printer/printer.py --port 9100 --out DIR
"""
import argparse
import os
import socketserver
import threading

_lock = threading.Lock()
_count = [0]


def main():
    ap = argparse.ArgumentParser(description="loopback RAW printer stand-in")
    ap.add_argument("--port", type=int, default=9100)
    ap.add_argument("--out", required=True, help="folder for the captured jobs")
    args = ap.parse_args()
    os.makedirs(args.out, exist_ok=True)

    class Job(socketserver.BaseRequestHandler):
        def handle(self):
            with _lock:
                _count[0] += 1
                name = os.path.join(args.out, "job-%04d-%d.bin" % (_count[0], args.port))
            chunks = []
            while True:
                data = self.request.recv(65536)
                if not data:
                    break
                chunks.append(data)
            payload = b"".join(chunks)
            with open(name, "wb") as f:
                f.write(payload)
            print("%s %d bytes" % (name, len(payload)), flush=True)

    socketserver.ThreadingTCPServer.allow_reuse_address = True
    with socketserver.ThreadingTCPServer(("127.0.0.1", args.port), Job) as server:
        print("printer stand-in on 127.0.0.1:%d -> %s" % (args.port, args.out), flush=True)
        server.serve_forever()


if __name__ == "__main__":
    main()
