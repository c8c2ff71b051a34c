# Plain stand-in, on this machine, for the two servers the timer job talks to: Microsoft Entra ID's
# token endpoint and the web app's timer-job endpoint, over HTTPS on localhost.
# Usage: python3 stubs/standin.py COMMAND...  (runs COMMAND against it, then exits with its code)
import http.server, json, os, secrets, ssl, subprocess, sys, tempfile, threading, urllib.parse

tokens = set()

class Handler(http.server.BaseHTTPRequestHandler):
    def answer(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        length = int(self.headers.get("Content-Length", 0))
        form = urllib.parse.parse_qs(self.rfile.read(length).decode())
        field = lambda name: form.get(name, [""])[0]
        if not self.path.endswith("/oauth2/v2.0/token"):
            return self.answer(404, {"error": "not_found"})
        if field("grant_type") != "client_credentials" or not field("client_id") or not field("client_secret"):
            return self.answer(401, {"error": "invalid_client"})
        token = secrets.token_urlsafe(32)
        tokens.add(token)
        self.answer(200, {"token_type": "Bearer", "expires_in": 3600, "access_token": token})

    def do_GET(self):
        if self.path != "/api/meldevia/365/timerjob":
            return self.answer(404, {"error": "not_found"})
        auth = self.headers.get("Authorization", "")
        ok = auth.startswith("Bearer ") and auth[7:] in tokens
        self.answer(200 if ok else 401, {"ok": ok})

    def log_message(self, format, *args):
        sys.stderr.write("standin: %s\n" % (format % args))

with tempfile.TemporaryDirectory() as folder:
    cert, key = os.path.join(folder, "cert.pem"), os.path.join(folder, "key.pem")
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "1", "-subj", "/CN=localhost",
                    "-addext", "subjectAltName=DNS:localhost", "-keyout", key, "-out", cert], check=True, capture_output=True)
    server = http.server.ThreadingHTTPServer(("127.0.0.1", 0), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    threading.Thread(target=server.serve_forever, daemon=True).start()
    url = "https://localhost:%d/" % server.server_address[1]
    env = dict(os.environ, AZURE_AUTHORITY_HOST=url, SSL_CERT_FILE=cert, APPSETTING_AppUrl=url)
    code = subprocess.run(sys.argv[1:], env=env).returncode
    server.shutdown()
sys.exit(code)
