#!/usr/bin/env python3
"""Stand-in for the web servers the downloader talks to, which can't be had here: the game data,
the installer data, the package download (HEAD, GET and ranged GET), the ping target and the
statistics server. Serves the files of ROOT (default: www/ beside this file), ignoring the query
string; appends each POST to /statistics as one line to STATISTICS_FILE and prints it.

Usage: server.py PORT STATISTICS_FILE [ROOT]"""
import http.server
import os
import shutil
import sys

port, statistics = int(sys.argv[1]), sys.argv[2]
root = sys.argv[3] if len(sys.argv) > 3 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "www")


class Handler(http.server.BaseHTTPRequestHandler):
    def serve(self, with_body):
        path = os.path.join(root, self.path.split("?")[0].lstrip("/"))
        if not os.path.isfile(path):
            return self.send_error(404)
        size = os.path.getsize(path)
        start = 0
        ranged = self.headers.get("Range", "")
        if ranged.startswith("bytes="):
            start = int(ranged[6:].split("-")[0])
            self.send_response(206)
            self.send_header("Content-Range", f"bytes {start}-{size - 1}/{size}")
        else:
            self.send_response(200)
        self.send_header("Content-Length", str(size - start))
        self.end_headers()
        if with_body:
            with open(path, "rb") as f:
                f.seek(start)
                shutil.copyfileobj(f, self.wfile)

    def do_HEAD(self):
        self.serve(False)

    def do_GET(self):
        self.serve(True)

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode("utf-8")
        if self.path.split("?")[0] != "/statistics":
            return self.send_error(404)
        line = " ".join(body.splitlines())
        with open(statistics, "a", encoding="utf-8") as f:
            f.write(line + "\n")
        print(line, flush=True)
        self.send_response(200)
        self.send_header("Content-Length", "0")
        self.end_headers()


http.server.ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
