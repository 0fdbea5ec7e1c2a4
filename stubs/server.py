#!/usr/bin/env python3
"""Stand-in for the game's login/game server: HTTPS on 127.0.0.1:443 for dorverix.example and
s2.dorverix.example, told apart by the Host header. POST /api/login.php checks the JSON
{"username","password"} against accounts.tsv and sets a new session cookie; GET /html5-entry.php
serves a small game page to a known session and sends any other to /login.php. Sessions live in
memory. One line is printed per request."""
import json, os, secrets, ssl
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from http.cookies import SimpleCookie
from urllib.parse import urlsplit, parse_qs

HERE = os.path.dirname(os.path.abspath(__file__))
CERT, KEY = "/usr/local/share/ca-certificates/dorverix-example.crt", "/etc/ssl/private/dorverix-example.key"
COOKIE = {"dorverix.example": "PHPSESSID", "s2.dorverix.example": "DORVERIX_S2"}
ACCOUNTS = {}
with open(os.path.join(HERE, "accounts.tsv"), encoding="utf-8") as f:
    for line in f:
        if line.strip() and not line.startswith("#"):
            user, password, nickname = line.rstrip("\n").split("\t")
            ACCOUNTS[user] = (password, nickname)
SESSIONS = {}  # (host, session id) -> (user, nickname)


class Handler(BaseHTTPRequestHandler):
    def host(self):
        return (self.headers.get("Host") or "").split(":")[0]

    def session(self):
        jar = SimpleCookie(self.headers.get("Cookie") or "")
        name = COOKIE.get(self.host())
        return SESSIONS.get((self.host(), jar[name].value)) if name in jar else None

    def log(self, known):
        print(self.command, self.host(), urlsplit(self.path).path, "known" if known else "unknown", flush=True)

    def send(self, code, body, kind, headers=()):
        data = body.encode("utf-8")
        self.send_response(code)
        for name, value in headers:
            self.send_header(name, value)
        self.send_header("Content-Type", kind + "; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        self.log(self.session() is not None)
        if urlsplit(self.path).path != "/api/login.php" or self.host() not in COOKIE:
            return self.send(404, "", "text/plain")
        try:
            form = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)))
            password, nickname = ACCOUNTS[form["username"]]
        except (ValueError, KeyError, TypeError):
            password = nickname = None
        if password is None or form.get("password") != password:
            return self.send(200, json.dumps({"success": False, "message": "Kullanıcı adı veya şifre hatalı."}), "application/json")
        sid = secrets.token_hex(16)
        SESSIONS[(self.host(), sid)] = (form["username"], nickname)
        cookie = "%s=%s; Path=/; Secure; HttpOnly" % (COOKIE[self.host()], sid)
        self.send(200, json.dumps({"success": True, "user": form["username"], "nickname": nickname}), "application/json", [("Set-Cookie", cookie)])

    def do_GET(self):
        url, session = urlsplit(self.path), self.session()
        self.log(session is not None)
        if url.path != "/html5-entry.php":
            return self.send(404, "", "text/plain")
        if session is None:
            return self.send(302, "", "text/plain", [("Location", "/login.php")])
        embedded = ' class="embedded-player"' if parse_qs(url.query).get("embedded") == ["1"] else ""
        self.send(200, '<!DOCTYPE html><html%s><head><meta charset="utf-8"><title>DorveRix</title></head><body>'
                  '<div id="game-shell" style="width:1000px;height:600px">DorveRix oyun sahnesi: %s</div></body></html>'
                  % (embedded, session[1]), "text/html")

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", 443), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(CERT, KEY)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    server.serve_forever()
