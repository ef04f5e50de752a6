#!/usr/bin/env python3
"""Stand-in for the release server https://releases.example/cometcrash/, which can't be had here.

Usage: python3 stubs/release_server.py FOLDER

FOLDER is the server's tree below /cometcrash/: /cometcrash/downloads/latest.json,
/cometcrash/api/news and /cometcrash/downloads/NAME.zip are FOLDER/downloads/latest.json,
FOLDER/api/news and FOLDER/downloads/NAME.zip; anything else is a 404.
It listens on 127.0.0.1 as an HTTP proxy and prints one line, "PORT CERTFILE". To
CONNECT releases.example:443 it answers 200, takes up TLS itself with a certificate for
releases.example that openssl makes at start (CERTFILE), and serves the requests inside.
The launcher reaches it through WebRequest.DefaultWebProxy once that certificate is trusted.
"""
import os, re, ssl, subprocess, sys, tempfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HOST = "releases.example"
PATHS = re.compile(r"/cometcrash/(downloads/latest\.json|api/news|downloads/[A-Za-z0-9._-]+\.zip)")


class Release(BaseHTTPRequestHandler):
    """Answers the requests that arrive inside a tunnel, over TLS."""
    protocol_version = "HTTP/1.1"

    def do_GET(self):
        m = PATHS.fullmatch(self.path.split("?")[0])
        file = os.path.join(self.server.folder, m.group(1)) if m else None
        if not file or not os.path.isfile(file):
            self.send_error(404)
            return
        with open(file, "rb") as f:
            body = f.read()
        self.send_response(200)
        self.send_header("Content-Type", "application/zip" if file.endswith(".zip") else "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


class Proxy(BaseHTTPRequestHandler):
    """Takes CONNECT for the release host alone; a plain proxied request is refused."""

    def do_CONNECT(self):
        if self.path != HOST + ":443":
            self.send_error(403)
            return
        self.send_response(200, "Connection established")
        self.end_headers()
        self.wfile.flush()
        try:
            tls = self.server.tls.wrap_socket(self.connection, server_side=True)
        except (ssl.SSLError, OSError):
            self.close_connection = True
            return
        Release(tls, self.client_address, self.server)
        self.close_connection = True

    def do_GET(self):
        self.send_error(403)


def main():
    if len(sys.argv) != 2 or not os.path.isdir(sys.argv[1]):
        sys.exit("usage: release_server.py FOLDER")
    keys = tempfile.mkdtemp(prefix="release-server-")
    cert, key = os.path.join(keys, "cert.pem"), os.path.join(keys, "key.pem")
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "7",
                    "-subj", "/CN=" + HOST, "-addext", "subjectAltName=DNS:" + HOST,
                    "-keyout", key, "-out", cert], check=True, capture_output=True)
    server = ThreadingHTTPServer(("127.0.0.1", 0), Proxy)
    server.folder = os.path.abspath(sys.argv[1])
    server.tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    server.tls.load_cert_chain(cert, key)
    print(server.server_address[1], cert, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
