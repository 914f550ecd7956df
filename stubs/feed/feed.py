#!/usr/bin/env python3
"""Stand-in for Drarolio's download feed: serves the installer's folder on 127.0.0.1, with a
latest.yml computed from the installer file. Usage: feed.py INSTALLER [PORT]"""
import base64, functools, hashlib, http.server, os, sys

installer = os.path.abspath(sys.argv[1])
port = int(sys.argv[2]) if len(sys.argv) > 2 else 8765
with open(installer, 'rb') as f:
    data = f.read()
name = os.path.basename(installer)
sha512 = base64.b64encode(hashlib.sha512(data).digest()).decode()
latest = (f'version: 1.0.0\nfiles:\n  - url: {name}\n    sha512: {sha512}\n    size: {len(data)}\n'
          f'path: {name}\nsha512: {sha512}\n').encode()


class Feed(http.server.SimpleHTTPRequestHandler):
    def do_GET(self):
        if self.path.split('?')[0] != '/latest.yml':
            return super().do_GET()
        self.send_response(200)
        self.send_header('Content-Length', str(len(latest)))
        self.end_headers()
        self.wfile.write(latest)


handler = functools.partial(Feed, directory=os.path.dirname(installer))
http.server.ThreadingHTTPServer(('127.0.0.1', port), handler).serve_forever()
