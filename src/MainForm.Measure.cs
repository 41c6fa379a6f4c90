/*
 * Runs the form's periodic measure-and-react loop and its update pipeline. OnTick runs on the UI
 * thread. It starts background jobs, each gated by its own next-time field and busy flag: network
 * change, DNS lookup, VPN and system proxy check, update check. It calls Measure when nextMeasure
 * is due. Measure copies the mode state, times the route or probe port and the direct port on a
 * thread-pool thread, then posts the result back. OnProbeMeasured or OnMeasured then update
 * history, fail counters, notifications and auto-direct transitions, and RefreshAll redraws the
 * hero, tiles, table and tray. Updates move through updStage (null, "downloading", "ready",
 * "error") from CheckUpdate to StartUpdate, IdleCheck and Install, with two small data files
 * limiting waits and retries.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Management;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Web;
using System.Windows.Forms;
using System.Net;
using System.Net.Sockets;
using System.Web.Script.Serialization;

internal partial class MainForm : Form, IMessageFilter
{
    /// <summary>
    /// Manual «Restart» button: drop alt mode, then restart from scratch.
    /// </summary>
    void RestartRoute()
    {
        Log.W("перезапуск по кнопке");
        LeaveAutoDirect("кнопка «Перезапустить» — сразу пробуем маршрут");
        // RetryUdp reports whether UDP mode was re-armed; the log line is written only in that
        // case.
        if (ad.RetryUdp()) Log.W("режим UDP: снова пробуем UDP (кнопка «Перезапустить»)");
        // The config is re-applied only when one is loaded, and the process is restarted only if
        // it is already running; a stopped route is left for the Ensure pass in OnTick.
        if (baseInfo != null) { ApplyConfig("перезапуск"); if (route.Running) route.Restart(st.Port); }
        if (token != null && !cfgBusy)
        {
            // A press within 5 minutes of the last config fetch reuses the current config, and no
            // fetch starts while one is in flight.
            if ((DateTime.Now - lastConfigAt).TotalMinutes > 5) FetchConfig();
        }
        SetChecking();
    }

    void Measure()
    {
        // Set before queuing so OnTick cannot start a second measurement; only the posted callback
        // clears it.
        measuring = true;
        // The worker reads only these copies, so the ports and mode it measures match the state
        // captured here even if the form changes meanwhile.
        int rport = st.Port, pport = probePort; bool auto = ad.Active; bool udp = ad.Udp;
        bool running = auto ? probe.Running : route.Running;
        // Quick is true in auto-direct or UDP mode, or after any route or UDP failure, and is
        // passed straight to Route.Measure.
        bool quick = auto || udp || ad.Fails > 0 || ad.UdpFails > 0;
        Msg lastErr = auto ? probe.LastErr : route.LastErr;
        string why = lastErr != null ? lastErr.Ru() : null;
        string pname = auto ? "проба" : route.Name;
        ThreadPool.QueueUserWorkItem(delegate
        {
            string rerr = null, rkind = null;
            // A stopped process is not measured at all; r stays -1.
            long r = running ? Route.Measure(auto ? pport : rport, true, quick, out rerr, out rkind) : -1;
            // For a stopped process the error text is the last stored error, or a generic
            // not-started phrase, and the kind becomes "probe_down" in auto mode or "down"
            // otherwise.
            if (!running) { rerr = why ?? (auto ? "проба не запущена" : pname + " не запущен"); rkind = auto ? "probe_down" : "down"; }
            string dk;
            // The direct measurement always uses the route port with the flag false, whatever the
            // mode.
            long d = Route.Measure(rport, false, out dk);
            // netUp is true only when both measurements failed while NetKind still reports a
            // network other than "none".
            bool netUp = r < 0 && d < 0 && Route.NetKind() != "none";
            Post(delegate
            {
                measuring = false;
                // Режим сменился, пока замеряли: результат относится к старому состоянию
                // и устарел; через секунду замер повторится.
                if (auto != ad.Active || udp != ad.Udp) { nextMeasure = DateTime.Now.AddSeconds(1); return; }
                // The report gets every fresh cycle before the result is split between probe
                // handling and route handling.
                report.Cycle(st.RouteOn, r, d, rkind, warm.FailOk(DateTime.UtcNow, false), netUp);
                if (auto) OnProbeMeasured(r, d, rerr);
                else OnMeasured(r, d, rerr, running);
            });
        });
    }

    void OnProbeMeasured(long p, long d, string err)
    {
        DateTime now = DateTime.Now;
        // RefreshAll shows lastProbe in the route tile while auto-direct is active.
        lastProbe = p;
        hour.AddCycle(DateTime.UtcNow, p, d, warm.FailOk(DateTime.UtcNow, false));
        hist.Add(new Sample { T = now, Route = -2, Direct = d });   // -2 = нет осмысленного маршрута
        // History holds a rolling window of about 10.5 minutes; older samples are dropped on every
        // add.
        hist.RemoveAll(delegate (Sample s) { return (now - s.T).TotalMinutes > 10.5; });
        // With lastRoute at -2, the route tile shows neither a time nor a no-answer mark; in auto
        // mode the probe value replaces it anyway.
        lastRoute = -2; lastDirect = d;
        ResumeRetryTick(p, d);
        // OnProbe receives only whether the probe answered; the consecutive-success count it keeps
        // is ProbeOk, used in the log line below.
        AdAct act = ad.OnProbe(now, p >= 0);
        Log.W("автопереход: проба " + (p >= 0 ? p + " мс" : "нет ответа (" + err + ")")
            + ", напрямую " + (d >= 0 ? d + " мс" : "нет ответа")
            + ", ответов подряд " + ad.ProbeOk + (ad.ProbeOk < AutoDirect.AD_BACK ? " из " + AutoDirect.AD_BACK : "")
            + (act == AdAct.None && ad.ProbeOk >= AutoDirect.AD_BACK ? " — ждём выдержку " + (int)ad.MinStayNow.TotalSeconds + " с (напрямую " + (int)(now - ad.Since).TotalSeconds + " с)" : ""));
        // Interval depends on window visibility, so a hidden window is measured at the rate
        // AutoDirect.Interval gives for that case.
        nextMeasure = now.AddSeconds(Interval());
        // Проба не отвечает, а напрямую ответ есть — подтянем конфиг.
        if (p < 0 && d >= 0) KickConfig("по сбою маршрута", false);
        // Only an explicit Return action leaves direct mode; success short of AD_BACK in a row, or
        // inside the minimum stay, keeps it.
        if (act == AdAct.Return) ReturnToRoute(p);
        RefreshAll();
    }

    void OnMeasured(long r, long d, string err, bool running)
    {
        DateTime now = DateTime.Now;
        bool proxy = !st.RouteOn;                 // маршрут выключен — это замер самого прокси
        // With the route off, a successful measurement of the proxy itself is stored as -2, so it
        // is not charted as route time; a failure keeps -1. Example: r=120 gives -2, and r=-1
        // stays -1.
        long histRoute = (proxy && r >= 0) ? -2 : r;
        // Hourly statistics count only cycles where the route is on.
        if (!proxy) hour.AddCycle(DateTime.UtcNow, r, d, warm.FailOk(DateTime.UtcNow, false));
        hist.Add(new Sample { T = now, Route = histRoute, Direct = d });
        hist.RemoveAll(delegate (Sample s) { return (now - s.T).TotalMinutes > 10.5; });
        lastRoute = histRoute; lastDirect = d;
        ResumeRetryTick(r, d);
        bool ud = ad.Udp;
        // In UDP mode only a route that is on and a loaded config are needed. In TCP mode the
        // AutoDirect setting and a running process are also required.
        bool adEligible = ud ? (st.RouteOn && baseInfo != null) : (st.RouteOn && st.AutoDirect && running && baseInfo != null);
        AdAct act = ad.OnRoute(adEligible, r >= 0, d >= 0);
        // The count before this cycle lets the log below record the first success after a run of
        // failures.
        int failsBefore = fails;

        if (r >= 0)
        {
            // Any success clears the fail counter, returns state to working, marks that the route
            // has worked at least once and resets the config kick.
            fails = 0; state = 0; routeOkOnce = true; cfgKick.Reset(); lastRouteErr = null;
            // The back-online toast fires only if a dead toast was shown, so each outage gives at
            // most one pair.
            if (failNotified)
            {
                failNotified = false;
                if (proxy) Notify(new Msg("b_proxy_back"), new Msg("b_proxy_back_text"), ToolTipIcon.Info);
                else Notify(new Msg("b_route_back"), new Msg("b_route_back_text", r), ToolTipIcon.Info);
            }
        }
        else
        {
            // Example: process running, first failure, fails=1, state unchanged. Second failure,
            // fails=2, state becomes 2. If the process is gone, a single failure is enough.
            fails++;
            lastRouteErr = err;
            // «Не работает» только по двум провалам подряд или если сам процесс упал.
            if (fails >= 2 || !route.Running)
            {
                // DownNotify weighs whether a dead toast is already shown, auto-direct
                // eligibility, direct reachability, prior success and ended access.
                if (RouteRules.DownNotify(failNotified, adEligible, d >= 0, state == 0 || routeOkOnce, accessEnded))
                {
                    failNotified = true;
                    if (proxy) Notify(new Msg("b_proxy_dead"), new Msg("b_proxy_dead_text"), ToolTipIcon.Warning);
                    else Notify(new Msg("b_route_dead"), new Msg("b_route_dead_text"), ToolTipIcon.Warning);
                }
                // State 2 is set whether or not the toast was shown; RefreshAll uses it to show
                // "no connection".
                state = 2;
            }
        }

        // Healthy cycles are not logged; only failures and the first success after failures are.
        if (r < 0 || failsBefore > 0)
            Log.W("замер: " + (proxy ? "прокси (маршрут выкл.) " : (ud ? "маршрут (UDP) " : "маршрут ")) + (r >= 0 ? r + " мс" : "нет ответа (" + err + ")")
                + ", напрямую " + (d >= 0 ? d + " мс" : "нет ответа")
                + ((adEligible && r < 0 && ud) ? ", провалов UDP подряд " + ad.UdpFails + (ad.UdpFails >= AutoDirect.UDP_FAILS && d < 0 ? " — напрямую тоже нет ответа, остаёмся на UDP" : " из " + AutoDirect.UDP_FAILS) : "")
                + ((adEligible && r < 0 && !ud) ? ", провалов подряд " + ad.Fails + (ad.Fails >= AutoDirect.AD_FAILS && d < 0 ? " — напрямую тоже нет ответа, напрямую не переходим" : " из " + AutoDirect.AD_FAILS) : ""));

        nextMeasure = now.AddSeconds(Interval());
        // A config kick is asked for only on route failure with the route on; CfgKick.RouteFail
        // decides from the fail count and direct reachability.
        if (!proxy && r < 0 && CfgKick.RouteFail(fails, d >= 0))
            KickConfig("по сбою маршрута", false);
        // At most one transition runs per cycle, chosen by ad.OnRoute above.
        if (act == AdAct.GoDirect) EnterAutoDirect(d);
        else if (act == AdAct.ToTcp) FallToTcp(d);
        RefreshAll();
    }

    // Measurement interval; depends on whether the window is shown.
    int Interval()
    {
        // The window counts as shown only when it is visible and not minimized.
        return ad.Interval(Visible && WindowState != FormWindowState.Minimized);
    }

    /// <summary>
    /// Every block below is gated by its own next-time field, so a fast timer only does each job at
    /// its own pace.
    /// </summary>
    void OnTick()
    {
        DateTime now = DateTime.Now;
        Poll();
        LoginFormTick(now);
        ReportTick(now);
        ScanTerminals(now);

        if (now >= nextEnsure)
        {
            // Network, process and probe checks run every 30 seconds.
            nextEnsure = now.AddSeconds(30);
            string ip = Route.PhysicalIp();
            // A UDP retry is asked for only when a new address appears, not when the network is
            // lost. The config kick also requires resumeAt to be DateTime.MaxValue.
            if (ip != netIp) { string prev = netIp; netIp = ip; if (ip != null) RetryUdp("сменилась сеть: " + (prev ?? "нет сети") + " → " + ip); if (ip != null && resumeAt == DateTime.MaxValue) KickConfig("после смены сети", false); }
            // If node died, restart it now instead of waiting up to a minute.
            if (baseInfo != null || File.Exists(Route.CfgPath)) route.Ensure(st.Port);
            EnsureProbe();      // restart the probe candidate if it died, so it's ready
        }
        // Автозапуск пропал из HKCU Run — восстанавливаем. Раз в 10 минут, не на каждом тике.
        if (now >= nextAutoRun)
        {
            // The autorun check runs every 10 minutes; the log reports whether the restored value
            // actually reads back.
            nextAutoRun = now.AddMinutes(10);
            if (st.AutoStart && !AutoRun.IsOn()) { AutoRun.Set(true); Log.W("автозапуск: значение " + Opt.RunName + " пропало из HKCU Run — восстановлено (" + (AutoRun.IsOn() ? "есть" : "не вышло") + ")"); }
        }

        // Прогрев привязан к процессу: сменился pid — прогрев с нуля.
        int curPid = ad.Active ? probe.Pid : route.Pid;
        if (curPid != warmPid) { warmPid = curPid; warm.Restart(); }
        // Пока прогрев не завершён, отмечаем, занят ли порт процессом.
        if (warm.Pending) warm.FailOk(DateTime.UtcNow, Route.PortOwner(ad.Active ? probePort : st.Port) > 0);

        // fapi.binance.com IP update (every 10 min)
        if (now >= nextFapi && !fapiBusy)
        {
            // The next time is set before the lookup, so a failing lookup is retried only after 10
            // minutes.
            nextFapi = now.AddMinutes(10);
            fapiBusy = true;
            ThreadPool.QueueUserWorkItem(delegate
            {
                string found = null;
                // The first IPv4 address wins. Lookup errors are swallowed, and fapiIp keeps its
                // old value when nothing is found.
                try { foreach (IPAddress ip in Dns.GetHostAddresses(Route.Fapi)) { if (ip.AddressFamily == AddressFamily.InterNetwork) { found = ip.ToString(); break; } } } catch { }
                Post(delegate { fapiBusy = false; if (found != null) fapiIp = found; });
            });
        }

        // VPN name + system proxy check, in the background every 30s
        if (now >= nextVpn && !vpnBusy)
        {
            nextVpn = now.AddSeconds(30);
            vpnBusy = true;
            // The ports and address are read on the UI thread and handed to the worker as copies.
            int[] vports = ProxyPorts();
            string vfapi = fapiIp;
            ThreadPool.QueueUserWorkItem(delegate
            {
                // ReadVpn does the slow reads here; the delegate it returns only applies results
                // on the UI thread.
                MethodInvoker apply = ReadVpn(vports, vfapi);
                Post(delegate { vpnBusy = false; apply(); });
            });
        }

        // A measurement starts only when none is in progress, one is due, and there is a config or
        // a running process.
        if (!measuring && now >= nextMeasure && (baseInfo != null || route.Running))
            Measure();

        CfgWatch(now);
        ResumeTick(now);

        if (token != null && !cfgBusy && now >= nextConfig) FetchConfig();
        // Объявления — проверка каждые 30 с.
        if (now >= nextNoticeCheck)
        {
            nextNoticeCheck = now.AddSeconds(30);
            CheckNoticeToast();
            // The notice panel is rebuilt only when the notice to show has changed.
            if (VisibleNoticeId() != noticeVisibleId) RefreshNotice();
        }
        // Незавершённый отзыв ключа — повторяем раз в 10 минут.
        if (now >= nextRevoke)
        {
            nextRevoke = now.AddMinutes(10);
            // A pending revoke is retried off the UI thread; Revoker.Retry runs with no callback.
            if (Store.HasRevoke())
                ThreadPool.QueueUserWorkItem(delegate { Revoker.Retry(); });
        }

        // updBusy keeps a slow check from overlapping the next one.
        if (!updBusy && now >= nextUpdate) CheckUpdate(false);
        // Auto-install is separate from download: the build sits in Ready until
        // the proxy has had no connections for 2 minutes in a row.
        if (updStage == "ready" && st.AutoUpdate && updInfo != null && now >= nextIdleCheck)
        {
            nextIdleCheck = now.AddSeconds(30);
            IdleCheck(now);
        }
        // The graph is repainted every tick while the main view is shown, so it scrolls even
        // without new samples.
        if (view == "main" && Visible && graph != null && st.ShowGraph) graph.Invalidate();
        CheckTick(now);
    }

    // VPN, системный прокси и VPN на пути к Binance — на рабочем потоке; возвращает ApplyVpn с итогом для UI-потока.
    MethodInvoker ReadVpn(int[] vports, string vfapi)
    {
        // Defaults stay null or false for anything not read before an exception.
        string rName = null, rPx = null, rWarn = null, rWhy = null; bool physGw = false;
        try
        {
            rName = Route.VpnName();
            physGw = Route.PhysicalIp() != null;
            rPx = VpnWarn.ReadSysProxy(vports);
            rWarn = VpnWarn.TrafficVpn(vfapi, physGw, out rWhy);
        }
        catch (Exception e) { rWhy = "ошибка проверки: " + e.GetType().Name; }
        // The closure captures the locals, so ApplyVpn sees exactly this run's results.
        return delegate { ApplyVpn(rName, physGw, rPx, rWarn, rWhy); };
    }

    // Проверка обновлений. Только проверка — download just records what's available.
    // Если авто-установка включена, скачанное поставится в своё окно простоя; иначе — на кнопку.
    void CheckUpdate(bool manual)
    {
        // Cleared only in the posted callback, so OnTick starts no second check meanwhile.
        updBusy = true;
        ThreadPool.QueueUserWorkItem(delegate
        {
            Msg status; UpdateInfo found = null;
            // A throwing check becomes a status message; found stays null and the update logic
            // below is skipped.
            try { found = Updater.Check(out status); }
            catch (Exception e) { status = new Msg("u_check_error", e.Message); }
            Post(delegate
            {
                // The next scheduled check is 6 hours out, whatever the result and even after a
                // manual check.
                updBusy = false; nextUpdate = DateTime.Now.AddHours(6);
                updStatus = status;
                // The label may not exist or may be disposed when the callback runs, so it is
                // checked first.
                if (updLabel != null && !updLabel.IsDisposed) updLabel.Text = ShortUpd(status);
                Log.W("проверка обновлений" + (manual ? " (вручную)" : "") + ": " + status.Ru());

                if (found != null)
                {
                    bool obsolete;
                    // OnCheck decides whether found replaces the current build; adopting it drops
                    // any queued re-release. It also reports through obsolete whether the current
                    // stage no longer applies.
                    if (UpdRules.OnCheck(updInfo, updStage, found, out obsolete))
                    { updInfo = found; updNext = null; }
                    // Пока качали или ставили старый билд, перевыпустили файл под ту же
                    // версию — следующей попыткой по новой записи.
                    else if (UpdRules.TakeNext(updInfo, found)) updNext = found;
                    // An obsolete build resets the stage, file, notices, idle timer and retry
                    // counters, so the new build starts from scratch.
                    if (obsolete)
                    {
                        updStage = null; updFile = null; updNotified = false; idleSince = null; updOldNotified = false;
                        updRetries = updWaited = 0;
                    }
                    else if (UpdRules.RetryAfterError(updStage, st.AutoUpdate, manual,
                                 updErr != null ? updErr.Key : null, ref updRetries, ref updWaited))
                    {
                        // RetryAfterError advances the retry counters by reference; clearing the
                        // stage lets the StartUpdate call below download again.
                        Log.W("обновление " + found.Version + ": после ошибки (" + (updErr != null ? updErr.Ru() : "?") + ") — повтор скачивания (" + updRetries + "-й)");
                        updStage = null; updFile = null;
                    }
                    else if (updStage == "error" && st.AutoUpdate)
                        Log.W("обновление " + found.Version + ": после ошибки повтор — через " + (UpdRules.ChecksBefore(updRetries, updErr != null ? updErr.Key : null) - updWaited) + " плановых проверок (раз в 6 ч)");
                    // With auto-update, a download starts only from a null stage; "downloading",
                    // "ready" and "error" are left alone. Without it, the user is notified once
                    // per build.
                    if (st.AutoUpdate)
                    { if (updStage == null) StartUpdate(false); }
                    else if (!updNotified)
                    {
                        updNotified = true;
                        Notify(new Msg("b_available", found.Version), new Msg("b_available_text"), ToolTipIcon.Info);
                    }
                }
                RefreshNotice();
            });
        });
    }

    // Download the new build (if not there yet); then install — now, or when idle.
    void StartUpdate(bool now)
    {
        // Nothing happens without a known build, and a second download never starts while one is
        // running.
        if (updInfo == null || updStage == "downloading") return;
        // An already downloaded file is installed only on an explicit request; otherwise IdleCheck
        // installs it later.
        if (updStage == "ready" && updFile != null && File.Exists(updFile))
        { if (now) Install("кнопка «Обновить сейчас»"); return; }

        // The build is captured so the callback can tell by reference whether updInfo changed
        // during the download.
        UpdateInfo info = updInfo;
        updStage = "downloading";
        updDl = info;
        Log.W("обновление: скачиваем " + info.Version);
        RefreshNotice();
        ThreadPool.QueueUserWorkItem(delegate
        {
            Msg derr;
            // The download runs through UpdRules.Guarded; a null file means failure, with the
            // reason in derr.
            string file = UpdRules.Guarded(Updater.Download, info, out derr);
            Post(delegate
            {
                // updDl is cleared only if it still points to this download, not to a newer one.
                if (ReferenceEquals(updDl, info)) updDl = null;
                // Пока качали, в окно пришло другое обновление: результат устарел и ставить нельзя.
                if (!ReferenceEquals(info, updInfo))
                {
                    // The stale file is deleted unless the current build has the same version.
                    if (file != null && (updInfo == null || updInfo.Version != info.Version)) Store.Del(file);
                    // StaleStage decides from the stage and whether another download is running; a
                    // stale "downloading" is reset and, with auto-update, a download of the newer
                    // build starts.
                    if (UpdRules.StaleStage(updStage, updDl != null))
                    {
                        updStage = null;
                        Log.W("обновление " + info.Version + ": ответ скачивания устарел (уже " + (updInfo != null ? updInfo.Version : "—") + ") — сбросили «скачиваем»");
                        if (st.AutoUpdate && updInfo != null) StartUpdate(false);
                        RefreshNotice();
                    }
                    return;
                }
                if (file == null)
                {
                    // The stage becomes "error", and the waited-check counter restarts for the new
                    // error.
                    SetUpdErr(derr);
                    // Пока качали, файл той же версии перевыпустили — следующая попытка по новой записи.
                    if (UpdRules.TakeNext(updInfo, updNext)) { Log.W("обновление " + info.Version + ": пока качали, файл перевыпустили — следующая попытка по новой записи"); updInfo = updNext; }
                    // A queued re-release is used at most once, adopted or not.
                    updNext = null;
                    Log.W("обновление " + info.Version + " не скачано: " + (derr != null ? derr.Ru() : "?"));
                    RefreshNotice();
                    return;
                }
                // Stage "ready" with updFile set is what StartUpdate, IdleCheck and Install check
                // for.
                updFile = file; updStage = "ready";
                // Records when this version started waiting, unless it is already recorded.
                MarkWait(info.Version);
                Log.W("обновление " + info.Version + " скачано, размер и sha256 сошлись: " + Path.GetFileName(file));
                if (now) { Install("кнопка «Обновить»"); return; }
                idleSince = null; lastConnCount = -2; nextIdleCheck = DateTime.Now;  // ждём простоя — пробуем сразу
                if (st.AutoUpdate && !updNotified)
                {
                    updNotified = true;
                    Notify(new Msg("b_downloaded", info.Version), new Msg("b_downloaded_text"), ToolTipIcon.Info);
                }
                RefreshNotice();
            });
        });
    }

    // Auto-install window: no connections to the proxy for 2 minutes straight.
    void IdleCheck(DateTime now)
    {
        // The caller runs this only with stage "ready" and updInfo set.
        string vname = updInfo.Version;
        // After more than 3 days of waiting, auto-install stops for this version; the warning and
        // notice appear once.
        if (WaitTooLong(vname))
        {
            idleSince = null;
            if (!updOldNotified)
            {
                updOldNotified = true;
                Log.W("обновление " + vname + " ждёт больше 3 суток — автоустановки нет, только кнопкой");
                Notify(new Msg("b_too_long"), new Msg("b_too_long_text", vname), ToolTipIcon.Warning);
                RefreshNotice();
            }
            return;
        }
        if (RecentlyAttempted(vname)) { idleSince = null; return; } // повтор только через сутки или вручную
        int own;
        // own counts the app's own measurement connections; the log reports it alongside the
        // total.
        int conns = Route.ProxyConnections(ProxyPorts(), out own);
        // conns < 0 — таблица TCP не прочитана: «не знаем» не считается простоем.
        if (conns != 0)
        {
            // The count is logged only when it changes, so a steady busy proxy does not flood the
            // log.
            if (conns != lastConnCount)
                Log.W("обновление " + vname + " ждёт: к прокси подключено соединений " + (conns < 0 ? "? (таблица TCP не прочитана)" : conns.ToString()) + ", своих (замер) " + own);
            lastConnCount = conns;
            idleSince = null;
            return;
        }
        // The first idle check only starts the clock, and any later nonzero count restarts it.
        if (idleSince == null)
        {
            idleSince = now;
            lastConnCount = 0;
            Log.W("обновление " + vname + ": к прокси никто не подключён (своих соединений замера " + own + ") — ставим, если так будет 2 минуты подряд");
            return;
        }
        // Checks run every 30 seconds, so idle seen at 0 s installs at the 120 s check; 119 leaves
        // room for timer jitter.
        if ((now - idleSince.Value).TotalSeconds >= 119)
            Install("к прокси никто не подключён 2 минуты (своих соединений замера сейчас " + own + ")");
    }

    void SetUpdErr(Msg e)
    {
        // Stage "error" stops further downloads until a check decides to retry.
        updStage = "error"; updErr = e;
        UpdRules.OnNewError(ref updWaited);     // новая ошибка — счёт заново
    }

    // Run the installer now.
    void Install(string reason)
    {
        // Without a downloaded file and a known build there is nothing to run.
        if (updFile == null || updInfo == null) return;
        string vname = updInfo.Version;
        MarkAttempt(vname);   // перед запуском: аварийный выход всё равно считается попыткой
        Log.W("обновление " + vname + ": ставим — " + reason);
        string err;
        FileStream guard = Updater.Recheck(updFile, updInfo, out err);   // сверка с актуальным latest.json перед запуском
        // A file that no longer matches is deleted and recorded as a hash error, so a later check
        // can download it again.
        if (guard == null)
        {
            Log.W("обновление " + vname + ": перед запуском файл не сошёлся с latest.json (" + err + ") — не запускаем, скачаем заново");
            Store.Del(updFile); updFile = null;
            SetUpdErr(new Msg("u_err_sha"));
            RefreshNotice();
            return;
        }
        string runErr = null;
        // The stream returned by Recheck stays open until Run returns, then it is disposed.
        using (guard)
        {
            // On a successful launch the app quits at once so the installer can replace it.
            if (Updater.Run(updFile, out runErr))
            {
                Log.W("запущен установщик " + vname + " (/S /update, размер и sha256 сверены перед запуском) — выходим");
                Quit();
                return;
            }
        }
        // The run error text is used as the message key; "u_err_launch" is the default.
        SetUpdErr(new Msg(runErr ?? "u_err_launch"));
        RefreshNotice();
    }

    // Версия, ждущая установки, и когда она скачана — для предела в 3 суток.
    static string WaitPath { get { return Path.Combine(Opt.DataDir, "update_wait.txt"); } }
    static void MarkWait(string version)
    {
        // The file holds "version ticks"; a missing file reads as an empty string and never
        // matches a version.
        string[] mk = (Store.ReadOrNull(WaitPath) ?? "").Split(' ');
        if (mk.Length == 2 && mk[0] == version) return;   // уже отмечен этот же ждущий билд — исходное время сохраняем, иначе счётчик 3-х суток сбрасывался бы при каждой пересборке файла
        // Write failures are ignored; then WaitTooLong simply never trips for this version.
        try { File.WriteAllText(WaitPath, version + " " + DateTime.UtcNow.Ticks); } catch { }
    }
    static bool WaitTooLong(string version)
    {
        string[] mk = (Store.ReadOrNull(WaitPath) ?? "").Split(' ');
        long ticks;
        // False when the file is missing, names another version or has unparsable ticks; only a
        // stored UTC time more than 3 days old gives true.
        return mk.Length == 2 && mk[0] == version && long.TryParse(mk[1], out ticks)
            && (DateTime.UtcNow - new DateTime(ticks, DateTimeKind.Utc)).TotalDays > 3;
    }

    // Последняя попытка установки (успешный запуск или сбой) — повтор не чаще раза в сутки.
    static string AttemptPath { get { return Path.Combine(Opt.DataDir, "update_attempt.txt"); } }
    static void MarkAttempt(string version)
    {
        // Each attempt overwrites the file, so only the most recent version and time count.
        try { File.WriteAllText(AttemptPath, version + " " + DateTime.UtcNow.Ticks); } catch { }
    }
    static bool RecentlyAttempted(string version)
    {
        try
        {
            string[] at = (Store.ReadOrNull(AttemptPath) ?? "").Split(' ');
            long ticks;
            // True only for the same version within 24 hours; any read or parse problem counts as
            // no recent attempt.
            return at.Length == 2 && at[0] == version && long.TryParse(at[1], out ticks)
                && (DateTime.UtcNow - new DateTime(ticks, DateTimeKind.Utc)).TotalHours < 24;
        }
        catch { return false; }
    }
    void RefreshAll()
    {
        // Called before the main view is built, it does nothing.
        if (hero == null) return;
        Theme t = Ui.T;
        bool on = st.RouteOn;
        bool configured = baseInfo != null || route.Running;
        string title, status, detail = ""; Color col; Icon ic;

        // Branch order is the priority: not configured, then auto-direct, then failure (state 2),
        // then route off, then working (state 0), else checking. Auto-direct therefore wins over a
        // failed state.
        if (!configured)
        {
            title = L.T("hero_not_set"); status = L.T("hero_no_key"); col = t.Bad;
            detail = token != null && accessEnded
                ? L.T(accessBlocked ? "hero_access_blocked" : NoTrial() ? "hero_no_trial" : EndedKey("hero_access_ended"))
                : L.T("hero_sign_in_hint");
            ic = icoBad;
        }
        else if (on && ad.Active)
        {
            title = L.T("hero_on"); status = L.T("hero_ad"); col = t.Warn;
            // A route error takes precedence. Otherwise progress shows ProbeOk out of AD_BACK,
            // with ProbeOk capped at AD_BACK.
            detail = route.LastError ?? L.F("hero_ad_detail", Math.Min(ad.ProbeOk, AutoDirect.AD_BACK), AutoDirect.AD_BACK);
            ic = icoWait;
        }
        else if (state == 2)
        {
            title = on ? L.T("hero_on") : L.T("hero_off");
            status = on ? L.T("hero_no_conn") : L.T("hero_proxy_dead"); col = t.Bad;
            detail = route.LastError ?? (on && accessEnded ? L.T(accessBlocked ? "hero_access_blocked" : NoTrial() ? "hero_no_trial" : EndedKey("hero_access_ended")) : L.T("hero_check_net"));
            ic = icoBad;
        }
        else if (!on)
        {
            title = L.T("hero_off"); status = L.T("hero_direct"); col = t.Muted; ic = icoOff;
        }
        else if (state == 0)
        {
            // The time is shown only once a real route time exists; -1 and -2 show the plain
            // working text.
            title = L.T("hero_on"); status = lastRoute >= 0 ? L.F("hero_working_ms", lastRoute) : L.T("hero_working"); col = t.Good; ic = icoOk;
        }
        else
        {
            title = L.T("hero_on"); status = L.T("hero_checking"); col = t.Warn; ic = icoWait;
        }

        // Маршрут включён, а выбранного входа нет в конфиге — поясняем.
        if (detail == "" && on && entryMissing != null) detail = L.F("entry_missing", NodeLabel(entryMissing));
        // UDP-режим работает на запасном — поясняем.
        if (detail == "")
        {
        if (on && configured && st.UdpMode
            && ad.UdpFallback && !ad.Active) detail = L.T("hero_udp_fallback");
        }
        statusTitle = title; statusText = status; statusDetail = detail;
        hero.Title = title; hero.Status = status; hero.StatusColor = col; hero.Hint = L.F("hero_hint", st.Port);
        // Detail turns red only when not configured, or when failed outside auto-direct.
        hero.Detail = detail; hero.DetailColor = (state == 2 && !ad.Active) || !configured ? t.Bad : t.Muted;
        // Высота шапки — по переносу длинной строки.
        int nh = hero.NeedH(detail, hero.Width);
        if (nh != heroH) { heroH = nh; LayoutMain(); Relayout(); }
        hero.Caption = L.T(on && configured ? "power_on" : "power_off");
        // The power switch reads as on only when the route is on and something is configured.
        hero.Power.On = on && configured;
        hero.Invalidate(); hero.Power.Invalidate();

        tileRoute.Caption = L.T(on ? "tile_route" : "tile_route_off");
        tileRoute.Off = !on;
        // A no-answer mark needs lastRoute -1 and some history; -2 or an empty history shows a
        // dash.
        tileRoute.Bad = on && lastRoute == -1 && hist.Count > 0;
        tileRoute.Value = !on ? "—" : (lastRoute >= 0 ? L.F("val_ms", lastRoute) : (lastRoute == -1 && hist.Count > 0 ? L.T("no_answer") : "—"));
        // In auto-direct the route tile shows the probe result instead, and a missing probe value
        // counts as bad.
        if (on && ad.Active)
        {
            tileRoute.Bad = lastProbe == null || lastProbe < 0;
            tileRoute.Value = (lastProbe != null && lastProbe >= 0) ? L.F("val_ms", lastProbe) : L.T("no_answer");
        }
        tileDirect.Bad = lastDirect < 0 && hist.Count > 0;
        tileDirect.Value = lastDirect >= 0 ? L.F("val_ms", lastDirect) : (hist.Count > 0 ? L.T("no_answer") : "—");
        tileRoute.Invalidate(); tileDirect.Invalidate();
        if (st.ShowGraph) graph.Invalidate();

        // Hour summary shows under the same conditions as the tiles.
        bool showHour = on && configured;
        hourLabel.Text = showHour ? hour.Text(DateTime.UtcNow) : "";
        // If the summary wraps, its row is taller and the layout is redone.
        int hh = showHour
            && Ui.Measure(hourLabel.Text, hourLabel.Font, hourLabel.Width).Height
                > Ui.Measure("Ag", hourLabel.Font).Height * 3 / 2
            ? 34 : 18;
        // Layout is redone only when visibility or height changes, not on every refresh.
        if (showHour != hourShown || hh != hourH) { hourShown = showHour; hourH = hh; LayoutMain(); Relayout(); }

        RefreshUdpRow();
        RefreshTable(); RefreshWarn(true);
        if (view == "settings") ShowPortHint();
        trayIcoBase = ic;
        trayTip = L.F("tray_tip", on ? status : L.T("tray_tip_off"));
        // The tray item offers the opposite of the current state and is disabled without a loaded
        // config.
        RefreshTray(); trayRoute.Text = L.T(on ? "tray_route_off" : "tray_route_on"); trayRoute.Enabled = baseInfo != null;
        RefreshNotice();
    }

    string VpnText()
    {
        // Until the first VPN check lands, a dash is shown.
        if (!vpnKnown) return "—";
        if (vpnName == null) return L.T("vpn_none");
        return L.F(vpnBad ? "vpn_cant" : "vpn_bypass", vpnName);
    }

    void RefreshTable()
    {
        if (vEntry == null) return;
        Theme t = Ui.T; bool on = st.RouteOn;
        // Entry details come from the probe process while auto-direct is active, otherwise from
        // the route process.
        Route ar = ad.Active ? probe : route;
        if (!on)
        {
            vEntry.Text = L.T("entry_route_off");
        }
        else if (st.Entry == "auto" || entryMissing != null)
        {
            // A missing manual entry falls back to the current node.
            vEntry.Text = ar.ActiveNode != null && ar.Running ? L.F("entry_auto_now", NodeLabel(ar.ActiveNode)) : L.T("entry_auto");
        }
        else vEntry.Text = L.F("entry_manual", NodeLabel(st.Entry));
        // In UDP mode, outside auto-direct, the entry text is wrapped in the UDP format.
        if (on && ad.Udp && !ad.Active) vEntry.Text = L.F("entry_udp", vEntry.Text);

        object[] exits = baseInfo == null ? null : Json.Arr(baseInfo, "exits");
        List<string> names = new List<string>(); int ips = 0;
        if (exits != null) foreach (object node in exits)
        {
            // Exits may be plain strings or objects with node and label fields.
            string s = node is string ? (string)node : L.Node(Json.Str(node, "node"), Json.Str(node, "label"));
            if (string.IsNullOrEmpty(s) || s == "—") continue;
            // Strings matching IpRe are only counted, not listed.
            if (IpRe.IsMatch(s)) { ips++; continue; }
            if (!names.Contains(s)) names.Add(s);
        }
        // With no named exits, a generic exit label is shown.
        if (names.Count == 0) names.Add(L.T("node_exit"));
        string exit = string.Join(", ", names.ToArray());
        // The address count is added only when more than one such exit exists.
        vExit.Text = ips > 1 ? L.ExitIps(exit, ips) : exit;
        vVpn.Text = VpnText(); vVpn.ForeColor = vpnBad ? t.Bad : t.Text;
        string exp = Expires();
        // Blocked beats no trial, which beats ended, which beats an expiry date. A config without
        // a sign-in shows the installer text.
        vAccess.Text = accessBlocked ? L.T("access_blocked")
            : NoTrial() ? L.T("access_none")
            : accessEnded ? L.T(EndedKey("access_ended"))
            : exp != null ? L.F("access_until", exp)
            // Config came from the installer, not from a signed-in account.
            : (token == null && baseInfo != null) ? L.T("access_installer")
            : "—";
        // Ended access is red, except in the no-trial case.
        vAccess.ForeColor = accessEnded && !NoTrial() ? t.Bad : t.Text;
        RefreshAccessRow();
        string acc, username;
        // Name and @username are joined and trimmed; when both are missing, a generic signed-in
        // text is used.
        if (token != null) { acc = Json.Str(me, "name"); username = Json.Str(me, "username"); vAccount.Text = ((acc ?? "") + (username != null ? " @" + username : "")).Trim(); if (vAccount.Text == "") vAccount.Text = L.T("acc_signed_in"); lnkAccount.Text = L.T("sign_out"); }
        else { vAccount.Text = L.T("acc_signed_out"); lnkAccount.Text = L.T("sign_in"); }
        lnkAccount.Width = lnkAccount.PreferredW;  // ширина по тексту ссылки
        // The link is right-aligned to the 432 mark and centered vertically in the 28-unit row
        // that starts at 146, all scaled by D.
        lnkAccount.Location = new Point(D(432f) - lnkAccount.Width, D(146f) + (D(28f) - lnkAccount.Height) / 2);
        // The account text fills the space up to the link, minus a 6-unit gap.
        vAccount.Width = lnkAccount.Left - vAccount.Left - D(6f);
        // Proxy address row: port 1080 when it is ours, a "busy" note when it was wanted but taken.
        bool skip = route.Want1080 && route.Busy1080 != null && !route.Has1080;
        vAddr.Text = route.Has1080 ? L.F("addr_1080", st.Port)
            : skip ? L.F("addr_1080_busy", st.Port)
            : VpnWarn.Addr(st.Port);
        vAddr.ForeColor = skip ? Ui.T.Warn : Ui.T.Text;
        // Why 1080 is skipped isn't on the clipboard, only in the hover tooltip.
        if (tips != null) tips.SetToolTip(vAddr, skip ? Busy1080Hint() : null);
        // "Copied" feedback expires on its own.
        string copyLabel = copyFlash.Label(DateTime.UtcNow);
        // The text is set only when it changes, so the button is not redrawn every refresh.
        if (copyBtn.Text != copyLabel) copyBtn.Text = copyLabel;
    }
}
