"""Stands in for the device's agent app (com.soltalin.adbcloud.agent) as the cloud reaches it: its emulated
("synthetic") adbd answers the two services of the agent's screen on top of adbd's own.

  gateway:display  the screen as H.264: a 12-byte header ("h264", width, height as big-endian int32), then per
                   frame a big-endian u64 (bit 63 codec config, bit 62 key frame, bits 0-61 PTS in µs), a
                   big-endian int32 length and the Annex-B payload. The first frame is the codec config (SPS+PPS).
                   The picture is Debian's ffmpeg encoding a moving test pattern (testsrc2) with libx264, run in
                   the device's sandbox at the device's current screen size (capped at 1024 on the long side).
  gateway:input    sends the hello (type 0: "inp1", screen width/height, verbs, actions, rotation, max pointers),
                   then reads every input message (type u8, flags u8, body length u16 BE, body) and writes a
                   readable line for each into the device's log (tag "input"), e.g. "touch down x=360 y=640".

Both refuse (CLSE) while the owner has not allowed them on the handset: the screen until the consent file SCREEN_CONSENT
exists, input while the agent's accessibility service is not in the secure setting enabled_accessibility_services.

The screen size is the device's own: /sys/class/graphics/fb0/virtual_size.
"""

import json
import os
import struct
import subprocess

RATE = 20
MAX_SIDE = 1024
CONFIG_FLAG = 1 << 63
KEY_FRAME_FLAG = 1 << 62
START_CODE = b"\x00\x00\x00\x01"

VERBS = (1 << 0) | (1 << 1) | (1 << 2) | (1 << 4) | (1 << 5) | (1 << 6)  # touch scroll action text wake imeAction
GLOBAL_ACTIONS = {1: "back", 2: "home", 3: "recents", 4: "notifications", 5: "quick settings", 6: "power dialog",
                  7: "split screen", 8: "lock screen", 9: "screenshot"}
ACTIONS = sum(1 << action for action in GLOBAL_ACTIONS)
TOUCH_ACTIONS = {0: "down", 1: "up", 2: "move", 3: "cancel"}
# Present once the owner has allowed the agent to share the screen (Android's screen-capture consent, given on the handset).
SCREEN_CONSENT = "data/data/com.soltalin.adbcloud.agent/screen_capture_allowed"


def screen_size(fs):
    try:
        with open(os.path.join(fs, "sys/class/graphics/fb0/virtual_size"), encoding="utf-8") as f:
            width, height = f.read().strip().split(",")
            return int(width), int(height)
    except (OSError, ValueError):
        return 720, 1280


def video_size(width, height):
    scale = min(1.0, MAX_SIDE / max(width, height))
    return int(width * scale) // 2 * 2, int(height * scale) // 2 * 2


def nal_units(pipe):
    """Splits an Annex-B byte stream into NAL units (without start codes) as they arrive."""
    buffer = b""
    while True:
        chunk = pipe.read1(65536)
        if not chunk:
            break
        buffer += chunk
        start = buffer.find(b"\x00\x00\x01")
        while start >= 0:
            following = buffer.find(b"\x00\x00\x01", start + 3)
            if following < 0:
                break
            nal = buffer[start + 3:following].rstrip(b"\x00")
            if nal:
                yield nal
            start = following
        if start > 0:
            buffer = buffer[start:]
    nal = buffer[3:].rstrip(b"\x00") if buffer.startswith(b"\x00\x00\x01") else b""
    if nal:
        yield nal


def serve_display(device, stream):
    if not os.path.exists(os.path.join(device.fs, SCREEN_CONSENT)):
        device.append_log("W", "agent", "screen capture refused: the owner has not allowed screen sharing")
        stream.refuse()
        return
    width, height = video_size(*screen_size(device.fs))
    process = device.spawn(
        ["/usr/bin/ffmpeg", "-hide_banner", "-loglevel", "error", "-nostdin", "-re",
         "-f", "lavfi", "-i", f"testsrc2=size={width}x{height}:rate={RATE}",
         "-c:v", "libx264", "-preset", "ultrafast", "-tune", "zerolatency", "-profile:v", "baseline",
         "-pix_fmt", "yuv420p", "-g", str(RATE * 2), "-f", "h264", "-"],
        "", subprocess.DEVNULL, subprocess.PIPE, subprocess.DEVNULL)
    stream.accept()
    stream.on_close.append(lambda: device.hang_up(process))
    device.append_log("I", "agent", f"screen capture started ({width}x{height})")
    frames = [0]
    sent_config = [b""]

    def send(payload, flags):
        pts = frames[0] * 1_000_000 // RATE
        return stream.write(struct.pack(">Qi", flags | pts, len(payload)) + payload)

    def send_access_unit(nals):
        if not nals:
            return True
        flags = KEY_FRAME_FLAG if any(nal[0] & 0x1F == 5 for nal in nals) else 0
        ok = send(b"".join(START_CODE + nal for nal in nals), flags)
        frames[0] += 1
        return ok

    try:
        if stream.write(b"h264" + struct.pack(">ii", width, height)):
            config, unit = [], []
            for nal in nal_units(process.stdout):
                kind = nal[0] & 0x1F
                has_picture = any(n[0] & 0x1F in (1, 5) for n in unit)
                # A new access unit starts with SPS/PPS, an access unit delimiter or SEI, or the first
                # slice of a picture (first_mb_in_slice == 0, i.e. the slice header's first bit is 1).
                starts_unit = kind in (6, 7, 8, 9) or (kind in (1, 5) and len(nal) > 1 and nal[1] & 0x80)
                if has_picture and starts_unit:
                    if not send_access_unit(unit):
                        break
                    unit = []
                if kind in (7, 8):
                    config.append(nal)
                    continue
                if config:
                    payload = b"".join(START_CODE + n for n in config)
                    config = []
                    if payload != sent_config[0]:
                        sent_config[0] = payload
                        if not send(payload, CONFIG_FLAG):
                            break
                unit.append(nal)
            else:
                send_access_unit(unit)
    finally:
        process.stdout.close()  # an encoder blocked on a full pipe gets EPIPE
        device.hang_up(process)
        device.finish(process)
        device.append_log("I", "agent", f"screen capture stopped after {frames[0]} frames")
        stream.close()


def describe(kind, flags, body, width, height):
    """One input message as a readable log line, coordinates in the device's screen."""

    def scaled(x, y, frame_width, frame_height):
        return (x * width // frame_width if frame_width else x), (y * height // frame_height if frame_height else y)

    if kind == 1 and len(body) >= 20:
        action, pointer, _, x, y, frame_width, frame_height, millis = struct.unpack(">BBHiiHHI", body[:20])
        x, y = scaled(x, y, frame_width, frame_height)
        return f"touch {TOUCH_ACTIONS.get(action, f'action {action}')} x={x} y={y} pointer={pointer} t={millis}"
    if kind == 2 and len(body) >= 20:
        x, y, frame_width, frame_height, horizontal, vertical, millis = struct.unpack(">iiHHhhI", body[:20])
        x, y = scaled(x, y, frame_width, frame_height)
        return f"scroll x={x} y={y} h={horizontal / 256:g} v={vertical / 256:g} t={millis}"
    if kind == 3 and len(body) >= 2:
        action = struct.unpack(">H", body[:2])[0]
        return f"global action {GLOBAL_ACTIONS.get(action, action)}"
    if kind == 4:
        text = body.decode("utf-8", errors="replace")
        return f"text {json.dumps(text, ensure_ascii=False)}" + (" (insert at cursor)" if flags & 1 else "")
    if kind == 6:
        return "wake"
    if kind == 7:
        return "ime action"
    return f"message type {kind} ({len(body)} bytes) ignored"


def input_allowed(fs):
    """Whether the agent's accessibility service is switched on: without it the agent cannot tap, so it refuses input."""
    try:
        with open(os.path.join(fs, "data/system/users/0/settings_secure"), encoding="utf-8") as f:
            return any(line.startswith("enabled_accessibility_services=") and "com.soltalin.adbcloud.agent/" in line
                       for line in f)
    except OSError:
        return False


def serve_input(device, stream):
    if not input_allowed(device.fs):
        device.append_log("W", "agent", "input refused: the accessibility service is off")
        stream.refuse()
        return
    width, height = screen_size(device.fs)
    stream.accept()
    body = b"inp1" + struct.pack(">iiIIBB2x", width, height, VERBS, ACTIONS, 0, 1)
    if not stream.write(struct.pack(">BBH", 0, 0, len(body)) + body):
        return
    device.append_log("I", "agent", f"input channel open ({width}x{height})")
    while True:
        header = stream.read_exactly(4)
        if header is None:
            break
        kind, flags, length = struct.unpack(">BBH", header)
        message = stream.read_exactly(length) if length else b""
        if message is None:
            break
        device.append_log("I", "input", describe(kind, flags, message, width, height))
    device.append_log("I", "agent", "input channel closed")
    stream.close()
