using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Xunit;

// Api with the server stand-in, through the program's own callers: EmailAuth, Revoker, the config
// parsers of Safe.cs and QualityReport.
public class ApiTests
{
    const string Pw = "secret-pass-1";

    static ServerStandIn Start(string args = "")
    {
        var s = new ServerStandIn(args);
        Opt.Api = s.Url;
        return s;
    }

    static Dictionary<string, object> D(params object[] kv)
    {
        var d = new Dictionary<string, object>();
        for (int i = 0; i < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
        return d;
    }

    static string SignUp(ServerStandIn s, string email)
    {
        EmailAuth.SendClear(EmailAuth.RegisterPath, EmailAuth.RegisterBody(email, Pw, Pw, true), null, email);
        return EmailAuth.SendClear(EmailAuth.VerifyPath, EmailAuth.VerifyBody(email, s.Code(email)), null, email).DeviceToken;
    }

    /// <summary>
    /// The timeout of 20000 ms is passed to Api.Req. tok may be null, which the 401 case below
    /// exercises.
    /// </summary>
    static HttpRes Config(string tok) { return Api.Req("GET", "/api/app/config", null, tok, 20000); }

    [Fact]
    public void EmailSignInWithTwoFactorCode()
    {
        using (var s = Start())
        {
            SignUp(s, "ann@mail.test");
            // With two-factor turned on for ann, the password login returns a TwoFa ticket instead
            // of a device token.
            s.Test("twofa", D("user", "ann@mail.test"));
            AuthRes a = EmailAuth.SendClear(EmailAuth.LoginPath, EmailAuth.LoginBody("ann@mail.test", Pw), null, "ann@mail.test");
            Assert.Equal(AuthKind.TwoFa, a.Kind);
            Assert.Equal(60, a.RetryAfter);
            // A malformed code is rejected. The same ticket still succeeds in the next step with
            // the right code.
            Assert.Equal(AuthKind.Error, EmailAuth.SendClear(EmailAuth.TwoFaPath, EmailAuth.TwoFaBody(a.Ticket, "000000x"), null, null).Kind);
            AuthRes ok = EmailAuth.SendClear(EmailAuth.TwoFaPath, EmailAuth.TwoFaBody(a.Ticket, s.Code("ann@mail.test")), null, null);
            Assert.Equal(AuthKind.Ok, ok.Kind);
            Assert.DoesNotContain(Pw, s.Log());
            Assert.DoesNotContain(ok.DeviceToken, s.Log());
        }
    }

    [Fact]
    public void RegisterThenVerifyTheMailedCode()
    {
        using (var s = Start())
        {
            const string em = "bob@mail.test";
            // Without consent, registration fails with NeedConsent set. Only the second attempt,
            // with consent, moves on to NeedVerify.
            AuthRes noConsent = EmailAuth.SendClear(EmailAuth.RegisterPath, EmailAuth.RegisterBody(em, Pw, Pw, false), null, em);
            Assert.Equal(AuthKind.Error, noConsent.Kind);
            Assert.True(noConsent.NeedConsent);
            AuthRes reg = EmailAuth.SendClear(EmailAuth.RegisterPath, EmailAuth.RegisterBody(em, Pw, Pw, true), null, em);
            Assert.Equal(AuthKind.NeedVerify, reg.Kind);
            Assert.True(reg.CodeSent);
            Assert.Equal(em, reg.Email);
            // вход до подтверждения снова ведёт к коду
            Assert.Equal(AuthKind.NeedVerify, EmailAuth.SendClear(EmailAuth.LoginPath, EmailAuth.LoginBody(em, Pw), null, em).Kind);
            AuthRes ok = EmailAuth.SendClear(EmailAuth.VerifyPath, EmailAuth.VerifyBody(em, s.Code(em)), null, em);
            Assert.Equal(AuthKind.Ok, ok.Kind);
            Assert.Equal("email", Json.Str(ok.Me, "account"));
            Assert.Equal(AuthKind.Ok, EmailAuth.SendClear(EmailAuth.LoginPath, EmailAuth.LoginBody(em, Pw), null, em).Kind);
        }
    }

    [Fact]
    public void ConfigIs403WithoutAccess200WhenPaid401ForUnknownToken()
    {
        using (var s = Start("--relay 127.0.0.1:21388 --hy2 127.0.0.1:21443"))
        {
            string tok = SignUp(s, "cat@mail.test");
            HttpRes r = Config(tok);
            Assert.Equal(403, r.Code);
            // The default passed is true, so a missing had_access field would fail the assertion,
            // not pass it.
            Assert.False(Json.Bool(Json.Get(r.Json, "me"), "had_access", true));
            Assert.NotNull(Json.Str(r.Json, "renew"));

            s.Test("paid", D("user", "cat@mail.test", "days", 30));
            s.Test("notices", D("notices", new object[] { D("id", "udp1", "kind", "udp_hint", "text", "Включите UDP", "button", "Включить", "action", "udp_on") }));
            r = Config(tok);
            Assert.Equal(200, r.Code);
            bool missing;
            var dropped = new List<string>();
            // Safe.Sslocal turns the server's cfg into an sslocal config for local port 1081 in
            // mode "auto". Anything it rejects goes into dropped, which must stay empty, and
            // Forbidden must find nothing in the result.
            var cfg = Safe.Sslocal(Json.Get(r.Json, "cfg"), 1081, "auto", out missing, dropped);
            Assert.Empty(dropped);
            Assert.Null(Safe.Forbidden(cfg));
            Assert.Equal("127.0.0.1", Json.Str(((object[])cfg["servers"])[0], "server"));
            // Json.Long returns a long, hence the L suffix on the expected port.
            Assert.Equal(21388L, Json.Long(((object[])cfg["servers"])[0], "server_port", 0));
            foreach (object u in Json.Arr(r.Json, "udp")) Assert.Null(Safe.Hy2Problem(u));
            Assert.Equal(21443L, Json.Long(Json.Arr(r.Json, "udp")[0], "port", 0));
            // The one notice set through Test must survive Safe.Notices.
            Assert.Single(Safe.Notices(Json.Get(r.Json, "notices"), dropped));
            Assert.True(QualityReport.Wanted(r.Json));
            Assert.True(Json.Long(Json.Get(r.Json, "me"), "expires", 0) > 0);

            s.Test("block", D("user", "cat@mail.test"));
            r = Config(tok);
            Assert.Equal(403, r.Code);
            // A blocked account still gets 403, but without a renew link.
            Assert.Null(Json.Str(r.Json, "renew"));   // без renew — учётка закрыта

            Assert.Equal(401, Config("unknown-token-0123456789").Code);
            Assert.Equal(401, Config(null).Code);
        }
    }

    [Fact]
    public void TrialIsGivenOncePerDevice()
    {
        // The trial is tied to the device fingerprint Fp.Dev, so the test first waits up to 20 s
        // for it to be computed.
        Assert.True(Fp.Wait(20000));
        Assert.NotNull(Fp.Dev);
        using (var s = Start())
        {
            string a = SignUp(s, "dan@mail.test"), b = SignUp(s, "eve@mail.test");
            Assert.Equal(AuthKind.Sent, EmailAuth.SendClear(EmailAuth.TrialPath, new Dictionary<string, object>(), a, null).Kind);
            Assert.Equal(200, Config(a).Code);
            // The second account on the same device is refused with trial_device, both on the
            // trial request and on its config.
            AuthRes again = EmailAuth.SendClear(EmailAuth.TrialPath, new Dictionary<string, object>(), b, null);
            Assert.Equal("trial_device", again.ErrCode);
            HttpRes r = Config(b);
            Assert.Equal(403, r.Code);
            Assert.Equal("trial_device", Json.Str(r.Json, "code"));
            // устройство — отпечаток, который Api шлёт с запросом
            Assert.Contains("проба выдана: учётка 1, устройство " + Regex.Replace(Fp.Dev, "([0-9a-f]{8})[0-9a-f]{56}", "$1"), s.Log());
        }
    }

    [Fact]
    public void SignOutOfAllDevicesIsRetriedFromRevokeDatUntilTheServerAnswers()
    {
        // A throwaway data dir keeps the pending revoke file out of the real one. The old
        // Opt.DataDir is put back in finally.
        string dir = Path.Combine(Path.GetTempPath(), "dt-api-" + Guid.NewGuid().ToString("N")), was = Opt.DataDir;
        Directory.CreateDirectory(dir);
        Opt.DataDir = dir;
        try
        {
            using (var s = Start())
            {
                string one = SignUp(s, "fay@mail.test");
                string two = EmailAuth.SendClear(EmailAuth.LoginPath, EmailAuth.LoginBody("fay@mail.test", Pw), null, null).DeviceToken;
                // With the server answering 503, Revoker.Send fails and leaves a pending revoke. A
                // Retry while the server is still down keeps it.
                s.Test("down", D("mode", "503"));
                Assert.False(Revoker.Send(one, true, 5000));
                Assert.True(Store.HasRevoke());
                Revoker.Retry();
                Assert.True(Store.HasRevoke());
                s.Test("down", D("mode", ""));
                // Once the server is back, but before the retry, the second token still works and
                // gets 403 for lack of access. This shows the sign-out has not happened yet.
                Assert.Equal(403, Config(two).Code);
                // The retry now goes through and clears the pending revoke. After that, both
                // tokens are rejected with 401.
                Revoker.Retry();
                Assert.False(Store.HasRevoke());
                Assert.Equal(401, Config(one).Code);
                Assert.Equal(401, Config(two).Code);
            }
        }
        finally { Opt.DataDir = was; Directory.Delete(dir, true); }
    }

    [Fact]
    public void QualityReportTakesTheServerInterval()
    {
        using (var s = Start())
        {
            string tok = SignUp(s, "gus@mail.test");
            var q = new QualityReport();
            // The first cycle's 40 reaches the server as the median, which the log check at the
            // end confirms.
            q.Cycle(true, 40, 30, null, false, true);
            q.Cycle(true, -1, 31, "timeout", true, true);
            HttpRes r = Api.Req("POST", "/api/app/report", q.Build(DateTime.UtcNow, new ReportCtx()), tok, 15000, true);
            Assert.Equal(200, r.Code);
            // With a 200 answer, NextDelay returns the 900 taken from the server's reply.
            Assert.Equal(900, QualityReport.NextDelay(r.Code, r.RetryAfter, r.Json, 0.5));
            Assert.Contains("\"med\": 40", s.Log());
        }
    }

    [Fact]
    public void NoServerGivesCodeZeroUnsentAndNetText()
    {
        // Port 0 lets the OS choose a free port. Stopping the listener leaves nothing on it, so
        // the request fails before anything is sent: Code 0, NetFail and Unsent.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        Opt.Api = "http://127.0.0.1:" + port;
        HttpRes r = Api.Req("POST", EmailAuth.LoginPath, EmailAuth.LoginBody("x@y.z", Pw), null, 3000, true);
        Assert.Equal(0, r.Code);
        Assert.True(r.NetFail);
        Assert.True(r.Unsent);
        Assert.Equal("e_net", Api.UiError(r).Key);
        Assert.Equal(AuthKind.Net, EmailAuth.Parse(r, null).Kind);
        // The recorded LastPath carries the method, the path and the network text, but not the
        // password from the body.
        Assert.StartsWith("POST /api/app/login/email — нет связи с сервером", Api.LastPath);
        Assert.DoesNotContain(Pw, Api.LastPath);
    }

    [Fact]
    public void ErrorAnswersRetryAfterAndNonJsonBodies()
    {
        string dl = Path.Combine(Path.GetTempPath(), "dt-dl-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dl);
        File.WriteAllText(Path.Combine(dl, "notes.txt"), "plain text");
        try
        {
            using (var s = Start("--download-dir \"" + dl + "\""))
            {
                HttpRes r = Api.Req("GET", "/download/notes.txt", null, null, 5000);
                Assert.Equal(200, r.Code);
                Assert.Null(r.Json);
                Assert.Equal("plain text", r.Text);
                // A 200 answer without JSON keeps its Text, leaves Json null and parses as
                // Fallback.
                Assert.Equal(AuthKind.Fallback, EmailAuth.Parse(r, null).Kind);
                Assert.Equal("код 200, ответ не JSON", Api.Describe(r));

                string tok = SignUp(s, "hal@mail.test");
                // Unknown token, no access and a gone poll token map to the UI keys e_401, e_403
                // and e_410.
                Assert.Equal("e_401", Api.UiError(Config("unknown-token-0123456789")).Key);
                Assert.Equal("e_403", Api.UiError(Config(tok)).Key);
                Assert.Equal("e_410", Api.UiError(Api.Req("POST", "/api/app/login/poll", D("token", "gone"), null, 5000)).Key);

                // второй отчёт проверки с устройства за минуту — 429 с Retry-After
                Assert.Equal(200, Api.Req("POST", "/api/app/report", D("text", "отчёт"), tok, 5000, true).Code);
                // The second report within a minute gets 429 with a Retry-After between 1 and 60.
                // NextDelay still answers with QualityReport.EveryMin.
                r = Api.Req("POST", "/api/app/report", D("text", "отчёт"), tok, 5000, true);
                Assert.Equal(429, r.Code);
                Assert.InRange(r.RetryAfter, 1, 60);
                Assert.Equal("e_429", Api.UiError(r).Key);
                Assert.Equal(QualityReport.EveryMin, QualityReport.NextDelay(r.Code, r.RetryAfter, r.Json, 0.5));

                // A 503 answer gives the Russian "try later" server error text.
                s.Test("down", D("mode", "503"));
                r = Config(tok);
                Assert.Equal(503, r.Code);
                Assert.Equal("ошибка сервера (код 503) — попробуйте позже", Api.UiError(r).Ru());
            }
        }
        finally { Directory.Delete(dl, true); }
    }

    [Fact]
    public void OnceRequestIsNotRepeatedWhenItMayHaveArrived()
    {
        using (var s = Start())
        {
            string tok = SignUp(s, "ivy@mail.test");
            s.Test("down", D("mode", "silent"));
            // This report is sent with the last argument true. It may have arrived, so it is not
            // Unsent, gets e_no_answer, and reaches the log exactly once.
            HttpRes once = Api.Req("POST", "/api/app/report", D("v", 1), tok, 700, true);
            Assert.Equal(0, once.Code);
            Assert.False(once.Unsent);
            Assert.Equal("e_no_answer", Api.UiError(once).Key);
            Assert.Single(Regex.Matches(s.Log(), "POST /api/app/report"));
            Assert.Equal(0, Api.Req("POST", "/api/app/logout", D(), tok, 700).Code);
            Assert.Equal(2, Regex.Matches(s.Log(), "POST /api/app/logout").Count);
            s.Test("down", D("mode", ""));
        }
    }
}
