#!/usr/bin/env python3
# Stand-in for the update server: a small static file server for a site folder.
# It takes requests in proxy form (GET http://host/dir/file), matches names without regard to case,
# as the Windows server does, and refuses CONNECT, so https requests fail and the client falls back to http.
# Use: python3 stubs/update_server.py SITE_FOLDER PORT   (clients set http_proxy=http://127.0.0.1:PORT)
import os, sys, urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


def find(root, url_path):
    path = root
    for part in urllib.parse.unquote(url_path).replace("\\", "/").split("/"):
        if part in ("", "."):
            continue
        if part == ".." or not os.path.isdir(path):
            return None
        names = [n for n in os.listdir(path) if n.lower() == part.lower()]
        if not names:
            return None
        path = os.path.join(path, names[0])
    return path if os.path.isfile(path) else None


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        path = find(self.server.site, urllib.parse.urlsplit(self.path).path)
        if path is None:
            self.send_error(404)
            return
        with open(path, "rb") as f:
            data = f.read()
        self.send_response(200)
        self.send_header("Content-Type", "application/octet-stream")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_CONNECT(self):
        self.send_error(405, "CONNECT is not served")


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2])), Handler)
    server.site = os.path.abspath(sys.argv[1])
    server.serve_forever()
