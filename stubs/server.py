#!/usr/bin/env python3
"""Stand-in for the CALDANO.PARTY game servers, which can't be had here. One HTTPS server on
127.0.0.1 plays all of them:
- the download servers of both release sources, https://caldano.party/api/client/blobs/sha256/<hex>
  and https://download.caldano.party/blobs/sha256/<hex>, serving the chunks of the stand-in client
  in client/ by their SHA-256, with Range support;
- the realm status feed, https://caldano.party/api/status, from realm.json;
- the sign-in form, https://play.caldano.party:8081/bnetserver/login/, from login.json.
stubs/start makes its certificate, maps the three names to 127.0.0.1 and starts it.
Usage: server.py STATE_DIR (holding cert.pem and key.pem)"""
import datetime, hashlib, json, os, re, ssl, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))
CHUNK = 1024 * 1024  # the release chunk size the catalog cuts every file into


def index(root):
    """Every chunk of every file under root, by lowercase hex SHA-256."""
    objects = {}
    for folder, _, names in os.walk(root):
        for name in names:
            with open(os.path.join(folder, name), 'rb') as stream:
                data = stream.read()
            for offset in range(0, len(data), CHUNK):
                chunk = data[offset:offset + CHUNK]
                objects[hashlib.sha256(chunk).hexdigest()] = chunk
    return objects


OBJECTS = index(os.path.join(HERE, 'client'))
BLOBS = {('caldano.party', 443): '/api/client/blobs/sha256/', ('download.caldano.party', 443): '/blobs/sha256/'}


class Handler(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def do_GET(self):
        site = ((self.headers.get('Host') or '').split(':')[0].lower(), self.server.server_address[1])
        path = self.path.split('?')[0]
        if site == ('caldano.party', 443) and path == '/api/status':
            with open(os.path.join(HERE, 'realm.json'), encoding='utf-8') as stream:
                realm = json.load(stream)
            realm['updatedAt'] = datetime.datetime.now(datetime.timezone.utc).strftime('%Y-%m-%dT%H:%M:%SZ')
            return self.answer(200, json.dumps(realm).encode(), 'application/json')
        if site == ('play.caldano.party', 8081) and path == '/bnetserver/login/':
            with open(os.path.join(HERE, 'login.json'), 'rb') as stream:
                return self.answer(200, stream.read(), 'application/json')
        prefix = BLOBS.get(site)
        match = prefix and re.fullmatch(re.escape(prefix) + '([0-9a-f]{64})', path)
        data = match and OBJECTS.get(match.group(1))
        if not data:
            return self.answer(404, b'not found\n', 'text/plain')
        requested = self.headers.get('Range')
        if requested is None:
            return self.answer(200, data, 'application/octet-stream')
        bounds = re.fullmatch(r'bytes=(\d+)-(\d*)', requested.strip())
        first = int(bounds.group(1)) if bounds else len(data)
        last = min(int(bounds.group(2)) if bounds and bounds.group(2) else len(data) - 1, len(data) - 1)
        if first >= len(data) or last < first:
            return self.answer(416, b'', 'text/plain', {'Content-Range': 'bytes */%d' % len(data)})
        self.answer(206, data[first:last + 1], 'application/octet-stream',
                    {'Content-Range': 'bytes %d-%d/%d' % (first, last, len(data))})

    def answer(self, status, body, kind, headers=None):
        self.send_response(status)
        self.send_header('Content-Type', kind)
        self.send_header('Content-Length', str(len(body)))
        for name, value in (headers or {}).items():
            self.send_header(name, value)
        self.end_headers()
        self.wfile.write(body)


def serve(port, context):
    server = ThreadingHTTPServer(('127.0.0.1', port), Handler)
    server.socket = context.wrap_socket(server.socket, server_side=True, do_handshake_on_connect=False)
    threading.Thread(target=server.serve_forever, daemon=True).start()


if __name__ == '__main__':
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(os.path.join(sys.argv[1], 'cert.pem'), os.path.join(sys.argv[1], 'key.pem'))
    serve(443, context)
    serve(8081, context)
    threading.Event().wait()
