#!/usr/bin/env python3
"""Stand-in servers for the launcher, on loopback, on the ports src/launcher.config.json names.

- The game's login and game servers: a listener on each port that accepts and closes.
- The content service: /content/<lang>.json from stubs/content.
- The patch server: /patch/manifest.json computed at request time from stubs/client (the
  reference build; l2.ini is the player's own and is left out), with the hashes of the older
  builds in stubs/outdated, and /patch/files/<path> from stubs/client.
- The website the link buttons open: any /site/ address answers a plain page.
"""
import hashlib, json, pathlib, socket, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote, urlparse

STUBS = pathlib.Path(__file__).resolve().parent
CLIENT = STUBS / "client"
CONFIG = json.loads((STUBS.parent / "src" / "launcher.config.json").read_text())


def sha256(path):
    return hashlib.sha256(path.read_bytes()).hexdigest()


def manifest():
    files = [p for p in sorted(CLIENT.rglob("*")) if p.is_file() and p.suffix != ".ini"]
    return {
        "client": sha256(CLIENT / "system" / "l2.exe"),
        "outdated": [sha256(p) for p in sorted((STUBS / "outdated").rglob("*")) if p.is_file()],
        "files": [{"path": p.relative_to(CLIENT).as_posix(), "sha256": sha256(p)} for p in files],
    }


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        path = unquote(urlparse(self.path).path)
        if path.startswith("/content/"):
            self.file(STUBS / "content", path[len("/content/"):], "application/json")
        elif path == "/patch/manifest.json":
            self.answer(200, "application/json", json.dumps(manifest()).encode())
        elif path.startswith("/patch/files/"):
            self.file(CLIENT, path[len("/patch/files/"):], "application/octet-stream")
        elif path.startswith("/site/"):
            self.answer(200, "text/html", f"<h1>Elratra</h1><p>{path}</p>".encode())
        else:
            self.answer(404, "text/plain", b"not found")

    def file(self, root, name, mime):
        target = (root / name).resolve()
        if target.is_file() and root.resolve() in target.parents:
            self.answer(200, mime, target.read_bytes())
        else:
            self.answer(404, "text/plain", b"not found")

    def answer(self, status, mime, body):
        self.send_response(status)
        self.send_header("Content-Type", mime)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


def accept_and_close(port):
    listener = socket.create_server(("127.0.0.1", port))
    while True:
        connection, _ = listener.accept()
        connection.close()


for port in (CONFIG["loginPort"], CONFIG["gamePort"]):
    threading.Thread(target=accept_and_close, args=(port,), daemon=True).start()
http_port = urlparse(CONFIG["contentUrl"]).port
print(f"stand-in servers: login {CONFIG['loginPort']}, game {CONFIG['gamePort']}, http {http_port}", flush=True)
ThreadingHTTPServer(("127.0.0.1", http_port), Handler).serve_forever()
