/*
 * Runs the UDP side of the main window: a periodic quality report sent off the UI thread, the UDP
 * row on the main view, switching UDP mode with an optional confirmation dialog, server-supplied
 * UDP hints with their toast, click and "later" handling, and the one-time settings retry after
 * sleep. UdpRowState is the single place that decides the row's kind and height and stores them in
 * udpKind, udpRowH and udpHintTextH. LayoutUdpRow later reads those fields to place the controls.
 * RefreshUdpRow joins the two and asks for a full relayout only when UdpRowState reports a change.
 * noticeState is loaded from NoticeState.FilePath on first need and saved after every mark.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

internal partial class MainForm : Form, IMessageFilter {
    /// <summary>
    /// The early return on reportBusy keeps at most one report request in flight; nextReport is
    /// moved forward before any work, so a slow or skipped tick cannot fire twice.
    /// </summary>
    private void ReportTick(DateTime now) {
        if (now < nextReport || reportBusy) return;
        // Provisional delay computed as if there were no response (code 0, no Retry-After, no
        // JSON); it is replaced once the request finishes.
        nextReport = now.AddSeconds(QualityReport.NextDelay(0, 0, null, reportRnd.NextDouble()));
        ReportCtx c = ReportContext();            // снимок с UI-потока
        if (token == null || !reportGate.On || !report.HasData || report.Offline || c.Net == "none") {
            // Build's result is thrown away here, so data gathered while sending is impossible
            // does not pile up into the next report.
            report.Build(DateTime.UtcNow, c);     // чистим, если не шлём
            return;
        }
        Dictionary<string, object> body = report.Build(DateTime.UtcNow, c);
        // Token copied to a local so the worker uses the value current at queue time, even if the
        // field changes meanwhile.
        string tok = token;
        // Set before queueing and cleared only inside the Post callback, so it stays true for the
        // whole request.
        reportBusy = true;
        ThreadPool.QueueUserWorkItem(delegate {
            HttpRes r = Api.Req("POST", "/api/app/report", body, tok, 15000, true);
            Post(delegate {
                reportBusy = false;
                // The server's code, Retry-After and JSON decide the real next delay, with the
                // shared random value as jitter.
                nextReport = DateTime.Now.AddSeconds(QualityReport.NextDelay(r.Code, r.RetryAfter, r.Json, reportRnd.NextDouble()));
                // A failed report is only logged, not queued again; the next one starts from fresh
                // data.
                if (r.Code != 200) Log.W("сводка замеров: не отправлена — " + Api.Describe(r) + " (выброшена, следующая — в " + nextReport.ToString("HH:mm") + ")");
            }); });
    }
    private void BuildUdpRow() {
        Theme t = Ui.T;
        // Controls are created once with design-unit coordinates; LayoutUdpRow later sets the real
        // scaled bounds.
        udpCard = new Card { Name = "udp_row", BackColor = t.Bg, Size = new Size(D(UdpRowRules.CardW), D(udpRowH)) };
        udpTitle = Lbl(udpCard, L.T("s_udp"), Ui.F(9.75f), t.Text, 16, 10, 416, 20);
        udpSub = Lbl(udpCard, "", Ui.F(8.25f), t.Muted, 16, 31, 416, 18);
        udpSub.AutoEllipsis = false;                       // длинный текст не режется
        udpOff = Btn(udpCard, L.T("u_btn_off"), "udp_off", 1, UdpOffClick);
        udpOff.Pad = UdpRowRules.BtnPad;
        udpOff.Width = udpOff.PreferredW;
        udpOff.Height = D(UdpRowRules.BtnH);
        udpOff.Visible = false;
        // в подсказке нет авто-«…»; высоту считаем явно от ширины
        udpHintText = Lbl(udpCard, "", Ui.F(8.75f), t.Text, 16, 34, 416, 18);
        udpHintText.AutoEllipsis = false;                  // разворачивается вниз, а не режется
        udpHintText.Visible = false;
        // Text starts empty and is filled from udpHint.Button in UdpRowState, which also
        // recomputes the width.
        udpHintOn = Btn(udpCard, "", "udp_hint_on", 0, UdpHintOn);
        udpHintOn.Pad = UdpRowRules.BtnPad;
        udpHintOn.Visible = false;
        udpHintLater = Btn(udpCard, L.T("u_hint_later"), "udp_hint_later", 1, UdpHintLater);
        udpHintLater.Pad = UdpRowRules.BtnPad;
        udpHintLater.Width = udpHintLater.PreferredW;
        udpHintLater.Visible = false;
        udpCard.Visible = false;                            // без подписки строки нет вовсе
        mainView.Controls.Add(udpCard);
        // Computes the initial kind and height; the change flag it returns is not used here.
        UdpRowState();
    }
    // Что показывать в строке сейчас и сколько в ней быть пикселей.
    private bool UdpAvailable() { return UdpRowRules.Available(UdpEntries().Count, File.Exists(Route.SbPath)); }
    /// <summary>
    /// Returns true only when the row kind or its height changed, which tells RefreshUdpRow that a
    /// relayout is needed.
    /// </summary>
    private bool UdpRowState() {
        Theme t = Ui.T;
        int kind = UdpRowRules.RowKind(token != null, st.UdpMode, udpHint != null, UdpEntries().Count,
            File.Exists(Route.SbPath), HintLaterAt(), NoticeRules.Now());
        bool ask = kind == UdpRowRules.RowHint, on = kind == UdpRowRules.RowOn;
        // Default height, used for every kind except "on" with a wrapping subtitle and the hint
        // layout.
        int h = UdpRowRules.H1;
        udpTitle.Text = on ? L.T("u_on_title") : L.T("s_udp");
        udpSub.Visible = on;
        udpOff.Visible = on;
        udpHintText.Visible = udpHintOn.Visible = udpHintLater.Visible = ask;
        if (on) {
            // три подписи взаимоисключающие — разбор вынесен в UdpRowRules, здесь только показ
            string sk = UdpRowRules.SubKey(ad.UdpFallback, ad.Active, UdpAvailable());
            string txt = L.T(sk);
            if (udpSub.Text != txt) udpSub.Text = txt;              // по изменению, не на тике
            udpSub.ForeColor = UdpRowRules.SubWarn(sk) ? t.Warn : t.Muted;
            // Title and subtitle share the width left after the two side paddings, the Off button
            // and the gap between them.
            udpTitle.Width = udpSub.Width = D(UdpRowRules.CardW) - D(UdpRowRules.Pad) - udpOff.Width - D(UdpRowRules.Gap) - D(UdpRowRules.Pad);
            h = UdpRowRules.Lines(txt, udpSub.Font, udpSub.Width) > 1 ? UdpRowRules.H2 : UdpRowRules.H1;   // длинная подпись — вторая строка
        }
        else udpTitle.Width = D(416);
        if (ask) {
            if (udpHintText.Text != udpHint.Text) udpHintText.Text = udpHint.Text;
            if (udpHintOn.Text != udpHint.Button) { udpHintOn.Text = udpHint.Button; udpHintOn.Width = udpHintOn.PreferredW; }
            int tw = udpHintText.Width;
            // Measured in scaled pixels, divided by Ui.K back to design units and rounded up; for
            // example 41 px at K = 2 gives 21.
            int th = (int)Math.Ceiling(Ui.Measure(udpHint.Text, udpHintText.Font, tw).Height / Ui.K);
            udpHintTextH = Math.Max(18, th);
            // Top offset 34 + text + 8 gap + 30 for the button row + 10 bottom; with udpHintTextH
            // = 21 the row is 103.
            h = 34 + udpHintTextH + 8 + 30 + 10;
        }
        Color fill = ask ? t.Soft : t.Card;                  // подсказка — окраска-плашка, это не окно подтверждения
        // Fill is t.Soft for a hint and Color.Empty otherwise; child back colors are reassigned
        // only when that changes, to t.Soft or t.Card.
        if (udpCard.Fill != (ask ? t.Soft : Color.Empty)) {
            udpCard.Fill = ask ? t.Soft : Color.Empty;
            foreach (Control c in udpCard.Controls) c.BackColor = fill;
            udpCard.Invalidate();
        }
        // журнал — по факту, не на тике: какую строку видит пользователь
        if (ask != udpHintShown) { udpHintShown = ask; Log.W(ask ? "подсказка UDP: строка в окне (" + udpHint.Kind + ":" + udpHint.Id + ")" : "подсказка UDP: строки в окне нет"); }
        // Unchanged kind and height mean no relayout; the visibility and text updates above have
        // already been applied.
        if (kind == udpKind && h == udpRowH) return false;
        if (kind != udpKind) Log.W("строка UDP на главном: " + UdpRowRules.KindName(kind));
        udpKind = kind;
        udpRowH = h;
        return true;
    }
    /// <summary>
    /// 0 when either the stored state or the hint is missing; otherwise the "later" mark is looked
    /// up by the hint's Kind, not its Id.
    /// </summary>
    private long HintLaterAt() { return noticeState == null || udpHint == null ? 0 : noticeState.LaterAt(udpHint.Kind); }
    private void RefreshUdpRow() {
        // Guards calls made before BuildUdpRow has created the card.
        if (udpCard == null) return;
        if (UdpRowState()) { LayoutMain(); Relayout(); }
    }
    /// <summary>
    /// y is in design units and is scaled with D only when bounds are set.
    /// </summary>
    private int LayoutUdpRow(int y) {                       // раскладка внутри панели; возвращает следующий y
        if (udpCard == null) return y;
        bool vis = udpKind != UdpRowRules.RowNone;
        udpCard.Visible = vis;
        if (!vis) return y;
        udpCard.SetBounds(D(16), D(y), D(UdpRowRules.CardW), D(udpRowH));
        // Subtitle fills the row below its top offset of 31, minus 8 at the bottom.
        udpSub.Height = D(udpRowH - 31 - 8);
        // The Off button is right-aligned with a 16 margin and centred vertically in the row.
        udpOff.Location = new Point(udpCard.Width - D(16) - udpOff.Width, (D(udpRowH) - udpOff.Height) / 2);
        if (udpKind == UdpRowRules.RowHint) {                                 // подсказка: текст сверху, действия — своей строкой
            // Same offsets as the height formula in UdpRowState, so the buttons sit directly under
            // the measured text.
            int oy = 34 + udpHintTextH + 8;
            udpHintText.SetBounds(D(16), D(34), D(416), D(udpHintTextH));
            udpHintOn.SetBounds(D(16), D(oy), udpHintOn.Width, D(UdpRowRules.BtnH));
            udpHintLater.SetBounds(udpHintOn.Right + D(8), D(oy), udpHintLater.Width, D(UdpRowRules.BtnH));
        }
        // The 12 units after the card are the spacing before the next row.
        return y + udpRowH + 12;
    }
    private void UdpOffClick() {
        // Already off: nothing to switch, only the row is brought up to date.
        if (!st.UdpMode) { RefreshUdpRow(); return; }
        UdpToggled(null, false, UdpRowRules.FromMain);
    }
    // задать режим UDP с известной причиной: из свитча (tg = он) или из строки «Выключить» на главном (tg = null)
    private void UdpToggled(Toggle tg, bool on, string from) {
        // No real change requested: the switch is set back without raising events and the row is
        // refreshed.
        if (on == st.UdpMode) { if (tg != null) tg.SetSilent(on); RefreshUdpRow(); return; }
        bool restarts = UdpRowRules.Restarts(on, st.RouteOn, ad.Active, UdpAvailable(), ad.Udp);
        int conns = 0, nports = 0;
        // Open connections are counted only when the change would restart the route, since only
        // then can they be cut.
        if (restarts) conns = Route.ProxyConnections(ProxyPorts(), out nports);   // −1 — таблица TCP не прочитана
        // A negative count means the TCP table could not be read; NeedConfirm gets that value as
        // it is.
        if (UdpRowRules.NeedConfirm(conns, restarts)) {
            Log.W("Плохая сеть (UDP): вопрос перед " + (on ? "включением" : "выключением") +
                " — к прокси подключено соединений " + (conns < 0 ? "? (таблица TCP не прочитана)" : conns.ToString()) + " (" + from + ")");
            if (!AskUdp(on)) {
                Log.W("Плохая сеть (UDP): " + (on ? "включение" : "выключение") + " отменено (" + from + ")");
                if (tg != null) tg.SetSilent(st.UdpMode);   // отменено — вернуть уже переключённый свитч
                // cUdp is resynced as well, which also covers a request from the main row where tg
                // is null.
                if (cUdp != null) cUdp.SetSilent(st.UdpMode);
                return;
            }
        }
        // на главном «Выключить» при подходящей подсказке = «отложить, потом напомню»
        Action later = UdpRowRules.OffIsLater(on, from, udpHint != null) ? delegate { HintLater("«Выключить» на главном экране"); } : (Action)null;
        // The optional "later" mark and the mode change are both handed to LaterThenApply, which
        // decides how they run.
        UdpRowRules.LaterThenApply(later, delegate { SetUdpMode(on, from); });
        RefreshUdpRow();
    }
    // подсказки UDP разобраны на сервере — клиент берёт готовый ответ notices
    private void TakeUdpHint() {
        // The hint is taken from the notices answer; null means there is no hint to show.
        udpHint = UdpRowRules.TakeHint(notices);
        // Kind:Id signature; an empty string stands for "no hint" and is logged as such.
        string sig = udpHint == null ? "" : udpHint.Kind + ":" + udpHint.Id;
        if (sig != udpHintSig) {                            // в журнал — по смене, не на тике
            udpHintSig = sig;
            Log.W(sig == "" ? "подсказки UDP с сервера нет" : "подсказка UDP с сервера: " + sig);
        }
        // Hint state is loaded only once a hint actually exists.
        if (udpHint != null && noticeState == null) noticeState = NoticeState.Load(NoticeState.FilePath);
        RefreshUdpRow();
    }
    // тост подсказки UDP — только пока строка в окне: тост без строки в окне = обман.
    private void CheckUdpHintToast() {
        // udpHintShown is set by UdpRowState, so no toast appears unless the hint row is on
        // screen.
        if (udpHint == null || token == null || udpCard == null || !udpHintShown) return;
        long now = NoticeRules.Now();
        if (noticeState == null) noticeState = NoticeState.Load(NoticeState.FilePath);
        string reason;
        // Timing rules get the current time, the seconds since startup and the user's notify
        // setting.
        if (!NoticeRules.ToastDue(udpHint, noticeState, now, (DateTime.Now - startedAt).TotalSeconds, st.Notify, out reason)) return;
        // The toast is marked and saved before it is shown, so the mark is kept even if showing it
        // throws.
        noticeState.Mark(udpHint, now);
        noticeState.Save(NoticeState.FilePath);
        NotifyUrl(udpHint);
    }
    private void UdpHintClicked(Notice n, string how) {      // клик по подсказке UDP: окно, режим не меняем
        Log.W("подсказка UDP: " + how + " (" + n.Kind + ":" + n.Id + ") — окно, режим не меняем");
        if (noticeState == null) noticeState = NoticeState.Load(NoticeState.FilePath);
        // The click is saved right away, before the window is shown.
        noticeState.MarkClicked(n, NoticeRules.Now());
        noticeState.Save(NoticeState.FilePath);
        ShowFromTray();
        // Without a token the view stays as it is.
        if (view != "main" && token != null) ShowView("main");   // строка показывается только на главном
        RefreshUdpRow();
        // Scrolling is needed only when the main view scrolls; otherwise the row is already in
        // view.
        if (udpCard != null && udpCard.Visible && mainView.AutoScroll)
            mainView.ScrollControlIntoView(udpCard);        // строка — та, про которую тост
    }
    private void UdpHintOn() {
        // The hint can disappear between drawing and clicking; then the click does nothing.
        if (udpHint == null) return;
        Log.W("подсказка UDP: нажато «" + udpHint.Button + "» (" + udpHint.Kind + ":" + udpHint.Id + ")");
        // Goes through the same path as the switch, including any confirmation and restart check.
        UdpToggled(null, true, UdpRowRules.FromHint);        // UDP в одну сторону — здесь только «включить»
    }
    private void UdpHintLater() { if (udpHint != null) { HintLater("«Позже»"); RefreshUdpRow(); } }
    // кнопка «Позже» и «Выключить» на главном — одно и то же: напомнить не раньше чем через сутки
    private void HintLater(string why) {
        if (udpHint == null) return;
        if (noticeState == null) noticeState = NoticeState.Load(NoticeState.FilePath);
        noticeState.MarkLater(udpHint.Kind, NoticeRules.Now());
        noticeState.Save(NoticeState.FilePath);
        Log.W("подсказка UDP: " + why + " — снова не раньше чем через сутки (" + udpHint.Kind + ":" + udpHint.Id + ")");
    }
    private bool AskUdp(bool on) {
        string key = on ? "q_udp_on" : "q_udp_off";
        // In quiet mode no dialog is shown; the answer is "yes" and the Russian text of the
        // question is logged.
        if (Opt.QuietUi) { Log.W("вопрос (тихий режим, ответ «да»): " + L.Ru(key)); return true; }
        Theme t = Ui.T;
        int w = D(380);
        using (Form frm = new Form {
            Text = "DalroTec", FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
            ShowInTaskbar = false, StartPosition = Visible ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen,
            AutoScaleMode = AutoScaleMode.None, BackColor = t.Bg, Font = Ui.F(9f), KeyPreview = true
        }) {
            Label lb = new Label {
                Text = L.T(key), Font = Ui.F(9.75f), ForeColor = t.Text, BackColor = t.Bg,
                UseMnemonic = false, AutoSize = false
            };
            // Label height is measured for the label's real width, 24 on each side inside the
            // 380-unit dialog.
            int th = Ui.Measure(lb.Text, lb.Font, w - D(48)).Height;
            lb.SetBounds(D(24), D(20), w - D(48), th + D(4));
            frm.Controls.Add(lb);
            FlatBtn yes = new FlatBtn { Name = "udp_ask_yes", Text = L.T(on ? "u_btn_on" : "u_btn_off"), Kind = 0, Pad = 24, BackColor = t.Bg };
            yes.Size = new Size(yes.PreferredW, D(34));
            yes.Click += delegate { frm.DialogResult = DialogResult.OK; };
            FlatBtn no = new FlatBtn { Name = "udp_ask_no", Text = L.T("u_btn_cancel"), Kind = 1, Pad = 24, BackColor = t.Bg };
            no.Size = new Size(no.PreferredW, D(34));
            no.Click += delegate { frm.DialogResult = DialogResult.Cancel; };
            int by = lb.Bottom + D(18);
            // Cancel sits at the right edge with Confirm 8 to its left, both on one row 18 below
            // the text.
            no.Location = new Point(w - D(24) - no.Width, by);
            yes.Location = new Point(no.Left - D(8) - yes.Width, by);
            frm.Controls.Add(yes);
            frm.Controls.Add(no);
            frm.ClientSize = new Size(w, by + D(34) + D(20));
            // KeyPreview makes Escape reach the form even when a button has focus.
            frm.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) frm.DialogResult = DialogResult.Cancel; };
            frm.HandleCreated += delegate {
                // If setting attribute 20 returns nonzero, the same value is tried with attribute
                // 19; any exception is swallowed so the dialog still opens.
                try { int dark = t.Dark ? 1 : 0; if (DwmSetWindowAttribute(frm.Handle, 20, ref dark, 4) != 0) DwmSetWindowAttribute(frm.Handle, 19, ref dark, 4); } catch (Exception) { }
            };
            // udpAsking is true only while the modal dialog is open; finally clears it even if
            // ShowDialog throws.
            udpAsking = true;
            try {
                return frm.ShowDialog(this) == DialogResult.OK;
            } finally {
                udpAsking = false;
            }
        }
    }
    // если запрос настроек «после сна» не прошёл (сеть после сна ещё не поднялась),
    // повторяем его один раз — при первом удачном замере.
    private void ResumeRetryMark() {
        // Acts only when the last forced settings request was the after-sleep one; clearing
        // kickWhy makes it one-shot.
        if (kickWhy != CfgRules.ResumeWhy) return;
        kickWhy = null;
        ResumeRetrySet();
    }
    private void ResumeRetrySet() {
        resumeRetry.Pending = true;
        // MinValue makes the retry due at once, at the next successful measurement.
        resumeRetry.Next = DateTime.MinValue;
        resumeRetry.Deferred = 0;                          // новая попытка — об откладывании сообщаем заново
        Log.W("настройки: запрос после сна не прошёл — повторим при первом удачном замере (сеть могла ещё не подняться)");
    }
    private void ResumeRetryTick(long r, long d) {         // r/d — результаты этого замера, <0 не прошёл
        if (!resumeRetry.Pending) return;
        DateTime now = DateTime.Now;
        string why = "после сна — повтор: замер прошёл, сеть есть";
        int deferred = resumeRetry.Deferred;
        // The measurement counts as passed if either r or d is non-negative; the callback starts
        // KickConfig and reports whether it really started.
        resumeRetry.Try(now, cfgError != null, r >= 0 || d >= 0, cfgBusy, token != null,
            (now - lastConfigAt).TotalSeconds, delegate { KickConfig(why, true); return CfgRules.KickStarted(cfgBusy, kickWhy, why); });
        if (resumeRetry.Deferred == 1 && deferred == 0)    // сообщение — только на переходе в «отложен», не на каждом тике
            Log.W("настройки: повтор после сна отложен (принудительный запрос был недавно) — попробуем снова через " + CfgRules.RetryEverySec + " с");
    }
    private void CfgStuckAfter(DateTime now) {             // зависший прежний запрос: заново сразу, а не через 10 мин
        bool cleared;
        // cleared re-arms the after-sleep retry; asked moves the next settings request to now
        // instead of waiting for the regular interval.
        bool asked = CfgRules.StuckAfter(ref cfgAgain, ref kickWhy, token != null, out cleared);
        if (cleared) ResumeRetrySet();
        if (!asked) return;
        nextConfig = now;
        Log.W("настройки: запрос просили, пока висел прежний, — запрашиваем сразу (не через 10 мин)");
    }
    /// <summary>
    /// Drops every pending repeat: the repeat flag, the reason of the forced request and the
    /// after-sleep retry.
    /// </summary>
    private void ResetCfgRetries() { cfgAgain = false; kickWhy = null; resumeRetry.Reset(); }
    /// <summary>
    /// One-shot timer: stopped first, then the copy highlight is cleared and the table redrawn.
    /// </summary>
    private void OnCopyTimerTick(object sender, EventArgs e) { copyTimer.Stop(); copyFlash.Reset(); RefreshTable(); }
    private void OnTimerTick(object sender, EventArgs e) { OnTick(); }
    private static readonly string[] ThemeKeys = { "system", "light", "dark" };
    /// <summary>
    /// Only the shape is checked, four dot-separated groups of one to three digits, such as
    /// 10.0.0.1.
    /// </summary>
    private static readonly Regex IpRe = new Regex("^\\d{1,3}(\\.\\d{1,3}){3}$");
    /// <summary>
    /// One shared generator for report jitter, so a new instance is not created on every schedule.
    /// </summary>
    private static readonly Random reportRnd = new Random();
    public class TrialRowBox { public int ConsY, ConsW, ConsH, TermsY, TermsH, H; }
}
