#!/usr/bin/env python3
"""Stand-in for the DalroTec API server (Opt.DefaultApi) and its download folder.

Serves the paths the program calls (/api/app/...) in the shapes its parsers read, with real state in
memory: accounts with passwords, e-mail codes and 2FA codes (the "mail": written to the log), device
tokens that logout revokes, Telegram/site login tokens confirmed by a test-only approve call, a trial
once per device (device = the X-Fp-* fingerprint the program sends), notices. Access is unpaid by
default; paid access, blocking, 2FA, notices and a down server only through /test/... calls.
GET /download/NAME serves --download-dir/NAME. Python 3 stdlib only.

    python3 stubs/server.py --port 21080 --relay 127.0.0.1:21388 --hy2 127.0.0.1:21443 --log server.log
"""
import argparse, base64, hashlib, json, os, re, secrets, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

SITE = "https://dalrotec.com"   # the site host the program's links are built on (Safe.Url accepts only it)
TRIAL_DAYS, RESEND_SEC, CHECK_SEC, LOGIN_SEC, EVERY = 3, 60, 60, 600, 900

lock = threading.RLock()
accounts = {}      # key (e-mail or Telegram name) -> account
codes = {}         # e-mail -> pending verification code
tickets = {}       # 2FA ticket -> {"acc", "code", "until"}
devices = {}       # device token -> {"acc", "dev"}
logins = {}        # login token -> {"until", "acc"}
trials = set()     # devices that had a trial
sent_at = {}       # e-mail or ticket -> time of the last code mail
checks = {}        # device -> time of its last check report
notices = []
down = {"mode": ""}
opts = None
log_file = None


def log(msg):
    line = time.strftime("%Y-%m-%d %H:%M:%S ") + msg
    with lock:
        print(line, flush=True)
        if log_file:
            log_file.write(line + "\n")
            log_file.flush()


def short(s):
    """A token or ticket for the log: its first 4 characters only."""
    return str(s or "")[:4] + "…"


def new_account(key, kind, password=None):
    acc = {"id": len(accounts) + 1, "key": key, "kind": kind, "pw": pw_hash(password) if password else None,
           "verified": kind != "email", "consent": kind == "email", "twofa": False, "blocked": False,
           "had_access": False, "expires": 0}
    accounts[key] = acc
    return acc


def pw_hash(pw):
    return hashlib.sha256(("dalrotec-stand-in|" + pw).encode()).hexdigest()


def me(acc):
    m = {"id": acc["id"], "username": acc["key"] if acc["kind"] == "tg" else "user%d" % acc["id"],
         "account": acc["kind"], "had_access": acc["had_access"]}
    if acc["expires"] > time.time():
        m["expires"] = int(acc["expires"])
    return m


def mail(to, code, why):
    log("почта для %s: код %s (%s)" % (to, code, why))


def new_code():
    return "%06d" % secrets.randbelow(1000000)


def signed_in(acc, dev):
    tok = secrets.token_urlsafe(24)
    devices[tok] = {"acc": acc, "dev": dev}
    log("вход: учётка %d, токен устройства %s" % (acc["id"], short(tok)))
    return 200, {"device_token": tok, "me": me(acc)}


def renew(acc):
    return "t.me/dalrotecbot" if acc["kind"] == "tg" else SITE + "/account/"


def config(acc, dev):
    if acc["blocked"]:
        return 403, {"error": "учётная запись закрыта", "me": me(acc), "notices": notices}
    if acc["expires"] <= time.time():
        body = {"error": "доступ закончился" if acc["had_access"] else "доступа ещё не было",
                "renew": renew(acc), "me": me(acc), "notices": notices}
        if not acc["had_access"] and dev in trials:
            body.update(code="trial_device", error="на этом компьютере пробный период уже был", renew=SITE + "/pay/")
        return 403, body
    rh, rp = opts.relay.rsplit(":", 1)
    hh, hp = opts.hy2.rsplit(":", 1)
    key = base64.b64encode(hashlib.sha256(b"relay|%d" % acc["id"]).digest()).decode()
    servers = [{"server": rh, "server_port": int(rp), "method": "2022-blake3-aes-256-gcm", "password": key,
                "remarks": node} for node in ("khv", "vvo")]
    cert = base64.b64encode(hashlib.sha512(b"hy2-cert").digest() * 3).decode()
    pem = "-----BEGIN CERTIFICATE-----\n%s\n-----END CERTIFICATE-----\n" % "\n".join(
        cert[i:i + 64] for i in range(0, len(cert), 64))
    return 200, {
        "cfg": {"servers": servers, "mode": "tcp_only", "timeout": 300},
        "acl": "[proxy_all]\n\n[bypass_list]\n^(.*\\.)?example\\.org$\n",
        "acl_name": "dalrotec.acl",
        "entries": [{"node": "khv", "label": "Хабаровск"}, {"node": "vvo", "label": "Владивосток"}],
        "exits": [{"node": "tokyo", "label": "Tokyo"}],
        "udp": [{"node": "khv", "server": hh, "port": int(hp), "password": key, "sni": "hy2.dalrotec.example",
                 "cert": pem, "weight": 1}],
        "me": me(acc), "report": True, "notices": notices}


def api(path, b, tok, dev):
    """One /api/app call: (code, body[, retry_after])."""
    if path in ("/api/app/login/email", "/api/app/register", "/api/app/email/verify", "/api/app/email/resend"):
        return email_api(path, b, dev)
    if path == "/api/app/login/2fa":
        t = tickets.get(str(b.get("ticket")))
        if not t or t["until"] < time.time():
            return 410, {"error": "подтверждение устарело — войдите заново"}
        if b.get("code") != t["code"]:
            return 400, {"error": "неверный код", "code": "bad_code"}
        del tickets[b["ticket"]]
        return signed_in(t["acc"], dev)
    if path == "/api/app/login/start":
        t = secrets.token_urlsafe(24)
        logins[t] = {"until": time.time() + LOGIN_SEC, "acc": None}
        log("вход через Telegram или сайт начат: %s (%s)" % (short(t), b.get("name", "?")))
        return 200, {"token": t, "link": "https://t.me/dalrotecbot?start=" + t,
                     "site": SITE + "/account/?app=" + t, "expires_in": LOGIN_SEC}
    if path == "/api/app/login/poll":
        t = logins.get(str(b.get("token")))
        if not t or t["until"] < time.time():
            return 410, {"error": "ссылка устарела"}
        if t["acc"] is None:
            return 200, {"pending": True}
        del logins[b["token"]]
        if t["acc"]["blocked"]:
            return 403, {"error": "учётная запись закрыта"}
        code, body = signed_in(t["acc"], dev)
        body["ok"] = True
        return code, body
    d = devices.get(tok or "")
    if not d:
        return 401, {"error": "токен устройства неизвестен или отозван", "notices": notices}
    acc = d["acc"]
    if path == "/api/app/config":
        return config(acc, dev)
    if path == "/api/app/logout":
        gone = [k for k, v in devices.items() if k == tok or (b.get("all") is True and v["acc"] is acc)]
        for k in gone:
            del devices[k]
        log("выход: учётка %d, отозвано токенов: %d" % (acc["id"], len(gone)))
        return 200, {"ok": True}
    if path == "/api/app/trial":
        if acc["had_access"]:
            return 403, {"error": "пробный период у этой учётки уже был", "code": "trial_used", "me": me(acc)}
        if dev in trials:
            return 403, {"error": "на этом компьютере пробный период уже был", "code": "trial_device",
                         "renew": SITE + "/pay/", "me": me(acc)}
        if not acc["consent"] and b.get("consent") is not True:
            links = {k: SITE + "/" + k + "/" for k in ("terms", "privacy", "consent")}
            return 409, dict(links, error="нужно согласие с условиями", code="need_consent", need_consent=True,
                             renew=SITE + "/account/")
        acc["consent"] = True
        trials.add(dev)
        acc["had_access"], acc["expires"] = True, time.time() + TRIAL_DAYS * 86400
        log("проба выдана: учётка %d, устройство %s" % (acc["id"], dev))
        return 200, {"ok": True, "me": me(acc)}
    if path == "/api/app/report":
        if isinstance(b.get("text"), str):   # отчёт проверки связи для поддержки
            wait = int(checks.get(dev, 0) + CHECK_SEC - time.time())
            if wait > 0:
                return 429, {"error": "отчёт уже отправлен недавно"}, wait
            checks[dev] = time.time()
            log("отчёт проверки: учётка %d, устройство %s\n%s" % (acc["id"], dev, b["text"]))
            return 200, {"ok": True}
        log("сводка замеров: учётка %d, %s" % (acc["id"], json.dumps(b.get("ex"), ensure_ascii=False)))
        return 200, {"ok": True, "every": EVERY}
    return 404, {"error": "нет такого пути"}


def email_api(path, b, dev):
    email = str(b.get("email") or "").strip().lower()
    acc = accounts.get(email)
    if path == "/api/app/register":
        if b.get("consent") is not True:
            return 400, {"error": "нужно согласие с условиями", "code": "need_consent", "need_consent": True}
        if len(str(b.get("password") or "")) < 8 or b.get("password") != b.get("password2"):
            return 400, {"error": "пароль короче 8 знаков или пароли не совпадают", "code": "bad_password"}
        if acc:
            return 409, {"error": "адрес уже зарегистрирован", "code": "exists"}
        new_account(email, "email", b["password"])
        return send_code(email, "регистрация", True)
    if path == "/api/app/login/email":
        if not acc or acc["pw"] != pw_hash(str(b.get("password") or "")):
            return 401, {"error": "неверная почта или пароль", "code": "bad_login"}
        if acc["blocked"]:
            return 403, {"error": "учётная запись закрыта"}
        if not acc["verified"]:
            return send_code(email, "вход без подтверждённой почты", True, 403)
        if acc["twofa"]:
            t = secrets.token_urlsafe(16)
            tickets[t] = {"acc": acc, "code": new_code(), "until": time.time() + LOGIN_SEC}
            sent_at[t] = time.time()
            mail(email, tickets[t]["code"], "подтверждение входа")
            return 200, {"twofa": True, "ticket": t, "email": email, "resend_in": RESEND_SEC}
        return signed_in(acc, dev)
    if path == "/api/app/email/verify":
        if email not in codes:
            return 410, {"error": "код устарел — запросите новый"}
        if b.get("code") != codes[email]:
            return 400, {"error": "неверный код", "code": "bad_code"}
        del codes[email]
        acc["verified"] = True
        return signed_in(acc, dev)
    # resend: по ticket второго шага или по адресу
    key = b.get("ticket") or email
    wait = int(sent_at.get(key, 0) + RESEND_SEC - time.time())
    if wait > 0:
        return 429, {"error": "код уже отправлен — подождите"}, wait
    if "ticket" in b:
        t = tickets.get(str(b["ticket"]))
        if not t:
            return 410, {"error": "подтверждение устарело — войдите заново"}
        t["code"] = new_code()
        sent_at[key] = time.time()
        mail(t["acc"]["key"], t["code"], "подтверждение входа, повтор")
        return 200, {"sent": True, "email": t["acc"]["key"], "resend_in": RESEND_SEC}
    if email not in codes:
        return 410, {"error": "нечего подтверждать"}
    code, _ = send_code(email, "повтор", False)
    return code, {"sent": True, "email": email, "resend_in": RESEND_SEC}


def send_code(email, why, verify, code=200):
    codes[email] = new_code()
    sent_at[email] = time.time()
    mail(email, codes[email], why)
    return code, {"need_verify": verify, "email": email, "sent": True, "resend_in": RESEND_SEC}


def test_api(path, b):
    """Test-only calls: the user's yes in Telegram or on the site, paid access, blocking, 2FA, notices, a down server."""
    acc = accounts.get(str(b.get("user") or "").lower())
    if path == "/test/approve":   # без token — последний начатый вход (человек у экрана токена не видит)
        t = logins.get(str(b.get("token") or (list(logins)[-1] if logins else "")))
        if not t or not b.get("user"):
            return 404, {"error": "нет такого входа"}
        t["acc"] = acc or new_account(str(b["user"]).lower(), b.get("kind", "tg"))
        return 200, {"ok": True}
    if path == "/test/notices":
        notices[:] = b.get("notices", [])
        return 200, {"ok": True}
    if path == "/test/down":
        down["mode"] = str(b.get("mode", ""))
        return 200, {"ok": True}
    if not acc:
        return 404, {"error": "нет такой учётки"}
    if path == "/test/paid":
        acc["had_access"], acc["expires"] = True, time.time() + float(b.get("days", 30)) * 86400
    elif path == "/test/block":
        acc["blocked"] = b.get("on", True) is True
    elif path == "/test/twofa":
        acc["twofa"] = b.get("on", True) is True
    else:
        return 404, {"error": "нет такого пути"}
    return 200, {"ok": True, "me": me(acc)}


def device(h, addr):
    """The device the program names by its fingerprint; without one, its address."""
    dev = h.get("X-Fp-Dev") or h.get("X-Fp-Usr")
    return re.sub(r"([0-9a-f]{8})[0-9a-f]{56}", r"\1", dev) if dev else "адрес " + addr


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, *a):
        pass

    def answer(self, code, body, ctype="application/json; charset=utf-8", retry=0):
        data = body if isinstance(body, bytes) else json.dumps(body, ensure_ascii=False).encode()
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        if retry:
            self.send_header("Retry-After", str(retry))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        if self.path.startswith("/download/"):
            name = os.path.basename(self.path[len("/download/"):].split("?")[0])
            f = os.path.join(opts.download_dir or "", name)
            if not opts.download_dir or not name or not os.path.isfile(f):
                log("GET %s — 404" % self.path)
                return self.answer(404, b"not found", "text/plain")
            with open(f, "rb") as fh:
                data = fh.read()
            log("GET %s — %d байт" % (self.path, len(data)))
            return self.answer(200, data, "application/json" if name.endswith(".json") else "application/octet-stream")
        self.do_POST()

    def do_POST(self):
        n = int(self.headers.get("Content-Length") or 0)
        raw = self.rfile.read(n) if n else b""
        path = self.path.split("?")[0]
        try:
            b = json.loads(raw) if raw else {}
            b = b if isinstance(b, dict) else {}
        except ValueError:
            return self.answer(400, {"error": "тело не JSON"})
        if path.startswith("/test/"):
            with lock:
                code, body = test_api(path, b)
            shown = {k: short(v) if k == "token" else v for k, v in b.items()}
            log("тест: %s %s — %d" % (path, json.dumps(shown, ensure_ascii=False)[:200], code))
            return self.answer(code, body)
        auth = self.headers.get("Authorization") or ""
        tok = auth[7:] if auth.startswith("Bearer ") else None
        dev = device(self.headers, self.client_address[0])
        log("%s %s%s, устройство %s" % (self.command, path, " (токен %s)" % short(tok) if tok else "", dev))
        if down["mode"] == "silent":   # принял и молчит, пока не оживят
            for _ in range(1200):
                if down["mode"] != "silent":
                    break
                time.sleep(0.1)
            self.close_connection = True
            return
        if down["mode"]:
            return self.answer(int(down["mode"]), {"error": "сервер недоступен"})
        if not path.startswith("/api/app/"):
            return self.answer(404, {"error": "нет такого пути"})
        if (self.command == "GET") != (path == "/api/app/config"):
            return self.answer(405, {"error": "не тот метод"})
        with lock:
            res = api(path, b, tok, dev)
        log("  — %d%s" % (res[0], ": " + res[1]["error"] if "error" in res[1] else ""))
        self.answer(res[0], res[1], retry=res[2] if len(res) > 2 else 0)


def main():
    global opts, log_file
    p = argparse.ArgumentParser(description="DalroTec API server stand-in")
    p.add_argument("--port", type=int, default=21080, help="0 = any free port")
    p.add_argument("--relay", default="127.0.0.1:21388", help="HOST:PORT of the shadowsocks entries (relay stand-in)")
    p.add_argument("--hy2", default="127.0.0.1:21443", help="HOST:PORT of the hysteria2 (UDP) entries")
    p.add_argument("--download-dir", help="folder served as /download/")
    p.add_argument("--log", help="log file (besides stdout)")
    opts = p.parse_args()
    if opts.log:
        log_file = open(opts.log, "a", encoding="utf-8")
    srv = ThreadingHTTPServer(("127.0.0.1", opts.port), Handler)
    srv.daemon_threads = True
    log("сервер DalroTec (заместитель) слушает 127.0.0.1:%d" % srv.server_address[1])
    try:
        srv.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
