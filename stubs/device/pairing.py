"""Stands in for the device's wireless-debugging pairing service (Settings > Developer options > Wireless
debugging > Pair device with pairing code), in the plain protocol of the `adb pair` wrapper
(stubs/platform-tools/adb): one TCP connection per attempt, the client sends `CODE\\n`, the device answers one
line, `OK GUID` (GUID = adb-SERIAL-xxxxxx) or `FAIL REASON`, and closes.

The device shows a fresh 6-digit code (in adbd's output, in the device's log and in the device folder's
`pairing-code` file, its "screen") and accepts it once: after a pairing the code is spent and a new one is
shown. A wrong code is refused and the shown code stays valid. Each pairing is recorded in the device's
/data/misc/adb/paired_hosts.
"""

import os
import secrets
import socket
import string
import sys
import threading
import time


def log(message):
    print(time.strftime("%H:%M:%S"), "adbd:", message, file=sys.stderr, flush=True)


class PairingService:
    def __init__(self, device, host, port):
        self.device, self.host, self.port = device, host, port
        self.server = None
        self.code = None
        self.guid = None
        self.lock = threading.Lock()

    def start(self):
        serial = self.device.props().get("ro.serialno", "")
        suffix = "".join(secrets.choice(string.ascii_letters + string.digits) for _ in range(6))
        self.guid = f"adb-{serial}-{suffix}"
        server = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
        server.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
        server.bind((self.host, self.port))
        server.listen(4)
        self.server = server
        self.new_code()
        threading.Thread(target=self.accept_loop, args=(server,), daemon=True).start()

    def stop(self):
        server, self.server = self.server, None
        if server:
            self.device.close_listener(server)
        self.code = None
        try:
            os.remove(os.path.join(self.device.folder, "pairing-code"))
        except FileNotFoundError:
            pass

    def new_code(self):
        self.code = f"{secrets.randbelow(1_000_000):06d}"
        with open(os.path.join(self.device.folder, "pairing-code"), "w", encoding="utf-8") as f:
            f.write(self.code + "\n")
        log(f"pairing: code {self.code} on {self.host}:{self.port}")
        self.device.append_log("I", "AdbDebuggingManager", f"Pairing code: {self.code} ({self.host}:{self.port})")

    def accept_loop(self, server):
        while True:
            try:
                sock, peer = server.accept()
            except OSError:
                return
            threading.Thread(target=self.serve, args=(sock, peer), daemon=True).start()

    def serve(self, sock, peer):
        with sock:
            sock.settimeout(30)
            try:
                line = sock.makefile("rb").readline(64).decode(errors="replace").strip()
            except OSError:
                return
            with self.lock:
                if self.code is None:
                    reply = "FAIL pairing is not open"
                elif not secrets.compare_digest(line.encode(), self.code.encode()):
                    reply = "FAIL wrong pairing code"
                    self.device.append_log("W", "AdbDebuggingManager", f"Pairing from {peer[0]} refused: wrong code")
                else:
                    reply = f"OK {self.guid}"
                    self.record(peer)
                    self.new_code()
            try:
                sock.sendall(reply.encode() + b"\n")
            except OSError:
                pass

    def record(self, peer):
        path = os.path.join(self.device.fs, "data/misc/adb/paired_hosts")
        os.makedirs(os.path.dirname(path), exist_ok=True)
        with open(path, "a", encoding="utf-8") as f:
            f.write(f"{peer[0]} {int(time.time())}\n")
        self.device.append_log("I", "AdbDebuggingManager", f"Paired with {peer[0]}:{peer[1]} as {self.guid}")
        log(f"pairing: paired with {peer[0]}:{peer[1]}")
