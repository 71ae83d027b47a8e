#!/usr/bin/env python3
"""Stand-in for the address directory's server (the public topic service that AliasDirectory.BaseUrl
names), not the real service: it keeps what it is given in memory on this machine.

At start it makes a fresh key and a self-signed certificate for --host with openssl (no key is
committed; the subject differs each time, so Mono's cert-sync adds it instead of clashing with an
earlier one), serves HTTPS on --port, and then writes the certificate to --cert for the caller to
trust. It answers what AliasDirectory calls:
  PUT /<topic>                       the body is stored as a message of that topic (headers Title,
                                     Tags); answered with the message's event as JSON
  GET /<topic>/json?poll=1&since=S   that topic's messages since S (12h, 30m, 10s, a unix time or
                                     all) as JSON lines {"event":"message","topic":…,"message":…}
Each PUT prints one line: topic, Title, body. Standard library and openssl only.
"""
import argparse, json, os, re, secrets, shutil, signal, ssl, subprocess, sys, tempfile, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

TOPIC = re.compile(r"/([A-Za-z0-9_-]{1,64})")
POLL = re.compile(r"/([A-Za-z0-9_-]{1,64})/json")
UNITS = {"s": 1, "m": 60, "h": 3600, "d": 86400}
messages, lock = {}, threading.Lock()


def since_time(s):
    """The oldest time a poll wants, or None when S is not understood."""
    if s == "all":
        return 0
    m = re.fullmatch(r"(\d+)([smhd]?)", s)
    if not m:
        return None
    return int(m.group(1)) if not m.group(2) else time.time() - int(m.group(1)) * UNITS[m.group(2)]


class Handler(BaseHTTPRequestHandler):
    def answer(self, code, text, kind="application/json"):
        data = text.encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_PUT(self):
        m = TOPIC.fullmatch(urlsplit(self.path).path)
        if not m:
            return self.answer(400, '{"error":"invalid topic"}\n')
        body = self.rfile.read(int(self.headers.get("Content-Length", "0"))).decode("utf-8")
        ev = {"id": secrets.token_hex(6), "time": int(time.time()), "event": "message", "topic": m.group(1), "message": body}
        if self.headers.get("Title"):
            ev["title"] = self.headers["Title"]
        if self.headers.get("Tags"):
            ev["tags"] = self.headers["Tags"].split(",")
        with lock:
            messages.setdefault(m.group(1), []).append(ev)
        print(m.group(1), ev.get("title", ""), body, flush=True)
        self.answer(200, json.dumps(ev, ensure_ascii=False) + "\n")

    def do_GET(self):
        u = urlsplit(self.path)
        m = POLL.fullmatch(u.path)
        since = since_time(parse_qs(u.query).get("since", ["all"])[0])
        if not m or since is None:
            return self.answer(400, '{"error":"invalid request"}\n')
        with lock:
            evs = [e for e in messages.get(m.group(1), []) if e["time"] >= since]
        self.answer(200, "".join(json.dumps(e, ensure_ascii=False) + "\n" for e in evs), "application/x-ndjson")

    def log_message(self, *args):
        pass


def main():
    ap = argparse.ArgumentParser(description=__doc__, formatter_class=argparse.RawDescriptionHelpFormatter)
    ap.add_argument("--host", default="ntfy.sh", help="the host name AliasDirectory.BaseUrl names")
    ap.add_argument("--port", type=int, default=443)
    ap.add_argument("--cert", required=True, help="where to write the certificate (PEM) to trust")
    a = ap.parse_args()
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))   # so that the key's folder is removed
    d = tempfile.mkdtemp(prefix="directory-")
    try:
        key, crt = os.path.join(d, "key.pem"), os.path.join(d, "cert.pem")
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "30", "-subj", "/CN=%s/OU=stand-in %s" % (a.host, secrets.token_hex(4)),
                        "-addext", "subjectAltName=DNS:" + a.host, "-keyout", key, "-out", crt], check=True, capture_output=True)
        ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        ctx.load_cert_chain(crt, key)
        server = ThreadingHTTPServer(("", a.port), Handler)
        server.socket = ctx.wrap_socket(server.socket, server_side=True)
        shutil.copy(crt, a.cert + ".tmp")
        os.replace(a.cert + ".tmp", a.cert)
        print("directory stand-in: https://%s:%d (certificate %s)" % (a.host, a.port, a.cert), flush=True)
        server.serve_forever()
    finally:
        shutil.rmtree(d, ignore_errors=True)


if __name__ == "__main__":
    sys.exit(main())
