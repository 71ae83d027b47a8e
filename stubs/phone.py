#!/usr/bin/env python3
"""Stand-in for the brideRio phone app (a device): not the real app, only what the PC talks to.

It connects to ws://HOST:PORT/ws?code=&role=&name=&pin=&w=&h=&model=, prints the 401 reason when
refused, otherwise sends `hello` and then takes commands on stdin, one a line:
  frame FILE.jpg      an op-1 screen frame (meta w/h = this phone's screen size, fmt jpeg)
  file PATH [to]      PATH in 64 KiB op-2 chunks (sha256 on the last); `to` = another device's id
  clip TEXT           the phone's clipboard to the PC
  send JSON           any other text message (cfg, watch, touch to a host, ping ...)
  quit
Every message from the PC is printed. `clip` is kept as this phone's clipboard, `clipget` is
answered with it, op-2 chunks are saved in --save (size and sha256 checked, answered with
`filehit`), WebSocket pings are answered. Standard library only.
"""
import argparse, base64, hashlib, json, os, socket, struct, sys, threading, urllib.parse, uuid

CHUNK = 64 * 1024


class Phone:
    def __init__(self, a):
        self.a, self.clipboard, self.files = a, "", {}
        self.lock = threading.Lock()
        self.sock = socket.create_connection((a.host, a.port))

    def handshake(self):
        q = urllib.parse.urlencode({"code": self.a.code, "role": self.a.role, "name": self.a.name,
                                    "pin": self.a.pin, "w": self.a.w, "h": self.a.h, "model": self.a.model})
        key = base64.b64encode(os.urandom(16)).decode()
        self.sock.sendall(("GET /ws?%s HTTP/1.1\r\nHost: %s:%d\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n"
                           "Sec-WebSocket-Key: %s\r\nSec-WebSocket-Version: 13\r\n\r\n"
                           % (q, self.a.host, self.a.port, key)).encode())
        self.buf = b""
        while b"\r\n\r\n" not in self.buf:
            d = self.sock.recv(4096)
            if not d:
                break
            self.buf += d
        head, _, self.buf = self.buf.partition(b"\r\n\r\n")
        status = head.split(b"\r\n")[0].decode()
        if " 101 " not in status + " ":
            body = self.buf + self.sock.recv(65536)
            try:
                print("refused:", status, json.loads(body.decode()).get("error", ""), flush=True)
            except ValueError:
                print("refused:", status, body.decode(errors="replace"), flush=True)
            return False
        want = base64.b64encode(hashlib.sha1((key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11").encode()).digest()).decode()
        if want.encode() not in head:
            print("refused: bad Sec-WebSocket-Accept", flush=True)
            return False
        print("connected", flush=True)
        return True

    # ---- frames ----
    def send_frame(self, op, payload):
        mask = os.urandom(4)
        n = len(payload)
        head = bytes([0x80 | op])
        head += bytes([0x80 | n]) if n < 126 else (struct.pack(">BH", 0x80 | 126, n) if n < 65536 else struct.pack(">BQ", 0x80 | 127, n))
        body = bytes(b ^ mask[i & 3] for i, b in enumerate(payload))
        with self.lock:
            self.sock.sendall(head + mask + body)

    def send_json(self, obj):
        self.send_frame(1, (obj if isinstance(obj, str) else json.dumps(obj, ensure_ascii=False)).encode())

    def send_bin(self, op, meta, payload):
        m = json.dumps(meta, ensure_ascii=False).encode()
        self.send_frame(2, bytes([op]) + struct.pack(">I", len(m)) + m + payload)

    def read_exact(self, n):
        while len(self.buf) < n:
            d = self.sock.recv(65536)
            if not d:
                raise EOFError
            self.buf += d
        out, self.buf = self.buf[:n], self.buf[n:]
        return out

    def read_message(self):
        data, first = b"", None
        while True:
            b0, b1 = self.read_exact(2)
            op, n = b0 & 0x0F, b1 & 0x7F
            if n == 126:
                n = struct.unpack(">H", self.read_exact(2))[0]
            elif n == 127:
                n = struct.unpack(">Q", self.read_exact(8))[0]
            mask = self.read_exact(4) if b1 & 0x80 else None
            p = self.read_exact(n)
            if mask:
                p = bytes(b ^ mask[i & 3] for i, b in enumerate(p))
            if op == 9:
                self.send_frame(10, p)
                continue
            if op == 10:
                continue
            if op == 8:
                return 8, p
            first = first or op
            data += p
            if b0 & 0x80:
                return first, data

    # ---- what the PC sends ----
    def reader(self):
        try:
            while True:
                op, data = self.read_message()
                if op == 8:
                    print("closed by pc", flush=True)
                    break
                if op == 1:
                    self.on_text(data.decode())
                else:
                    self.on_binary(data)
        except (EOFError, OSError):
            print("closed", flush=True)
        os._exit(0)

    def on_text(self, text):
        print("<<", text, flush=True)
        try:
            m = json.loads(text)
        except ValueError:
            return
        if m.get("t") == "clip":
            self.clipboard = m.get("text", "")
            print("clipboard:", self.clipboard, flush=True)
        elif m.get("t") == "clipget":
            self.send_json({"t": "clip", "text": self.clipboard})

    def on_binary(self, data):
        op, n = data[0], struct.unpack(">I", data[1:5])[0]
        meta, payload = json.loads(data[5:5 + n].decode()), data[5 + n:]
        if op == 1:
            print("<< frame %d bytes %sx%s" % (len(payload), meta.get("w"), meta.get("h")), flush=True)
            return
        if op != 2:
            return
        fid = meta.get("id", "")
        f = self.files.get(fid)
        if f is None:
            os.makedirs(self.a.save, exist_ok=True)
            path = os.path.join(self.a.save, os.path.basename(meta.get("name", "file")) or "file")
            f = self.files[fid] = {"path": path, "fh": open(path, "wb"), "sha": hashlib.sha256(), "got": 0}
        f["fh"].write(payload)
        f["sha"].update(payload)
        f["got"] += len(payload)
        if meta.get("last"):
            f["fh"].close()
            del self.files[fid]
            ok = f["got"] == meta.get("size", f["got"]) and f["sha"].hexdigest() == meta.get("sha256", "").lower()
            print("<< file %s %d bytes %s" % (f["path"], f["got"], "ok" if ok else "BAD"), flush=True)
            self.send_json({"t": "filehit", "id": fid, "ok": ok, "path": os.path.basename(f["path"])})

    # ---- commands ----
    def command(self, line):
        cmd, _, rest = line.strip().partition(" ")
        if cmd == "frame":
            with open(rest, "rb") as fh:
                self.send_bin(1, {"w": self.a.w, "h": self.a.h, "fmt": "jpeg"}, fh.read())
        elif cmd == "file":
            parts = rest.split(" ")
            path, to = parts[0], (parts[1] if len(parts) > 1 else "")
            size = os.path.getsize(path)
            with open(path, "rb") as fh:
                sha = hashlib.sha256(fh.read()).hexdigest()
            fid, off = uuid.uuid4().hex[:10], 0
            with open(path, "rb") as fh:
                while True:
                    chunk = fh.read(CHUNK)
                    last = off + len(chunk) >= size
                    meta = {"id": fid, "name": os.path.basename(path), "size": size, "off": off, "len": len(chunk), "last": last}
                    if last:
                        meta["sha256"] = sha
                    if to:
                        meta["to"] = to
                    self.send_bin(2, meta, chunk)
                    off += len(chunk)
                    if last:
                        break
        elif cmd == "clip":
            self.clipboard = rest
            self.send_json({"t": "clip", "text": rest})
        elif cmd == "send":
            self.send_json(rest)
        elif cmd == "quit":
            self.send_frame(8, struct.pack(">H", 1000))
            return False
        elif cmd:
            print("unknown command:", cmd, flush=True)
        return True


def main():
    ap = argparse.ArgumentParser(description="brideRio phone stand-in")
    ap.add_argument("--host", default="127.0.0.1")
    ap.add_argument("--port", type=int, default=8765)
    ap.add_argument("--code", required=True)
    ap.add_argument("--role", default="host", choices=["host", "viewer"])
    ap.add_argument("--name", default="stand-in phone")
    ap.add_argument("--pin", default="")
    ap.add_argument("--w", type=int, default=1080)
    ap.add_argument("--h", type=int, default=2400)
    ap.add_argument("--model", default="stub-phone")
    ap.add_argument("--save", default=os.path.join(os.getcwd(), "phone_files"))
    a = ap.parse_args()
    p = Phone(a)
    if not p.handshake():
        sys.exit(1)
    p.send_json({"t": "hello", "model": a.model, "w": a.w, "h": a.h, "battery": 80, "sharing": True, "accessibility": True})
    threading.Thread(target=p.reader, daemon=True).start()
    for line in sys.stdin:
        try:
            if not p.command(line):
                break
        except (OSError, ValueError) as e:
            print("error:", e, flush=True)
    threading.Event().wait(0.5)


if __name__ == "__main__":
    main()
