"""Stands in for the device's bootloader (fastboot mode), reached over fastboot's TCP transport: the client
sends "FB01", the bootloader answers "FB01", then every packet is a big-endian u64 length and its bytes.
Replies: INFO<text>, OKAY<text>, FAIL<text>, DATA%08x.

What it knows lives in the device folder: `bootloader.vars` (key: value; serialno, unlocked, hw.*, ...) and
`partitions` (name, size, type). Commands: getvar:NAME|all, download:%08x, flash:P (raw or Android sparse
images, kept as flashed/P.img; userdata and cache also wipe the device's /data and /cache),
oem setvar:NAME:VALUE, flashing lock|unlock (a lock change factory-resets the device), reboot (writes the mode
file; adbd comes back up).
"""

import os
import shutil
import socket
import struct
import sys
import threading
import time

HERE = os.path.dirname(os.path.abspath(__file__))
MAX_DOWNLOAD = 0x10000000
SPARSE_MAGIC = 0xED26FF3A
READ_ONLY = ("product", "serialno", "unlocked", "secure")


def log(message):
    print(time.strftime("%H:%M:%S"), "bootloader:", message, file=sys.stderr, flush=True)


class Bootloader:
    def __init__(self, device, host, port):
        self.device, self.host, self.port = device, host, port
        self.folder = device.folder
        self.server = None
        self.clients = set()
        self.lock = threading.Lock()

    # ----- state -------------------------------------------------------------------------

    def vars_path(self):
        return os.path.join(self.folder, "bootloader.vars")

    def variables(self):
        values = {}
        with open(self.vars_path(), encoding="utf-8") as f:
            for line in f:
                if line.strip() and not line.startswith("#") and ":" in line:
                    key, value = line.split(":", 1)
                    values[key.strip()] = value.strip()
        return values

    def set_variable(self, key, value):
        with open(self.vars_path(), encoding="utf-8") as f:
            lines = f.readlines()
        for index, line in enumerate(lines):
            if not line.startswith("#") and line.split(":", 1)[0].strip() == key:
                lines[index] = f"{key}: {value}\n"
                break
        else:
            lines.append(f"{key}: {value}\n")
        with open(self.vars_path() + ".new", "w", encoding="utf-8") as f:
            f.writelines(lines)
        os.replace(self.vars_path() + ".new", self.vars_path())

    def partitions(self):
        path = os.path.join(self.folder, "partitions")
        if not os.path.exists(path):
            shutil.copyfile(os.path.join(HERE, "partitions"), path)
        table = {}
        with open(path, encoding="utf-8") as f:
            for line in f:
                fields = line.split()
                if len(fields) >= 3 and not line.startswith("#"):
                    table[fields[0]] = (int(fields[1], 16), fields[2])
        return table

    def getvar(self, name):
        values = self.variables()
        partitions = self.partitions()
        kind, _, partition = name.partition(":")
        if name in values:
            return values[name]
        if name == "max-download-size":
            return f"0x{MAX_DOWNLOAD:08x}"
        if kind == "partition-size" and partition in partitions:
            return f"0x{partitions[partition][0]:016x}"
        if kind == "partition-type" and partition in partitions:
            return partitions[partition][1]
        return None

    def all_variables(self):
        values = self.variables()
        lines = [f"{key}:{value}" for key, value in values.items()]
        lines.append(f"max-download-size:{self.getvar('max-download-size')}")
        for name, (size, kind) in self.partitions().items():
            lines.append(f"partition-size:{name}:0x{size:016x}")
            lines.append(f"partition-type:{name}:{kind}")
        return lines

    def unlocked(self):
        return self.variables().get("unlocked", "no") == "yes"

    # ----- transport ---------------------------------------------------------------------

    def start(self):
        server = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
        server.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
        server.bind((self.host, self.port))
        server.listen(4)
        self.server = server
        threading.Thread(target=self.accept_loop, args=(server,), daemon=True).start()
        log(f"fastboot mode, listening on tcp:{self.host}:{self.port}")

    def stop(self):
        server, self.server = self.server, None
        if server:
            self.device.close_listener(server)
            log("leaving fastboot mode")
        for client in list(self.clients):
            try:
                client.shutdown(socket.SHUT_RDWR)
            except OSError:
                pass

    def accept_loop(self, server):
        while True:
            try:
                sock, _ = server.accept()
            except OSError:
                return
            threading.Thread(target=self.serve, args=(sock,), daemon=True).start()

    @staticmethod
    def receive_exactly(sock, count):
        data = bytearray()
        while len(data) < count:
            chunk = sock.recv(min(count - len(data), 1 << 20))
            if not chunk:
                raise EOFError
            data += chunk
        return bytes(data)

    def receive(self, sock):
        length = struct.unpack(">Q", self.receive_exactly(sock, 8))[0]
        return self.receive_exactly(sock, length)

    @staticmethod
    def send(sock, data):
        if isinstance(data, str):
            data = data.encode()
        sock.sendall(struct.pack(">Q", len(data)) + data)

    def serve(self, sock):
        self.clients.add(sock)
        try:
            if self.receive_exactly(sock, 4) != b"FB01":
                return
            sock.sendall(b"FB01")
            while True:
                command = self.receive(sock).decode(errors="replace")
                with self.lock:
                    after = self.handle(sock, command)
                if after:
                    after()
                    return
        except (EOFError, OSError):
            pass
        finally:
            self.clients.discard(sock)
            sock.close()

    # ----- commands ----------------------------------------------------------------------

    def handle(self, sock, command):
        """Answers one command; returns what to do once the answer is out (a reboot), if anything."""
        log(f"< {command}")
        name, _, argument = command.partition(":")
        if name == "getvar":
            if argument == "all":
                for line in self.all_variables():
                    self.send(sock, "INFO" + line)
                self.send(sock, "OKAY")
            else:
                value = self.getvar(argument)
                self.send(sock, "FAILGetVar Variable Not found" if value is None else "OKAY" + value)
        elif name == "download":
            self.download(sock, int(argument, 16))
        elif name == "flash":
            self.send(sock, self.flash(argument))
        elif command.startswith("oem ") or command.startswith("flashing "):
            self.oem(sock, command)
        elif command == "reboot":
            self.send(sock, "OKAY")
            return lambda: threading.Thread(target=self.device.reboot, args=("",), daemon=True).start()
        else:
            self.send(sock, "FAILunknown command")
        return None

    def download(self, sock, size):
        if size > MAX_DOWNLOAD:
            self.send(sock, "FAILdata too large")
            return
        self.send(sock, f"DATA{size:08x}")
        path = os.path.join(self.folder, "download.bin")
        received = 0
        with open(path, "wb") as out:
            while received < size:  # packets of any size, each written through as it comes
                left = struct.unpack(">Q", self.receive_exactly(sock, 8))[0]
                received += left
                while left:
                    data = self.receive_exactly(sock, min(left, 1 << 20))
                    out.write(data)
                    left -= len(data)
        self.send(sock, "OKAY")

    def flash(self, partition):
        partitions = self.partitions()
        if not self.unlocked():
            return "FAILFlashing is not allowed in Lock State"
        if partition not in partitions:
            return "FAILpartition table doesn't exist"
        source = os.path.join(self.folder, "download.bin")
        if not os.path.exists(source):
            return "FAILno image downloaded"
        os.makedirs(os.path.join(self.folder, "flashed"), exist_ok=True)
        target = os.path.join(self.folder, "flashed", partition + ".img")
        size = partitions[partition][0]
        with open(source, "rb") as src:
            header = src.read(28)
            sparse = len(header) == 28 and struct.unpack("<I", header[:4])[0] == SPARSE_MAGIC
            if sparse:
                _, _, _, file_header, chunk_header, block, blocks, chunks, _ = struct.unpack("<IHHHHIIII", header)
                if block * blocks > size:
                    return "FAILsize too large"
                src.seek(file_header)
                self.write_sparse(src, target, chunk_header, block, blocks, chunks)
            elif os.path.getsize(source) > size:
                return "FAILsize too large"
            else:
                src.seek(0)
                with open(target, "wb") as out:
                    shutil.copyfileobj(src, out, 1 << 20)
        self.wipe(partition)
        log(f"flashed {partition} ({'sparse' if sparse else 'raw'} image) into {target}")
        return "OKAY"

    @staticmethod
    def write_sparse(src, target, chunk_header, block, blocks, chunks):
        """Writes one Android sparse image into the partition file: RAW and FILL chunks land at their
        offsets, DONT_CARE leaves what is there (as the bootloader does for a split image)."""
        with open(target, "r+b" if os.path.exists(target) else "wb") as out:
            out.truncate(block * blocks)
            offset = 0
            for _ in range(chunks):
                kind, _, count, _ = struct.unpack("<HHII", src.read(12))
                src.seek(chunk_header - 12, os.SEEK_CUR)
                length = count * block
                if kind == 0xCAC1:
                    out.seek(offset)
                    left = length
                    while left:
                        data = src.read(min(left, 1 << 20))
                        out.write(data)
                        left -= len(data)
                elif kind == 0xCAC2:
                    fill = src.read(4)
                    if fill == bytes(4):
                        Bootloader.zero(out, offset, length)
                    else:
                        out.seek(offset)
                        piece = fill * (min(length, 1 << 20) // 4)
                        for start in range(0, length, len(piece)):
                            out.write(piece[:length - start])
                elif kind == 0xCAC4:
                    src.read(4)
                offset += length

    @staticmethod
    def zero(out, offset, length):
        """Zeroes a range, skipping what is already a hole."""
        out.flush()
        end = offset + length
        while offset < end:
            try:
                data = os.lseek(out.fileno(), offset, os.SEEK_DATA)
            except OSError:
                return
            if data >= end:
                return
            try:
                hole = min(os.lseek(out.fileno(), data, os.SEEK_HOLE), end)
            except OSError:
                hole = end
            out.seek(data)
            for start in range(data, hole, 1 << 20):
                out.write(bytes(min(1 << 20, hole - start)))
            out.flush()
            offset = hole

    def wipe(self, partition):
        """userdata is the device's /data (and the shared storage on it), cache its /cache."""
        fs = self.device.fs
        if partition == "userdata":
            interfaces = os.path.join(fs, "data/misc/net/interfaces")
            network = open(interfaces, encoding="utf-8").read() if os.path.exists(interfaces) else None
            for name in ("data", "storage"):
                shutil.rmtree(os.path.join(fs, name), ignore_errors=True)
            shutil.copytree(os.path.join(HERE, "rootfs/data"), os.path.join(fs, "data"), symlinks=True)
            os.makedirs(os.path.join(fs, "storage"), exist_ok=True)
            if network is not None:  # the network is the machine's, not user data
                with open(interfaces, "w", encoding="utf-8") as f:
                    f.write(network)
            log("userdata wiped: the device starts from a fresh /data")
        elif partition == "cache":
            shutil.rmtree(os.path.join(fs, "cache"), ignore_errors=True)
            os.makedirs(os.path.join(fs, "cache"), exist_ok=True)

    def oem(self, sock, command):
        verb, _, rest = command.partition(" ")
        rest = rest.strip()
        if verb == "oem" and rest.startswith("setvar:"):
            key, _, value = rest[len("setvar:"):].partition(":")
            if not key or key in READ_ONLY:
                self.send(sock, f"FAILvariable {key} cannot be set")
                return
            self.set_variable(key, value)
            self.send(sock, f"INFO{key}: {value}")
            self.send(sock, "OKAY")
        elif verb == "flashing" and rest in ("unlock", "lock"):
            unlock = rest == "unlock"
            if self.unlocked() == unlock:
                self.send(sock, f"FAILDevice already : {'unlocked' if unlock else 'locked'}!")
                return
            self.wipe("userdata")
            self.wipe("cache")
            self.set_variable("unlocked", "yes" if unlock else "no")
            self.send(sock, f"INFODevice {'unlocked' if unlock else 'locked'}, user data erased")
            self.send(sock, "OKAY")
        else:
            self.send(sock, "FAILunknown command")
