#!/usr/bin/env python3
"""Stand-in for the MileDex licence server (not the real server, which cannot be had here).

It answers every validation and every activation with a refusal and a rejection code, so the
licence gate stays locked. Start it on this machine and point the program at it:

    python3 stubs/license_server.py --port 8765 [--code INVALID_KEY]
    DJHELPER_LICENSE_SERVER=http://127.0.0.1:8765/api/license

It listens on 127.0.0.1 only and prints "listening on PORT" once it is ready (--port 0 picks a
free port). Python standard library only.
"""
import argparse
import json
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=8765)
    parser.add_argument("--code", default="INVALID_KEY", help="rejection code sent back")
    args = parser.parse_args()

    class Handler(BaseHTTPRequestHandler):
        def do_POST(self):
            length = int(self.headers.get("Content-Length") or 0)
            self.rfile.read(min(length, 64 * 1024))
            if not self.path.rstrip("/").endswith(("/validate", "/activate")):
                self.send_error(404)
                return
            body = json.dumps({"valid": False, "code": args.code}).encode()
            self.send_response(403)
            self.send_header("Content-Type", "application/json")
            self.send_header("Content-Length", str(len(body)))
            self.end_headers()
            self.wfile.write(body)

        def log_message(self, *_):
            pass

    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print(f"listening on {server.server_address[1]}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
