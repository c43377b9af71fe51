#!/usr/bin/env python3
"""Stand-in for the update site https://freeze-tool.example, which can't be had here.

Serves GET /version.txt on 127.0.0.1 with the version given on the command line:
    python3 stubs/update_site.py 2.0.0 [port, default 8765]
Point the app at it with ELDERA_UPDATES=http://127.0.0.1:8765/version.txt
"""
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer

VERSION = sys.argv[1].encode()
PORT = int(sys.argv[2]) if len(sys.argv) > 2 else 8765


class VersionFile(BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path != "/version.txt":
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Type", "text/plain")
        self.send_header("Content-Length", str(len(VERSION)))
        self.end_headers()
        self.wfile.write(VERSION)


HTTPServer(("127.0.0.1", PORT), VersionFile).serve_forever()
