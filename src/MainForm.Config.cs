/*
 * Builds the local proxy configuration from the server's base info and keeps it fetched from the
 * server; it also runs the login, trial, notice and logout flows of the main form. FetchConfig
 * sends the request on the thread pool and hands the reply to OnConfig through Post. On success
 * OnConfig stores baseInfo and calls ApplyConfig, which writes only the files whose contents
 * differ and then restarts or starts the route engine once. Form fields such as token, baseInfo,
 * me, cfgBusy, cfgSeq, kickWhy and nextConfig carry state between the timer-driven calls, the
 * workers and the reply handlers. Login runs StartLogin, then Poll until LoginDone stores the
 * device token; Logout clears the token, deletes the stored files and stops the route.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;

internal partial class MainForm : Form, IMessageFilter {
    // имя acl-файла из конверта — только имя, без пути; иначе имя по умолчанию
    private static string AclName(object b) {
        string name = Json.Str(b, "acl_name");
        if (name == null) return "dalrotec.acl";
        // Path.GetFileName strips any directory part, so the name always resolves inside
        // Opt.DataDir. For example "..\x.acl" becomes "x.acl".
        name = Path.GetFileName(name);
        // The name needs at least one character before the extension: "a.acl" is kept, while
        // ".acl" (length 4) and "x.txt" fall back to the default name.
        return name.EndsWith(".acl", StringComparison.OrdinalIgnoreCase) && name.Length > 4
            ? name : "dalrotec.acl";
    }
    /// <summary>
    /// Returns the serialized proxy config and also returns the ACL text and name through out
    /// parameters. It throws InvalidDataException when Safe.Sslocal yields nothing, and ApplyConfig
    /// catches that to stop before any write. As side effects it updates entryMissing and
    /// droppedNote.
    /// </summary>
    private string BuildCfg(int port, bool direct, int extra, out string aclText, out string aclName) {
        aclName = AclName(baseInfo);
        aclText = Json.Str(baseInfo, "acl");
        // This is cleared on every build, so a stale value from an earlier base info does not
        // survive when the selected entry is found again.
        entryMissing = null;
        var dropped = new List<string>();
        bool missing;
        // Safe.Sslocal filters the server cfg for this port and the selected entry. It adds each
        // rejected item to dropped and reports through missing whether st.Entry was absent.
        var cfg = Safe.Sslocal(Json.Get(baseInfo, "cfg"), port, st.Entry, out missing, dropped);
        if (cfg == null) throw new InvalidDataException("нет cfg — в настройках ни одного годного сервера");
        // The server's locals are always replaced by the locally computed listeners for the port
        // and the extra port.
        cfg["locals"] = Route.Locals(port, extra);
        if (missing) entryMissing = st.Entry;
        string d = string.Join(", ", dropped.ToArray());
        // droppedNote starts as null and is compared as "", so the list is logged only when it
        // changes. An empty first build logs nothing, and the same non-empty list is logged once.
        if (d != (droppedNote ?? "")) {
            droppedNote = d;
            if (d != "") Log.W("настройки маршрута: отброшено (не из белого списка или неверное значение): " + d);
        }
        if (st.Bypass) {
            // сервер не прислал текст — имя подставляем, только если файл уже есть
            if (aclText != null || File.Exists(Path.Combine(Opt.DataDir, aclName))) cfg["acl"] = aclName;
        }
        // This assignment comes after the bypass one, so direct mode always wins over the bypass
        // ACL.
        if (direct) cfg["acl"] = OffAcl;
        return Json.Write(cfg);
    }

    private void ApplyConfig(string why) {
        // Nothing is built until OnConfig or stored data has supplied baseInfo.
        if (baseInfo == null) return;
        // Traffic goes direct when routing is switched off or when the ad object is active.
        bool direct = !st.RouteOn || ad.Active;
        bool udp = WantUdp();
        int extra = ExtraPort();
        string cfgText, sbText = null, aclText, aclName;
        // Both configs are built before anything touches disk, so a build failure leaves every
        // file and the running engine as they were.
        try {
            cfgText = BuildCfg(st.Port, direct, extra, out aclText, out aclName);
            if (udp) sbText = BuildSbCfg(st.Port, extra);
        } catch (Exception e) {
            Log.W("настройки маршрута не собраны: " + e.Message);
            return;
        }
        // byChanged covers the files used by the regular engine (ACLs and Route.CfgPath), and
        // sbChanged covers the UDP engine file. Each file is compared with its current contents
        // and rewritten only when it differs, so unchanged settings cause no restart.
        bool byChanged = false, sbChanged = false;
        try {
            // сначала всё на диск, потом один перезапуск
            if (st.Bypass && aclText != null) {
                string ap = Path.Combine(Opt.DataDir, aclName);
                if (Store.ReadOrNull(ap) != aclText) { Store.WriteAtomic(ap, aclText); byChanged = true; }
            }
            if (direct) {
                string op = Path.Combine(Opt.DataDir, OffAcl);
                if (Store.ReadOrNull(op) != OffAclText) { Store.WriteAtomic(op, OffAclText); byChanged = true; }
            }
            if (Store.ReadOrNull(Route.CfgPath) != cfgText) { Store.WriteAtomic(Route.CfgPath, cfgText); byChanged = true; }
            // The UDP config is written only in UDP mode. When UDP is off, the file keeps its old
            // contents.
            if (udp && Store.ReadOrNull(Route.SbCfgPath) != sbText) { Store.WriteAtomic(Route.SbCfgPath, sbText); sbChanged = true; }
        } catch (Exception e) {
            Log.W("настройки маршрута не записаны: " + e.Message);
            return;
        }
        // A true result from route.UseSingBox restarts the engine whatever the change flags say,
        // because switching UDP mode on or off also switches the engine.
        bool wanted = route.UseSingBox(udp);
        ad.Udp = udp;
        if (wanted) {
            // переключение режима UDP вкл/выкл — тоже переключение движка
            Log.W(udp ? "режим UDP: sing-box (hysteria2) вместо sslocal на порту " + st.Port + " (" + why + ")"
                      : "обычный режим: sslocal вместо sing-box на порту " + st.Port + " (" + why + ")");
            route.Restart(st.Port); SetChecking();
        } else if (udp ? sbChanged : byChanged) {
            Log.W((udp ? "sing-box-client.json" : "sslocal.json") + " изменён (" + why + ") — перезапуск " + route.Name);
            route.Restart(st.Port); SetChecking();
        } else {
            Log.W("настройки маршрута без изменений (" + why + ")");
            // With unchanged files, a stopped engine is still started, so this path also serves as
            // a cold start.
            if (!route.Running) route.Start(st.Port);
        }
        // SyncProbe runs on every path that got past the build and write steps.
        SyncProbe(why);
    }

    // список входов для настроек — только плановые (без резерва)
    private List<KeyValuePair<string, string>> Entries() {
        // The list comes from the first source that yields anything: "entries" nodes, then the
        // cfg.servers remarks, then two fixed nodes. The "reserve" node and repeated names are
        // skipped, and the first label seen wins. For example, nodes a, reserve, a give the single
        // pair (a, label of the first a).
        var res = new List<KeyValuePair<string, string>>();
        object[] es = baseInfo == null ? null : Json.Arr(baseInfo, "entries");
        if (es != null) foreach (object e in es) {
            string n = Json.Str(e, "node"); if (n == null || n == "reserve") continue;
            if (res.Exists(x => x.Key == n)) continue;
            res.Add(new KeyValuePair<string, string>(n, L.Node(n, Json.Str(e, "label"))));
        }
        if (res.Count == 0 && baseInfo != null) { // состав входов — только с сервера
            var servers = Json.Arr(Json.Get(baseInfo, "cfg"), "servers");
            if (servers != null) foreach (object s in servers) {
                string n = Json.Str(s, "remarks");
                if (!string.IsNullOrEmpty(n) && n != "reserve" && !res.Exists(x => x.Key == n))
                    res.Add(new KeyValuePair<string, string>(n, NodeLabel(n)));
            }
        }
        if (res.Count == 0) { // сервер ещё не прислал состав — минимальный запасной список
            res.Add(new KeyValuePair<string,string>("vvo", L.T("node_vvo")));
            res.Add(new KeyValuePair<string,string>("khv", L.T("node_khv")));
        }
        return res;
    }
    /// <summary>
    /// Takes the label of the first "entries" item whose node matches; the label may be null. A
    /// null node gives a dash.
    /// </summary>
    private string NodeLabel(string node) {
        if (node == null) return "—";
        string lbl = null;
        object[] es = baseInfo == null ? null : Json.Arr(baseInfo, "entries");
        if (es != null) foreach (object e in es) if (Json.Str(e, "node") == node) { lbl = Json.Str(e, "label"); break; }
        return L.Node(node, lbl);
    }

    private void FetchConfig() { FetchConfig(null); }
    private void FetchConfig(string why) {
        // запрос уже идёт — второй параллельно не шлём, а повторяем, когда этот закончится
        if (token != null && cfgBusy) { cfgAgain = true; return; }
        if (token == null || cfgBusy) return;
        // cfgStarted is what CfgWatch measures against. lastConfigAt is what CfgKick.Decide
        // throttles on.
        cfgBusy = true; lastConfigAt = cfgStarted = DateTime.Now;
        // Each request gets a new sequence number. OwnCfgReply later compares it with cfgSeq, so
        // only the reply to the newest request is applied.
        int seq = CfgRules.NewCfgReq(ref cfgSeq, ref kickWhy, why); // ответ узнаётся по номеру
        string tok = token;
        ThreadPool.QueueUserWorkItem(delegate {
            // отпечаток ждём не дольше 2 с, дальше запрос идёт без него
            if (!Fp.Wait(2000)) Log.W("настройки: отпечаток не собран за 2 с — запрос без него");
            HttpRes r = Api.Req("GET", "/api/app/config", null, tok, 20000);
            Post(delegate {
                if (!CfgRules.OwnCfgReply(seq, cfgSeq)) { // поздний ответ — уже идёт новый запрос
                    Log.W("настройки: поздний ответ (" + Api.Describe(r) + ") — уже идёт новый запрос, этот не применяем");
                    return;
                }
                // When cfgBusy is already false here, CfgWatch has given up on this request, but
                // the reply is still applied because its sequence number is current.
                if (!cfgBusy) Log.W("настройки: ответ пришёл после сторожа (" + (int)(DateTime.Now - cfgStarted).TotalSeconds + " с) — применяем");
                cfgBusy = false;
                if (tok == token) OnConfig(r);
                // The repeat is scheduled by moving nextConfig to now, instead of calling
                // FetchConfig from inside the reply handler.
                if (cfgAgain && token != null) { // просили повтор, пока шёл этот
                    cfgAgain = false;
                    nextConfig = DateTime.Now;
                    Log.W("настройки: запрос просили, пока шёл прежний, — запрашиваем снова");
                }
            });
        });
    }

    // единая точка просьбы о запросе настроек; отказ пишется в журнал с причиной
    private void KickConfig(string why, bool force = false) {
        DateTime now = DateTime.Now;
        // Decide returns a reason for skipping, or null when the request may go ahead, based on
        // the time of the last request, force, busy state and login state.
        string skip = cfgKick.Decide(now, lastConfigAt, force, cfgBusy, token != null);
        if (skip != null) {
            int n;
            // Skips are logged only for forced requests made while signed in. kickSkipLog.Allow
            // dedups the lines per reason and returns in n how many were suppressed.
            if (force && token != null && kickSkipLog.Allow(why, now, out n)) // отказы пишем дедупом
                Log.W("настройки: повод «" + why + "» пропущен (" + skip + ")" +
                    (n > 0 ? " — и ещё " + n + " раз с прошлой такой строки (пишем не чаще раза в 5 мин)" : ""));
            return;
        } else {
            kickSkipLog.Passed(why);
        }
        // The taken request is recorded, which can widen Gap and counts toward the forced-per-hour
        // limit that is logged below.
        cfgKick.Took(now, force);
        Log.W("настройки: запрос " + why +
            (cfgKick.Gap > CfgKick.GapMin ? " (следующий повод — не раньше " + cfgKick.Gap + " мин)" : "") +
            (force ? " (принудительных за час: " + cfgKick.ForcedLastHour(now) + " из " + CfgKick.ForceMaxHour + ")" : ""));
        FetchConfig(why);
    }
    private void CfgWatch(DateTime now) {
        // Acts only when a request is in flight and CfgKick.Stuck judges it overdue since
        // cfgStarted.
        if (!cfgBusy || !CfgKick.Stuck(cfgStarted, now)) return;
        // Clearing cfgBusy lets a new FetchConfig start. A late reply is still applied if its
        // sequence number is still current.
        cfgBusy = false; // считаем упавшим, следующий — по правилу ошибки
        // The wait uses the same 10 minutes as the error path in OnConfig.
        nextConfig = now.AddMinutes(10);
        cfgError = "запрос настроек висит дольше 60 с";
        Log.W("настройки: запрос висит дольше 60 с — считаем упавшим, следующий через 10 мин (по правилу ошибки)");
        CfgStuckAfter(now);
    }

    private void UpdateNotices(HttpRes r) {
        var bad = new List<string>();
        // Replies other than 200 (401 and 403 reach here) clear the notice list. Safe.Notices adds
        // each rejected notice to bad.
        notices = r.Code == 200 ? Safe.Notices(Json.Get(r.Json, "notices"), bad)
                                : new List<Notice>();
        TakeUdpHint();
        if (bad.Count > 0) Log.W("уведомления сервера: отброшено " + string.Join(", ", bad.ToArray()));
        // The saved notice state is loaded from disk only once there is a notice to check against
        // it.
        if (notices.Count > 0 && noticeState == null) noticeState = NoticeState.Load(NoticeState.FilePath);
        var sig = new List<string>();
        // The signature is "kind:id" joined by commas, for example "info:7,promo:9". It is logged
        // only when it differs from the last one.
        foreach (Notice x in notices) sig.Add(x.Kind + ":" + x.Id);
        string s = string.Join(",", sig.ToArray());
        if (s != noticeSig) {
            Log.W(s == "" ? "уведомлений сервера нет" : "уведомления сервера: " + s);
            noticeSig = s;
        }
        RefreshNotice();
        CheckNoticeToast();
    }

    // первое по порядку уведомление, если оно не скрыто
    private string VisibleNoticeId() {
        // Only the first notice is considered. If it is hidden, null is returned even when later
        // notices are visible.
        if (token == null || notices.Count == 0) return null;
        string id = notices[0].Id;
        if (noticeState != null && noticeState.IsHidden(id, NoticeRules.Now())) return null;
        return id;
    }

    private void NoticeClicked(Notice n, string how) {
        // Notices that carry an Action are passed to UdpHintClicked and are not marked as clicked
        // here.
        if (n.Action != null) {
            UdpHintClicked(n, how);
            return;
        }
        Log.W("уведомление сервера: " + how + " (" + n.Kind + ":" + n.Id + ")");
        if (noticeState == null) noticeState = NoticeState.Load(NoticeState.FilePath);
        // The click is marked and saved before the URL opens, so the state on disk records it even
        // if opening fails.
        noticeState.MarkClicked(n, NoticeRules.Now());
        noticeState.Save(NoticeState.FilePath);
        OpenUrl(n.Url);
        RefreshNotice();
    }

    // одна всплывашка за раз; отмеченная не показывается снова
    private void CheckNoticeToast() {
        // With no token or no notices, only the UDP hint toast is considered.
        if (token == null || notices.Count == 0) {
            CheckUdpHintToast();
            return;
        }
        long now = NoticeRules.Now();
        double session = (DateTime.Now - startedAt).TotalSeconds;
        string why;
        // The first notice that NoticeRules.ToastDue accepts is shown, marked and saved, then the
        // method returns. At most one toast per call, and the UDP hint toast only when no notice
        // was shown.
        foreach (Notice n in notices) {
            if (noticeState == null) noticeState = NoticeState.Load(NoticeState.FilePath);
            if (NoticeRules.ToastDue(n, noticeState, now, session, st.Notify, out why)) {
                noticeState.Mark(n, now);
                noticeState.Save(NoticeState.FilePath);
                NotifyUrl(n);
                return;
            }
        }
        CheckUdpHintToast();
    }

    private void OnConfig(HttpRes r) {
        DateTime now = DateTime.Now;
        bool missing;
        // A 200 reply whose servers cannot produce a usable config with entry "auto" is rejected.
        // baseInfo stays as it was and the next try is in 10 minutes. A 200 reply without a
        // servers array falls through to the last branch.
        if (r.Code == 200 && Json.Arr(Json.Get(r.Json, "cfg"), "servers") != null &&
            Safe.Sslocal(Json.Get(r.Json, "cfg"), st.Port, "auto", out missing, new List<string>()) == null) {
            // ответ пришёл, но годный сервер из него не получается
            cfgError = "настройки с сервера отвергнуты: ни одного годного сервера";
            Log.W(cfgError + " — работаем на прежних");
            nextConfig = now.AddMinutes(10);
        } else if (r.Code == 200 && Json.Arr(Json.Get(r.Json, "cfg"), "servers") != null) {
            // повод «по сбою маршрута» дал те же настройки, что и были, — сторож надолго
            if (kickWhy == "по сбою маршрута" &&
                Json.Write(Json.Get(r.Json, "cfg")) == Json.Write(Json.Get(baseInfo, "cfg")))
                cfgKick.Backoff();
            kickWhy = null; // повод исполнен
            // "fetched" is the current time in Unix seconds.
            var info = new Dictionary<string, object> { { "src", "server" }, { "fetched", (long)(DateTime.UtcNow - new DateTime(1970,1,1)).TotalSeconds } };
            // Only these keys are copied from the reply into the stored base info.
            foreach (string k in new[] { "cfg", "acl", "acl_name", "entries", "exits", "me", "udp" }) info[k] = Json.Get(r.Json, k);
            baseInfo = info; me = info["me"];
            ApplyReportGate(r.Json);
            Store.SaveBase(info);
            // A successful reply clears every earlier access-ended, blocked and error state before
            // the config is applied.
            cfgError = null; accessEnded = accessBlocked = false; accessCode = accessText = null; trialText = null; trialSt = TrialRules.On(TrialEvent.Config200, trialSt);
            Log.W("настройки с сервера получены (@" + (Json.Str(me, "username") ?? "?") + ")");
            ResetStaleEntry("настройки с сервера");
            ApplyConfig("настройки с сервера");
            // After success the next scheduled fetch is in 3 hours; error paths retry in 10
            // minutes.
            nextConfig = now.AddHours(3);
            if (view == "settings") FillEntries();
        } else if (r.Code == 401) {
            // токен отозван — возврат на вход
            Log.W("настройки: 401 — токен устройства отозван, нужен вход (" + (Json.Str(r.Json, "error") ?? "") + ")");
            // A revoked token is deleted from disk and memory. nextConfig is set to the maximum so
            // nothing is fetched until a new login.
            Store.DeleteToken();
            token = null; ReportReset(); ResetCfgRetries();
            nextConfig = DateTime.MaxValue;
            LoginFormReset(); ShowView("login");
            SetLoginStatus(new Msg("l_revoked"));
        } else if (r.Code == 403) {
            string renew = Json.Str(r.Json, "renew");
            bool blocked = renew == null; // пусто — учётку закрыли насовсем
            renew = renew ?? "";
            if (renew.StartsWith("t.me/")) renew = "https://" + renew;
            string cerr = Json.Str(r.Json, "code");
            // Any code other than the two known ones is treated as none.
            if (cerr != "trial_device" && cerr != "update_app") cerr = null; // только известные коды
            string cserverText = cerr != null ? ServerText(Json.Str(r.Json, "error")) : null;
            object m = Json.Get(r.Json, "me");
            if (Json.Obj(m) != null) me = m;
            bool site = NoticeRules.SiteAccount(me);
            string fallback = cerr == "update_app" ? (L.En ? "https://dalrotec.com/en/setup/" : "https://dalrotec.com/setup/")
                              : cerr == "trial_device" ? (L.En ? "https://dalrotec.com/en/pay/" : "https://dalrotec.com/pay/")
                              : site ? SiteUrl("account/") : "https://t.me/dalrotecbot";
            // The renew link is used only if Safe.Url accepts it. Otherwise the fallback is chosen
            // by the code, then by site account, then the bot link.
            renewUrl = Safe.Url(renew) ?? fallback;
            if (cerr != null) blocked = false;
            // neverTrial needs me.had_access to be a boolean false. A missing or non-boolean value
            // leaves it false.
            bool neverTrial = !blocked && cerr == null && Json.Get(me, "had_access") is bool &&
                              !(bool)Json.Get(me, "had_access");
            // The toast is shown only on the first 403, or when the blocked flag or the code
            // changes. Repeated identical 403 replies every 10 minutes stay quiet.
            if (!accessEnded || blocked != accessBlocked || cerr != accessCode) {
                Log.W("настройки: 403 — " + (cerr == "trial_device" ? "бесплатный период на этом компьютере уже был (trial_device)"
                     : cerr == "update_app" ? "сервер просит обновить программу (update_app)"
                     : blocked ? "доступ закрыт" : neverTrial ? "пробного доступа ещё не было (новая учётка) — кнопка пробы в окне"
                     : "доступ закончился") +
                    " (сервер: " + (Json.Str(r.Json, "error") ?? "") + ")");
                if (cerr == "trial_device")
                    Notify(new Msg("b_trial_device"), new Msg("b_trial_device_text"), ToolTipIcon.Warning);
                else if (cerr == "update_app")
                    Notify(new Msg("b_update_app"), new Msg("b_update_app_text"), ToolTipIcon.Warning);
                else if (blocked) Notify(new Msg("b_blocked"), new Msg("b_blocked_text"), ToolTipIcon.Warning);
                else if (!neverTrial) Notify(new Msg("b_ended"), new Msg(site ? "b_ended_text_site" : "b_ended_text"), ToolTipIcon.Warning);
            }
            accessCode = cerr; accessText = cserverText;
            accessEnded = true; accessBlocked = blocked;
            nextConfig = now.AddMinutes(10);
        } else {
            cfgError = Api.Describe(r);
            Log.W("настройки с сервера не получены: " + cfgError + " — работаем на прежних");
            nextConfig = now.AddMinutes(10);
            // Any other status, including network failures, keeps the old settings and retries in
            // 10 minutes.
            ResumeRetryMark();
        }
        kickWhy = null;
        // Notices come only with 200, 401 and 403. A parse failure clears them and the UDP hint
        // instead of failing the whole reply.
        if (r.Code == 200 || r.Code == 401 || r.Code == 403) {
            try { UpdateNotices(r); }
            catch (Exception ex) {
                notices = new List<Notice>(); udpHint = null;
                Log.W("уведомления сервера: сбой разбора (" + ex.GetType().Name + ": " + ex.Message + ") — без них"); }
        }
        // The expiry warning is checked only after a successful reply that left access open.
        if (r.Code == 200 && !accessEnded) CheckExpiry();
        RefreshAll();
    }
    private string EndedKey(string key) {
        // Picks the text key for the ended state. The two known codes add their suffix. Site
        // accounts get "_site" only when that key exists in L, for example "x" becomes "x_site".
        if (accessCode == "trial_device") return key + "_trial";
        if (accessCode == "update_app") return key + "_update";
        return NoticeRules.SiteAccount(me) && L.Has(key + "_site") ? key + "_site" : key;
    }

    // пробный доступ — по кнопке
    private bool NoTrial() {
        // True only for a signed-in account whose access ended without being blocked and without a
        // code, and whose me.had_access is a boolean false.
        if (!accessEnded || accessBlocked || accessCode != null || token == null) return false;
        object had = Json.Get(me, "had_access");
        return had is bool && !(bool)had;
    }
    private void RequestTrial() {
        if (token == null || trialBusy) return;
        if (!TrialRules.CanRequest(trialSt)) return;
        // SendConsent decides from trialSt whether the request includes consent, and TrialBody
        // builds the body to match.
        bool withConsent = TrialRules.SendConsent(trialSt); // согласие отметили в программе — шлём с ним
        trialBusy = true; string tok = token;
        Log.W(withConsent ? "проба: согласие отмечено в программе — запрос с consent" : "проба: запрос кнопкой в программе");
        var body = TrialRules.TrialBody(withConsent);
        // This refresh runs after trialBusy is set, so the notice area can show the request as
        // running.
        RefreshNotice();
        ThreadPool.QueueUserWorkItem(delegate {
            if (!Fp.Wait(2000)) Log.W("проба: отпечаток не собран за 2 с — запрос без него");
            AuthRes r = EmailAuth.SendClear("/api/app/trial", body, tok, null);
            Post(delegate {
                trialBusy = false; RefreshNotice();
                // trialBusy is cleared first, so a reply for an old token still frees the button
                // but changes nothing else.
                if (tok != token) return;
                if (Json.Obj(r.Me) != null) me = r.Me;
                // A renew link given as "t.me/..." gets an https scheme before validation.
                string renew = r.Renew != null && r.Renew.StartsWith("t.me/") ? "https://" + r.Renew : r.Renew;
                if (r.Kind == AuthKind.Sent || r.Kind == AuthKind.Ok) {
                    trialText = null;
                    trialSt = TrialRules.AfterTrial(trialSt, r.Kind, r.Code, r.ErrCode, r.NeedConsent, renew, SiteUrl("account/"), r.Raw, L.En, withConsent);
                    if (withConsent) Log.W("проба: выдана после согласия в программе");
                    // The new access status comes with the config, so the config is fetched at
                    // once.
                    nextConfig = DateTime.Now; FetchConfig(); // новый статус придёт с настройками
                } else if (r.Kind == AuthKind.Fallback) { // у сервера нет выдачи в приложении — сайт
                    Log.W("проба в программе пока недоступна — открываем профиль на сайте");
                    OpenUrl(SiteUrl("account/"));
                    // After falling back to the site profile, the config is checked again in 2
                    // minutes.
                    nextConfig = DateTime.Now.AddMinutes(2);
                } else if (r.ErrCode == "trial_device" || r.ErrCode == "update_app") { // проба не выдана
                    bool upd = r.ErrCode == "update_app";
                    accessCode = r.ErrCode; accessText = upd ? null : r.Text;
                    renewUrl = Safe.Url(renew) ?? (upd ? (L.En ? "https://dalrotec.com/en/setup/" : "https://dalrotec.com/setup/")
                                                       : (L.En ? "https://dalrotec.com/en/pay/" : "https://dalrotec.com/pay/"));
                    if (upd) Notify(new Msg("b_update_app"), new Msg("b_update_app_text"), ToolTipIcon.Warning);
                    else Notify(new Msg("b_trial_device"), new Msg("b_trial_device_text"), ToolTipIcon.Warning);
                } else {
                    // On 409 a valid renew link from the reply replaces renewUrl before AfterTrial
                    // updates the trial state.
                    if (r.Code == 409 && Safe.Url(renew) != null) renewUrl = Safe.Url(renew);
                    trialSt = TrialRules.AfterTrial(trialSt, r.Kind, r.Code, r.ErrCode, r.NeedConsent, renew, SiteUrl("account/"), r.Raw, L.En, withConsent);
                    if (trialSt.InApp)
                        Log.W("проба: сервер просит согласие (409 need_consent) — галочка согласия в программе, документ: " + trialSt.Links[2]);
                    else if (trialSt.ProfileUrl != null)
                        Log.W("проба: сервер просит принять согласие на сайте (409 need_consent" +
                            (withConsent ? " и после consent из программы" : "") + ") — кнопка «Открыть профиль»: " + trialSt.ProfileUrl.Split('?')[0]);
                    // 409 and 401 refetch the config at once. 202 schedules the fetch in 45
                    // seconds. Other codes keep the current schedule.
                    if (r.Code == 409 || r.Code == 401) { nextConfig = DateTime.Now; FetchConfig(); }
                    else if (r.Code == 202) nextConfig = DateTime.Now.AddSeconds(45);
                    // The server's text is preferred. Otherwise network and rate-limit failures
                    // get local messages, and everything else shows none.
                    trialText = r.Text ?? (r.Kind == AuthKind.Net ? L.T("e_net") : r.Kind == AuthKind.Limited ? L.T("e_429") : null);
                }
                RefreshAll();
            });
        });
    }

    // текст ошибки сервера для показа — с ограничением длины
    private static string ServerText(string s) {
        return Safe.ShowText(s, 600);
    }

    // ---- доступ ----
    // своё окно о скором окончании доступа — один раз
    private void CheckExpiry() {
        string why;
        // ExpiryDue decides from the expiry time, the current time, expiryWarned and the notices,
        // and returns a reason in why.
        bool due = NoticeRules.ExpiryDue(Json.Long(me, "expires", 0), NoticeRules.Now(), expiryWarned, notices, out why);
        // When it is not due and the reason mentions renewal, that reason is logged once per run
        // through expiryRenewLogged.
        if (!due) { if (why != null && why.Contains("продлении") && !expiryRenewLogged) { expiryRenewLogged = true; Log.W("доступ заканчивается: " + why); } return; }
        // expiryWarned limits the warning to once until LoginDone or Logout resets it.
        expiryWarned = true;
        bool site = NoticeRules.SiteAccount(me);
        Log.W("доступ заканчивается: своё окно (" + (site ? "учётка сайта — профиль" : "Telegram — бот") + ")");
        Notify(new Msg("b_ending"), new Msg(site ? "b_ending_text_site" : "b_ending_text", Expires()),
            ToolTipIcon.Warning);
    }
    private string Expires() {
        long at = Json.Long(me, "expires", 0);
        // Expiry is Unix seconds converted to local time. For example 86400 is 2 January 1970 UTC
        // before conversion. Zero or a missing value gives null.
        return at > 0 ? L.Date(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(at).ToLocalTime()) : null;
    }

    // ---- вход в аккаунт ----
    private void SetLoginButtons(bool on) { bLoginTg.Enabled = on || loginTok != null; bLoginGoogle.Enabled = on || loginTok != null; bLoginEmail.Enabled = on || loginTok != null; }
    // Telegram — ссылка из ответа; Google и почта — страница сайта
    private void OpenLogin(string mode) {
        if (mode == "tg") { OpenUrl(loginLink); return; }
        // Google and email build the site URL from loginSite and mode. "tg" instead uses the link
        // the server returned.
        string url = LoginLinks.Site(loginSite, mode, L.En);
        Log.W("вход: страница сайта — " + LoginLinks.Describe(url));
        OpenUrl(url);
    }

    private void StartLogin(string mode) {
        // Any mode other than google or email is treated as Telegram.
        if (mode != "google" && mode != "email") mode = "tg";
        bool site = mode != "tg"; // google/email — на сайте; неизвестное — Telegram
        // While the started login has not expired, no new request is sent; the same token's page
        // is opened again.
        if (loginTok != null && DateTime.Now < loginUntil) { // уже начат — та же кнопка открывает снова
            OpenLogin(mode);
            loginWait = new Msg(site ? "l_wait_" + mode : "l_wait_tg_again");
            SetLoginStatus(loginWait);
            return;
        }
        SetLoginButtons(false);
        SetLoginStatus(new Msg("l_getting"));
        int seq = lfSeq;    // ответ login/start, пришедший уже при другом входе, не применяется
        // lfSeq changes when another login path finishes. gen changes with each new start. A reply
        // is applied only if both still match.
        int gen = ++loginStartGen;
        ThreadPool.QueueUserWorkItem(delegate {
            var body = new Dictionary<string, object> { { "os", "win" }, { "name", Environment.MachineName }, { "version", Opt.Version } };
            HttpRes r = Api.Req("POST", "/api/app/login/start", body, null, 15000);
            Post(delegate {
                if (!CfgRules.LoginStartFresh(seq, lfSeq, token != null) || gen != loginStartGen) {
                    Log.W("вход: ответ login/start (" + Api.Describe(r) + ") пришёл после входа другим способом, отправки формы, сброса формы или начала нового входа — не применяем");
                    // For a stale reply, CfgRules.StaleStartButtons decides from gen,
                    // loginStartGen and lfBusy whether the buttons are re-enabled.
                    if (CfgRules.StaleStartButtons(gen, loginStartGen, lfBusy)) SetLoginButtons(true);
                    return;
                }
                string t = Json.Str(r.Json, "token");
                if (r.Code != 200 || string.IsNullOrEmpty(t)) {
                    Log.W("вход: login/start — " + Api.Describe(r));
                    SetLoginStatus(new Msg("l_start_failed", Api.UiError(r)));
                    SetLoginButtons(true);
                    return;
                }
                loginTok = t; loginLink = Json.Str(r.Json, "link");
                loginSite = Json.Str(r.Json, "site");
                // The login lifetime is at least 30 seconds and defaults to 600. For example,
                // expires_in 10 gives 30 seconds.
                loginUntil = DateTime.Now.AddSeconds(Math.Max(30, Json.Long(r.Json, "expires_in", 600)));
                // The first poll waits 2 seconds. After that, each reply schedules the next poll 2
                // seconds later.
                nextPoll = DateTime.Now.AddSeconds(2);
                Log.W("вход: начат (" + (mode == "google" ? "Google" : mode == "email" ? "почта и пароль" : "Telegram") + ")");
                OpenLogin(mode);
                loginWait = new Msg(site ? "l_wait_" + mode : "l_wait_tg");
                SetLoginStatus(loginWait);
                SetLoginButtons(true);
            });
        });
    }

    private void CancelLogin() {
        loginTok = null;
        SetLoginButtons(true);
    }

    private void Poll() {
        // At most one poll runs at a time, and only after nextPoll.
        if (loginTok == null || pollBusy || DateTime.Now < nextPoll) return;
        if (DateTime.Now > loginUntil) {
            Log.W("вход: время ожидания вышло");
            loginTok = null;
            SetLoginStatus(new Msg("l_timeout"));
            SetLoginButtons(true);
            return;
        }
        pollBusy = true;
        string t = loginTok;
        ThreadPool.QueueUserWorkItem(delegate {
            var body = new Dictionary<string, object> { { "token", t } };
            HttpRes r = Api.Req("POST", "/api/app/login/poll", body, null, 15000);
            Post(delegate {
                pollBusy = false;
                nextPoll = DateTime.Now.AddSeconds(2);
                if (t != loginTok) return;                      // вход отменили или начали заново
                string dt = Json.Str(r.Json, "device_token");
                // Success needs code 200, ok true and a non-empty device_token.
                if (r.Code == 200 && Json.Bool(r.Json, "ok", false) && !string.IsNullOrEmpty(dt)) {
                    loginTok = null;
                    LoginDone(dt, Json.Get(r.Json, "me"), "Telegram или сайт");
                } else if (r.Code == 200 && Json.Bool(r.Json, "pending", false)) {
                    TimeSpan left = loginUntil - DateTime.Now;
                    // A pending reply after a failed poll brings back the waiting message.
                    if (loginMsg != null && loginMsg.Key == "l_retrying") loginMsg = loginWait; // ошибка запроса прошла
                    // The remaining time is shown as minutes and seconds. For example, 125 seconds
                    // shows as "2:05".
                    loginLeft = ((int)left.TotalMinutes) + ":" + left.Seconds.ToString("00");
                    ShowLoginStatus();
                } else if (r.Code == 410) {
                    Log.W("вход: ссылка устарела (410)");
                    loginTok = null;
                    SetLoginStatus(new Msg("l_expired"));
                    SetLoginButtons(true);
                } else if (r.Code == 403) {
                    Log.W("вход: 403 (" + (Json.Str(r.Json, "error") ?? "") + ")");
                    loginTok = null;
                    SetLoginStatus(new Msg("l_blocked"));
                    SetLoginButtons(true);
                } else { // сетевой сбой или неожиданный ответ — ждём дальше
                    // Failures keep the login token and keep polling. Only the first of a run of
                    // failures is logged.
                    if (loginMsg == null || loginMsg.Key != "l_retrying")
                        Log.W("вход: login/poll — " + Api.Describe(r) + ", пробуем ещё");
                    SetLoginStatus(new Msg("l_retrying", Api.UiError(r)));
                }
            });
        });
    }

    private void LoginDone(string dt, object m, string how) {
        if (loginTok != null) // начатый вход через Telegram/сайт ещё не закрыт — закрываем
            Log.W("вход: начатый вход через Telegram/сайт отменён — вход уже выполнен (" + how + ")");
        loginTok = null; lfSeq++;
        try {
            // If the token cannot be saved, the login still applies for this session.
            Store.SaveToken(dt);
        } catch (Exception e) { // вход состоялся, сохранить не получилось — не падаем
            Log.W("device.dat не записан: " + e.Message);
        }
        token = dt; me = m;
        // Notices, retries and access state from any earlier account are cleared before the first
        // config fetch.
        notices = new List<Notice>(); ResetCfgRetries(); udpHint = null; noticeSig = "";
        ReportReset();
        accessEnded = accessBlocked = false; accessCode = accessText = null; trialText = null; trialSt = TrialRules.On(TrialEvent.SignIn, trialSt); expiryWarned = false;
        Log.W("вход выполнен (" + how + "): @" + (Json.Str(me, "username") ?? "?") +
            (Json.Str(me, "account") != null ? ", учётка " + Json.Str(me, "account") : ""));
        LoginFormReset(); SetLoginStatus(null); SetLoginButtons(true);
        ShowView("main");
        // Moving nextConfig to now, along with the direct FetchConfig call, loads config and
        // notices without waiting for the timer.
        nextConfig = DateTime.Now;                              // настройки и уведомления — сразу
        FetchConfig(); RefreshAll();
    }

    private void Logout(bool confirm, bool all = false) {
        if (confirm && !Ask(all ? "q_logout_all" : "q_logout")) return;
        hour.Clear();
        string tok = token;
        // The server-side revoke runs in the background with the captured token. Local sign-out
        // does not wait for it.
        if (tok != null) ThreadPool.QueueUserWorkItem(delegate { Revoker.Send(tok, all, 15000); }); // выйти и на сервере
        token = null;
        Store.DeleteToken();
        ReportReset(); ResetCfgRetries();
        LeaveAutoDirect("выход из аккаунта");
        // The probe and the engine are stopped before their config files are deleted.
        StopProbe();
        route.Stop();
        Store.Del(Store.BasePath);
        Store.Del(Route.CfgPath);
        Store.Del(Route.SbCfgPath);
        baseInfo = null; me = null;
        accessEnded = accessBlocked = false; accessCode = accessText = null; trialText = null; trialSt = TrialRules.On(TrialEvent.SignOut, trialSt); expiryWarned = false;
        // A nextConfig of the maximum value stops scheduled fetches until the next login.
        notices = new List<Notice>(); udpHint = null; noticeSig = ""; nextConfig = DateTime.MaxValue;
        hist.Clear(); lastRoute = lastDirect = -1; state = 1;
        Log.W("выход из аккаунта: device.dat, base.json, sslocal.json, sing-box-client.json удалены, " + route.Name + " остановлен");
        LoginFormReset(); SetLoginStatus(null);
        ShowView("login");
        RefreshAll();
    }

    // ---- проверка и таймер ----
    private void SetChecking() {
        // первая проверка после перезапуска движка — через секунду
        nextVpn = DateTime.Now.AddSeconds(1);
        // After an engine restart, checking starts over: the first VPN check is in one second, the
        // first measure in two seconds, and the failure counters are reset.
        warm.Restart();
        state = 1; fails = 0; ad.ResetFails(); nextMeasure = DateTime.Now.AddSeconds(2); RefreshAll();
    }

}
