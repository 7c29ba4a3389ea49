#!/usr/bin/env python3
"""Stand-in for the outside services the console talks to, all on 127.0.0.1 (not the real services).

- A DX cluster (telnet): asks for a login, then relays every "DX <kHz> <call> <comment>" a client sends to
  all logged-in clients as a "DX de <SPOTTER>: <kHz> <call> <comment> <HHMM>Z" line.
- An HTTP server: the spots posted through the cluster as DX Summit JSON (/dxsummit), empty POTA and SOTA
  lists (/pota, /sota), an empty PSK Reporter answer (/psk), and an update repository under /updates/:
  releases.json listing the files in stubs/update-repo/files/, signed (releases.sig) with the stand-in
  release key stubs/update-repo/release-private.pem through openssl.
- --settings DB writes the console's settings (its SQLite file) so that every feed, the update check and the
  cluster point here, and telemetry and the PSK Reporter upload are off.

Usage: python3 stubs/loopback_station.py [--cluster-port 7373] [--http-port 8099] [--settings PATH] [--serve]
"""
import argparse
import base64
import datetime
import hashlib
import http.server
import json
import os
import socketserver
import sqlite3
import subprocess
import threading

HERE = os.path.dirname(os.path.abspath(__file__))
REPO = os.path.join(HERE, "update-repo")
SPOTS = []
CLIENTS = []
LOCK = threading.Lock()


class Cluster(socketserver.StreamRequestHandler):
    def handle(self):
        self.wfile.write(b"login: ")
        self.wfile.flush()
        call = self.rfile.readline().decode("ascii", "replace").strip().upper() or "NOCALL"
        self.wfile.write(("Hello %s, this is the loopback cluster\r\n%s de LOOPBACK >\r\n" % (call, call)).encode())
        with LOCK:
            CLIENTS.append(self.wfile)
        try:
            for raw in self.rfile:
                parts = raw.decode("ascii", "replace").strip().split(None, 3)
                if len(parts) < 3 or parts[0].upper() != "DX":
                    continue
                khz, dx = parts[1], parts[2].upper()
                comment = parts[3] if len(parts) > 3 else ""
                now = datetime.datetime.now(datetime.timezone.utc)
                line = "DX de %s: %s %s %s %sZ\r\n" % (call, khz, dx, comment, now.strftime("%H%M"))
                with LOCK:
                    SPOTS.append({"id": str(len(SPOTS) + 1), "dx_call": dx, "frequency": float(khz), "de_call": call,
                                  "info": comment, "time": now.strftime("%Y-%m-%dT%H:%M:%SZ")})
                    for client in list(CLIENTS):
                        try:
                            client.write(line.encode())
                            client.flush()
                        except OSError:
                            CLIENTS.remove(client)
        finally:
            with LOCK:
                if self.wfile in CLIENTS:
                    CLIENTS.remove(self.wfile)


def manifest():
    files = os.path.join(REPO, "files")
    modules = {}
    for name in sorted(os.listdir(files)) if os.path.isdir(files) else []:
        data = open(os.path.join(files, name), "rb").read()
        module_id, _, rest = name.partition("-")
        modules[module_id] = {"name": module_id, "version": rest.rsplit(".", 1)[0] or "0", "file": "files/" + name,
                              "sha256": hashlib.sha256(data).hexdigest(), "size": len(data)}
    return json.dumps({"modules": modules}).encode()


def sign(data):
    der = subprocess.run(["openssl", "dgst", "-sha256", "-sign", os.path.join(REPO, "release-private.pem")],
                         input=data, capture_output=True, check=True).stdout
    return base64.b64encode(der)


class Web(http.server.BaseHTTPRequestHandler):
    def send(self, body, kind="application/json"):
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        path = self.path.split("?")[0]
        if path == "/dxsummit":
            with LOCK:
                return self.send(json.dumps(list(reversed(SPOTS))).encode())
        if path in ("/pota", "/sota"):
            return self.send(b"[]")
        if path == "/psk":
            return self.send(b"<receptionReports></receptionReports>", "text/xml")
        if path == "/updates/releases.json":
            return self.send(manifest())
        if path == "/updates/releases.sig":
            return self.send(sign(manifest()), "text/plain")
        if path.startswith("/updates/files/"):
            name = os.path.basename(path)
            full = os.path.join(REPO, "files", name)
            if os.path.isfile(full):
                return self.send(open(full, "rb").read(), "application/octet-stream")
        self.send_error(404)

    def log_message(self, *args):
        pass


def seed(db, cluster_port, http_port):
    web = "http://127.0.0.1:%d" % http_port
    values = {
        "clusterHost": "127.0.0.1", "clusterPort": str(cluster_port),
        "rbnHost": "127.0.0.1", "rbnPort": str(cluster_port),
        "feeds.summitUrl": web + "/dxsummit", "feeds.potaUrl": web + "/pota",
        "feeds.sotaUrl": web + "/sota", "feeds.pskUrl": web + "/psk",
        "update.url": web + "/updates/", "telemetry.on": "0", "psk.upload": "0",
        "qrz.url": web + "/qrz",
    }
    os.makedirs(os.path.dirname(os.path.abspath(db)), exist_ok=True)
    with sqlite3.connect(db) as con:
        con.execute("CREATE TABLE IF NOT EXISTS settings (key TEXT PRIMARY KEY, value TEXT NOT NULL)")
        con.executemany("INSERT OR REPLACE INTO settings (key, value) VALUES (?, ?)", values.items())


class Threaded(socketserver.ThreadingMixIn, socketserver.TCPServer):
    daemon_threads = True
    allow_reuse_address = True


def main():
    ap = argparse.ArgumentParser()
    ap.add_argument("--cluster-port", type=int, default=7373)
    ap.add_argument("--http-port", type=int, default=8099)
    ap.add_argument("--settings", help="the console's settings database to point at this stand-in")
    ap.add_argument("--serve", action="store_true", help="run the services (the default without --settings)")
    args = ap.parse_args()
    if args.settings:
        seed(args.settings, args.cluster_port, args.http_port)
        if not args.serve:
            return
    cluster = Threaded(("127.0.0.1", args.cluster_port), Cluster)
    web = http.server.ThreadingHTTPServer(("127.0.0.1", args.http_port), Web)
    threading.Thread(target=cluster.serve_forever, daemon=True).start()
    print("loopback cluster on 127.0.0.1:%d, web on 127.0.0.1:%d" % (args.cluster_port, args.http_port), flush=True)
    web.serve_forever()


if __name__ == "__main__":
    main()
