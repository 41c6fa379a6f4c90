/*
 * Runs the window's connection check end to end. The constructor starts the helper processes and a
 * bash loop that keeps reconnecting to the proxy port, writes settings with that port, signs in,
 * opens MainForm and waits for a first route measurement before any test runs. Tests click
 * controls by name, wait on the check result held in the private chkRes field, and read step icons
 * whose State values the assertions treat as 1 for passed, 2 for a note, 3 for a failure and 5 for
 * not measured. Dispose shuts the form down, kills every recorded process and deletes the data
 * folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Xunit;

// The connection check through the real window (Opt.QuietUi) under Xvfb, signed in with paid access
// against the server, relay and Binance Futures stand-ins, with a stand-in terminal (a shell loop)
// that keeps a connection open to the proxy port.
public class CheckViewTests : WindowTest, IDisposable
{
    const string Email = "check@example.org";
    readonly string dir = Path.Combine(Path.GetTempPath(), "dt-check-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The relay and hy2 ports go both to the ServerStandIn arguments and to every relay that
    /// Relay() starts, so the server's config and the running relay stay on the same ports.
    /// </summary>
    readonly int relayPort = RouteTests.Free(), hy2Port = RouteTests.Free(), port = RouteTests.Free();
    readonly List<Process> procs = new List<Process>();
    /// <summary>
    /// Kept apart from procs so a test can kill the relay and put a new one here; each new one is
    /// also added to procs for Dispose.
    /// </summary>
    Process relay;

    public CheckViewTests()
    {
        srv = new ServerStandIn("--relay 127.0.0.1:" + relayPort + " --hy2 127.0.0.1:" + hy2Port);
        // Port 443 may already be served by a process from another test class, so one is started
        // only when nothing listens there, which avoids a bind failure.
        if (!RouteTests.Listening(443)) procs.Add(RouteTests.StartRelay("--fapi 127.0.0.1:443"));
        relay = Relay();
        // The loop reconnects every 0.2 s, so the check's terminal step finds a connection on the
        // proxy port whenever it looks.
        Start("bash", "-c 'while :; do cat 2>/dev/null </dev/tcp/127.0.0.1/" + port + " >/dev/null; sleep 0.2; done'");
        Directory.CreateDirectory(dir);
        Opt.Parse(new[] { "--data-dir", dir, "--api", srv.Url });
        Opt.QuietUi = true;
        // The port written here is the one the bash loop connects to, so the proxy must listen
        // there for the terminal step to pass.
        File.WriteAllText(Path.Combine(dir, "settings.json"), "{\"auto_start\": false, \"auto_update\": false, \"auto_direct\": false, \"port\": " + port + "}");
        SignedIn(Email, 30);
        f = new MainForm(Settings.Load());
        f.Show();
        // Waits up to 40 s for lastRoute to turn non-negative, meaning a route measurement has
        // succeeded, so no test starts a check while the route is still coming up.
        Until(() => Field<long>("lastRoute") >= 0, "маршрут работает", 40);
    }

    public void Dispose()
    {
        if (f != null) { Call("Shutdown"); f.Dispose(); }
        // Kill errors are ignored because a process, such as a relay a test already killed, may
        // have exited.
        foreach (Process p in procs) try { p.Kill(); p.WaitForExit(5000); } catch (Exception) { }
        srv.Dispose();
        try { Directory.Delete(dir, true); } catch (Exception) { }
    }

    [Fact]
    public void CheckEndsAllFineAndTheReportReachesSupportOnceAMinute()
    {
        Click("check");                                   // «Проверить связь» на главном
        Assert.Equal("check", Field<string>("view"));
        Done();
        Assert.Equal(L.T("c_ok"), Text("check_head"));
        Assert.Equal(L.T("c_ok_text"), Text("check_text"));
        foreach (string id in new[] { "net", "route", "ex", "vpn", "term" }) Assert.True(Icon(id) == 1, id + ": " + Text("check_" + id));
        Assert.False(Get<FlatBtn>("check_fix").Visible);

        // строка журнала с тем, чего в отчёте для поддержки быть не должно
        string tok = Field<string>("token");
        // The password of the first server in the config, written to the log below so the report
        // can be checked for it.
        string pw = Json.Str(Json.Arr(Json.Get(Field<object>("baseInfo"), "cfg"), "servers")[0], "password");
        Log.W("запрос: " + Email + ", Bearer " + tok + ", ключ " + pw);
        Click("check_send");
        Until(() => Text("check_status") == L.T("c_sent"), "отчёт отправлен");
        // The assertions look only at the text from the report heading onward, so server log lines
        // written before it cannot satisfy or fail them.
        string log = srv.Log(), sent = log.Substring(log.IndexOf("отчёт проверки:"));
        // The terminal step's line must show the proxy port and a count of 1 connection, the one
        // the bash loop holds.
        Assert.Contains("✓ " + L.Ru("c_term") + ": " + L.Fmt("c_term_ok", false, new object[] { port, 1 }), sent);
        Assert.Contains("--- диагностика ---", sent);
        foreach (string secret in new[] { tok, pw, Email }) Assert.DoesNotContain(secret, sent);
        Click("check_send");                              // второй раз за минуту — сервер отвечает 429
        Until(() => Text("check_status") == L.T("c_send_429"), "отказ второму отчёту");
    }

    [Fact]
    public void RelayStoppedFailsTheRouteStepAndItsFixesBringTheRouteBack()
    {
        relay.Kill(); relay.WaitForExit();
        Click("check");
        Done();
        Assert.Equal(3, Icon("route"));
        Assert.Equal(L.T("c_route_dead"), Text("check_route"));
        Assert.Equal("route", Res.Problem);
        // входы по UDP есть и режим выключен — первое исправление включает его и проверяет снова
        Assert.Equal(L.T("c_fix_udp"), Get<FlatBtn>("check_fix").Text);
        Click("check_fix");
        Assert.True(Settings.Load().UdpMode);
        Assert.Equal(L.T("c_fixing"), Text("check_status"));
        Again();
        Assert.Equal(3, Icon("route"));
        // With UDP mode on and the route still failing, the next fix offered is a restart.
        Assert.Equal(L.T("c_fix_restart"), Get<FlatBtn>("check_fix").Text);

        relay = Relay();                                  // вход снова отвечает; «Перезапустить маршрут»
        Click("check_fix");
        Assert.Contains(Log.Tail(20), l => l.Contains("перезапуск по кнопке"));
        Again();
        Assert.True(Icon("route") == 1, Text("check_route"));
        // The exchange step may pass or be unmeasured after the route comes back, but must not
        // fail.
        Assert.True(Icon("ex") != 3, Text("check_ex"));
    }

    [Fact]
    public void RouteTurnedOffIsANoteWhoseFixTurnsItOn()
    {
        Click(Field<Hero>("hero").Power);
        Assert.False(Settings.Load().RouteOn);
        Click("check");
        Done();
        Assert.Equal(2, Icon("route"));
        Assert.Equal(5, Icon("ex"));                      // через маршрут не мерили
        Assert.Equal(L.F("c_note", L.T("c_route_off")), Text("check_head"));
        Assert.Equal(L.T("c_fix_route_on"), Get<FlatBtn>("check_fix").Text);
        Click("check_fix");
        Assert.True(Settings.Load().RouteOn);
        Again();
        Assert.True(Icon("route") == 1, Text("check_route"));
        Assert.Equal(L.T("c_ok"), Text("check_head"));
    }

    /// <summary>
    /// The private field is read on every access, so after a recheck it yields the new result
    /// object.
    /// </summary>
    CheckResult Res { get { return Field<CheckResult>("chkRes"); } }
    void Done() { Until(() => Res.Done, "итог проверки"); }
    // проверка ещё раз после исправления (по таймеру окна)
    void Again() { int seq = Field<int>("checkSeq"); Until(() => Field<int>("checkSeq") > seq && Res.Done, "повторная проверка", 40); }
    int Icon(string id) { return Get<StepIcon>("check_icon_" + id).State; }
    string Text(string name) { return Get<Label>(name).Text; }

    Process Relay()
    {
        // Uses the same TCP and hy2 ports given to the server, so a restarted relay serves the
        // entries the config names.
        Process p = RouteTests.StartRelay("--tcp 127.0.0.1:" + relayPort + " --hy2 127.0.0.1:" + hy2Port);
        procs.Add(p);
        return p;
    }

    Process Start(string file, string args)
    {
        // The process goes into procs so Dispose kills it.
        var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true });
        procs.Add(p);
        return p;
    }
}
