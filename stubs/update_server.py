#!/usr/bin/env python3
"""Stand-in for the three update web servers (www.updates-a.example, -b, -c).

A loopback HTTP proxy: the program reaches it through http_proxy, and each
proxy-style request `GET http://HOST/PATH` is answered with the file
ROOT/HOST/PATH, or 404 where there is none.
Usage: update_server.py PORT ROOT
"""
import http.server
import os
import sys
import urllib.parse


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        path = os.path.join(ROOT, url.hostname or '', urllib.parse.unquote(url.path).lstrip('/'))
        if not os.path.isfile(path):
            self.send_error(404)
            return
        with open(path, 'rb') as f:
            data = f.read()
        self.send_response(200)
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)


ROOT = os.path.abspath(sys.argv[2])
http.server.ThreadingHTTPServer(('127.0.0.1', int(sys.argv[1])), Handler).serve_forever()
