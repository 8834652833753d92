#!/usr/bin/env python3
"""Stand-in for the PocketCrew helper, the local server whose dashboard the window shows.

It listens on 127.0.0.1 on a free port with a fresh token, and writes both to the state file
where MainWindow.StateFile() looks ($CLAUDE_TALK_HOME, else ~/.claude-talk, then pc-window.json).
GET /api/hello answers 200 for the right X-PC-Token; POST /api/presence with it prints its body.
GET / is a small dashboard page and GET /view/NAME a small page titled NAME.
"""
import http.server, json, os, secrets, sys


class Helper(http.server.BaseHTTPRequestHandler):
    def answer(self, status, html=""):
        body = html.encode()
        self.send_response(status)
        self.send_header("Content-Type", "text/html; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def known(self):
        return self.headers.get("X-PC-Token") == TOKEN

    def do_GET(self):
        path = self.path.split("?")[0].split("#")[0]
        if path == "/api/hello":
            self.answer(200 if self.known() else 403)
        elif path == "/":
            self.answer(200, "<!doctype html><title>PocketCrew dashboard</title><h1>Your crew</h1><p>The helper stand-in is connected.</p>")
        elif path.startswith("/view/") and len(path) > 6:
            name = path[6:]
            self.answer(200, f"<!doctype html><title>{name}</title><p>Helper page {name}.</p>")
        else:
            self.answer(404)

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0)).decode()
        if self.path == "/api/presence" and self.known():
            print("presence", body, flush=True)
            self.answer(200)
        else:
            self.answer(403)

    def log_message(self, *args):
        pass


TOKEN = secrets.token_hex(16)
if __name__ == "__main__":
    server = http.server.ThreadingHTTPServer(("127.0.0.1", 0), Helper)
    home = os.environ.get("CLAUDE_TALK_HOME") or os.path.join(os.path.expanduser("~"), ".claude-talk")
    os.makedirs(home, exist_ok=True)
    with open(os.path.join(home, "pc-window.json"), "w") as f:
        json.dump({"port": server.server_address[1], "token": TOKEN}, f)
    print("helper on port", server.server_address[1], flush=True, file=sys.stderr)
    server.serve_forever()
