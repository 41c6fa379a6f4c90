/*
 * Tests MainForm one behaviour per test. The constructor makes a fresh data folder, points Opt at
 * it and at a ServerStandIn started with a relay port and a download folder, and writes settings
 * with auto start and auto update off. Each test then changes files or server state through
 * srv.Test before calling Open, which builds the form from Settings.Load. Helpers reach private
 * members by reflection: Due sets a DateTime timer field to MinValue so the window's timer acts on
 * its next tick, and IdleCheck calls the private idle method with a chosen clock. Dispose calls
 * Shutdown before disposing the form, then stops the server and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The window's jobs, one test a job: the real MainForm (Opt.QuietUi) under Xvfb against the server
// stand-in, controls found by their Name, private state read by reflection.
public class MainFormTests : WindowTest, IDisposable
{
    /// <summary>
    /// Static, so every test in the class gives the server the same entry port, and tests that
    /// start a relay use this value too.
    /// </summary>
    static readonly int relayPort = RouteTests.Free();   // входы в настройках сервера: relay.py --tcp
    readonly string dir = Path.Combine(Path.GetTempPath(), "dt-win-" + Guid.NewGuid().ToString("N"));

    public MainFormTests()
    {
        Directory.CreateDirectory(dir);
        // The download folder is quoted because the temp path may contain spaces.
        srv = new ServerStandIn("--relay 127.0.0.1:" + relayPort + " --download-dir \"" + Www + "\"");
        Opt.Parse(new[] { "--data-dir", dir, "--api", srv.Url });
        Opt.QuietUi = true;
        File.WriteAllText(Path.Combine(dir, "settings.json"), "{\"auto_start\": false, \"auto_update\": false}");
    }

    public void Dispose()
    {
        if (f != null) { Call("Shutdown"); f.Dispose(); }
        srv.Dispose();
        try { Directory.Delete(dir, true); } catch (Exception) { }
    }

    void Open()
    {
        f = new MainForm(Settings.Load());
        f.Show();
        // Pump runs pending window messages, so Show's handlers have finished before a test reads
        // any control.
        Pump();
    }

    string View { get { return Field<string>("view"); } }
    string Token { get { return Field<string>("token"); } }

    void Put(string name, string text) { Get<TextBox>(name).Text = text; }

    // Another computer signed in to the same account: its device token.
    static string OtherDevice(string email)
    {
        // Signs in again with the email login and password1 and returns the new device_token,
        // which gives the account a second token whose revocation the tests can check.
        return Json.Str(Api.Req("POST", EmailAuth.LoginPath, EmailAuth.LoginBody(email, "password1"), null, 5000).Json, "device_token");
    }

    /// <summary>
    /// Returns only the HTTP status: the tests expect 200 while the token is valid and 401 once it
    /// is revoked.
    /// </summary>
    static int ConfigCode(string tok) { return Api.Req("GET", "/api/app/config", null, tok, 5000).Code; }

    /// <summary>
    /// Setting the private DateTime field to MinValue puts its due time in the past, so the
    /// window's next timer tick acts on it.
    /// </summary>
    void Due(string timer) { typeof(MainForm).GetField(timer, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(f, DateTime.MinValue); }

    // замер по таймеру — не дожидаясь интервала
    bool MeasureNow()
    {
        // Skips the push while a measurement is running; the constant true return lets the call
        // sit inside an Until condition joined with &&.
        if (!Field<bool>("measuring")) Due("nextMeasure");
        return true;
    }

    /// <summary>
    /// The notice box keeps its current text in Tag; the cast gives null when Tag holds anything
    /// but a string.
    /// </summary>
    string NoticeText { get { return Field<NoticeBox>("notice").Tag as string; } }

    // The server stand-in's /download/ folder, where the publisher's step (stubs/installer) puts new versions.
    string Www { get { return Path.Combine(dir, "www"); } }

    // Signed in, the engine on a free port, auto-update on (as it is by default), the window open.
    void OpenForUpdates(string email)
    {
        // auto_update is left out so the default applies, and the port comes from Route.FreePort
        // so the engine can start.
        File.WriteAllText(Path.Combine(dir, "settings.json"), "{\"auto_start\": false, \"port\": " + Route.FreePort(0) + "}");
        SignedIn(email, 30);
        Open();
    }

    /// <summary>
    /// Calling the private method with an explicit time lets a test simulate minutes of idleness
    /// without waiting.
    /// </summary>
    void IdleCheck(DateTime now) { typeof(MainForm).GetMethod("IdleCheck", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, new object[] { now }); }

    [Fact]
    public void LoginScreenThenRegistrationWithBothConsentsAndTheCodeThenTheTrial()
    {
        Open();
        Assert.Equal("login", View);
        foreach (var b in new[] { "login_tg", "login_google", "login_email" }) Assert.True(Get<FlatBtn>(b).Visible, b);
        Assert.False(Get<FlatBtn>("settings").Visible);
        Click("login_email");
        Click("lf_alt");                                  // «Создать аккаунт»
        Assert.Equal("register", Field<string>("loginMode"));
        Put("lf_email", "Reg@Example.org"); Put("lf_pass", "password1"); Put("lf_pass2", "password1");
        // Submit stays disabled until both consent boxes are ticked: one alone is not enough.
        Assert.False(Get<FlatBtn>("lf_submit").Enabled);
        Click("lf_consent");
        Assert.False(Get<FlatBtn>("lf_submit").Enabled);
        Click("lf_consent_pd");
        Assert.True(Get<FlatBtn>("lf_submit").Enabled);
        Click("lf_submit");
        Until(() => Field<string>("loginMode") == "code", "шаг кода");
        // Moving to the code step clears the password box.
        Assert.Equal("", Get<TextBox>("lf_pass").Text);
        // The code is looked up under the lower-case address although the form got mixed case, so
        // this also checks that the address is lower-cased before it is sent.
        Put("lf_code", srv.Code("reg@example.org"));
        Click("lf_submit");
        Until(() => Token != null && View == "main", "вход после кода");
        Assert.Contains("@user1", Field<Label>("vAccount").Text);
        // новая учётка без доступа: плашка предлагает пробу, строка «Доступ» — «нет»
        Until(() => NoticeText == L.T("n_no_trial"), "плашка пробы");
        Assert.Equal(L.T("access_none"), Field<Label>("vAccess").Text);
        Click("notice_btn");
        Until(() => Field<object>("baseInfo") != null, "настройки после пробы");
        // Formatting access_until with an empty argument and trimming leaves its fixed prefix, so
        // the check holds for any expiry date.
        Assert.StartsWith(L.F("access_until", "").Trim(), Field<Label>("vAccess").Text);
        Assert.Equal(VpnWarn.Addr(Settings.Load().Port), Field<Label>("vAddr").Text);
        Assert.Contains("проба выдана", srv.Log());
    }

    [Fact]
    public void EmailSignInWithTheSecondStepCodeThenSignOutEverywhere()
    {
        string other = Account("two@example.org");       // тот же человек на другом компьютере
        // Turns on the second sign-in step for this account on the server.
        srv.Test("twofa", new Dictionary<string, object> { { "user", "two@example.org" } });
        Open();
        Click("login_email");
        Put("lf_email", "two@example.org"); Put("lf_pass", "password1");
        Click("lf_submit");
        Until(() => Field<string>("lfTicket") != null, "шаг кода второго шага");
        Assert.False(Get<FlatBtn>("lf_resend").Enabled);  // повтор — не раньше, чем разрешит сервер
        Put("lf_code", "000000");
        Click("lf_submit");
        // Waits until the refusal message is shown and the form is no longer busy; the token must
        // still be null after the wrong code.
        Until(() => Field<Msg>("loginMsg") != null && !Field<bool>("lfBusy"), "отказ неверному коду");
        Assert.Null(Token);
        // Takes the six-digit code from the last matching mail line in the server log, so an
        // earlier code for the same account cannot be picked.
        Put("lf_code", Regex.Matches(srv.Log(), "почта для two@example.org: код (\\d{6}) \\(подтверждение входа").Cast<Match>().Last().Groups[1].Value);
        Click("lf_submit");
        Until(() => Token != null && View == "main", "вход");
        Click("settings");
        Assert.Equal("settings", View);
        Click("acc_all_btn");
        Assert.Equal("login", View);
        Assert.False(File.Exists(Store.TokenPath));
        // Two tokens are revoked: this window's and the one OtherDevice-style sign-in gave the
        // other computer, whose config then answers 401.
        Until(() => srv.Log().Contains("отозвано токенов: 2"), "отзыв всех токенов");
        Assert.Equal(401, Api.Req("GET", "/api/app/config", null, other, 5000).Code);
    }

    [Fact]
    public void TelegramLoginIsApprovedByPollThenTheTrialAsksForConsentInTheBar()
    {
        Open();
        Click("login_tg");
        Until(() => Field<string>("loginTok") != null, "login/start");
        // Approves the login token the window is polling with, which lets the poll complete the
        // sign-in.
        srv.Test("approve", new Dictionary<string, object> { { "token", Field<string>("loginTok") }, { "user", "tgperson" } });
        Until(() => Token != null && View == "main", "вход через Telegram");
        Assert.Contains("@tgperson", Field<Label>("vAccount").Text);
        Until(() => NoticeText == L.T("n_no_trial"), "плашка пробы");
        Click("notice_btn");                              // учётка Telegram без согласия: 409
        Until(() => Get<CheckMark>("notice_consent").Visible, "галочка согласия в плашке");
        Assert.Equal(L.T("n_trial_consent"), NoticeText);
        // The trial button stays disabled until the consent box in the bar is ticked.
        Assert.False(Get<FlatBtn>("notice_btn").Enabled);
        Click("notice_consent");
        Assert.True(Get<FlatBtn>("notice_btn").Enabled);
        Click("notice_btn");
        Until(() => Field<object>("baseInfo") != null, "настройки после пробы с согласием");
        Assert.False(Get<CheckMark>("notice_consent").Visible);
    }

    [Fact]
    public void ContinueWithoutSignInKeepsTheInstallerKeyAndClearsTheForm()
    {
        // A base.json from the installer with one server and no saved token, so the window opens
        // on the main view with installer access.
        File.WriteAllText(Path.Combine(dir, "base.json"), "{\"src\":\"installer\",\"cfg\":{\"servers\":[{\"server\":\"127.0.0.1\",\"server_port\":9,"
            + "\"method\":\"2022-blake3-aes-256-gcm\",\"password\":\"pw\",\"remarks\":\"khv\"}]}}");
        Open();
        Assert.Equal("main", View);
        Assert.Equal(L.T("access_installer"), Field<Label>("vAccess").Text);
        Assert.Equal(L.T("n_sign_in"), NoticeText);
        Click("notice_btn");
        Assert.Equal("login", View);
        Click("login_email");
        Put("lf_email", "x@example.org"); Put("lf_pass", "secret");
        // Skipping returns to the main view, resets the login mode to the buttons, clears the
        // typed password and keeps base.json.
        Click("skip");
        Assert.Equal("main", View);
        Assert.Equal("buttons", Field<string>("loginMode"));
        Assert.Equal("", Get<TextBox>("lf_pass").Text);
        Assert.True(File.Exists(Store.BasePath));
    }

    [Fact]
    public void PowerButtonAndTrayTurnTheRouteOffAndOn()
    {
        SignedIn("power@example.org", 30);
        Open();
        Until(() => Field<object>("baseInfo") != null, "настройки");
        Click(Field<Hero>("hero").Power);
        Assert.False(Settings.Load().RouteOn);
        // Turning the route off writes the off ACL into the engine config; turning it on removes
        // it again.
        Assert.Contains("dalrotec-off.acl", File.ReadAllText(Route.CfgPath));
        Assert.Equal(L.T("hero_off"), Field<Hero>("hero").Title);
        var trayRoute = Field<ToolStripMenuItem>("trayRoute");
        Assert.Equal(L.T("tray_route_on"), trayRoute.Text);
        // PerformClick only queues the handlers' effects, so Pump runs them before the asserts.
        trayRoute.PerformClick(); Pump();
        Assert.True(Settings.Load().RouteOn);
        Assert.DoesNotContain("dalrotec-off.acl", File.ReadAllText(Route.CfgPath));
        Assert.Equal(L.T("tray_route_off"), trayRoute.Text);
        Field<ToolStripMenuItem>("trayRestart").PerformClick(); Pump();
        Assert.Contains(Log.Tail(30), l => l.Contains("перезапуск по кнопке"));
    }

    // A signed-in account without a key yet (403, no trial): the power button keeps the main view with the
    // trial row, not a sign-in screen that drops every sign-in while the token is held.
    [Fact]
    public void PowerButtonOfANewAccountKeepsTheMainViewThenTheTrialStartsTheRoute()
    {
        File.WriteAllText(Path.Combine(dir, "settings.json"), "{\"auto_start\": false, \"auto_update\": false, \"port\": " + RouteTests.Free() + "}");
        // The token is saved directly and no trial is requested, so the server answers 403 for the
        // config.
        Store.SaveToken(Account("new@example.org"));
        Open();
        Until(() => NoticeText == L.T("n_no_trial"), "плашка пробы");
        Click(Field<Hero>("hero").Power);
        Assert.Equal("main", View);
        Click("notice_btn");
        // The trial request from the bar's button must end with the route engine running.
        Until(() => Field<Route>("route").Running, "маршрут после пробы");
    }

    [Fact]
    public void ClosingTheWindowKeepsTheProgramInTheTray()
    {
        Open();
        // Closing hides the window instead of disposing it, and the background line is logged.
        f.Close(); Pump();
        Assert.False(f.IsDisposed);
        Assert.False(f.Visible);
        Assert.Contains(Log.Tail(10), l => l.Contains(L.Ru("b_bg")));
        Call("ShowFromTray");
        Assert.True(f.Visible);
    }

    [Fact]
    public void SettingsRefuseABadPortSwitchThemeAndLanguageAtOnceAndSignOut()
    {
        SignedIn("set@example.org", 30);
        Open();
        Until(() => Field<object>("baseInfo") != null, "настройки");
        Click("settings");
        int port = Settings.Load().Port;
        // Port 80 is refused with a hint and the saved port stays as it was.
        Put("port", "80");
        Click("port_apply");
        Assert.Equal(L.T("s_port_bad"), Field<Label>("portHint").Text);
        Assert.Equal(port, Settings.Load().Port);
        Get<Segmented>("theme").SelectedIndex = 2;       // тёмная
        Until(() => Ui.T.Dark, "тёмная тема");
        Assert.Equal("settings", View);
        // The settings panel takes the new theme's background at once, without leaving the view.
        Assert.Equal(Ui.T.Bg, Field<Panel>("settingsView").BackColor);
        Get<Segmented>("lang").SelectedIndex = 2;        // English
        Until(() => L.En && Get<FlatBtn>("settings").Text == "Done", "английский");
        Assert.Equal("en", Settings.Load().Lang);
        // Signing out on this device alone revokes one token, unlike acc_all_btn which revoked
        // two.
        Click("acc_btn");
        Assert.Equal("login", View);
        Assert.Null(Token);
        Until(() => srv.Log().Contains("отозвано токенов: 1"), "отзыв токена");
    }

    [Fact]
    public void ServerNoticeWithItsButtonThenAccessBlockedAndEnded()
    {
        srv.Test("notices", new Dictionary<string, object> { { "notices", new object[] { new Dictionary<string, object> {
            { "id", "n1" }, { "kind", "news" }, { "text", "Новый вход в Токио" }, { "button", "Подробнее" },
            { "url", "https://dalrotec.com/faq/" } } } } });
        SignedIn("note@example.org", 30);
        Open();
        Until(() => NoticeText == "Новый вход в Токио", "сообщение сервера");
        Assert.Equal("Подробнее", Get<FlatBtn>("notice_btn").Text);
        Click("notice_btn");
        Assert.Contains(Log.Tail(30), l => l.Contains("открыта ссылка: https://dalrotec.com/faq/"));
        // Clicking the notice's button also hides notice n1 in the saved notice state.
        Assert.True(NoticeState.Load(NoticeState.FilePath).IsHidden("n1", NoticeRules.Now()));
        srv.Test("block", new Dictionary<string, object> { { "user", "note@example.org" } });
        // FetchConfig is called directly rather than waiting for the window's timer.
        Call("FetchConfig");
        Until(() => Field<bool>("accessBlocked"), "доступ закрыт");
        Assert.Equal(L.T("n_access_blocked"), NoticeText);
        srv.Test("block", new Dictionary<string, object> { { "user", "note@example.org" }, { "on", false } });
        // Unblocked and paid access set to minus one day, so the next config reports access as
        // ended, not blocked.
        srv.Test("paid", new Dictionary<string, object> { { "user", "note@example.org" }, { "days", -1 } });
        Call("FetchConfig");
        Until(() => !Field<bool>("accessBlocked") && Field<bool>("accessEnded"), "доступ закончился");
        Assert.Equal(L.T("n_access_ended"), NoticeText);
        Assert.Equal(L.T("access_ended"), Field<Label>("vAccess").Text);
    }

    [Fact]
    public void SettingsCheckFindsTheNewerVersionAndAutoUpdateDownloadsIt()
    {
        OpenForUpdates("upd@example.org");
        Until(() => Field<Msg>("updStatus") != null, "проверка при запуске");
        // Nothing is published yet, so the startup check ends with the u_server status.
        Assert.Equal("u_server", Field<Msg>("updStatus").Key);   // ещё ничего не выпущено: 404
        // Puts version 2.4.13 into the download folder the server serves.
        string setup = Stubs.Setup.Publish(Www, "2.4.13");
        Click("settings");
        Click("update_check");
        Until(() => Field<string>("updStage") == "ready", "скачивание 2.4.13");
        Assert.Equal(new Msg("u_available", "2.4.13").ToString(), Field<Label>("updLabel").Text);
        // The downloaded file must match the published installer byte for byte.
        Assert.Equal(File.ReadAllBytes(setup), File.ReadAllBytes(Field<string>("updFile")));
        Assert.Equal(L.F("n_ready", "2.4.13"), NoticeText);
        Assert.Equal(L.T("n_update_now"), Get<FlatBtn>("notice_btn").Text);
    }

    // Auto-install waits while a terminal (another process) holds a connection to the proxy and
    // installs after two minutes with none.
    [Fact]
    public void AutoInstallWaitsUntilNoConnectionToTheProxyForTwoMinutes()
    {
        Stubs.Setup.Publish(Www, "2.4.13");
        OpenForUpdates("idle@example.org");
        Until(() => Field<string>("updStage") == "ready", "скачивание при запуске");
        File.AppendAllText(Field<string>("updFile"), "x");   // any install stops at the recheck, before the run
        int port = Settings.Load().Port, own;
        Until(() => Route.PortOwner(port) > 0, "прокси слушает");
        // bash opens descriptor 3 to the proxy port and waits up to 60 s on it, holding one
        // connection open.
        var term = Process.Start(new ProcessStartInfo("bash", "-c 'exec 3<>/dev/tcp/127.0.0.1/" + port + "; read -t 60 -u 3'") { UseShellExecute = false });
        try
        {
            Until(() => Route.ProxyConnections(new[] { port }, out own) == 1, "соединение терминала");
            DateTime t = DateTime.Now;
            // Two idle checks three minutes apart still do not install while the connection is
            // open.
            IdleCheck(t); IdleCheck(t.AddMinutes(3));
            Assert.Equal("ready", Field<string>("updStage"));
            Assert.Contains(Log.Tail(30), l => l.Contains("обновление 2.4.13 ждёт: к прокси подключено соединений 1"));
        }
        finally { term.Kill(); term.WaitForExit(); }
        // Waits for the connection to close before idle time is counted.
        Until(() => Route.ProxyConnections(new[] { port }, out own) == 0, "терминал отключился");
        DateTime idle = DateTime.Now;
        // 100 seconds without connections is under the two minutes needed, so the update stays
        // ready.
        IdleCheck(idle); IdleCheck(idle.AddSeconds(100));
        Assert.Equal("ready", Field<string>("updStage"));
        // At 130 seconds the install starts; the byte appended earlier makes the file recheck
        // fail, so the stage becomes error instead of running the installer.
        IdleCheck(idle.AddSeconds(130));
        Assert.Contains(Log.Tail(30), l => l.Contains("обновление 2.4.13: ставим — к прокси никто не подключён 2 минуты"));
        Assert.Equal("error", Field<string>("updStage"));
    }

    [Fact]
    public void EngineRunsOnTheServersConfigThenGoesDirectWhileTheEntryIsDownAndComesBack()
    {
        int port = RouteTests.Free();
        File.WriteAllText(Path.Combine(dir, "settings.json"), "{\"port\": " + port + ", \"auto_start\": false, \"auto_update\": false}");
        // Port 443 is started only when nothing serves it; fapi stays null otherwise.
        Process fapi = RouteTests.Listening(443) ? null : RouteTests.StartRelay("--fapi 127.0.0.1:443");
        Process relay = RouteTests.StartRelay("--tcp 127.0.0.1:" + relayPort);
        try
        {
            SignedIn("route@example.org", 30);
            Open();
            Route route = Field<Route>("route"), probe = Field<Route>("probe");
            Until(() => route.Running && Field<long>("lastRoute") >= 0 && Field<long>("lastDirect") >= 0, "Binance через маршрут и напрямую");
            // The engine config carries the port from settings as local_port.
            Assert.Contains("\"local_port\": " + port, File.ReadAllText(Route.CfgPath));
            Assert.Equal(L.F("val_ms", Field<long>("lastRoute")), Field<Tile>("tileRoute").Value);
            Assert.Equal(L.F("val_ms", Field<long>("lastDirect")), Field<Tile>("tileDirect").Value);
            // вход упал: три провала при отвечающем напрямую — терминал идёт напрямую, входы проверяет проба
            relay.Kill(); relay.WaitForExit();
            AutoDirect ad = Field<AutoDirect>("ad");
            // Each poll forces a measurement, so the three failed route checks needed for the
            // switch happen without waiting for the timer.
            Until(() => MeasureNow() && ad.Active, "автопереход напрямую");
            Assert.Contains("dalrotec-off.acl", File.ReadAllText(Route.CfgPath));
            Assert.True(probe.Running, probe.LastError);
            string err, kind;
            // In direct mode the proxy port must still carry traffic.
            Until(() => Route.Measure(port, true, true, out err, out kind) >= 0, "терминал напрямую через порт прокси");
            // вход вернулся: три ответа пробы после выдержки — снова маршрут
            relay = RouteTests.StartRelay("--tcp 127.0.0.1:" + relayPort);
            // Moving Since two minutes back makes the hold time count as passed, so the probe's
            // answers can switch back to the route.
            ad.Since = DateTime.Now.AddMinutes(-2);
            Until(() => MeasureNow() && !ad.Active, "возврат на маршрут");
            Assert.DoesNotContain("dalrotec-off.acl", File.ReadAllText(Route.CfgPath));
            Assert.False(probe.Running);
        }
        finally
        {
            // The null-conditional call covers fapi when port 443 was already served.
            foreach (Process p in new[] { relay, fapi }) try { p?.Kill(); } catch (Exception) { }   // may have ended
        }
    }

    // The account signed out of all devices elsewhere: the next config answers 401, the window goes back to
    // sign-in with l_revoked and keeps the previous key («Продолжить без входа»).
    [Fact]
    public void Config401SendsTheWindowToSignInAndKeepsThePreviousKey()
    {
        SignedIn("gone@example.org", 30);
        Open();
        Until(() => Field<object>("baseInfo") != null, "настройки");
        // Revokes every token of the account using the other computer's token, including the
        // window's.
        Assert.True(Revoker.Send(OtherDevice("gone@example.org"), true, 5000));
        Call("FetchConfig");
        Until(() => View == "login", "вход после 401");
        Assert.Null(Token);
        Assert.False(File.Exists(Store.TokenPath));
        Assert.Equal(L.T("l_revoked"), Field<Label>("loginStatus").Text);
        Assert.True(Get<FlatBtn>("skip").Visible);
        Click("skip");
        Assert.Equal("main", View);
        Assert.True(File.Exists(Store.BasePath));
    }

    // Sign-out of all devices while the server answers 503 waits in revoke.dat; the next start sends it
    // once the server answers, and the other computer's token is revoked.
    [Fact]
    public void SignOutEverywhereWhileTheServerIsDownIsSentFromRevokeDatAtTheNextStart()
    {
        SignedIn("down@example.org", 30);
        string other = OtherDevice("down@example.org");
        Open();
        srv.Test("down", new Dictionary<string, object> { { "mode", "503" } });
        Click("settings");
        Click("acc_all_btn");
        // The sign-out is stored in revoke.dat while the server answers 503.
        Until(() => Store.HasRevoke(), "revoke.dat");
        // Shutdown and Dispose end this run, so the next Open acts as a fresh start.
        Call("Shutdown"); f.Dispose();
        srv.Test("down", new Dictionary<string, object> { { "mode", "" } });
        // The other computer's token is still valid until the stored sign-out is sent.
        Assert.Equal(200, ConfigCode(other));
        Open();
        Until(() => !Store.HasRevoke(), "отзыв при запуске");
        Assert.Equal(401, ConfigCode(other));
        Assert.Contains("отозвано токенов: 2", srv.Log());
    }

    // The window's timer sends the measurements' summary once the server takes it ("report": true) and
    // plans the next one by the server's "every" (900 s), not the default 600.
    [Fact]
    public void QualityReportGoesOutOnTheWindowsTimerAtTheServersInterval()
    {
        SignedIn("rep@example.org", 30);
        Open();
        Until(() => Field<object>("baseInfo") != null, "настройки");
        // Records a measurement cycle in the window's report object so the summary has data to
        // send.
        Field<QualityReport>("report").Cycle(true, 40, 30, null, false, true);
        Due("nextReport");
        Until(() => srv.Log().Contains("сводка замеров: учётка") && !Field<bool>("reportBusy"), "сводка замеров");
        // The next report is about 900 seconds away; the range allows for the time the sending
        // took.
        Assert.InRange((Field<DateTime>("nextReport") - DateTime.Now).TotalSeconds, 860, 935);
    }

    // One trial per computer: a second account on it gets 403 trial_device and the bar's button leads to payment.
    [Fact]
    public void TrialIsRefusedToASecondAccountOnTheSameComputer()
    {
        Assert.True(Fp.Wait(20000));
        // The first account takes the computer's trial, so the second one is refused.
        Assert.Equal(AuthKind.Sent, EmailAuth.SendClear(EmailAuth.TrialPath, new Dictionary<string, object>(), Account("first@example.org"), null).Kind);
        Store.SaveToken(Account("second@example.org"));
        Open();
        // The window keeps the server's refusal code, trial_device, and shows the ended-trial
        // access text.
        Until(() => Field<string>("accessCode") == "trial_device", "403 trial_device");
        Assert.Equal(L.T("access_ended_trial"), Field<Label>("vAccess").Text);
        Click("notice_btn");
        // For this code the bar's button opens the payment page, which is logged.
        Assert.Contains(Log.Tail(30), l => l.Contains("dalrotec.com/pay/"));
    }
}
