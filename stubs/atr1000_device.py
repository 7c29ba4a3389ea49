#!/usr/bin/env python3
"""Stand-in for an ATR-1000 antenna tuner on 127.0.0.1 (not the real device): a WebSocket server speaking the
tuner's binary frames (FF, command, length, payload) as the console's Atr1000Link sends and parses them.

It keeps a tuner's state: inline or bypass, tune mode, a few memory slots and the slot in use. A sync frame is
answered with that state; setting inline, tune mode or a memory is answered with the new state; every second it
sends a meter frame (SWR, forward and peak forward power): a bypassed tuner shows the antenna's own SWR, an inline
one the matched SWR, and the power follows a carrier set with --watts.

Usage: python3 stubs/atr1000_device.py [--port 60001] [--watts 0]
"""
import argparse
import base64
import hashlib
import socketserver
import struct
import threading
import time

SYNC, METER, TUNE_STATUS, TUNE_MODE, MEMORY_STATUS, MEMORY_INFO, MEMORY_APPLY, TEST_REPLAY = 1, 2, 3, 4, 6, 7, 8, 0xFD
GUID = b"258EAFA5-E914-47DA-95CA-C5AB0DC85B11"
WATTS = [0]


def frame(cmd, payload=b""):
    return bytes([0xFF, cmd, len(payload)]) + payload


class Tuner:
    def __init__(self):
        self.inline, self.mode, self.slot = False, 1, 1
        # id -> (MHz, switch, inductor, capacitor)
        self.memories = {1: (7.074, 1, 12, 140), 2: (14.074, 0, 6, 70), 3: (21.074, 0, 4, 45)}

    def swr_raw(self):
        return 110 if self.inline else 190

    def meter(self):
        return frame(METER, b"\x00" + struct.pack("<HHH", self.swr_raw(), WATTS[0], WATTS[0]))

    def memory_status(self):
        return frame(MEMORY_STATUS, bytes([self.slot]) + struct.pack("<H", int(self.memories[self.slot][0] * 1000))
                     + bytes([len(self.memories)]))

    def memory_info(self, slot):
        mhz, sw, ind, cap = self.memories[slot]
        return frame(MEMORY_INFO, bytes([slot, sw, ind]) + struct.pack("<HHH", 0, cap, int(mhz * 1000)) + b"\x03")

    def answer(self, cmd, payload):
        if cmd == SYNC:
            return [frame(TUNE_STATUS, bytes([int(self.inline)])), frame(TUNE_MODE, bytes([self.mode])),
                    self.memory_status()] + [self.memory_info(i) for i in sorted(self.memories)] + [self.meter()]
        if cmd == TUNE_STATUS and payload:
            self.inline = payload[0] == 1
            return [frame(TUNE_STATUS, bytes([int(self.inline)])), self.meter()]
        if cmd == TUNE_MODE and payload:
            self.mode = payload[0]
            return [frame(TUNE_MODE, bytes([self.mode]))]
        if cmd == MEMORY_APPLY and payload and payload[0] in self.memories:
            self.slot, self.inline = payload[0], True
            return [self.memory_status(), frame(TUNE_STATUS, b"\x01"), self.meter()]
        return []


class Device(socketserver.StreamRequestHandler):
    def send(self, data):
        with self.lock:
            self.wfile.write(bytes([0x82, len(data)]) + data if len(data) < 126 else bytes([0x82, 126]) + struct.pack(">H", len(data)) + data)
            self.wfile.flush()

    def read_message(self):
        head = self.rfile.read(2)
        if len(head) < 2:
            return None
        opcode, size = head[0] & 0x0F, head[1] & 0x7F
        if size == 126:
            size = struct.unpack(">H", self.rfile.read(2))[0]
        elif size == 127:
            size = struct.unpack(">Q", self.rfile.read(8))[0]
        mask = self.rfile.read(4) if head[1] & 0x80 else b"\0\0\0\0"
        data = bytes(b ^ mask[i % 4] for i, b in enumerate(self.rfile.read(size)))
        return None if opcode == 8 else data

    def handle(self):
        headers = {}
        self.rfile.readline()
        for line in iter(self.rfile.readline, b"\r\n"):
            name, _, value = line.decode("latin-1").partition(":")
            headers[name.strip().lower()] = value.strip()
        accept = base64.b64encode(hashlib.sha1(headers.get("sec-websocket-key", "").encode() + GUID).digest()).decode()
        self.wfile.write(("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n"
                          "Sec-WebSocket-Accept: %s\r\n\r\n" % accept).encode())
        self.lock, tuner, buf, alive = threading.Lock(), Tuner(), b"", [True]

        def meters():
            while alive[0]:
                time.sleep(1)
                try:
                    self.send(tuner.meter())
                except OSError:
                    return
        threading.Thread(target=meters, daemon=True).start()
        try:
            while True:
                data = self.read_message()
                if data is None:
                    return
                buf += data
                while len(buf) >= 3 and buf[0] == 0xFF and len(buf) >= 3 + buf[2]:
                    cmd, payload, buf = buf[1], buf[3:3 + buf[2]], buf[3 + buf[2]:]
                    for out in tuner.answer(cmd, payload):
                        self.send(out)
                if buf and buf[0] != 0xFF:
                    buf = buf[buf.find(b"\xff"):] if b"\xff" in buf else b""
        finally:
            alive[0] = False


class Threaded(socketserver.ThreadingMixIn, socketserver.TCPServer):
    daemon_threads = True
    allow_reuse_address = True


if __name__ == "__main__":
    ap = argparse.ArgumentParser()
    ap.add_argument("--port", type=int, default=60001)
    ap.add_argument("--watts", type=int, default=0, help="forward power the meter reports")
    args = ap.parse_args()
    WATTS[0] = args.watts
    print("ATR-1000 stand-in on ws://127.0.0.1:%d/" % args.port, flush=True)
    Threaded(("127.0.0.1", args.port), Device).serve_forever()
