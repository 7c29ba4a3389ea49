#!/usr/bin/env python3
"""Stand-in for the outside services the console talks to, all on 127.0.0.1 (not the real services).

- A DX cluster (telnet): asks for a login, then relays every "DX <kHz> <call> <comment>" a client sends to
  all logged-in clients as a "DX de <SPOTTER>: <kHz> <call> <comment> <HHMM>Z" line.
  A line it cannot read (a frequency that is no number) is answered with an error and the session goes on.
- An HTTP server: the spots posted through the cluster as DX Summit JSON (/dxsummit); those whose comment carries
  a POTA reference (K-0001) or a SOTA reference (W6/CT-006) also as POTA (/pota) and SOTA (/sota) spots; the PSK
  Reporter query (/psk?senderCallsign=...&flowStartSeconds=-N) answered from the reception reports received;
  and an update repository under /updates/: releases.json listing the files in stubs/update-repo/files/
  (core-<version>.tar.gz is the console's own release, <module>-<version>.<ext> a module's), signed
  (releases.sig) with the stand-in release key stubs/update-repo/release-private.pem through openssl.
- A PSK Reporter receiver (UDP, IPFIX): decodes the reception reports the console uploads and keeps them.
- --settings DB writes the console's settings (its SQLite file) so that every feed, the PSK Reporter upload,
  the update check and the cluster point here, Setup's QRZ sign-in at stubs/outside_services.py, and telemetry is off.

Usage: python3 stubs/loopback_station.py [--cluster-port 7373] [--http-port 8099] [--psk-port 4739]
       [--qrz-url URL] [--settings PATH] [--serve]
"""
import argparse
import base64
import datetime
import hashlib
import http.server
import json
import os
import re
import socketserver
import struct
import sqlite3
import subprocess
import threading
import time

HERE = os.path.dirname(os.path.abspath(__file__))
REPO = os.path.join(HERE, "update-repo")
SPOTS = []
REPORTS = []
CLIENTS = []
# The QRZ XML callbook of the daemon's outside-services stand-in (stubs/outside_services.py, its default port).
QRZ_XML = "http://127.0.0.1:8098/xmldata.qrz.com/xml/current/"
POTA_REF = re.compile(r"\b([A-Z0-9]{1,4}-\d{4,5})\b")
SOTA_REF = re.compile(r"\b([A-Z0-9]{1,4}/[A-Z]{2}-\d{3})\b")
MODES = ("CW", "SSB", "USB", "LSB", "FT8", "FT4", "AM", "FM", "RTTY", "PSK31")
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
                try:
                    frequency = float(khz)
                except ValueError:
                    self.wfile.write(("Error: %s is not a frequency in kHz\r\n" % khz).encode())
                    self.wfile.flush()
                    continue
                now = datetime.datetime.now(datetime.timezone.utc)
                line = "DX de %s: %s %s %s %sZ\r\n" % (call, khz, dx, comment, now.strftime("%H%M"))
                with LOCK:
                    SPOTS.append({"id": str(len(SPOTS) + 1), "dx_call": dx, "frequency": frequency, "de_call": call,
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
    """core-<version>.tar.gz is listed as the console's own release ("core"), any other file as a module's."""
    files = os.path.join(REPO, "files")
    releases = {"modules": {}}
    for name in sorted(os.listdir(files)) if os.path.isdir(files) else []:
        data = open(os.path.join(files, name), "rb").read()
        module_id, _, rest = name.partition("-")
        version = re.sub(r"(\.tar)?\.[A-Za-z0-9]+$", "", rest) or "0"
        entry = {"name": module_id, "version": version, "file": "files/" + name,
                 "sha256": hashlib.sha256(data).hexdigest(), "size": len(data)}
        if module_id == "core":
            releases["core"] = entry
        else:
            releases["modules"][module_id] = entry
    return json.dumps(releases).encode()


def mode_of(comment):
    words = comment.upper().split()
    return next((m for m in MODES if m in words), "")


def field_spots(kind):
    """The relayed cluster spots whose comment names a POTA or SOTA reference, in the feeds' JSON shapes."""
    out = []
    with LOCK:
        for spot in reversed(SPOTS):
            found = (POTA_REF if kind == "pota" else SOTA_REF).search(spot["info"].upper())
            if not found:
                continue
            common = {"frequency": "%g" % spot["frequency"], "mode": mode_of(spot["info"]), "comments": spot["info"]}
            if kind == "pota":
                out.append(dict(common, spotId=spot["id"], activator=spot["dx_call"], reference=found.group(1),
                                spotter=spot["de_call"], spotTime=spot["time"], source="loopback"))
            else:
                out.append(dict(common, id=spot["id"], activatorCallsign=spot["dx_call"], summitCode=found.group(1),
                                callsign=spot["de_call"], timeStamp=spot["time"]))
    return json.dumps(out).encode()


def ipfix_reports(packet):
    """Reception reports from one PSK Reporter datagram: IPFIX with a receiver set (0x9992: call, locator,
    software) and sender records (0x9993: call, frequency, SNR, source, mode, info source, locator, time)."""
    def text(data, at):
        return data[at + 1:at + 1 + data[at]].decode("ascii", "replace"), at + 1 + data[at]
    receiver, senders, at = ("", ""), [], 16
    while at + 4 <= len(packet):
        set_id, length = struct.unpack(">HH", packet[at:at + 4])
        body = packet[at + 4:at + length]
        if length < 4:
            break
        if set_id == 0x9992:
            call, i = text(body, 0)
            grid, i = text(body, i)
            receiver = (call, grid)
        elif set_id == 0x9993:
            i = 0
            while i < len(body) and body[i]:
                call, i = text(body, i)
                hz, snr = struct.unpack(">Ib", body[i:i + 5])
                mode, i = text(body, i + 6)
                grid, i = text(body, i + 1)
                unix = struct.unpack(">I", body[i:i + 4])[0]
                i += 4
                senders.append({"senderCallsign": call, "senderLocator": grid, "frequency": str(hz), "sNR": str(snr),
                                "mode": mode, "flowStartSeconds": str(unix)})
        at += length
    return [dict(s, receiverCallsign=receiver[0], receiverLocator=receiver[1]) for s in senders]


class Psk(socketserver.BaseRequestHandler):
    def handle(self):
        try:
            reports = ipfix_reports(self.request[0])
        except (IndexError, struct.error):
            return
        with LOCK:
            REPORTS.extend(reports)


def psk_query(query):
    """The reports held for senderCallsign, no older than flowStartSeconds (negative: seconds back from now)."""
    args = dict(p.partition("=")[::2] for p in query.split("&") if p)
    sender = args.get("senderCallsign", "").upper()
    try:
        since = int(args.get("flowStartSeconds", "-86400"))
    except ValueError:
        since = -86400
    since = time.time() + since if since < 0 else since
    with LOCK:
        rows = [r for r in REPORTS if r["senderCallsign"].upper() == sender and int(r["flowStartSeconds"]) >= since]
    attrs = ["<receptionReport %s/>" % " ".join('%s="%s"' % (k, v) for k, v in r.items()) for r in rows]
    return ("<receptionReports>%s</receptionReports>" % "".join(attrs)).encode()


def sign(data):
    der = subprocess.run(["openssl", "dgst", "-sha256", "-sign", os.path.join(REPO, "release-private.pem")],
                         input=data, capture_output=True, check=True).stdout
    return base64.b64encode(der)


class Web(http.server.BaseHTTPRequestHandler):
    def send(self, body, kind="application/json"):
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.send_header("Connection", "close")
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        path = self.path.split("?")[0]
        if path == "/dxsummit":
            with LOCK:
                return self.send(json.dumps(list(reversed(SPOTS))).encode())
        if path in ("/pota", "/sota"):
            return self.send(field_spots(path[1:]))
        if path == "/psk":
            return self.send(psk_query(self.path.partition("?")[2]), "text/xml")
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


def seed(db, cluster_port, http_port, psk_port, qrz_url):
    web = "http://127.0.0.1:%d" % http_port
    values = {
        "clusterHost": "127.0.0.1", "clusterPort": str(cluster_port),
        "rbnHost": "127.0.0.1", "rbnPort": str(cluster_port),
        "feeds.summitUrl": web + "/dxsummit", "feeds.potaUrl": web + "/pota",
        "feeds.sotaUrl": web + "/sota", "feeds.pskUrl": web + "/psk",
        "update.url": web + "/updates/", "telemetry.on": "0", "psk.upload": "1",
        "psk.host": "127.0.0.1", "psk.port": str(psk_port), "qrz.url": qrz_url or QRZ_XML,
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
    ap.add_argument("--psk-port", type=int, default=4739)
    ap.add_argument("--qrz-url", help="the QRZ XML service the console's qrz.url points at (default: " + QRZ_XML + ")")
    ap.add_argument("--settings", help="the console's settings database to point at this stand-in")
    ap.add_argument("--serve", action="store_true", help="run the services (the default without --settings)")
    args = ap.parse_args()
    if args.settings:
        seed(args.settings, args.cluster_port, args.http_port, args.psk_port, args.qrz_url)
        if not args.serve:
            return
    cluster = Threaded(("127.0.0.1", args.cluster_port), Cluster)
    web = http.server.ThreadingHTTPServer(("127.0.0.1", args.http_port), Web)
    threading.Thread(target=cluster.serve_forever, daemon=True).start()
    psk = socketserver.ThreadingUDPServer(("127.0.0.1", args.psk_port), Psk)
    threading.Thread(target=psk.serve_forever, daemon=True).start()
    print("loopback cluster on 127.0.0.1:%d, web on 127.0.0.1:%d" % (args.cluster_port, args.http_port), flush=True)
    web.serve_forever()


if __name__ == "__main__":
    main()
