#!/usr/bin/env python3
"""Stand-in for the DalroTec entry servers and for Binance Futures, on this machine.

--tcp HOST:PORT   the entry server that sslocal.exe (stubs/engine.cs) reaches: one line
                  "METHOD PASSWORD TARGET_HOST:TARGET_PORT\\n", the answer "OK\\n" or "ERR why\\n",
                  then the bytes both ways to the target.
--hy2 HOST:PORT   the UDP (hysteria2) entry that sing-box.exe reaches: datagrams b"O" + password +
                  b"\\n" + host:port (open), b"K" (opened), b"E" + why, b"D" + seq (4 bytes) + data,
                  b"A" + seq (received up to seq; every 8th datagram; at most 16 unacknowledged),
                  b"C" (closed); one session per client address.
--fapi HOST:PORT  fapi.binance.com: TLS with stubs/fapi.pem, GET /fapi/v1/ping and /fapi/v1/time.
--password P      the password the entries accept (without it: any); the methods are Safe.Methods.
Each listener is its own option, so that one can be stopped while the others answer.
"""
import argparse, json, os, socket, ssl, struct, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

METHODS = ("2022-blake3-aes-256-gcm", "2022-blake3-aes-128-gcm", "2022-blake3-chacha20-poly1305")


def addr(s):
    h, p = s.rsplit(":", 1)
    return h, int(p)


def log(*a):
    print(time.strftime("%H:%M:%S"), *a, flush=True)


def pipe(a, b):
    try:
        while True:
            d = a.recv(65536)
            if not d:
                break
            b.sendall(d)
    except OSError:
        pass
    for s in (a, b):
        try:
            s.shutdown(socket.SHUT_RDWR)
        except OSError:
            pass


def tcp_client(c, password):
    line = b""
    try:
        while not line.endswith(b"\n") and len(line) < 1024:
            d = c.recv(1)
            if not d:
                return c.close()
            line += d
        method, pw, target = line.decode().split()
        why = "method" if method not in METHODS else "password" if password is not None and pw != password else None
        if why:
            log("tcp: refused (%s)" % why)
            c.sendall(b"ERR " + why.encode() + b"\n")
            return c.close()
        up = socket.create_connection(addr(target), timeout=10)
        up.settimeout(None)
    except (OSError, ValueError) as e:
        try:
            c.sendall(b"ERR " + str(e).encode() + b"\n")
        except OSError:
            pass
        return c.close()
    c.sendall(b"OK\n")
    threading.Thread(target=pipe, args=(up, c), daemon=True).start()
    pipe(c, up)


def serve_tcp(hp, password):
    srv = socket.create_server(addr(hp))
    log("tcp entry on", hp)
    while True:
        c, _ = srv.accept()
        threading.Thread(target=tcp_client, args=(c, password), daemon=True).start()


def serve_hy2(hp, password):
    u = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    u.bind(addr(hp))
    log("udp (hysteria2) entry on", hp)
    sessions = {}  # client address -> [tcp socket, next expected seq, acknowledged seq, condition]

    def back(peer, t, s):
        seq = 0
        try:
            while True:
                d = t.recv(4096)
                if not d:
                    break
                with s[3]:
                    if not s[3].wait_for(lambda: seq - s[2] < 16 or peer not in sessions, 5) or peer not in sessions:
                        break
                u.sendto(b"D" + struct.pack(">I", seq) + d, peer)
                seq += 1
        except OSError:
            pass
        if sessions.pop(peer, None):
            u.sendto(b"C", peer)

    while True:
        pkt, peer = u.recvfrom(65535)
        kind, body = pkt[:1], pkt[1:]
        s = sessions.get(peer)
        if kind == b"O":
            try:
                pw, target = body.decode().split("\n", 1)
                if password is not None and pw != password:
                    raise ValueError("password")
                t = socket.create_connection(addr(target), timeout=10)
                t.settimeout(None)
            except (OSError, ValueError) as e:
                u.sendto(b"E" + str(e).encode(), peer)
                continue
            sessions[peer] = s = [t, 0, 0, threading.Condition()]
            u.sendto(b"K", peer)
            threading.Thread(target=back, args=(peer, t, s), daemon=True).start()
        elif kind == b"D" and s:
            seq = struct.unpack(">I", body[:4])[0]
            if seq != s[1]:  # a lost datagram: the stream is broken, close it
                sessions.pop(peer, None)
                s[0].close()
                u.sendto(b"C", peer)
                continue
            s[1] += 1
            if seq % 8 == 7:
                u.sendto(b"A" + body[:4], peer)
            try:
                s[0].sendall(body[4:])
            except OSError:
                pass
        elif kind == b"A" and s:
            with s[3]:
                s[2] = struct.unpack(">I", body[:4])[0] + 1
                s[3].notify()
        elif kind == b"C" and s:
            sessions.pop(peer, None)
            try:
                s[0].shutdown(socket.SHUT_RDWR)
            except OSError:
                pass


class Fapi(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_GET(self):
        path = self.path.split("?")[0]
        if path == "/fapi/v1/ping":
            code, body = 200, {}
        elif path == "/fapi/v1/time":
            code, body = 200, {"serverTime": int(time.time() * 1000)}
        else:
            code, body = 404, {"code": -5000, "msg": "Path %s, Method GET is invalid" % path}
        data = json.dumps(body).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, fmt, *a):
        log("fapi:", fmt % a)


def serve_fapi(hp):
    srv = ThreadingHTTPServer(addr(hp), Fapi)
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.load_cert_chain(os.path.join(os.path.dirname(os.path.abspath(__file__)), "fapi.pem"))
    srv.socket = ctx.wrap_socket(srv.socket, server_side=True, do_handshake_on_connect=False)
    log("fapi.binance.com on", hp)
    srv.serve_forever()


def main():
    ap = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    ap.add_argument("--tcp")
    ap.add_argument("--hy2")
    ap.add_argument("--fapi")
    ap.add_argument("--password")
    a = ap.parse_args()
    jobs = [(serve_tcp, (a.tcp, a.password)) if a.tcp else None,
            (serve_hy2, (a.hy2, a.password)) if a.hy2 else None,
            (serve_fapi, (a.fapi,)) if a.fapi else None]
    threads = [threading.Thread(target=f, args=x, daemon=True) for f, x in filter(None, jobs)]
    if not threads:
        ap.error("nothing to serve: --tcp, --hy2 or --fapi")
    for t in threads:
        t.start()
    while all(t.is_alive() for t in threads):
        time.sleep(0.5)


if __name__ == "__main__":
    main()
