#!/usr/bin/env python3
"""Stands in for an Android device: its adbd (the daemon the adb server talks to over TCP).

It speaks adbd's TCP transport (CNXN without AUTH, then OPEN/OKAY/WRTE/CLSE streams) on
127.0.0.1:<port> (5555 by default, so an adb server started afterwards lists it as emulator-5554).
Every shell/exec command runs for real with /bin/sh in a bubblewrap sandbox whose root is the
device folder's `fs/`; Android's own tools are scripts in its /system/bin that read and change the
device's state files. Services: shell: and shell,v2,... (raw or pty), exec:, sync:, tcpip:PORT,
usb:, reboot:[MODE], tcp:PORT, sideload-host:SIZE:BLOCK.

While the device is up (device mode) it also serves, on ports of their own:
  agent port (5600)    the agent's emulated adbd (agent.py): the same transport, banner marked with
                       agent=<package>, adding gateway:display and gateway:input; no reboot/tcpip/usb/root
  pairing port (5601)  wireless-debugging pairing with a 6-digit code (pairing.py)
In bootloader mode adbd is down and the bootloader (bootloader.py) answers fastboot over TCP (5700).

Device folder:
  fs/               the device's own file tree (copied from rootfs/ on --fresh)
  bootloader.vars   what the bootloader knows (serial, lock state, hw.*); boot props come from it
  mode              device | recovery | sideload | bootloader (bootloader: adbd stays down until
                    something writes another mode; the bootloader stand-in writes it on reboot)
  partitions        the partition table the bootloader knows; flashed/ holds flashed images
  pairing-code      the pairing code the device shows right now
  run/              wiped at every boot: runtime properties, /proc/uptime and /proc/meminfo
  sideload.zip      the last package `adb sideload` sent

Start: python3 stubs/device/adbd.py --dir <device-folder> [--fresh] [--port 5555] [--wlan 127.0.0.2]
       [--agent-port 5600] [--pairing-port 5601] [--fastboot-port 5700] [--mode bootloader]   (port 0 = off)
"""

import argparse
import fcntl
import os
import queue
import shutil
import signal
import socket
import struct
import subprocess
import sys
import termios
import threading
import time

sys.dont_write_bytecode = True  # the pieces below are imported from the source tree; leave no caches in it
import agent  # noqa: E402
import bootloader  # noqa: E402
import pairing  # noqa: E402

HERE = os.path.dirname(os.path.abspath(__file__))

A_CNXN = 0x4E584E43
A_OPEN = 0x4E45504F
A_OKAY = 0x59414B4F
A_CLSE = 0x45534C43
A_WRTE = 0x45545257
VERSION = 0x01000001
MAX_PAYLOAD = 1024 * 1024
FEATURES = "shell_v2,cmd,stat_v2"
AGENT_PACKAGE = "com.soltalin.adbcloud.agent"
BOOT_SECONDS = 2.0
SHELL_UID = 2000
# The parts of the host's /usr the device's shell sees: programs, their libraries, python for the
# scripted tools, aapt for pm. Not all of /usr, so a search from / stays on the device's own files.
HOST_USR = ("/usr/bin", "/usr/lib64", "/usr/lib/x86_64-linux-gnu", "/usr/lib/python3.11", "/usr/lib/locale",
            "/usr/lib/android-sdk", "/usr/lib/p7zip", "/usr/share/terminfo", "/usr/share/zoneinfo")

# Shell protocol v2 packet ids.
ID_STDIN, ID_STDOUT, ID_STDERR, ID_EXIT, ID_CLOSE_STDIN, ID_WINSIZE = range(6)


def log(message):
    print(time.strftime("%H:%M:%S"), "adbd:", message, file=sys.stderr, flush=True)


def read_props(path, separator="="):
    """key=value lines (build.prop style), later lines win; '#' starts a comment."""
    props = {}
    try:
        with open(path, encoding="utf-8") as f:
            for line in f:
                line = line.strip()
                if not line or line.startswith("#") or separator not in line:
                    continue
                key, value = line.split(separator, 1)
                props[key.strip()] = value.strip()
    except FileNotFoundError:
        pass
    return props


class Stream:
    """One adb stream: our id, the host's id, data in (acknowledged when consumed), data out
    (one WRTE in flight until the host's OKAY)."""

    def __init__(self, conn, local_id, remote_id):
        self.conn, self.local_id, self.remote_id = conn, local_id, remote_id
        self.incoming = queue.Queue()
        self.ready = threading.Event()
        self.ready.set()
        self.closed = False
        self.write_lock = threading.Lock()
        self.on_close = []
        self.pending = b""

    def accept(self):
        self.conn.send(A_OKAY, self.local_id, self.remote_id)

    def refuse(self):
        self.closed = True
        self.conn.streams.pop(self.local_id, None)
        self.conn.send(A_CLSE, 0, self.remote_id)

    def write(self, data):
        with self.write_lock:
            for offset in range(0, len(data), self.conn.max_data):
                self.ready.wait()
                if self.closed:
                    return False
                self.ready.clear()
                self.conn.send(A_WRTE, self.local_id, self.remote_id, data[offset:offset + self.conn.max_data])
        return not self.closed

    def read(self):
        """The next chunk the host wrote, or b'' once the stream is closed."""
        if self.pending:
            data, self.pending = self.pending, b""
            return data
        data = self.incoming.get()
        if data is None:
            self.incoming.put(None)
            return b""
        if not self.closed:
            self.conn.send(A_OKAY, self.local_id, self.remote_id)
        return data

    def read_exactly(self, count):
        data = b""
        while len(data) < count:
            chunk = self.read()
            if not chunk:
                return None
            data += chunk
        self.pending, data = data[count:], data[:count]
        return data

    def close(self):
        if self.closed:
            return
        self.closed = True
        self.ready.set()
        self.conn.streams.pop(self.local_id, None)
        self.conn.send(A_CLSE, self.local_id, self.remote_id)
        self.incoming.put(None)

    def remote_closed(self):
        self.closed = True
        self.ready.set()
        self.incoming.put(None)
        for callback in self.on_close:
            try:
                callback()
            except OSError:  # its socket is closed already: the command ended as the link dropped
                pass


class Connection:
    """One TCP link from the adb server: the handshake and the stream table."""

    def __init__(self, device, sock, where, agent_port=False):
        self.device, self.sock, self.where = device, sock, where
        self.agent = agent_port
        self.streams = {}
        self.next_id = 1
        self.send_lock = threading.Lock()
        self.max_data = MAX_PAYLOAD

    def send(self, command, arg0, arg1, data=b""):
        header = struct.pack("<6I", command, arg0, arg1, len(data), sum(data) & 0xFFFFFFFF,
                             command ^ 0xFFFFFFFF)
        try:
            with self.send_lock:
                self.sock.sendall(header + data)
        except OSError:
            pass

    def receive_exactly(self, count):
        data = b""
        while len(data) < count:
            chunk = self.sock.recv(count - len(data))
            if not chunk:
                raise EOFError
            data += chunk
        return data

    def run(self):
        try:
            while True:
                command, arg0, arg1, length, _, _ = struct.unpack("<6I", self.receive_exactly(24))
                data = self.receive_exactly(length) if length else b""
                self.handle(command, arg0, arg1, data)
        except (EOFError, OSError):
            pass
        finally:
            self.drop()

    def drop(self):
        try:
            self.sock.shutdown(socket.SHUT_RDWR)
        except OSError:
            pass
        self.sock.close()
        for stream in list(self.streams.values()):
            stream.remote_closed()
        self.streams.clear()
        self.device.connections.discard(self)

    def handle(self, command, arg0, arg1, data):
        if command == A_CNXN:
            self.max_data = max(4096, min(arg1, MAX_PAYLOAD))
            log(f"{self.where}: CNXN from host {data.rstrip(bytes(1)).decode(errors='replace')}")
            self.send(A_CNXN, VERSION, MAX_PAYLOAD, self.device.banner(self.agent).encode())
        elif command == A_OPEN:
            service = data.rstrip(bytes(1)).decode(errors="replace")
            local_id = self.next_id
            self.next_id += 1
            stream = Stream(self, local_id, arg0)
            self.streams[local_id] = stream
            threading.Thread(target=self.device.serve, args=(stream, service), daemon=True).start()
        elif command == A_OKAY:
            stream = self.streams.get(arg1)
            if stream:
                stream.ready.set()
        elif command == A_WRTE:
            stream = self.streams.get(arg1)
            if stream:
                stream.incoming.put(data)
        elif command == A_CLSE:
            stream = self.streams.pop(arg1, None)
            if stream:
                stream.remote_closed()


class Device:
    def __init__(self, folder, port, host, agent_port=0, pairing_port=0, fastboot_port=0):
        self.folder = os.path.abspath(folder)
        self.fs = os.path.join(self.folder, "fs")
        self.run_dir = os.path.join(self.folder, "run")
        self.port, self.host, self.agent_port = port, host, agent_port
        self.pairing = pairing.PairingService(self, host, pairing_port) if pairing_port else None
        self.bootloader = bootloader.Bootloader(self, host, fastboot_port) if fastboot_port else None
        self.listeners = {}
        self.connections = set()
        self.processes = set()
        self.lock = threading.Lock()
        self.up = False
        self.kind = "device"
        self.boot_clock = time.monotonic()
        self.tcp_port = None
        self.rebooting = False
        self.tick = 0
        self.userns = self.probe_userns()

    # ----- state -------------------------------------------------------------------------

    def mode(self):
        try:
            with open(os.path.join(self.folder, "mode")) as f:
                return f.read().strip() or "device"
        except FileNotFoundError:
            return "device"

    def set_mode(self, mode):
        with open(os.path.join(self.folder, "mode"), "w") as f:
            f.write(mode + "\n")

    def props(self):
        props = read_props(os.path.join(self.fs, "system/build.prop"))
        props.update(read_props(os.path.join(self.fs, "data/property/persist.prop")))
        props.update(read_props(os.path.join(self.run_dir, "properties/runtime.prop")))
        return props

    def banner(self, agent_port=False):
        props = self.props()
        return (f"{self.kind}::ro.product.name={props.get('ro.product.name', '')};"
                f"ro.product.model={props.get('ro.product.model', '')};"
                f"ro.product.device={props.get('ro.product.device', '')};features={FEATURES}"
                + (f";agent={AGENT_PACKAGE}" if agent_port else ""))

    def wlan_address(self):
        """The address of the device's up Wi-Fi interface, from its network state file."""
        for line in self.read_lines("data/misc/net/interfaces"):
            fields = line.split()
            if len(fields) >= 3 and fields[0].startswith("wlan") and fields[2] == "up":
                return fields[1].split("/")[0]
        return None

    def read_lines(self, relative):
        try:
            with open(os.path.join(self.fs, relative), encoding="utf-8") as f:
                return [line.strip() for line in f if line.strip() and not line.startswith("#")]
        except FileNotFoundError:
            return []

    def set_runtime_prop(self, key, value):
        with open(os.path.join(self.run_dir, "properties/runtime.prop"), "a", encoding="utf-8") as f:
            f.write(f"{key}={value}\n")

    # ----- boot --------------------------------------------------------------------------

    def prepare_fs(self):
        """What init and vold do at boot: mount points, the storage tree and the usual symlinks."""
        fs = self.fs
        for name in [path.lstrip("/") for path in HOST_USR] + [
                "proc", "dev", "sys", "system/bin", "data/local/tmp", "data/property", "data/app", "data/data",
                "data/misc/logd", "data/system/users/0", "data/anr", "storage/emulated/0", "storage/self", "mnt",
                "etc/alternatives", "vendor", "cache"]:
            os.makedirs(os.path.join(fs, name), exist_ok=True)
        for name in ("Alarms", "DCIM", "Documents", "Download", "Movies", "Music", "Notifications",
                     "Pictures", "Podcasts", "Ringtones", "Android/data", "Android/media", "Android/obb"):
            os.makedirs(os.path.join(fs, "storage/emulated/0", name), exist_ok=True)
        cache = os.path.join(fs, "etc/ld.so.cache")  # mount point for the host's library cache
        if not os.path.exists(cache):
            open(cache, "w").close()
        links = {"bin": "usr/bin", "lib": "usr/lib", "lib64": "usr/lib64",
                 "sdcard": "/storage/self/primary", "storage/self/primary": "/storage/emulated/0",
                 "mnt/sdcard": "/storage/self/primary", "system/bin/sh": "/bin/sh"}
        for name, target in links.items():
            path = os.path.join(fs, name)
            if not os.path.lexists(path):
                os.symlink(target, path)

    def prepare_run(self, mode):
        shutil.rmtree(self.run_dir, ignore_errors=True)
        os.makedirs(os.path.join(self.run_dir, "properties"))
        hardware = read_props(os.path.join(self.folder, "bootloader.vars"), ":")
        unlocked = hardware.get("unlocked", "no") == "yes"
        boot = {
            "ro.serialno": hardware.get("serialno", ""),
            "ro.boot.serialno": hardware.get("serialno", ""),
            "ro.boot.flash.locked": "0" if unlocked else "1",
            "ro.boot.verifiedbootstate": "orange" if unlocked else "green",
            "ro.boot.vbmeta.device_state": "unlocked" if unlocked else "locked",
            "ro.bootmode": "recovery" if mode in ("recovery", "sideload") else "normal",
            "ro.runtime.firstboot": str(int(time.time() * 1000)),
            "init.svc.adbd": "running",
        }
        for key, value in hardware.items():
            if key.startswith("hw."):
                boot["ro." + key] = value
        if mode == "device":
            boot["sys.boot_completed"] = "1"
            boot["dev.bootcomplete"] = "1"
        with open(os.path.join(self.run_dir, "properties/runtime.prop"), "w", encoding="utf-8") as f:
            f.writelines(f"{key}={value}\n" for key, value in boot.items())
        for name in ("uptime", "meminfo"):
            open(os.path.join(self.run_dir, name), "w").close()

    def boot(self):
        mode = self.mode()
        if self.bootloader:
            self.bootloader.stop()
        if mode == "bootloader":
            log("in bootloader mode: adbd is down until the mode file says otherwise")
            self.kind = "bootloader"
            if self.bootloader:
                self.start_extra(self.bootloader.start, "bootloader")
            return
        self.kind = mode if mode in ("recovery", "sideload") else "device"
        self.prepare_fs()
        self.prepare_run(self.kind)
        self.boot_clock = time.monotonic()
        self.write_uptime()
        self.write_meminfo()
        self.append_log("I", "init", f"boot completed ({self.kind})")
        self.listen(self.host, self.port)
        if self.kind == "device" and self.agent_port:
            self.start_extra(lambda: self.listen(self.host, self.agent_port, agent_port=True), "agent")
        if self.kind == "device" and self.pairing:
            self.start_extra(self.pairing.start, "pairing")
        persisted = self.props().get("persist.adb.tcp.port")
        if persisted and persisted.isdigit() and self.kind == "device":
            self.start_tcpip(int(persisted))
        self.up = True
        log(f"up as '{self.kind}' on {self.host}:{self.port} (folder {self.folder})")

    def listen(self, host, port, agent_port=False):
        server = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
        server.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
        server.bind((host, port))
        server.listen(8)
        self.listeners[(host, port)] = server
        threading.Thread(target=self.accept_loop, args=(server, f"{host}:{port}", agent_port), daemon=True).start()

    @staticmethod
    def start_extra(start, what):
        """Starts a port beside adbd's own; one that cannot listen is reported, not fatal."""
        try:
            start()
        except OSError as error:
            log(f"{what}: cannot listen: {error.strerror}")

    @staticmethod
    def close_listener(server):
        try:
            server.shutdown(socket.SHUT_RDWR)  # wakes the thread blocked in accept()
        except OSError:
            pass
        server.close()

    def accept_loop(self, server, where, agent_port=False):
        while True:
            try:
                sock, _ = server.accept()
            except OSError:
                return
            sock.setsockopt(socket.IPPROTO_TCP, socket.TCP_NODELAY, 1)
            conn = Connection(self, sock, where, agent_port)
            self.connections.add(conn)
            threading.Thread(target=conn.run, daemon=True).start()

    def start_tcpip(self, port):
        address = self.wlan_address()
        if address is None:
            log("tcpip: no Wi-Fi interface is up")
            return False
        if (address, port) not in self.listeners:
            try:
                self.listen(address, port)
            except OSError as error:
                log(f"tcpip: cannot listen on {address}:{port}: {error.strerror}")
                return False
        self.tcp_port = port
        self.set_runtime_prop("service.adb.tcp.port", str(port))
        log(f"listening in TCP mode on {address}:{port}")
        return True

    def tcpip_listeners(self):
        return [key for key in self.listeners if key not in ((self.host, self.port), (self.host, self.agent_port))]

    def stop_tcpip(self):
        for key in self.tcpip_listeners():
            self.close_listener(self.listeners.pop(key))
        self.tcp_port = None
        self.set_runtime_prop("service.adb.tcp.port", "")

    def shutdown(self):
        self.up = False
        for server in self.listeners.values():
            self.close_listener(server)
        self.listeners.clear()
        if self.pairing:
            self.pairing.stop()
        if self.bootloader:
            self.bootloader.stop()
        for conn in list(self.connections):
            conn.drop()
        for process in list(self.processes):
            try:
                os.killpg(process.pid, signal.SIGKILL)
            except OSError:
                pass
        self.tcp_port = None

    def reboot(self, target):
        with self.lock:
            if self.rebooting:
                return
            self.rebooting = True
        target = target.split(",")[0]
        mode = {"": "device", "bootloader": "bootloader", "fastboot": "bootloader", "recovery": "recovery",
                "sideload": "sideload", "sideload-auto-reboot": "sideload"}.get(target, "device")
        log(f"reboot '{target}' -> {mode}")
        if self.kind != "bootloader":
            self.append_log("I", "ShutdownThread", f"Rebooting, reason: {target or 'none'}")
        self.set_mode(mode)
        self.shutdown()
        time.sleep(BOOT_SECONDS)
        self.rebooting = False
        self.boot()

    def write_meminfo(self):
        """The device's /proc/meminfo: its own RAM size (ram-kb in bootloader.vars), every figure
        of the host's meminfo scaled to it, so the device feels the machine's memory pressure."""
        device_kb = int(read_props(os.path.join(self.folder, "bootloader.vars"), ":").get("ram-kb", "3906872"))
        lines = []
        try:
            with open("/proc/meminfo") as f:
                host = f.read().splitlines()
            host_kb = int(host[0].split()[1])
            for line in host:
                name, _, rest = line.partition(":")
                fields = rest.split()
                if len(fields) == 2 and fields[1] == "kB":
                    lines.append(f"{name + ':':<16}{int(fields[0]) * device_kb // host_kb:>8} kB")
                else:
                    lines.append(line)
        except (OSError, ValueError, IndexError):
            lines = [f"MemTotal:       {device_kb:>8} kB"]
        try:
            with open(os.path.join(self.run_dir, "meminfo"), "r+") as f:
                f.write("\n".join(lines) + "\n")
                f.truncate()
        except OSError:
            pass

    def write_uptime(self):
        try:
            with open("/proc/uptime") as f:
                host_up, host_idle = (float(x) for x in f.read().split()[:2])
        except OSError:
            host_up, host_idle = 1.0, 0.0
        up = time.monotonic() - self.boot_clock
        idle = up * host_idle / host_up if host_up else 0.0
        try:
            with open(os.path.join(self.run_dir, "uptime"), "r+") as f:
                f.write(f"{up:.2f} {idle:.2f}\n")
                f.truncate()
        except OSError:
            pass

    def watch(self):
        """The device's clock and power control: keeps /proc/uptime current, reboots when
        sys.powerctl is set, and leaves bootloader mode when the mode file changes."""
        while True:
            time.sleep(0.25)
            if self.rebooting:
                continue
            if self.up:
                self.write_uptime()
                self.tick += 1
                if self.tick % 8 == 0:
                    self.write_meminfo()
                power = read_props(os.path.join(self.run_dir, "properties/runtime.prop")).get("sys.powerctl", "")
                if power.startswith("reboot"):
                    threading.Thread(target=self.reboot, args=(power.partition(",")[2],), daemon=True).start()
                    time.sleep(0.5)
                elif power.startswith("shutdown"):
                    log("shut down")
                    self.append_log("I", "ShutdownThread", "Shutting down")
                    self.shutdown()
            elif self.kind == "bootloader" and self.mode() != "bootloader":
                self.boot()

    def append_log(self, level, tag, message):
        """Writes a line into the device's main log (threadtime format), as the system would."""
        path = os.path.join(self.fs, "data/misc/logd/main")
        try:
            os.makedirs(os.path.dirname(path), exist_ok=True)
            now = time.time()
            stamp = time.strftime("%m-%d %H:%M:%S", time.localtime(now)) + f".{int(now * 1000) % 1000:03d}"
            with open(path, "a", encoding="utf-8") as f:
                f.write(f"{stamp} {os.getpid():5d} {threading.get_native_id() % 100000:5d} {level} {tag:<8}: {message}\n")
        except OSError:
            pass

    # ----- sandbox -----------------------------------------------------------------------

    @staticmethod
    def probe_userns():
        try:
            return subprocess.run(["bwrap", "--unshare-user", "--uid", str(SHELL_UID), "--ro-bind", "/", "/",
                                   "true"], capture_output=True, timeout=10).returncode == 0
        except (OSError, subprocess.TimeoutExpired):
            return False

    def sandbox(self, argv):
        fs = self.fs
        args = ["bwrap"]
        if self.userns:
            args += ["--unshare-user", "--uid", str(SHELL_UID), "--gid", str(SHELL_UID)]
        args += ["--ro-bind", fs, "/",
                 "--bind", os.path.join(fs, "data"), "/data",
                 "--bind", os.path.join(fs, "storage"), "/storage",
                 "--bind", os.path.join(fs, "cache"), "/cache"]
        for path in HOST_USR:
            args += ["--ro-bind-try", path, path]
        args += ["--ro-bind-try", "/etc/ld.so.cache", "/etc/ld.so.cache",
                 "--ro-bind-try", "/etc/alternatives", "/etc/alternatives",
                 "--proc", "/proc",
                 "--ro-bind", os.path.join(self.run_dir, "uptime"), "/proc/uptime",
                 "--ro-bind", os.path.join(self.run_dir, "meminfo"), "/proc/meminfo",
                 "--dev", "/dev",
                 "--dev-bind", "/dev/pts", "/dev/pts",
                 "--bind", os.path.join(self.run_dir, "properties"), "/dev/__properties__",
                 "--chdir", "/"]
        return args + argv

    def environment(self, term):
        props = self.props()
        env = {
            "PATH": "/system/bin:/system/xbin:/vendor/bin:/usr/bin",
            "HOME": "/", "HOSTNAME": props.get("ro.product.device", "localhost"), "LOGNAME": "shell",
            "USER": "shell", "SHELL": "/system/bin/sh", "TMPDIR": "/data/local/tmp",
            "ANDROID_DATA": "/data", "ANDROID_ROOT": "/system", "ANDROID_STORAGE": "/storage",
            "EXTERNAL_STORAGE": "/sdcard", "ENV": "/system/etc/mkshrc", "LANG": "C.UTF-8",
        }
        if term:
            env["TERM"] = term
        return env

    def spawn(self, argv, term, stdin, stdout, stderr, controlling_tty=False):
        process = subprocess.Popen(
            self.sandbox(argv), stdin=stdin, stdout=stdout, stderr=stderr, env=self.environment(term),
            start_new_session=True,
            preexec_fn=(lambda: fcntl.ioctl(0, termios.TIOCSCTTY, 0)) if controlling_tty else None)
        self.processes.add(process)
        return process

    def finish(self, process):
        code = process.wait()
        self.processes.discard(process)
        return (0x80 | -code) if code < 0 else code

    @staticmethod
    def hang_up(process):
        try:
            os.killpg(process.pid, signal.SIGHUP)
        except OSError:
            pass

    # ----- services ----------------------------------------------------------------------

    def serve(self, stream, service):
        try:
            self.dispatch(stream, service)
        except Exception as error:  # a broken service must not take the connection down
            log(f"service '{service}' failed: {error!r}")
            stream.close()

    def dispatch(self, stream, service):
        name, _, argument = service.partition(":")
        if self.kind == "sideload" and name != "sideload-host":
            stream.refuse()
        elif stream.conn.agent and name in ("gateway", "reboot", "tcpip", "usb", "root", "sideload-host"):
            # The agent's adbd adds the screen services and cannot restart the device or its adbd.
            if service == "gateway:display":
                agent.serve_display(self, stream)
            elif service == "gateway:input":
                agent.serve_input(self, stream)
            else:
                log(f"agent refused service '{service}'")
                stream.refuse()
        elif name == "shell" or name.startswith("shell,"):
            options = name.split(",")[1:]
            term = next((o[5:] for o in options if o.startswith("TERM=")), "")
            use_pty = "pty" in options or ("raw" not in options and argument == "")
            stream.accept()
            self.run_shell(stream, argument, "v2" in options, use_pty, term)
        elif name == "exec":
            stream.accept()
            self.run_shell(stream, argument, False, False, "")
        elif name == "sync":
            stream.accept()
            with open(os.path.join(HERE, "syncd.py"), encoding="utf-8") as f:
                code = f.read()
            self.run_raw(stream, ["/usr/bin/python3", "-S", "-c", code], merge_stderr=False)
        elif name == "tcpip" and argument.isdigit():
            stream.accept()
            port = int(argument)
            ok = self.start_tcpip(port)
            stream.write(f"restarting in TCP mode port: {port}\n".encode() if ok
                         else b"error: cannot listen on the Wi-Fi address\n")
            stream.close()
        elif name == "usb":
            stream.accept()
            self.stop_tcpip()
            stream.write(b"restarting in USB mode\n")
            stream.close()
        elif name == "reboot":
            stream.accept()
            stream.close()
            threading.Thread(target=self.reboot, args=(argument,), daemon=True).start()
        elif name == "root":
            stream.accept()
            stream.write(b"adbd cannot run as root in production builds\n")
            stream.close()
        elif name == "tcp" and argument.isdigit():
            self.forward_tcp(stream, int(argument))
        elif name == "sideload-host":
            self.sideload(stream, argument)
        else:
            log(f"refused service '{service}'")
            stream.refuse()

    def run_shell(self, stream, command, v2, use_pty, term):
        # Like adbd: `sh -c COMMAND`, or a login shell when there is no command.
        argv = ["/system/bin/sh", "-c", command] if command else ["/system/bin/sh", "-l"]
        if use_pty:
            self.run_pty(stream, argv, v2, term)
        elif v2:
            self.run_v2_raw(stream, argv, term)
        else:
            self.run_raw(stream, argv, term=term)

    def run_raw(self, stream, argv, term="", merge_stderr=True):
        """No shell protocol: stdin, stdout and stderr all share the stream's bytes."""
        ours, theirs = socket.socketpair()
        process = self.spawn(argv, term, theirs, theirs, theirs if merge_stderr else None)
        theirs.close()
        stream.on_close.append(lambda: (self.hang_up(process), ours.shutdown(socket.SHUT_RDWR)))
        self.splice(stream, ours, half_close=False)
        self.finish(process)
        stream.close()

    @staticmethod
    def splice(stream, sock, half_close):
        """Copies the stream into sock, and sock into the stream until sock ends; half_close passes the stream's end on."""
        def pump_in():
            while True:
                data = stream.read()
                if not data:
                    break
                try:
                    sock.sendall(data)
                except OSError:
                    break
            if half_close:
                try:
                    sock.shutdown(socket.SHUT_WR)
                except OSError:
                    pass

        threading.Thread(target=pump_in, daemon=True).start()
        while True:
            try:
                data = sock.recv(65536)
            except OSError:
                data = b""
            if not data or not stream.write(data):
                break
        sock.close()

    def run_v2_raw(self, stream, argv, term):
        stdin_r, stdin_w = os.pipe()
        stdout_r, stdout_w = os.pipe()
        stderr_r, stderr_w = os.pipe()
        process = self.spawn(argv, term, stdin_r, stdout_w, stderr_w)
        for fd in (stdin_r, stdout_w, stderr_w):
            os.close(fd)
        stdin = [stdin_w]
        stream.on_close.append(lambda: self.hang_up(process))

        def write_stdin(data):
            if stdin[0] is not None:
                try:
                    os.write(stdin[0], data)
                except OSError:
                    pass

        def close_stdin():
            if stdin[0] is not None:
                os.close(stdin[0])
                stdin[0] = None

        threading.Thread(target=self.pump_v2_input, args=(stream, write_stdin, close_stdin, None),
                         daemon=True).start()
        readers = [threading.Thread(target=self.pump_output, args=(stream, fd, packet_id), daemon=True)
                   for fd, packet_id in ((stdout_r, ID_STDOUT), (stderr_r, ID_STDERR))]
        for reader in readers:
            reader.start()
        for reader in readers:
            reader.join()
        code = self.finish(process)
        stream.write(bytes([ID_EXIT]) + struct.pack("<I", 1) + bytes([code & 0xFF]))
        close_stdin()
        stream.close()

    def run_pty(self, stream, argv, v2, term):
        master, slave = os.openpty()
        process = self.spawn(argv, term, slave, slave, slave, controlling_tty=True)
        os.close(slave)
        stream.on_close.append(lambda: self.hang_up(process))

        def write_master(data):
            try:
                os.write(master, data)
            except OSError:
                pass

        def resize(rows, cols, xpixels, ypixels):
            fcntl.ioctl(master, termios.TIOCSWINSZ, struct.pack("HHHH", rows, cols, xpixels, ypixels))

        if v2:
            threading.Thread(target=self.pump_v2_input, args=(stream, write_master, lambda: None, resize),
                             daemon=True).start()
        else:
            def pump_in():
                while True:
                    data = stream.read()
                    if not data:
                        break
                    write_master(data)
            threading.Thread(target=pump_in, daemon=True).start()
        self.pump_output(stream, master, ID_STDOUT if v2 else None)
        code = self.finish(process)
        if v2:
            stream.write(bytes([ID_EXIT]) + struct.pack("<I", 1) + bytes([code & 0xFF]))
        stream.close()

    @staticmethod
    def pump_output(stream, fd, packet_id):
        """Copies a process output to the stream (as shell-protocol packets when packet_id is set)."""
        while True:
            try:
                data = os.read(fd, 65536 - 5)
            except OSError:  # EIO: the pty's last slave closed
                data = b""
            if not data:
                break
            if packet_id is not None:
                data = bytes([packet_id]) + struct.pack("<I", len(data)) + data
            if not stream.write(data):
                break
        os.close(fd)

    @staticmethod
    def pump_v2_input(stream, write, close_stdin, resize):
        buffer = b""
        while True:
            data = stream.read()
            if not data:
                break
            buffer += data
            while len(buffer) >= 5:
                packet_id, length = buffer[0], struct.unpack("<I", buffer[1:5])[0]
                if len(buffer) < 5 + length:
                    break
                payload, buffer = buffer[5:5 + length], buffer[5 + length:]
                if packet_id == ID_STDIN:
                    write(payload)
                elif packet_id == ID_CLOSE_STDIN:
                    close_stdin()
                elif packet_id == ID_WINSIZE and resize:
                    try:
                        size, _, pixels = payload.rstrip(bytes(1)).decode().partition(",")
                        rows, cols = (int(x) for x in size.split("x"))
                        xpixels, ypixels = (int(x) for x in pixels.split("x"))
                        resize(rows, cols, xpixels, ypixels)
                    except (ValueError, OSError):
                        pass

    def forward_tcp(self, stream, port):
        try:
            target = socket.create_connection(("127.0.0.1", port), timeout=5)
        except OSError:
            stream.refuse()
            return
        target.settimeout(None)
        stream.accept()
        stream.on_close.append(lambda: target.close())
        self.splice(stream, target, half_close=True)
        stream.close()

    def sideload(self, stream, argument):
        """The recovery's side of `adb sideload`: asks for each block by number and keeps the package."""
        if self.kind != "sideload":
            stream.refuse()
            return
        size, _, block = argument.partition(":")
        size, block = int(size), int(block or 65536)
        stream.accept()
        path = os.path.join(self.folder, "sideload.zip")
        with open(path, "wb") as out:
            for index in range((size + block - 1) // block):
                stream.write(b"%08d" % index)
                data = stream.read_exactly(min(block, size - index * block))
                if data is None:
                    stream.close()
                    return
                out.write(data)
        stream.write(b"DONEDONE")
        stream.close()
        self.append_log("I", "recovery", f"sideloaded package of {size} bytes")
        log(f"sideloaded {size} bytes into {path}")
        threading.Timer(1.0, self.reboot, args=("recovery",)).start()


def main():
    parser = argparse.ArgumentParser(description="Android device stand-in (adbd over TCP)")
    parser.add_argument("--dir", required=True, help="the device folder (its state lives here)")
    parser.add_argument("--fresh", action="store_true", help="start from the rootfs template")
    parser.add_argument("--port", type=int, default=5555)
    parser.add_argument("--host", default="127.0.0.1")
    parser.add_argument("--wlan", help="the device's Wi-Fi address (tcpip listens there), e.g. 127.0.0.3")
    parser.add_argument("--agent-port", type=int, default=5600, help="the agent's adbd (0: no agent)")
    parser.add_argument("--pairing-port", type=int, default=5601, help="wireless-debugging pairing (0: off)")
    parser.add_argument("--fastboot-port", type=int, default=5700, help="the bootloader's fastboot TCP port (0: off)")
    parser.add_argument("--mode", choices=("device", "recovery", "sideload", "bootloader"),
                        help="start in this mode (written to the folder's mode file)")
    args = parser.parse_args()

    folder = os.path.abspath(args.dir)
    if args.fresh:
        shutil.rmtree(folder, ignore_errors=True)
    if not os.path.isdir(os.path.join(folder, "fs")):
        os.makedirs(folder, exist_ok=True)
        shutil.copytree(os.path.join(HERE, "rootfs"), os.path.join(folder, "fs"), symlinks=True)
        shutil.copyfile(os.path.join(HERE, "bootloader.vars"), os.path.join(folder, "bootloader.vars"))
        shutil.copyfile(os.path.join(HERE, "partitions"), os.path.join(folder, "partitions"))
        with open(os.path.join(folder, "mode"), "w") as f:
            f.write("device\n")

    if args.wlan:
        interfaces = os.path.join(folder, "fs/data/misc/net/interfaces")
        with open(interfaces, encoding="utf-8") as f:
            lines = [f"wlan0 {args.wlan}/8 up\n" if line.startswith("wlan0 ") else line for line in f]
        with open(interfaces, "w", encoding="utf-8") as f:
            f.writelines(lines)

    if args.mode:
        with open(os.path.join(folder, "mode"), "w") as f:
            f.write(args.mode + "\n")

    device = Device(folder, args.port, args.host, args.agent_port, args.pairing_port, args.fastboot_port)
    if not device.userns:
        log("bwrap cannot map the shell uid here; commands run as the caller's uid")

    def stop(*_):
        device.shutdown()
        os._exit(0)

    signal.signal(signal.SIGTERM, stop)
    signal.signal(signal.SIGINT, stop)
    device.boot()
    device.watch()


if __name__ == "__main__":
    main()
