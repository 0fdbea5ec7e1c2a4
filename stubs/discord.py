#!/usr/bin/env python3
"""Stand-in for the Discord client's rich presence socket: listens on discord-ipc-0 in
$XDG_RUNTIME_DIR, answers the handshake with READY and each command with the same cmd and nonce,
and prints the details and state of each SET_ACTIVITY. A frame is an int32 opcode and an int32
length, little-endian, then that many bytes of JSON."""
import json, os, socket, struct, threading

PATH = os.path.join(os.environ.get("XDG_RUNTIME_DIR", "/tmp"), "discord-ipc-0")


def send(conn, opcode, payload):
    data = json.dumps(payload).encode("utf-8")
    conn.sendall(struct.pack("<ii", opcode, len(data)) + data)


def read(conn, size):
    data = b""
    while len(data) < size:
        part = conn.recv(size - len(data))
        if not part:
            raise EOFError
        data += part
    return data


def serve(conn):
    try:
        while True:
            opcode, size = struct.unpack("<ii", read(conn, 8))
            frame = json.loads(read(conn, size) or b"{}")
            if opcode == 0:
                send(conn, 1, {"cmd": "DISPATCH", "evt": "READY", "nonce": None, "data": {"v": 1,
                     "config": {"cdn_host": "cdn.discord.example", "api_endpoint": "//discord.example/api", "environment": "production"},
                     "user": {"id": "1", "username": "stand-in", "discriminator": "0", "avatar": None}}})
            elif opcode == 1:
                if frame.get("cmd") == "SET_ACTIVITY":
                    activity = (frame.get("args") or {}).get("activity") or {}
                    print("SET_ACTIVITY", activity.get("details"), "|", activity.get("state"), flush=True)
                send(conn, 1, {"cmd": frame.get("cmd"), "nonce": frame.get("nonce"), "evt": None, "data": (frame.get("args") or {}).get("activity")})
            elif opcode == 3:
                send(conn, 4, frame)
            elif opcode == 2:
                break
    except (EOFError, OSError, ValueError):
        pass
    conn.close()


if __name__ == "__main__":
    if os.path.exists(PATH):
        os.unlink(PATH)
    listener = socket.socket(socket.AF_UNIX, socket.SOCK_STREAM)
    listener.bind(PATH)
    listener.listen()
    while True:
        threading.Thread(target=serve, args=(listener.accept()[0],), daemon=True).start()
