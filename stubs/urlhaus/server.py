#!/usr/bin/env python3
"""Stand-in for the URLhaus recent export (GET /files/exports/recent.csv?auth-key=KEY).

Serves the given CSV file only to a request whose auth-key equals --key; any other key gets
403, the status URLhaus gives an unknown Auth-Key. Binds 127.0.0.1 on a free port, writes that
port to --port-file, and exits when the process --parent is gone.
"""
import argparse
import os
import sys
import threading
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

args = argparse.ArgumentParser()
args.add_argument("--csv", required=True)
args.add_argument("--key", required=True)
args.add_argument("--port-file", required=True)
args.add_argument("--parent", type=int)
options = args.parse_args()


class Export(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        if url.path != "/files/exports/recent.csv":
            return self.answer(404, b"Not found\n", "text/plain")
        if parse_qs(url.query).get("auth-key") != [options.key]:
            return self.answer(403, b'{"query_status": "unknown_auth_key"}\n', "application/json")
        with open(options.csv, "rb") as export:
            self.answer(200, export.read(), "text/csv")

    def answer(self, status, body, kind):
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_request(self, code="-", size="-"):
        # The query carries the key, so only the path and status are logged.
        sys.stderr.write("%s %s\n" % (urlsplit(self.path).path, code))

    def log_message(self, format, *values):
        # Error texts quote the whole request line, key included, so they are not logged.
        pass


def watch_parent():
    while True:
        time.sleep(1)
        try:
            os.kill(options.parent, 0)
        except OSError:
            os._exit(0)


server = ThreadingHTTPServer(("127.0.0.1", 0), Export)
with open(options.port_file, "w") as port_file:
    port_file.write(str(server.server_address[1]))
if options.parent:
    threading.Thread(target=watch_parent, daemon=True).start()
server.serve_forever()
