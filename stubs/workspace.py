#!/usr/bin/env python3
"""Stand-in for the workspace.example server, run as root: python3 stubs/workspace.py [EXE VERSION]

Maps workspace.example to 127.0.0.1 in /etc/hosts, makes a self-signed certificate for it and
trusts it, then serves HTTPS on 127.0.0.1:443: a plain page at / and /app and, given a built
SelveTo.exe and its version, /downloads/SelveTo-VERSION.exe and /downloads/latest.json, signed
with stubs/update-private.pem the way the publisher signs releases."""
import base64, hashlib, http.server, json, os, ssl, subprocess, sys

HOST = 'workspace.example'
CERT, KEY = f'/usr/local/share/ca-certificates/{HOST}.crt', f'/etc/ssl/private/{HOST}.key'
PRIVATE = os.path.join(os.path.dirname(os.path.abspath(__file__)), 'update-private.pem')

with open('/etc/hosts') as f:
    if f'127.0.0.1 {HOST}\n' not in f.read():
        with open('/etc/hosts', 'a') as a:
            a.write(f'127.0.0.1 {HOST}\n')
if not (os.path.exists(CERT) and os.path.exists(KEY)):
    subprocess.run(['openssl', 'req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-days', '3650', '-subj', f'/CN={HOST}',
                    '-addext', f'subjectAltName=DNS:{HOST}', '-keyout', KEY, '-out', CERT], check=True, capture_output=True)
    subprocess.run(['update-ca-certificates'], check=True, capture_output=True)

files = {}
if len(sys.argv) == 3:
    exe, version = open(sys.argv[1], 'rb').read(), sys.argv[2]
    path = f'/downloads/SelveTo-{version}.exe'
    payload = json.dumps({'version': version, 'url': f'https://{HOST}{path}',
                          'sha256': hashlib.sha256(exe).hexdigest(), 'bytes': len(exe)}).encode()
    signature = subprocess.run(['openssl', 'dgst', '-sha256', '-sign', PRIVATE, '-sigopt', 'rsa_padding_mode:pss',
                                '-sigopt', 'rsa_pss_saltlen:32'], input=payload, check=True, capture_output=True).stdout
    files[path] = exe
    files['/downloads/latest.json'] = json.dumps({'payload': base64.b64encode(payload).decode(),
                                                  'signature': base64.b64encode(signature).decode()}).encode()
page = b'<!doctype html><title>Workspace</title><h1>Billing workspace</h1>'
files['/'] = files['/app'] = page


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        body = files.get(self.path)
        self.send_response(200 if body is not None else 404)
        self.send_header('Content-Length', str(len(body or b'')))
        self.end_headers()
        self.wfile.write(body or b'')


server = http.server.ThreadingHTTPServer(('127.0.0.1', 443), Handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(CERT, KEY)
server.socket = context.wrap_socket(server.socket, server_side=True)
print(f'serving https://{HOST}', flush=True)
server.serve_forever()
