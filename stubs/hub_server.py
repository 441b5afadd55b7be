# Stand-in for the TokenHub server, which can't be had here. GET /chat answers a small page and
# sets a fresh random th_session cookie, as the server does once a user has signed in there, and
# prints the value it issued. Run: python3 stubs/hub_server.py PORT (127.0.0.1 only).
import secrets
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class Hub(BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path != "/chat":
            self.send_error(404)
            return
        session = secrets.token_hex(16)
        print(session, flush=True)
        body = b"<html><body>TokenHub</body></html>"
        self.send_response(200)
        self.send_header("Set-Cookie", "th_session=%s; Path=/" % session)
        self.send_header("Content-Type", "text/html; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


HTTPServer(("127.0.0.1", int(sys.argv[1])), Hub).serve_forever()
