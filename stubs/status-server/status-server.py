#!/usr/bin/env python3
"""Stand-in for the game's status server, on 127.0.0.1:443 (run setup.sh first, as root).

GET /status/v1 answers the JSON ServerStatusClient.Parse reads, checked at the time of the
request, with the status given by --status; any other path or method gets 404.
"""
import argparse
import json
import ssl
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

STATE = "/var/lib/gartenix-status-stand-in"


class Handler(BaseHTTPRequestHandler):
    status = "online"

    def do_GET(self):
        if self.path != "/status/v1":
            return self.not_found()
        body = json.dumps({
            "schema": "gartenix-server-status-v1",
            "server": "gartenix",
            "status": self.status,
            "checked_at": datetime.now(timezone.utc).strftime("%Y-%m-%dT%H:%M:%SZ"),
            "valid_for_seconds": 45,
            "source": "core3-native",
        }, separators=(",", ":")).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.send_header("Cache-Control", "no-store")
        self.end_headers()
        self.wfile.write(body)

    def not_found(self):
        self.send_error(404)

    # Every other method (HEAD, POST, ...) gets 404, not the 501 of http.server.
    def __getattr__(self, name):
        if name.startswith("do_"):
            return self.not_found
        raise AttributeError(name)


class Server(ThreadingHTTPServer):
    def finish_request(self, request, client_address):
        request.settimeout(10)
        super().finish_request(self.tls.wrap_socket(request, server_side=True), client_address)


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--status", choices=("online", "offline"), default="online")
    Handler.status = parser.parse_args().status
    server = Server(("127.0.0.1", 443), Handler)
    server.tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    server.tls.load_cert_chain(f"{STATE}/cert.pem", f"{STATE}/key.pem")
    print(f"status stand-in serving {Handler.status} on https://127.0.0.1:443/status/v1", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
