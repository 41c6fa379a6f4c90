/*
 * Drives the status parts of the main window: the "Access" row in the info card, the
 * VPN/system-proxy banner with its tray toasts, the single notice strip, tray balloons and
 * dialogs, link opening, showing and closing the window, and the diagnostic report. ApplyVpn
 * stores the detector's result and calls UpdateWarn. UpdateWarn picks one banner condition into
 * warnNow, decides whether a toast is due, then calls RefreshWarn to size and lay out the banner.
 * WarnOk and WarnExpand also read warnNow and call RefreshWarn. Signature fields such as
 * accessRowSig, vpnFullSig and warnSig keep the log to one line per real change. When Opt.QuietUi
 * is set, dialogs, balloons and clipboard writes are replaced by log lines.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;

partial class MainForm {
    void RefreshAccessRow() {              // строка «Доступ» в карточке: ссылка «Продлить» и выделение перед окончанием срока
        // Can run before the card's controls exist or after they are disposed, so it returns
        // quietly in that case.
        if (lnkAccess == null || lnkAccess.IsDisposed || infoCard == null) return;
        Theme t = Ui.T;
        // The profile is passed only while a token exists, so after sign-out the rules see no
        // account. Ended and blocked access are merged into one flag.
        var r = NoticeRules.AccessLink(notices, token != null ? me : null, NoticeRules.Now(),
            accessEnded || accessBlocked);
        int y = 118;                       // строка «Доступ» в карточке
        Color bg = r.Warn ? t.WarnSoft : t.Card;
        // The highlight band starts at the row top and gets height D(28) only while r.Warn is set.
        // A height of 0 draws no band, but HiFill is still set.
        infoCard.HiTop = D(y); infoCard.HiH = r.Warn ? D(28) : 0; infoCard.HiFill = t.WarnSoft;
        // infoNames[4] is the row's name label. The name label, the value and the link all share
        // one back colour, so the band looks continuous behind them.
        infoNames[4].BackColor = vAccess.BackColor = lnkAccess.BackColor = bg;
        infoNames[4].ForeColor = r.Warn ? t.Text : t.Muted;
        if (r.Warn && !accessEnded) vAccess.ForeColor = t.Text;   // при истечении срока цвет значения не меняем
        lnkAccess.Visible = r.Key != null;
        if (r.Key != null) {
            string txt = L.T(r.Key);
            if (lnkAccess.Text != txt) lnkAccess.Text = txt;      // без лишней отрисовки — строка обновляется каждую секунду
            lnkAccess.Width = lnkAccess.PreferredW;
            // Right-aligns the link at D(432) and centres it vertically in the row. For example,
            // with D(28) = 28 and a link 20 pixels high, its top is the row top plus (28 − 20) / 2
            // = 4.
            lnkAccess.Location = new Point(D(432) - lnkAccess.Width, D(y) + (D(28) - lnkAccess.Height) / 2);
            // Shrinks the value label so it ends D(6) before the link and its text does not run
            // under it. Without a link, the value gets the fixed width D(272).
            vAccess.Width = lnkAccess.Left - vAccess.Left - D(6);
        } else vAccess.Width = D(272);
        // The signature joins the link key, the warn flag and the notice kind. A row refreshed
        // every second then logs only when one of these changes.
        string sig = (r.Key ?? "-") + (r.Warn ? "/warn" : "") + (r.N != null ? "/" + r.N.Kind : "");
        if (sig != accessRowSig) { accessRowSig = sig; Log.W("строка «Доступ»: " + (r.Key == null ? "без ссылки"
            : (r.Key == "acc_survey" ? "ссылка опроса" : "«Продлить»") + (r.Warn ? ", выделена (≤ 3 суток)" : "")
            + (r.N != null ? " (" + r.N.Kind + ")" : ""))); }
        infoCard.Invalidate();
    }

    void AccessLinkClick() {               // «Продлить» в строке «Доступ»
        // Recomputes the same rule instead of trusting the last refresh, so the click acts on the
        // state at click time.
        var r = NoticeRules.AccessLink(notices, token != null ? me : null, NoticeRules.Now(),
            accessEnded || accessBlocked);
        if (r.Key == null) return;
        // A server notice behind the link is handled by NoticeClicked, with its source label for
        // the log. Without one, the target depends on whether the account is a site account.
        if (r.N != null) NoticeClicked(r.N, "строка «Доступ»");
        else {
            Log.W("строка «Доступ»: «Продлить» — " + (NoticeRules.SiteAccount(me) ? "профиль на сайте" : "бот"));
            if (NoticeRules.SiteAccount(me)) OpenUrl(SiteUrl("account/")); else OpenTg("https://t.me/dalrotecbot?start=renew");
        }
    }

    void CopyAddr() {                       // «Копировать» в строке «Терминал должен подключаться через»
        // Port 1080 is used when the route holds it, otherwise the port from the settings.
        string addr = VpnWarn.Addr(route.Has1080 ? Opt.Port1080 : st.Port);   // адрес точно такой, как в таблице
        // In quiet mode the clipboard is left alone, but the flash and the table refresh below
        // still run.
        if (Opt.QuietUi) { Log.W("адрес для терминала: «Копировать» (тихий режим, буфер обмена не тронут): " + addr); }
        else {
            try { Clipboard.SetText(addr); Log.W("адрес для терминала скопирован: " + addr); }
            catch (Exception e) { Log.W("буфер обмена: " + e.Message); return; }
        }
        copyFlash.Hit(DateTime.UtcNow);
        // Stop then Start restarts the timer's interval, so a second click counts from its own
        // time.
        copyTimer.Stop(); copyTimer.Start();   // таймер сразу, чтобы менять вид без зависимости от перерисовки
        RefreshTable();                         // вид кнопки меняется сразу
    }

    void ToggleGraph() {                    // кнопка графика задержек
        // The setting is saved at once. The graph changes the window's layout, so both layout
        // passes run before the graph is redrawn.
        st.ShowGraph = !st.ShowGraph; st.Save();
        Log.W("настройка: график за 10 минут " + (st.ShowGraph ? "показан" : "скрыт"));
        LayoutMain(); Relayout();
        if (st.ShowGraph) graph.Invalidate();
    }

    void ApplyVpn(string vpn, bool physGw, string px, string wname, string fwhy) {   // результат детектора VPN и системного прокси — плашка VPN
        // While the route runs, traffic counts as passing by the VPN when the route has a BoundIp.
        // Otherwise the physGw flag from the detector decides.
        bool passes = route.Running ? route.BoundIp != null : physGw;   // трафик может идти мимо VPN
        string sig = (vpn ?? "") + "|" + (wname ?? "");
        // Logs only when the VPN name or the banner name changes, and only if at least one of them
        // is set.
        if (sig != vpnFullSig) { vpnFullSig = sig; if (vpn != null || wname != null) Log.W("VPN: " + (wname != null
            ? "трафик идёт через «" + wname + "» — плашка" : "«" + vpn + "» не несёт трафик — без плашки, строка VPN в карточке как раньше") + " (" + fwhy + ")"); }
        // Keeps two flags. warnVpnBad goes with the banner name and feeds UpdateWarn. vpnBad goes
        // with the plain VPN name used elsewhere in the window.
        vpnWarnName = wname; warnVpnBad = wname != null && !passes;
        vpnBad = vpn != null && !passes;
        // vpnKnown marks that the detector has reported at least once.
        vpnName = vpn; vpnKnown = true; sysProxy = px;
        RefreshTable(); UpdateWarn();
    }

    Label WarnLbl(Font f) {                  // для строк плашки VPN/прокси — фон задаётся в RefreshWarn
        // AutoSize is off because RefreshWarn sets every bound. UseMnemonic is off so an '&' in a
        // VPN or proxy name shows as written.
        var l = new Label { Font = f, ForeColor = Ui.T.Text, UseMnemonic = false, AutoSize = false };
        vpnBox.Controls.Add(l); return l;
    }

    void UpdateWarn() {                     // плашка про VPN и чужой системный прокси — состояние по детектору
        long now = VpnWarn.Now();
        WarnCond wc = VpnWarn.Detect(vpnWarnName, warnVpnBad, sysProxy);
        // Forget may change stored banner state and warnGone. Its result says whether the settings
        // need saving, and it is merged with the toast save below.
        bool save = VpnWarn.Forget(st, wc, now, ref warnGone);
        bool keyOrRoute = baseInfo != null || route.Running;   // ключ от сервера уже есть или маршрут работает
        // A condition is shown only while the route setting is on and a key or a running route
        // exists. Otherwise pick is null even when wc is set.
        WarnCond pick = VpnWarn.Pick(wc, st.RouteOn && keyOrRoute);
        if (pick != null) pick.TermsFull = pick.Kind == "proxy" && VpnWarn.AllFull(terms);
        string prev = VpnWarn.PrevKey(pick);
        // A toast is a candidate only when the banner key differs from the one of the last call,
        // and never for the green ProxyOk banner.
        string why; bool toast = prev != warnPrevKey && pick != null && !pick.ProxyOk;   // своя зелёная плашка уведомления не даёт
        // The keyOrRoute check is only evaluated when a toast is a candidate; the log text describes it
        // as the first 20 seconds after launch.
        bool held = toast && VpnWarn.ToastHeld(warnStart, now);
        // The terminal-lag check runs only when the toast is not already held by the launch delay.
        bool lag = toast && !held && VpnWarn.TermsLag(pick, termScanned, termMode, TermRouteMode());
        bool skip = held || lag;
        if (held) Log.W("плашка VPN/прокси: уведомление у часов отложено — первые 20 с после запуска");
        else if (lag) Log.W("плашка VPN/прокси: уведомление у часов отложено — индикатор терминалов ещё не обновился после смены режима маршрута");
        else if (VpnWarn.ToastDue(st, warnPrevKey, pick, now, st.Notify, out why)) {
            VpnWarn.MarkToast(st, pick, now); save = true;
            // Three toast kinds: proxy and hard VPN cases use the warning icon, soft VPN cases the
            // info icon.
            if (pick.Kind == "proxy") Notify(new Msg("vpnw_proxy_title"), new Msg("vpnw_toast_proxy", pick.Name), ToolTipIcon.Warning);
            else if (pick.Soft) Notify(new Msg("vpnw_soft_title"), new Msg("vpnw_soft_toast", pick.Name), ToolTipIcon.Info);
            else Notify(new Msg("vpnw_title"), new Msg("vpnw_toast", pick.Name), ToolTipIcon.Warning);
        }
        else if (pick != null && prev != warnPrevKey) Log.W("плашка VPN/прокси: уведомление у часов не показано — " + why);
        // One save covers both the Forget result and MarkToast.
        if (save) st.Save();
        // The log text covers three cases: a banner shown, a condition found but gated off (no
        // route setting or no key), or nothing detected.
        string sig = pick != null ? "есть — " + pick.Key + (pick.Bad ? " (мимо VPN не идём)" : "")
            + (pick.ProxyOk ? " (зелёная: терминалы идут через DalroTec)" : "")
            + (VpnWarn.Collapsed(st, pick, now) ? ", свёрнута" : "")
            : wc != null ? "нет (" + (keyOrRoute ? "маршрут выключен" : "нет ключа") + "; есть " + wc.Key + ")"
            : "нет (VPN и чужого системного прокси нет)";
        if (sig != warnSig) { warnSig = sig; Log.W("плашка VPN/прокси: " + sig); }
        warnPrevKey = pick == null || skip ? null : prev;  // отложенное уведомление проверяется снова при следующем вызове
        // warnNow is the banner that RefreshWarn, WarnOk, WarnExpand and DiagReport read.
        warnNow = pick;
        RefreshWarn(true);
    }
    /// <summary>
    /// h is kept in the same units as the literal 38 and compared with warnH, so a relayout runs
    /// only when the banner height changes. A null warnNow gives h = 0.
    /// </summary>
    void RefreshWarn(bool relayout) {       // оформление и высота плашки по текущему состоянию и языку
        if (vpnBox == null || vpnBox.IsDisposed) return;
        WarnCond pick = warnNow;
        int h = 0;
        if (pick != null) {
            pick.TermsFull = pick.Kind == "proxy" && VpnWarn.AllFull(terms);   // состав считаем здесь, чтобы «полный»/«неполный» обновлялся без новых замеров
            bool col = VpnWarn.Collapsed(st, pick, VpnWarn.Now());
            vpnBox.SetTone(pick.Tone);
            Color fill = vpnBox.FillColor;
            // Every child control takes the banner's fill colour for the current tone.
            foreach (Control c in vpnBox.Controls) c.BackColor = fill;   // подписи — цветом заливки плашки
            vpnTitle.ForeColor = vpnBox.HeadColor; vpnShort.ForeColor = vpnBox.HeadColor;
            vpnTitle.Text = L.T(pick.TitleKey);
            // The body text is formatted with the condition's name and the port from the settings.
            vpnBody.Text = L.F(pick.BodyKey, pick.Name, st.Port);
            vpnShort.Text = L.T(pick.ShortKey);
            vpnTitle.Visible = vpnBody.Visible = vpnCheckBtn.Visible = vpnOkBtn.Visible = !col;   // свёрнутая — только короткая строка, без кнопок
            vpnShort.Visible = col; vpnBox.Cursor = col ? Cursors.Hand : Cursors.Default;
            int w = D(IW) - D(32);   // ширина текста внутри плашки
            // A collapsed banner is one short line filling the full 38-unit height.
            if (col) { h = 38; vpnShort.SetBounds(D(16), 0, w, D(h)); }
            else {
                // The body height is measured at the inner width w, plus D(4) spare, so wrapped
                // text is not cut off. The buttons sit D(8) below the body.
                int bodyH = Ui.Measure(vpnBody.Text, vpnBody.Font, w).Height + D(4);
                vpnTitle.SetBounds(D(16), D(12), w, D(20));
                vpnBody.SetBounds(D(16), D(36), w, bodyH);
                int by = D(36) + bodyH + D(8);
                vpnCheckBtn.Width = vpnCheckBtn.PreferredW;
                vpnCheckBtn.Location = new Point(D(16), by);     // влево
                vpnOkBtn.Width = vpnOkBtn.PreferredW;
                vpnOkBtn.Location = new Point(vpnCheckBtn.Right + D(18), by);
                // Total height is the buttons' top plus D(30) for the buttons and D(12) bottom
                // margin. The total is divided by Ui.K and rounded up to match warnH's units.
                h = (int)Math.Ceiling((by + D(30) + D(12)) / Ui.K);
            }
            vpnBox.Invalidate();
        }
        // When the height is unchanged, only the visibility is updated and no layout pass runs.
        if (h == warnH) { vpnBox.Visible = h > 0; return; }
        warnH = h;
        if (relayout) { LayoutMain(); Relayout(); }
    }
    void WarnOk() {                         // «Понятно» сворачивает плашку на семь суток
        if (warnNow == null) return;
        // The collapse is written to the settings and saved at once, then the banner is redrawn at
        // its collapsed height.
        VpnWarn.Collapse(st, warnNow, VpnWarn.Now()); st.Save();
        Log.W("плашка VPN/прокси: «Понятно» — свёрнута на 7 суток для " + warnNow.Key);
        RefreshWarn(true);
    }
    void WarnExpand() {                     // щелчок по свёрнутой плашке разворачивает её
        // Acts only while a collapsed key is stored. A click on an expanded banner does nothing.
        if (warnNow == null || st.VpnwHidKey == null) return;
        VpnWarn.Expand(st); st.Save();
        Log.W("плашка VPN/прокси: развёрнута щелчком (" + warnNow.Key + ")");
        RefreshWarn(true);
    }
    /// <summary>
    /// Fills the single notice strip. Branches are checked in priority order and the first match
    /// wins. Ended trial device, update requested, blocked, no trial, access ended, signed out with
    /// a key, then the update and server-notice cases.
    /// </summary>
    void RefreshNotice() {
        if (notice == null) return;
        string text = null; Action act = null; string btn = null; bool bad = false, consent = false; bool btnOn = true;   // btnOn сбрасываем: иначе кнопка серая навсегда
        string ver = updInfo == null ? "" : updInfo.Version;
        if (accessEnded && accessCode == "trial_device") {          // пробный период на этом устройстве уже был
            text = accessText ?? L.T("n_trial_device");
            // Several actions send the user outside the program and move nextConfig two minutes
            // ahead.
            act = () => { OpenTg(renewUrl); nextConfig = DateTime.Now.AddMinutes(2); };
            btn = L.T("n_buy"); bad = true;
        } else if (accessEnded && accessCode == "update_app") {     // сервер просит обновить программу
            text = L.T("n_update_app");
            act = () => { if (updInfo != null) StartUpdate(true); else OpenUrl(renewUrl); };
            btn = L.T("n_update"); bad = true;
        } else if (accessBlocked) {             // аккаунт заблокирован
            text = L.T("n_access_blocked");
            act = () => { OpenTg("https://t.me/dalrotecsupport"); nextConfig = DateTime.Now.AddMinutes(2); };
            btn = L.T("n_support"); bad = true;
        } else if (NoTrial()) {                 // нет пробного периода — кнопка по правилам пробного доступа
            text = trialText ?? L.T("n_no_trial");
            act = RequestTrial;
            btn = L.T(TrialRules.ButtonKey(trialSt.ProfileUrl));   // по текущему языку
            // tb = 2 swaps the action to opening the profile page in the current language. tb = 1
            // swaps the text and button and turns on the consent row. Other values keep
            // RequestTrial.
            int tb = TrialRules.Button(trialSt);
            btnOn = TrialRules.ButtonEnabled(tb, trialSt.On, trialBusy);
            if (tb == 2) {   // «Получить доступ» — открыть страницу
                // The URL is copied into a local so the delegate opens the page that was current
                // when the strip was built.
                string pagePd = trialSt.ProfileUrl;
                act = delegate { OpenUrl(TrialRules.ForLang(pagePd, L.En)); nextConfig = DateTime.Now.AddMinutes(2); };
            } else if (tb == 1) {
                text = L.T("n_trial_consent");
                btn = L.T("n_get_trial");
                consent = true;
            }
        } else if (accessEnded) {               // срок вышел, бесплатная попытка пройдена
            text = L.T("n_access_ended");
            act = () => { OpenTg(renewUrl); nextConfig = DateTime.Now.AddMinutes(2); };
            btn = L.T(NoticeRules.SiteAccount(me) ? "n_renew_site" : "n_renew"); bad = true;
        } else if (token == null && baseInfo != null) {
            text = L.T("n_sign_in");
            act = () => ShowView("login");      // вход идёт на экране программы
            btn = L.T("sign_in");
        } else if (VisibleNoticeId() != null &&   // сообщение сервера важнее плашки о скачивании и автообновлении
            (updStage == "downloading" || updStage == "ready" && st.AutoUpdate
            && !RecentlyAttempted(ver)
            && !WaitTooLong(ver))) {
            // The first entry of notices is the one shown. The closure keeps that instance even if
            // the list changes later.
            Notice nn = notices[0];
            text = nn.Text;
            act = () => { NoticeClicked(nn, "переход по кнопке"); };
            btn = nn.Button;
        } else if (updStage == "downloading") {
            text = L.F("n_downloading", ver);
        } else if (updStage == "error") {
            // The cast to object lets ?? fall back to the string "?" whatever type updErr has.
            text = L.F("n_dl_failed", ver, (object)updErr ?? "?");
            // updStage is cleared before the retry, so the strip does not stay in the error
            // branch.
            act = () => { updStage = null; StartUpdate(true); };
            btn = L.T("n_retry"); bad = true;
        } else if (updStage == "dry") {
            text = L.F("n_dry", ver);
        } else if (updStage == "ready") {
            btn = L.T("n_update_now");
            act = () => StartUpdate(true);
            // The ready stage has three forms. Waiting too long is marked bad. Auto-update not
            // recently tried says it will install. Otherwise it offers a manual update.
            if (WaitTooLong(ver)) { text = L.F("n_too_long", ver); bad = true; }
            else if (st.AutoUpdate && !RecentlyAttempted(ver)) text = L.F("n_ready", ver);
            else { text = L.F("n_available", ver); btn = L.T("n_update"); }
        } else if (updInfo != null && !st.AutoUpdate) {   // автообновление выключено — предлагаем обновить вручную
            text = L.F("n_available", ver);
            act = () => StartUpdate(true);
            btn = L.T("n_update");
        } else if (VisibleNoticeId() != null) {
            Notice n = notices[0];
            text = n.Text; btn = n.Button;
            act = () => NoticeClicked(n, "переход по кнопке");
        }
        // Recorded after every branch, even when another message covers the server notice.
        noticeVisibleId = VisibleNoticeId();    // какое сообщение сервера сейчас видно
        // Tag holds the shown text, or null when no branch matched. In that case only the consent
        // row, the button state and the relayout below are updated.
        notice.Tag = text;
        if (text != null) {
            notice.Bad = bad;
            noticeText.BackColor = notice.FillColor; noticeText.ForeColor = Ui.T.Text; noticeText.Text = text;
            noticeBtn.Visible = btn != null;
            // The width is taken from PreferredW after the text is set, so it fits the new label.
            if (btn != null) { noticeBtn.Text = btn; noticeBtn.BackColor = notice.FillColor; noticeBtn.Width = noticeBtn.PreferredW; }
            noticeAction = act;
            if (consent) {   // прозрачный флажок видит фон под собой — красим цветом плашки
                noticeConsent.BackColor = noticeConsentText.BackColor = noticeTerms.BackColor = notice.FillColor;
                // The checkbox is synced from trialSt.On only when it differs.
                if (noticeConsent.Checked != trialSt.On) noticeConsent.Checked = trialSt.On;
                var links = TrialRules.ConsentRowLinks(trialSt, L.En);
                SetConsentLinks(noticeConsentText, L.T("lf_consent_pd"), links);
                SetConsentLinks(noticeTerms, L.T("n_trial_terms"), links);
            }
        }
        noticeConsentRow = text != null && consent;
        noticeConsent.Visible = noticeConsentText.Visible = noticeTerms.Visible = noticeConsentRow;
        // The consent checkbox is disabled while a trial request is in progress. The enabled
        // states are assigned only when they change.
        bool en = !trialBusy;
        if (noticeConsentRow && noticeConsent.Enabled != en) noticeConsent.Enabled = en;
        if (noticeBtn.Enabled != btnOn) noticeBtn.Enabled = btnOn;
        if (text != null) notice.Invalidate();
        Relayout();
    }
    // ---- события ----
    void Post(MethodInvoker a) { try { if (!IsDisposed) BeginInvoke(a); } catch { } }
    void Notify(Msg title, Msg text, ToolTipIcon icon) {   // уведомление в трее, только если включено
        // The notification checkbox is checked before quiet mode, so with notifications off the
        // log says so even in quiet mode.
        if (!st.Notify) { Log.W("уведомление выключено галочкой: " + title.Ru()); return; }
        if (Opt.QuietUi) { Log.W("уведомление (тихий режим, не показано): " + title.Ru() + " [" + L.Code + ": " + title + " — " + text + "]"); return; }
        Log.W("уведомление: " + title.Ru());
        balloonNotice = null;   // шарик не связан с сообщением сервера
        tray.ShowBalloonTip(6000, title.ToString(), text.ToString(), icon);
    }
    void NotifyUrl(Notice n) {              // шарик по сообщению с сервера
        if (!st.Notify) { Log.W("уведомление сервера выключено галочкой: " + n.Kind + ":" + n.Id); return; }
        if (Opt.QuietUi) { Log.W("уведомление сервера (тихий режим, не показано): " + n.Kind + ":" + n.Id + " [" + n.Title + " — " + n.Body + "]"); return; }
        Log.W("уведомление сервера (шарик): " + n.Kind + ":" + n.Id);
        // Remembers the notice behind this balloon, unlike Notify, which clears it. The balloon
        // gets a 10-second timeout instead of 6.
        balloonNotice = n;
        tray.ShowBalloonTip(10000, n.Title, n.Body, ToolTipIcon.Info);
    }
    bool Ask(string key) {
        // In quiet mode every question counts as answered "yes", so callers go ahead.
        if (Opt.QuietUi) { Log.W("вопрос (тихий режим, ответ «да»): " + L.Ru(key)); return true; }
        return MessageBox.Show(this, L.T(key), "DalroTec", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
    }
    void Info(string key) {
        if (Opt.QuietUi) { Log.W("сообщение (тихий режим): " + L.Ru(key)); return; }
        MessageBox.Show(this, L.T(key), "DalroTec", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
    void OpenUrl(string raw) {
        // Safe.Url returns null for a rejected address. Only the part before '?' is logged, cut to
        // 120 characters, so query parameters stay out of the log.
        string url = Safe.Url(raw);
        if (url == null) {
            string shown = raw == null ? "null" : raw.Split('?')[0];
            Log.W("ссылка не открыта (не наш адрес https://t.me, https://dalrotec.com): " + (shown.Length > 120 ? shown.Substring(0, 120) + "…" : shown)); return;
        }
        // An accepted URL is also logged without its query, with "?…" marking that one existed.
        Log.W("открыта ссылка: " + url.Split('?')[0] + (url.Contains("?") ? "?…" : ""));
        // A failure to start the handler is logged, not thrown.
        try { System.Diagnostics.Process.Start(url); } catch (Exception e) { Log.W("ссылка не открылась: " + e.Message); }
    }
    // ---- жизнь окна ----
    void ShowFromTray() {
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        // In quiet mode the window is shown but not given focus.
        if (!Opt.QuietUi) Activate();
        // после долгого скрытия свежий замер, чтобы не ждать следующей очереди таймеров
        if ((DateTime.Now - (hist.Count > 0 ? hist[hist.Count - 1].T : DateTime.MinValue)).TotalSeconds > 10) nextMeasure = DateTime.Now;
    }
    void Shutdown() {                       // выход: остановка маршрута и проверки, иконка трея убирается
        // The flag is set first so that Quit called again during the exit returns at once.
        quitting = true;
        if (tick != null) tick.Stop();      // таймер останавливаем первым, чтобы он не сработал во время выхода
        // SystemEvents events are static, so the handlers are removed to let the form go.
        Microsoft.Win32.SystemEvents.UserPreferenceChanged -= OnUserPref; Microsoft.Win32.SystemEvents.PowerModeChanged -= OnPower;
        Application.RemoveMessageFilter(this);   // фильтр сообщений окна снимаем
        StopProbe();
        // The tray icon is hidden before it is disposed, so it does not linger in the notification
        // area.
        route.Stop(); tray.Visible = false; tray.Dispose(); Log.W("выход из программы");
    }
    void Quit() { if (quitting) return; Shutdown(); Application.Exit(); }
    /// <summary>
    /// Builds a plain-text report, then masks secrets in the finished text. With forServer set, the
    /// terminal list is left out, the proxy address becomes "foreign", log lines about the terminal
    /// indicator are dropped and the others pass through VpnWarn.ForServer.
    /// </summary>
    string DiagReport(bool forServer = false) {             // forServer: отчёт уходит на сервер — без списка терминалов и адреса прокси
        var sb = new System.Text.StringBuilder();
        sb.AppendLine(L.F("d_title", Opt.Version, DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss")));
        sb.AppendLine("Windows: " + WinVersion() + (Environment.Is64BitOperatingSystem ? L.T("d_64") : ""));
        // The user profile path is replaced by %USERPROFILE%.
        sb.AppendLine(L.T("d_dir") + Opt.DataDir.Replace(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "%USERPROFILE%") + (Opt.Test ? L.T("d_test") : ""));
        sb.AppendLine(L.T("d_login") + (token != null ? L.F("d_login_yes", Json.Str(me, "username") ?? "?") : L.T("no")) + L.T("d_key") + (baseInfo == null ? L.T("no") : Json.Str(baseInfo, "src")) + L.T("d_access") + (accessBlocked ? L.T("access_blocked") : accessEnded ? L.T(EndedKey("access_ended")) : (Expires() ?? "—")));
        sb.AppendLine(L.T("d_settings") + st.Describe() + L.T("d_autorun") + L.T(AutoRun.IsOn() ? "yes" : "no") + L.T("d_lang") + L.Describe() + " (Windows " + System.Globalization.CultureInfo.CurrentUICulture.Name + ")");
        sb.AppendLine(L.T("d_state") + statusTitle + " — " + statusText + (statusDetail != "" ? " — " + statusDetail : ""));
        // терминалы: найденные перечисляем, остальные только считаем
        var lines = new List<string>(); int other = 0;
        // Terminals with a Slug are listed in detail and the rest only counted. The count is taken
        // even when the line is not written for the server.
        foreach (TermInfo t in terms) { if (t.Slug != null) lines.Add(t.Name + " " + t.State + " (proxy " + t.Proxy + ", direct " + t.Direct + ", other " + t.Other + (t.LogMode != null ? ", log " + t.LogMode : "") + ")"); else other++; }
        if (!forServer) sb.AppendLine(L.T("d_terms") + (lines.Count == 0 ? "—" : string.Join("; ", lines.ToArray())) + (other > 0 ? L.F("d_terms_other", other) : ""));
        sb.AppendLine(L.T("d_api_path") + Api.LastPath + ", " + Api.Base);
        sb.AppendLine(Fp.Describe());
        sb.AppendLine(route.Name + ": " + (route.Running ? L.F("d_ss_running", route.Pid) : L.T("d_ss_stopped")) + L.T("d_restarts") + route.Restarts + (route.LastError != null ? L.T("d_error") + route.LastError : ""));
        long median, p95; int ok, noAnswer; hour.Stats(DateTime.UtcNow, out median, out p95, out ok, out noAnswer);   // задержки за час
        sb.AppendLine("udp_mode: " + (st.UdpMode ? "on" : "off") + ", active: " + (ad.Udp ? "udp" : ad.UdpFallback ? "tcp-fallback since " + ad.UdpFallSince.ToString("HH:mm:ss") : "tcp") + ", udp entries " + UdpEntries().Count + ", sing-box.exe " + (File.Exists(Route.SbPath) ? "yes" : "no") + (ad.Udp ? ", udp fails " + ad.UdpFails : "") + (udpSkipWhy != null && udpSkipWhy != "" ? ", skip: " + udpSkipWhy : ""));
        sb.AppendLine("auto_direct: " + (st.AutoDirect ? "on" : "off") + ", active: " + (ad.Active ? "yes since " + ad.Since.ToString("HH:mm:ss") : "no") + ", probe port " + (ad.Active && probePort > 0 ? probePort + (probe.Running ? " (PID " + probe.Pid + ")" : " (not running)") : "—") + ", probe ok " + ad.ProbeOk + ", route fails " + ad.Fails + (ad.LastBack.HasValue ? ", last back " + ad.LastBack.Value.ToString("HH:mm:ss") : ""));
        // A positive result is a process id, used to name the program that holds the port.
        int owner = Route.PortOwner(st.Port);
        sb.AppendLine(L.F("d_port", st.Port) + (owner > 0 ? L.F("d_port_owner", Path.GetFileName(Route.ProcPath(owner) ?? "?"), owner) : L.T("d_port_free")));
        sb.AppendLine("port 1080: " + (!route.Want1080 ? "not used (settings port " + st.Port + (Opt.Test ? ", test mode" : "") + ")"
            : route.Has1080 ? "ours" : route.Busy1080 != null ? "busy — " + route.Busy1080 : "not yet (next route start)"));
        sb.AppendLine(L.T("d_nic") + (Route.PhysicalIp() ?? L.T("d_nic_none")) + "; VPN: " + VpnText());
        sb.AppendLine("vpn_warn: " + (warnNow == null ? "none" : warnNow.Kind + (warnNow.Bad ? " bad" : "") + (VpnWarn.Collapsed(st, warnNow, VpnWarn.Now()) ? ", collapsed" : ""))
            + "; system proxy: " + (sysProxy == null ? "none" : forServer ? "foreign" : VpnWarn.Clean(sysProxy))   // серверу — без адреса прокси
            + "; hour: median " + median + " ms, p95 " + p95 + " ms, ok " + ok + ", no answer " + noAnswer + "; graph " + (st.ShowGraph ? "shown" : "hidden"));
        sb.AppendLine(L.T("d_entry") + vEntry.Text + L.T("d_exit") + vExit.Text);
        var srv = baseInfo == null ? null : Json.Arr(Json.Get(baseInfo, "cfg"), "servers");
        if (srv != null) foreach (object o in srv) sb.AppendLine(L.T("d_server") + Json.Str(o, "server") + ":" + Json.Str(o, "server_port") + " " + (Json.Str(o, "remarks") ?? ""));
        var udp = UdpEntries();
        foreach (var u in udp) sb.AppendLine(L.T("d_udp_server") + Json.Str(u, "server") + ":" + Json.Str(u, "port") + " " + (Json.Str(u, "node") ?? "") + " sni " + Json.Str(u, "sni") + " weight " + Weight(u).ToString(System.Globalization.CultureInfo.InvariantCulture));
        sb.AppendLine(L.T("d_measures"));
        // Prints at most the last 12 measurements. With 5 in history, from = max(0, 5 − 12) = 0
        // and all 5 are printed.
        int from = Math.Max(0, hist.Count - 12);
        for (int i = from; i < hist.Count; i++) sb.AppendLine("  " + hist[i].T.ToString("HH:mm:ss") + "  " + hist[i].Route + "  " + hist[i].Direct);
        if (lastRouteErr != null) sb.AppendLine(L.T("d_last_err") + lastRouteErr);
        sb.AppendLine(L.T("d_updates") + (updStatus != null ? updStatus.ToString() : L.T("d_not_checked")));
        sb.AppendLine(L.T("d_log"));
        foreach (string ln in Log.Tail(40)) { if (!forServer) sb.AppendLine(ln); else if (ln.IndexOf("индикатор терминалов", StringComparison.Ordinal) < 0) sb.AppendLine(VpnWarn.ForServer(ln)); }
        sb.AppendLine(L.T(route.SingBox ? "d_sblog" : "d_sslog"));
        foreach (string s in route.OutputTail(30)) sb.AppendLine(s);
        // пароли и токен в отчёт не попадают
        string txt = sb.ToString();
        // Each non-empty server and UDP password is replaced exactly. Empty ones are skipped
        // because String.Replace rejects an empty search string.
        if (srv != null) foreach (object o in srv) { string pw = Json.Str(o, "password"); if (!string.IsNullOrEmpty(pw)) txt = txt.Replace(pw, "***"); }
        foreach (var u in udp) { string pw = Json.Str(u, "password"); if (!string.IsNullOrEmpty(pw)) txt = txt.Replace(pw, "***"); }
        if (token != null) txt = txt.Replace(token, "***");
        // Masks any remaining password value in JSON or key=value form and keeps the key. For
        // example, password=abc123, becomes password=***, and "password": "x1" becomes "password":
        // "***".
        txt = Regex.Replace(txt, @"(""?password""?\s*[:=]\s*""?)[^""\s,}]+", "$1***", RegexOptions.IgnoreCase);
        // Bearer tokens not caught by the exact token replace are masked last.
        txt = Regex.Replace(txt, @"Bearer\s+\S+", "Bearer ***");
        return txt;
    }
}
