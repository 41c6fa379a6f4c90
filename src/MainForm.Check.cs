/*
 * Runs the five-step connection check and draws its result. StartCheck copies the window state it
 * needs on the UI thread and runs the steps on a thread-pool worker. After each step the worker
 * posts a delegate back that fills chk, sets chk.Stage and re-evaluates through
 * CheckLogic.Evaluate; a sequence number discards posts from a run that a newer one has replaced.
 * RefreshCheck lays out the step rows and the summary card from the evaluated CheckResult.
 * CheckFix runs the suggested action and may set checkAgainAt, which CheckTick turns into a new
 * run. CheckSend uploads the report.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

// Страница «Проверка связи»: пять шагов по очереди, итог с кнопкой исправления, отчёт в поддержку.
partial class MainForm : Form, IMessageFilter {
    Panel checkView;                                 // собирается при первом открытии; BuildAll сбрасывает её
    Card checkSteps, checkSum;
    Label checkSub, checkHead, checkText, checkStatus;
    readonly StepIcon[] checkIcons = new StepIcon[5];
    readonly Label[] checkTitles = new Label[5], checkDetails = new Label[5];
    FlatBtn checkFix, checkAgain, checkSend, checkDiag;
    CheckData chk;                                   // факты идущей или последней проверки
    CheckResult chkRes;
    Msg checkNote;                                   // строка под кнопками: исправление, отправка отчёта
    /// <summary>
    /// Each StartCheck increments this; a posted step result applies only while the number it
    /// captured still matches, so an older run cannot overwrite a newer one.
    /// </summary>
    int checkSeq;
    /// <summary>
    /// checkBusy lasts from StartCheck until CheckShow sees a Done result; sendBusy covers one
    /// report upload and disables the send link meanwhile.
    /// </summary>
    bool checkBusy, sendBusy;
    DateTime checkDoneAt, checkAgainAt = DateTime.MaxValue;   // checkAgainAt: MaxValue — повтор не ждём
    static readonly string[] CheckIds = { "net", "route", "ex", "vpn", "term" };   // порядок шагов CheckLogic.Evaluate

    /// <summary>
    /// The page is built on first use, and a run starts only if none is in progress, so reopening
    /// during a check just shows its progress.
    /// </summary>
    void OpenCheck() {
        if (checkView == null) BuildCheck();
        if (!checkBusy) StartCheck("кнопка «Проверить связь»");
        ShowView("check");
    }

    void BuildCheck() {
        var t = Ui.T;
        checkView = new Panel { Name = "check_view", BackColor = t.Bg, AutoScroll = true, Visible = false };
        // ширина карточек — как у групп настроек: справа место под полосу прокрутки
        int cw = IW - Math.Max(0, (int)Math.Ceiling(SystemInformation.VerticalScrollBarWidth / Ui.K) + 6 - 16);
        // The step card is 66 + 5 × 64 + 4 = 390 units tall: a 66-unit header, then five 64-unit
        // rows that match y = 66 + 64·i below.
        checkSteps = new Card { BackColor = t.Bg, Title = L.T("c_title"), GlyphKind = "check", Bounds = new Rectangle(D(16), 0, D(cw), D(66 + 5 * 64 + 4)) };
        checkSub = Lbl(checkSteps, "", Ui.F(8.75f), t.Muted, 54, 40, cw - 70, 18);
        for (int i = 0; i < 5; i++) {
            int y = 66 + 64 * i;
            // Each row adds a separator at its top. For i = 2, y = 194, the icon sits at 206 and
            // the detail at 223.
            checkSteps.Lines.Add(D(y));
            checkIcons[i] = new StepIcon { Name = "check_icon_" + CheckIds[i], BackColor = t.Card, Bounds = new Rectangle(D(16), D(y + 12), D(22), D(22)) };
            checkSteps.Controls.Add(checkIcons[i]);
            checkTitles[i] = Lbl(checkSteps, "", Ui.F(9.5f, true), t.Text, 50, y + 9, cw - 66, 20);
            checkDetails[i] = Lbl(checkSteps, "", Ui.F(8.5f), t.Muted, 50, y + 29, cw - 66, 32);
            checkDetails[i].Name = "check_" + CheckIds[i];
        }
        checkSum = new Card { Name = "check_sum", BackColor = t.Bg, Location = new Point(D(16), checkSteps.Bottom + D(12)), Width = D(cw) };
        checkHead = Lbl(checkSum, "", Ui.F(11f, true), t.Text, 16, 12, cw - 32, 42);
        checkText = Lbl(checkSum, "", Ui.F(9f), t.Text, 16, 56, cw - 32, 36);
        checkHead.Name = "check_head"; checkText.Name = "check_text";
        // Ellipsis is off so wrapped text shows in full; RefreshCheck sets these labels to their
        // measured wrapped heights.
        checkHead.AutoEllipsis = checkText.AutoEllipsis = false;
        checkFix = Btn(checkSum, "", "check_fix", 0, CheckFix);
        checkAgain = Btn(checkSum, L.T("c_again"), "check_again", 1, () => StartCheck("кнопка «Проверить снова»"));
        checkAgain.Pad = checkFix.Pad = 20;
        checkSend = Btn(checkSum, "", "check_send", 2, CheckSend);
        checkDiag = Btn(checkSum, L.T("btn_diag"), "check_diag", 2, CopyDiag);
        checkSend.Height = checkDiag.Height = D(22);     // строка состояния — сразу под ссылками (SumPlaces)
        checkStatus = Lbl(checkSum, "", Ui.F(8.75f), t.Muted, 16, 162, cw - 32, 18);
        checkStatus.Name = "check_status";
        checkView.Controls.Add(checkSteps);
        checkView.Controls.Add(checkSum);
        checkView.AutoScrollMargin = new Size(0, D(16));
        root.Controls.Add(checkView);
    }

    // Новая проверка: шаги идут по очереди в фоне, после каждого страница показывает готовое.
    void StartCheck(string why) {
        // The increment comes first, so any step still queued from the previous run now sees a
        // mismatch and is dropped.
        int seq = ++checkSeq;
        checkBusy = true; checkNote = null; checkAgainAt = DateTime.MaxValue;
        chk = new CheckData { Port = st.Port, SignedIn = token != null };
        // Evaluating the still-empty data gives the page a result to draw before the first step
        // reports.
        chkRes = CheckLogic.Evaluate(chk);
        Log.W("проверка связи: начата (" + why + ")");
        // всё, что нужно шагам из окна, — снимок здесь, на UI-потоке
        bool auto = ad.Active;
        // In auto mode step 3 measures the probe, so rport is the probe's port and not the main
        // one.
        int port = st.Port, rport = auto ? probePort : st.Port;
        // Step 3 runs only with a config, the route switched on, access not ended and the measured
        // engine running; otherwise rms stays −2.
        bool viaRoute = baseInfo != null && st.RouteOn && !accessEnded && (auto ? probe.Running : route.Running);
        object entry = CheckEntry();
        // When ad.Udp is true, ehost is null and step 2 records −1 without connecting.
        string ehost = ad.Udp ? null : Json.Str(entry, "server"), elabel = NodeLabel(Json.Str(entry, "remarks"));
        int eport = (int)Json.Long(entry, "server_port", 0);
        int[] ports = ProxyPorts(), own = { route.Pid, probe.Pid };
        string vfapi = fapiIp;
        // Fill delegates run on the UI thread through Post, so chk changes only there. Stage is
        // set after the facts are written, so each evaluation sees them together.
        Action<int, MethodInvoker> done = (n, fill) => Post(delegate {
            if (seq != checkSeq) return;             // начата новая проверка — эта устарела
            fill();
            chk.Stage = n;
            CheckShow();
        });
        ThreadPool.QueueUserWorkItem(delegate {
            // 1. интернет: сайт DalroTec через прокси, Binance мимо прокси
            string kind, err;
            // site is the proxied HEAD time and direct is Route.Measure without the proxy; each is
            // −1 on failure.
            long site = SiteMs(port), direct = Route.Measure(port, false, out kind);
            done(1, delegate { chk.SiteMs = site; chk.DirectMs = direct; });
            // 2. вход маршрута: соединение с ним (по UDP вход так не проверить — его покажет шаг 3)
            long ems = ehost != null ? Reach(ehost, eport) : -1;
            done(2, delegate {
                chk.HaveCfg = baseInfo != null; chk.AccessEnded = accessEnded; chk.RouteOn = st.RouteOn;
                chk.RouteRunning = route.Running; chk.RouteErr = route.LastError; chk.AutoDirect = ad.Active;
                chk.UdpActive = ad.Udp; chk.UdpAvailable = UdpAvailable(); chk.UdpOn = st.UdpMode;
                chk.EntryLabel = elabel; chk.EntryMs = ems;
            });
            // 3. биржа через маршрут (при автопереходе — через пробу, как в Measure)
            long rms = viaRoute ? Route.Measure(rport, true, false, out err, out kind) : -2;
            done(3, delegate { chk.RouteMs = rms; });
            // 4. VPN, системный прокси и другие сетевые программы
            MethodInvoker vpn = ReadVpn(ports, vfapi);
            List<string> apps = NetApps(own);
            Post(vpn);
            done(4, delegate {
                chk.Vpn = vpnName; chk.VpnBad = vpnBad; chk.SysProxy = VpnWarn.Clean(sysProxy);
                chk.VpnTraffic = vpnWarnName != null; chk.VpnTrafficName = vpnWarnName; chk.Apps = apps;
                chk.TermDirect = 0;
                // TermDirect is reset to 0 because the loop adds into it; only terminals with a
                // Slug count.
                foreach (TermInfo x in terms) if (x.Slug != null) chk.TermDirect += x.Direct;
            });
            // 5. терминалы: соединения с портом прокси (−1 — таблица TCP не прочитана)
            int mine, conns = Route.ProxyConnections(ports, out mine);
            done(5, delegate { chk.Conns = conns; });
        });
        RefreshCheck();
    }

    // Вход, который проверяем: тот, на котором сейчас движок, иначе выбранный, иначе первый.
    object CheckEntry() {
        // A missing config or an empty server list yields null.
        object[] ss = baseInfo == null ? null : Json.Arr(Json.Get(baseInfo, "cfg"), "servers");
        if (ss == null || ss.Length == 0) return null;
        // The node the running engine reports comes first, then st.Entry; if no remarks match
        // either, the first server is used.
        string node = (ad.Active ? probe : route).ActiveNode ?? st.Entry;
        foreach (object s in ss) if (Json.Str(s, "remarks") == node) return s;
        return ss[0];
    }

    void CheckShow() {
        // Runs on the UI thread after each step. When the result is Done it clears checkBusy,
        // records the time shown in the subtitle, passes state, problem and fix to report, and
        // logs the head with the fix button's label.
        chkRes = CheckLogic.Evaluate(chk);
        if (chkRes.Done) {
            checkBusy = false;
            checkDoneAt = DateTime.Now;
            report.Check(chkRes.State, chkRes.Problem, chkRes.Fix);
            Log.W("проверка связи: " + chkRes.Head.Ru() + (chkRes.Fix != null ? " — кнопка «" + L.Ru(CheckLogic.FixButton(chkRes.Fix)) + "»" : ""));
        }
        RefreshCheck();
    }

    void RefreshCheck() {
        // There is nothing to draw before the page is built or before the first StartCheck.
        if (checkView == null || chkRes == null) return;
        var t = Ui.T;
        CheckResult r = chkRes;
        checkSub.Text = r.Done ? L.F("c_sub_done", checkDoneAt.ToString("HH:mm")) : L.T("c_sub_run");
        for (int i = 0; i < 5; i++) {
            CheckStep s = r.Steps[i];
            if (checkIcons[i].State != s.State) checkIcons[i].State = s.State;
            checkTitles[i].Text = s.Title.ToString();
            checkDetails[i].Text = s.Detail == null ? "" : s.Detail.ToString();
            // Detail colour: state 3 is bad, 2 is warning, anything else muted; the head below
            // also shows 1 as good.
            checkDetails[i].ForeColor = s.State == 3 ? t.Bad : s.State == 2 ? t.Warn : t.Muted;
        }
        checkHead.Text = r.Head.ToString();
        checkHead.ForeColor = r.State == 1 ? t.Good : r.State == 2 ? t.Warn : r.State == 3 ? t.Bad : t.Text;
        checkText.Text = r.Text == null ? "" : r.Text.ToString();
        // высота итога — по переносу заголовка и текста
        int w = checkSum.Width - D(32);
        // Heights are measured at the inner width (card width minus 32 units of padding), and
        // SumPlaces turns them into the tops of the text, buttons, links and status line, plus the
        // card height.
        int hh = CheckLogic.SumTextH(checkHead.Text, checkHead.Font, w, 42), th = CheckLogic.SumTextH(checkText.Text, checkText.Font, w, 36);
        CheckLogic.SumBox p = CheckLogic.SumPlaces(hh, th);
        checkHead.Height = D(hh);
        checkText.SetBounds(D(16), D(p.TextTop), w, D(th));
        // The fix button shows only for a finished run whose fix FixButton maps to a label key;
        // «Check again» moves to its right when it is visible.
        string fk = r.Done ? CheckLogic.FixButton(r.Fix) : null;
        checkFix.Visible = fk != null;
        if (fk != null) { checkFix.Text = L.T(fk); checkFix.Width = checkFix.PreferredW; checkFix.Location = new Point(D(16), D(p.FixTop)); }
        checkAgain.Enabled = !checkBusy;
        checkAgain.Width = checkAgain.PreferredW;
        checkAgain.Location = new Point(fk != null ? checkFix.Right + D(8) : D(16), D(p.FixTop));
        // без входа отчёт на сервер не уйдёт — тогда ссылка ведёт в чат поддержки
        checkSend.Text = L.T(token != null ? "c_send" : "c_send_tg");
        checkSend.Width = checkSend.PreferredW;
        checkSend.Location = new Point(D(16), D(p.SendTop));
        // Sending needs a finished run and no upload already in progress.
        checkSend.Enabled = r.Done && !sendBusy;
        checkDiag.Width = checkDiag.PreferredW;
        // The diagnostics link is right-aligned on the same row as the send link.
        checkDiag.Location = new Point(checkSum.Width - D(16) - checkDiag.Width, D(p.SendTop));
        checkStatus.Text = checkNote == null ? "" : checkNote.ToString();
        checkStatus.Top = D(p.StatusTop);
        checkSum.Height = D(p.SumH);
        checkSteps.Invalidate(); checkSum.Invalidate();
    }

    // Таймер: проверка ещё раз после исправления.
    void CheckTick(DateTime now) {
        // checkAgainAt goes back to MaxValue before the view and busy tests, so a rerun that comes
        // due while the page is hidden or busy is dropped, not delayed.
        if (now < checkAgainAt) return;
        checkAgainAt = DateTime.MaxValue;
        if (view == "check" && !checkBusy) StartCheck("после исправления");
    }

    // Кнопка исправления в итоге: действие, затем — где оно меняет маршрут — проверка ещё раз.
    void CheckFix() {
        if (chkRes == null || chkRes.Fix == null || checkBusy) return;
        string fix = chkRes.Fix;
        DateTime now = DateTime.Now;
        Log.W("проверка связи: «" + L.Ru(CheckLogic.FixButton(fix)) + "»");
        // Route-changing fixes schedule a rerun 5 seconds later through CheckTick. Link and
        // navigation fixes return early and leave the status line unchanged.
        if (fix == "restart") { RestartRoute(); checkAgainAt = now.AddSeconds(5); }
        else if (fix == "route_on") { if (!st.RouteOn) ToggleRoute(); checkAgainAt = now.AddSeconds(5); }
        else if (fix == "udp_on") {
            // CheckFixUdp chooses between turning UDP on and retrying it, based on the current
            // mode; CheckFixUdpAgainAt then derives the rerun time from that choice.
            int act = UdpRowRules.CheckFixUdp(st.UdpMode);
            if (act == UdpRowRules.FixUdpTurnOn) UdpToggled(null, true, UdpRowRules.FromCheck);
            else RetryUdp(UdpRowRules.FromCheck);
            if (!st.UdpMode) return;                 // включение отменено в вопросе
            checkAgainAt = UdpRowRules.CheckFixUdpAgainAt(act, checkAgainAt, now);
        }
        else if (fix == "setup") { OpenUrl(Terminals.SetupUrl(null)); return; }
        else if (fix == "vpn_help") { OpenUrl(Terminals.SetupUrl("vpn")); return; }
        else if (fix == "login") { ShowView(token != null ? "main" : "login"); return; }
        else if (fix == "renew") { OpenTg(renewUrl); nextConfig = now.AddMinutes(2); return; }
        // Only the restart, route_on and udp_on branches get here, so the fixing note appears only
        // for actions that change the route.
        checkNote = new Msg("c_fixing");
        RefreshCheck();
    }

    // «Отправить в поддержку»: отчёт проверки с диагностикой для сервера (без ключей, паролей и почты).
    void CheckSend() {
        // With no token the upload has no credentials, so the support chat opens instead; this
        // matches the c_send_tg label set in RefreshCheck.
        if (token == null) { OpenTg("https://t.me/dalrotecsupport"); return; }
        if (chkRes == null || !chkRes.Done || sendBusy || !Ask("q_send")) return;
        // CheckLogic.Report gets a limit of 16384. The token is copied so the worker uses the
        // value from the moment of the click.
        var body = new Dictionary<string, object> { { "text", CheckLogic.Report(chkRes, Opt.Version, DiagReport(true), 16384) } };
        string tok = token;
        sendBusy = true; checkNote = new Msg("c_sending");
        RefreshCheck();
        ThreadPool.QueueUserWorkItem(delegate {
            // With once set, a POST that gets no answer is retried only if it surely was not sent,
            // so support never receives the same report twice; the timeout is 20 seconds.
            HttpRes r = Api.Req("POST", "/api/app/report", body, tok, 20000, true);
            Post(delegate {
                sendBusy = false;
                Log.W("проверка связи: отчёт в поддержку — " + Api.Describe(r));
                // 200 means sent and 429 has its own text; any other outcome wraps the message
                // from Api.UiError.
                checkNote = r.Code == 200 ? new Msg("c_sent") : r.Code == 429 ? new Msg("c_send_429") : new Msg("c_send_fail", Api.UiError(r));
                RefreshCheck();
            });
        });
    }

    // «Диагностика»: полный отчёт в буфер обмена — его вставляют в чат или письмо поддержке.
    void CopyDiag() {
        string txt = DiagReport();
        // Quiet mode leaves the clipboard alone and logs only the length. In both modes i_diag
        // follows, unless the clipboard write fails.
        if (Opt.QuietUi) Log.W("диагностика: отчёт собран, " + txt.Length + " знаков (тихий режим, буфер обмена не тронут)");
        else {
            try { Clipboard.SetText(txt); Log.W("диагностика: отчёт скопирован в буфер обмена"); }
            catch (Exception e) { Log.W("буфер обмена: " + e.Message); return; }
        }
        Info("i_diag");
    }

    // Сайт DalroTec через прокси: мс до ответа или −1.
    static long SiteMs(int port) {
        // The time covers the proxy connection and the HEAD answer. Any exception gives −1,
        // including the WebException that GetResponse throws for an HTTP error status.
        var sw = Stopwatch.StartNew();
        try {
            var q = (HttpWebRequest)WebRequest.Create(SiteUrl(""));
            q.Method = "HEAD";
            q.Timeout = q.ReadWriteTimeout = 8000;
            q.Proxy = new WebProxy("127.0.0.1", port);
            using (q.GetResponse()) { }
            return sw.ElapsedMilliseconds;
        } catch (Exception) { return -1; }
    }

    // Соединение TCP с входом: мс или −1.
    static long Reach(string host, int port) {
        var sw = Stopwatch.StartNew();
        try {
            // Wait(4000) returning false gives −1; a failed connect surfaces from Wait as an
            // AggregateException and is caught, also giving −1.
            using (var c = new TcpClient())
                return c.ConnectAsync(host, port).Wait(4000) ? sw.ElapsedMilliseconds : -1;
        } catch (Exception) { return -1; }
    }

    // Запущенные сетевые программы из CheckLogic.AppNames, кроме своих sslocal и sing-box.
    static List<string> NetApps(int[] own) {
        var res = new List<string>();
        // Only names listed in CheckLogic.AppNames count, after lower-casing. The route and probe
        // PIDs are skipped, as is any process OwnHelper accepts from its path and the data and exe
        // folders. Each name is added once, ignoring case.
        foreach (KeyValuePair<int, string> p in Terminals.ProcNames()) {
            string n = p.Value;
            if (Array.IndexOf(CheckLogic.AppNames, n.ToLowerInvariant()) < 0 || Array.IndexOf(own, p.Key) >= 0) continue;
            if (CheckLogic.OwnHelper(Route.ProcPath(p.Key), Opt.DataDir, Opt.ExeDir)) continue;
            if (!res.Exists(x => string.Equals(x, n, StringComparison.OrdinalIgnoreCase))) res.Add(n);
        }
        return res;
    }
}
