"""Serves a folder over HTTPS on 127.0.0.1:443 as app.example, with the certificate that .ci/setup
made: python3 tests/update-server.py FOLDER. It says "ready" on standard error, then logs each request there."""
import http.server, ssl, sys

folder, certs = sys.argv[1], "/var/lib/talvevan-test/"
handler = lambda *a: http.server.SimpleHTTPRequestHandler(*a, directory=folder)
server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(certs + "srv.crt", certs + "srv.key")
server.socket = context.wrap_socket(server.socket, server_side=True)
print("ready", file=sys.stderr, flush=True)
server.serve_forever()
