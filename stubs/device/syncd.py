# Stands in for adbd's file sync service (`sync:`). adbd.py runs this inside the device's sandbox
# (as `python3 -c`), with the stream's bytes on stdin/stdout, so paths, symlinks such as /sdcard and
# permissions are the device's own. Requests: STAT, STA2, LST2, LIST, SEND, RECV, QUIT.
import os
import stat
import struct
import sys

source = sys.stdin.buffer
sink = sys.stdout.buffer
CHUNK = 64 * 1024


def read_exactly(count):
    data = source.read(count)
    if data is None or len(data) < count:
        raise EOFError
    return data


def send(data):
    sink.write(data)
    sink.flush()


def fail(message):
    data = message.encode()
    send(b"FAIL" + struct.pack("<I", len(data)) + data)


def stat_v2(request, path):
    try:
        st = os.stat(path) if request == b"STA2" else os.lstat(path)
        send(request + struct.pack("<IQQIIIIQqqq", 0, st.st_dev, st.st_ino, st.st_mode, st.st_nlink, st.st_uid,
                                   st.st_gid, st.st_size, int(st.st_atime), int(st.st_mtime), int(st.st_ctime)))
    except OSError as error:
        send(request + struct.pack("<IQQIIIIQqqq", error.errno, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0))


def stat_v1(path):
    try:
        st = os.lstat(path)
        send(b"STAT" + struct.pack("<III", st.st_mode, st.st_size & 0xFFFFFFFF, int(st.st_mtime)))
    except OSError:
        send(b"STAT" + bytes(12))


def list_dir(path):
    try:
        names = os.listdir(path)
    except OSError:
        names = []
    for name in names:
        try:
            st = os.lstat(os.path.join(path, name))
        except OSError:
            continue
        send(b"DENT" + struct.pack("<IIII", st.st_mode, st.st_size & 0xFFFFFFFF, int(st.st_mtime), len(name)) + name)
    send(b"DONE" + bytes(16))


def receive_file(spec):
    path, _, mode = spec.rpartition(b",")
    mode = int(mode or b"0")
    error = None
    data = bytearray() if stat.S_ISLNK(mode) else None
    out = None
    if data is None:
        try:
            directory = os.path.dirname(path)
            if directory:
                os.makedirs(directory, exist_ok=True)
            if os.path.islink(path):
                os.unlink(path)
            out = open(os.open(path, os.O_WRONLY | os.O_CREAT | os.O_TRUNC, (mode & 0o777) or 0o644), "wb")
        except OSError as exc:
            error = f"couldn't create file: {exc.strerror}"
    while True:
        header = read_exactly(8)
        request, length = header[:4], struct.unpack("<I", header[4:])[0]
        if request == b"DATA":
            chunk = read_exactly(length)
            if error is None:
                try:
                    if out is not None:
                        out.write(chunk)
                    else:
                        data += chunk
                except OSError as exc:
                    error = f"write failed: {exc.strerror}"
        elif request == b"DONE":
            mtime = length
            break
        else:
            fail(f"invalid data message '{request.decode(errors='replace')}'")
            return False
    if out is not None:
        try:
            out.close()
        except OSError as exc:
            error = error or f"write failed: {exc.strerror}"
    if error is None:
        try:
            if data is not None:
                if os.path.lexists(path):
                    os.unlink(path)
                os.symlink(bytes(data).rstrip(bytes(1)), path)
            else:
                os.utime(path, (mtime, mtime))
        except OSError as exc:
            error = f"{exc.strerror}"
    if error is not None:
        fail(error)
        return False
    send(b"OKAY" + bytes(4))
    return True


def send_file(path):
    try:
        with open(path, "rb") as f:
            while True:
                chunk = f.read(CHUNK)
                if not chunk:
                    break
                send(b"DATA" + struct.pack("<I", len(chunk)) + chunk)
    except OSError as exc:
        fail(exc.strerror or "read failed")
        return False
    send(b"DONE" + bytes(4))
    return True


def main():
    while True:
        try:
            header = read_exactly(8)
        except EOFError:
            return
        request, length = header[:4], struct.unpack("<I", header[4:])[0]
        if request == b"QUIT":
            return
        path = read_exactly(length)
        if request in (b"STA2", b"LST2"):
            stat_v2(request, path)
        elif request == b"STAT":
            stat_v1(path)
        elif request == b"LIST":
            list_dir(path)
        elif request == b"SEND":
            if not receive_file(path):
                return
        elif request == b"RECV":
            if not send_file(path):
                return
        else:
            fail(f"unknown command '{request.decode(errors='replace')}'")
            return


main()
