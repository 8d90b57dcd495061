#!/usr/bin/env python3
# Stand-in for the family support panel (https://panel.example) and for the release download
# (https://github.com): an HTTP proxy on 127.0.0.1 that answers CONNECT to those two hosts with TLS,
# under a self-signed certificate it adds to Mono's trust store. Usage:
# panel.py --port PORT [--key KEY] [--downloads DIR] NAME... ; prints one invitation link a name.
import argparse, base64, http.server, json, os, ssl, subprocess, time

parser = argparse.ArgumentParser()
parser.add_argument('--port', type=int, required=True)
parser.add_argument('--key', default=base64.b64encode(os.urandom(32)).decode())
parser.add_argument('--downloads', default='.')
parser.add_argument('names', nargs='+')
args = parser.parse_args()

def secret():
    return base64.urlsafe_b64encode(os.urandom(32)).decode().rstrip('=')

names = {secret(): name for name in args.names}  # token -> device name
devices = {}  # ping value -> [device name, ID, time of the last ping]
# One certificate is kept and reused: Mono's store holds one certificate a subject, so each new one gets its own.
folder = os.path.expanduser('~/.cache/panel-stand-in')
certificate, private = os.path.join(folder, 'panel.pem'), os.path.join(folder, 'panel.key')
if not os.path.isfile(private):
    os.makedirs(folder, exist_ok=True)
    subprocess.run(['openssl', 'req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-days', '3650',
                    '-subj', '/CN=panel.example/O=' + secret(), '-addext', 'subjectAltName=DNS:panel.example,DNS:github.com',
                    '-keyout', private, '-out', certificate], check=True, stdout=subprocess.DEVNULL, stderr=subprocess.DEVNULL)
subprocess.run(['cert-sync', '--user', certificate], check=True, stdout=subprocess.DEVNULL)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(certificate, private)

class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'
    host = None

    def reply(self, code, body=b'', kind='application/json'):
        self.send_response(code)
        self.send_header('Content-Type', kind)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_CONNECT(self):
        if self.path not in ('panel.example:443', 'github.com:443'):
            return self.reply(403)
        self.send_response(200)
        self.end_headers()
        self.host = self.path.split(':')[0]
        self.connection = context.wrap_socket(self.connection, server_side=True)
        self.rfile, self.wfile = self.connection.makefile('rb'), self.connection.makefile('wb')

    def do_GET(self):
        if self.host != 'github.com':
            return self.reply(403)
        path = os.path.join(args.downloads, os.path.basename(self.path))
        if not os.path.isfile(path):
            return self.reply(404)
        with open(path, 'rb') as file:
            self.reply(200, file.read(), 'application/octet-stream')

    def do_POST(self):
        body = json.loads(self.rfile.read(int(self.headers.get('Content-Length', 0))) or b'{}')
        if self.host != 'panel.example' or self.headers.get('Origin') != 'https://panel.example':
            return self.reply(403)
        token, answer = body.get('token'), None
        if self.path == '/api/info' and token in names:
            answer = {'key': args.key, 'name': names[token]}
        elif self.path == '/api/join' and token in names:
            ping = secret()
            devices[ping] = [names[token], body.get('rd'), time.time()]
            print('joined', names[token], 'with ID', body.get('rd'), flush=True)
            answer = {'ping': ping}
        elif self.path == '/api/ping' and token in devices:
            devices[token][2] = time.time()
            print('ping from', devices[token][0], flush=True)
            answer = {}
        if answer is None:
            return self.reply(404)
        self.reply(200, json.dumps(answer).encode())

    def log_message(self, *_):
        pass

server = http.server.ThreadingHTTPServer(('127.0.0.1', args.port), Handler)
for token in names:
    print('https://panel.example/join#' + token, flush=True)
server.serve_forever()
