/*
 * Builds and drives the login screen of the main form: a card offering Telegram, Google and email
 * sign-in, plus an in-window email form whose steps are kept in loginMode ("buttons", "email",
 * "register", "code"). BuildLogin creates every control once. LayoutLogin then chooses which
 * controls are visible and where they sit for the current mode, so each mode change must be
 * followed by a LayoutLogin call. Form requests run on the thread pool and come back through Post
 * to LfDone. LfDone drops any reply whose attempt number no longer matches lfSeq, or that arrives
 * once a token exists; LfResult turns the rest into the next mode, ticket, resend time and status
 * line. Consent labels are filled from templates with embedded links, and the file ends with
 * helpers for the licence file and the quality report.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

// Экран входа.
internal partial class MainForm {
    /// <summary>
    /// Creates the controls for every mode up front and wires their events; later modes only toggle
    /// visibility and positions. All coordinates are layout units that D scales to pixels.
    /// </summary>
    private void BuildLogin() {
        var t = Ui.T;
        loginView = new Panel { BackColor = t.Bg };
        var card = new Card();
        loginCard = card;                                 // ссылка в поле: нужна раскладке
        card.BackColor = t.Bg;
        // The card starts at mainH - 16 units tall; LayoutLogin can grow it when the content needs
        // more room.
        card.SetBounds(D(16), 0, D(IW), D(mainH - 16));

        lLogo = new PictureBox {                          // Щит на зелёном квадрате
            BackColor = t.Card,
        };
        lLogo.SetBounds(D(28), D(28), D(56), D(56));
        lLogo.Image = Ui.Mark(D(56));
        card.Controls.Add(lLogo);
        // These positions are only initial values; LayoutLogin places the title again for each
        // mode.
        lTitle = Lbl(card, L.T("l_title"), Ui.F(16f, true), t.Text, 28, 98, LfHeadW, 34);
        lText = Lbl(card, L.T("l_text"), Ui.F(9.5f), t.Muted, 28, 138, LfHeadW, 44);
        lText.AutoEllipsis = false;
        // Кнопки входа: Telegram, Google и почта с паролем.
        bLoginTg = Btn(card, L.T("l_tg"), "login_tg", 0, delegate { StartLogin("tg"); });
        bLoginTg.Pt = 10f;
        lTgHint = Lbl(card, L.T("l_tg_hint"), Ui.F(8.25f), t.Muted, 28, 236, LfHeadW, 18);
        bLoginGoogle = Btn(card, L.T("l_google"), "login_google", 1, delegate { StartLogin("google"); });
        lGoogleHint = Lbl(card, L.T("l_google_hint"), Ui.F(8.25f), t.Muted, 28, 304, LfHeadW, 32);
        lGoogleHint.AutoEllipsis = false;
        // Unlike the Telegram and Google buttons, which call StartLogin, the email button opens
        // the in-window form in "email" mode.
        bLoginEmail = Btn(card, L.T("l_email"), "login_email", 1, delegate { ShowEmailForm("email"); });
        lSiteSub = Lbl(card, L.T("l_site_sub"), Ui.F(8.25f), t.Muted, 28, 388, LfHeadW, 18);

        // Форма почты: заголовок «Почта и пароль», ниже — текущий шаг.
        lfHead = Lbl(card, L.T("lf_title"), Ui.F(10.5f, true), t.Text, 28, 122, LfHeadW, 22);
        lfEmailCap = Lbl(card, L.T("lf_email"), Ui.F(8.25f), t.Muted, 28, 150, LfHeadW, 16);
        fEmail = Field(card, "lf_email", false, 254);
        // The box is seeded from lfEmailKeep, and every edit writes back to it, so the typed
        // address outlives this control; LoginFormReset clears it.
        fEmail.Box.Text = lfEmailKeep;
        fEmail.Box.TextChanged += delegate { lfEmailKeep = fEmail.Box.Text; };
        // Enter in the email box moves focus to the password box; SuppressKeyPress keeps the key
        // from reaching the TextBox itself.
        fEmail.Box.KeyDown += delegate(object s, KeyEventArgs e) {
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; FocusField(fPass); }
        };
        lfPassCap = Lbl(card, L.T("lf_pass"), Ui.F(8.25f), t.Muted, 28, 208, LfHeadW, 16);
        fPass = Field(card, "lf_pass", true, 128);
        // Enter in the password box moves to the confirmation box during registration; in any
        // other mode it submits the form.
        fPass.Box.KeyDown += delegate(object s, KeyEventArgs e) {
            if (e.KeyCode != Keys.Enter) return;
            e.SuppressKeyPress = true;
            if (loginMode == "register") FocusField(fPass2); else LoginFormSubmit();
        };
        lfPass2Cap = Lbl(card, L.T("lf_pass2"), Ui.F(8.25f), t.Muted, 28, 266, LfHeadW, 16);
        fPass2 = Field(card, "lf_pass2", true, 128);
        fPass2.Box.KeyDown += delegate(object s, KeyEventArgs e) {
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; LoginFormSubmit(); }
        };
        // Две собственные галочки согласия; в тексте каждой — ссылки на документы.
        lfConsent = new CheckMark();
        lfConsent.Name = "lf_consent";
        lfConsent.BackColor = t.Card;
        lfConsent.Checked = lfConsentOn;
        lfConsent.CheckedChanged += delegate { lfConsentOn = lfConsent.Checked; SubmitEnabled(); };
        card.Controls.Add(lfConsent);
        lfConsentText = ConsentLabel(card);
        lfConsentPd = new CheckMark();
        lfConsentPd.Name = "lf_consent_pd";
        lfConsentPd.BackColor = t.Card;
        lfConsentPd.Checked = lfPdOn;
        lfConsentPd.CheckedChanged += delegate { lfPdOn = lfConsentPd.Checked; SubmitEnabled(); };
        card.Controls.Add(lfConsentPd);
        lfConsentPdText = ConsentLabel(card);
        // Needs both consent labels to exist already, because it fills their text and measures the
        // heights that LayoutLogin uses.
        ConsentText();
        // Starts empty; LayoutLogin sets its text from EmailAuth.CodeHead each time the code step
        // is laid out.
        lfCodeText = Lbl(card, "", Ui.F(9f), t.Text, 28, 150, LfHeadW, 36);
        lfCodeText.AutoEllipsis = false;
        lfCodeCap = Lbl(card, L.T("lf_code"), Ui.F(8.25f), t.Muted, 28, 192, LfHeadW, 16);
        fCode = Field(card, "lf_code", false, 16);
        fCode.Box.KeyDown += delegate(object s, KeyEventArgs e) {
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; LoginFormSubmit(); }
        };
        lfSubmit = Btn(card, L.T("lf_signin"), "lf_submit", 0, LoginFormSubmit);
        lfSubmit.Pt = 10f;
        // LayoutLogin swaps this button's text between "create account" and "sign in" according to
        // the mode.
        lfAlt = Btn(card, L.T("lf_create"), "lf_alt", 2, LoginFormAlt);   // «Создать аккаунт» / «Войти»
        lfForgot = Btn(card, L.T("lf_forgot"), "lf_forgot", 2, LoginFormForgot);
        lfResend = Btn(card, L.T("lf_resend"), "lf_resend", 2, LoginFormResend);
        // Returns from the code step to the plain email sign-in form.
        lfBack = Btn(card, L.T("lf_signin"), "lf_back", 2, delegate { ShowEmailForm("email"); });
        lfNoPw = Lbl(card, L.T("l_google_nopw"), Ui.F(8.25f), t.Muted, 28, 0, LfHeadW, 32);
        lfNoPw.AutoEllipsis = false;

        // LayoutLogin places the status label below whatever element is last visible in the
        // current mode.
        loginStatus = Lbl(card, "", Ui.F(9f), t.Text, 28, 412, LfHeadW, 54);
        loginStatus.AutoEllipsis = false;
        ShowLoginStatus();                                // есть причина повторного входа — показать
        // Opens a Telegram chat through OpenTg for users who cannot sign in.
        noAccBtn = Btn(card, L.T("l_no_access"), "no_access", 2, delegate { OpenTg("https://t.me/example_bot"); });
        lnkSkip = Btn(card, L.T("l_skip"), "skip", 2, LoginSkip);
        loginView.Controls.Add(card);
        root.Controls.Add(loginView);
        // Runs last because it touches every control created above; it returns early while lTitle
        // is still null.
        LayoutLogin();
    }

    // Поле формы с рамкой на контейнере.
    private InputFrame Field(Card card, string name, bool password, int max) {
        var f = new InputFrame();
        f.Name = name;
        f.Box.Name = name;
        f.Box.MaxLength = max;
        SetupBox(f.Box, password);
        f.Box.GotFocus += delegate { f.Invalidate(); };
        f.Box.LostFocus += delegate { f.Invalidate(); };
        card.Controls.Add(f);
        return f;
    }

    /// <summary>
    /// Converts all four layout values through D, so callers work only in layout units.
    /// </summary>
    private void Place(Control c, int x, int y, int w, int h) { c.SetBounds(D(x), D(y), D(w), D(h)); }

    // Поле в рамке: пароль скрыт, сочетания клавиш и меню правки включены.
    public static void SetupBox(TextBox b, bool password) {
        b.UseSystemPasswordChar = password;
        b.ShortcutsEnabled = true;
    }

    // Подпись согласия со ссылками: щелчок открывает документ ссылки.
    private LinkLabel ConsentLabel(Control parent) {
        // A Card parent gets the theme card colour; any other parent passes its own back colour.
        var ll = NewConsentLabel(parent is Card ? Ui.T.Card : parent.BackColor, Ui.F(8.25f));
        ll.LinkClicked += delegate(object s, LinkLabelLinkClickedEventArgs e) {
            // SetConsentLinks stores the target URL as LinkData; the as-cast yields null for
            // anything that is not a string.
            OpenUrl(e.Link.LinkData as string);           // ссылка вшита в текст согласия
        };
        parent.Controls.Add(ll);
        return ll;
    }

    // Подпись согласия: фон карточки, свой цвет ссылок.
    public static LinkLabel NewConsentLabel(Color bg, Font f) {
        var t = Ui.T;
        return new LinkLabel {
            Font = f, ForeColor = t.Muted, BackColor = bg, LinkColor = t.Accent,
            ActiveLinkColor = t.AccentHover, VisitedLinkColor = t.Accent,
            LinkBehavior = LinkBehavior.HoverUnderline, UseMnemonic = false,
            AutoSize = false,
        };
    }

    // Высота надписи под ширину w по её предпочтительному размеру.
    public static int LinkH(LinkLabel ll, int w) {
        // Passing 0 as the height leaves the height open, so the result is the pixel height of the
        // wrapped text at width w.
        return ll.GetPreferredSize(new Size(w, 0)).Height;
    }

    // Высота согласия в единицах раскладки, не меньше 18.
    public static int ConsentH(LinkLabel ll, int w) {
        // Converts the pixel height back to layout units by dividing by Ui.K and rounding up; for
        // example, 40 px at a K of 1.25 gives 32. The floor of 18 matches the 18-unit checkbox
        // beside it.
        return Math.Max(18, (int)Math.Ceiling(LinkH(ll, w) / Ui.K));
    }

    // Согласие одной строкой-шаблоном: {0} условия, {1} политика, {2} обработка
    // данных. В spans — начало, длина и номер каждой вставленной ссылки.
    public static string ConsentFill(string tpl, string[] parts, List<int[]> spans) {
        var sb = new StringBuilder();
        for (int i = 0; i < tpl.Length; ) {
            // The check i + 2 < tpl.Length keeps tpl[i + 2] in range, so a trailing "{" or "{0" is
            // copied as plain text.
            if (tpl[i] == '{' && i + 2 < tpl.Length && tpl[i + 2] == '}'
                    && tpl[i + 1] >= '0' && tpl[i + 1] <= '2') {
                int n = tpl[i + 1] - '0';
                // The start is the output length before the part is appended, so it is the link's
                // offset in the final text; spans may be null when only the text is needed.
                if (spans != null) spans.Add(new int[] { sb.Length, parts[n].Length, n });
                sb.Append(parts[n]);
                i += 3;
            } else sb.Append(tpl[i++]);
        }
        return sb.ToString();
    }

    private static string[] ConsentParts() {
        // Тексты ссылок на языке интерфейса: {0} = условия, {1} = политика,
        // {2} = обработка данных.
        return new string[] { L.T("lf_consent_terms"), L.T("lf_consent_privacy"), L.T("lf_consent_data") };
    }

    // Перезаписывает текст и ссылки только когда они изменились.
    public static bool SetConsentLinks(LinkLabel ll, string tpl, string[] links) {
        var spans = new List<int[]>();
        string text = ConsentFill(tpl, ConsentParts(), spans);
        // When the text and every link's start, length and target already match, the label is left
        // untouched and the method returns false; it returns true only after rewriting.
        if (ll.Text == text && ll.Links.Count == spans.Count) {
            bool same = true;
            for (int i = 0; i < spans.Count && same; i++) {
                // The target is looked up by the placeholder number stored in the span, so links
                // needs an entry for every placeholder index the template uses.
                same = ll.Links[i].Start == spans[i][0]
                    && ll.Links[i].Length == spans[i][1]
                    && (ll.Links[i].LinkData as string) == links[spans[i][2]];
            }
            if (same) return false;
        }
        ll.Text = text;
        ll.Links.Clear();
        // Adds each link with its offset, length and URL as LinkData, which the LinkClicked
        // handler in ConsentLabel opens.
        foreach (int[] sp in spans) ll.Links.Add(sp[0], sp[1], links[sp[2]]);
        return true;
    }

    private void ConsentText() {
        // Does nothing until BuildLogin has created both labels.
        if (lfConsentText == null || lfConsentPdText == null) return;
        // Uses the links from the last consent refusal, kept in lfConsentLinks, and otherwise the
        // defaults from EmailAuth.ConsentLinks(null, ...). Each link is then passed through
        // TrialRules.ForLang for the interface language.
        string[] links = lfConsentLinks ?? EmailAuth.ConsentLinks(null, L.En);
        var langLinks = new string[links.Length];            // ссылки на языке интерфейса
        for (int i = 0; i < links.Length; i++) langLinks[i] = TrialRules.ForLang(links[i], L.En);
        SetConsentLinks(lfConsentText, L.T("lf_consent"), langLinks);
        SetConsentLinks(lfConsentPdText, L.T("lf_consent_pd"), langLinks);
        // Both heights are measured at a fixed pixel width of D(366) and stored in layout units
        // for LayoutLogin's consent rows.
        int w = D(366);
        lfConsentH = ConsentH(lfConsentText, w);
        lfConsentPdH = ConsentH(lfConsentPdText, w);
    }

    // Ключ заголовка формы по шагу.
    public static string LfHeadKey(string mode) {
        // Only registration has its own title; the email and code steps share lf_title.
        return mode == "register" ? "lf_title_reg" : "lf_title";
    }

    public static void SetLfHead(Label l, string mode) {
        if (l == null || l.IsDisposed) return;
        string t = L.T(LfHeadKey(mode));
        if (l.Text != t) l.Text = t;
    }

    // «Создать аккаунт» без согласий недоступна. Свойство трогается только по
    // изменению.
    private void SubmitEnabled() {
        if (lfSubmit == null || lfSubmit.IsDisposed) return;
        // The button is disabled while a request is in flight. Only register mode also requires
        // both consents; the sign-in and code steps ignore them.
        bool enabled = !lfBusy && (loginMode != "register" || LfConsentAll);
        if (lfSubmit.Enabled != enabled) lfSubmit.Enabled = enabled;
    }

    // Фокус в поле, только если оно видно и интерфейс не в тихом режиме.
    private void FocusField(InputFrame f) {
        // No focus moves when Opt.QuietUi is set or the frame is hidden; any exception from Focus
        // is ignored.
        if (f == null || Opt.QuietUi || !f.Visible) return;
        try { f.Box.Focus(); } catch (Exception) { }
    }

    // Раскладка экрана входа: одна колонка, набор видимых элементов по шагу.
    private void LayoutLogin() {
        // Can be called at any time: it returns until the card and title exist. "email" and
        // "register" count as the form, "code" is the code step, and "buttons" is the choice
        // screen.
        if (loginCard == null || loginCard.IsDisposed || lTitle == null) return;
        int x = 28, w = LfHeadW;
        bool buttons = loginMode == "buttons", register = loginMode == "register", code = loginMode == "code";
        bool form = !buttons && !code;
        // The chained assignment gives all six choice-screen elements the same visibility, shown
        // only in "buttons" mode.
        lLogo.Visible = lText.Visible = lTgHint.Visible = lGoogleHint.Visible
            = bLoginEmail.Visible = lSiteSub.Visible = buttons;
        lfHead.Visible = !buttons;
        SetLfHead(lfHead, loginMode);
        lfEmailCap.Visible = fEmail.Visible = lfPassCap.Visible = fPass.Visible = form;
        lfPass2Cap.Visible = fPass2.Visible = lfConsent.Visible = lfConsentText.Visible
            = lfConsentPd.Visible = lfConsentPdText.Visible = register;
        lfCodeText.Visible = lfCodeCap.Visible = fCode.Visible = lfResend.Visible = lfBack.Visible = code;
        lfSubmit.Visible = !buttons;                      // submit есть у формы и у кода
        lfAlt.Visible = form;
        // "Forgot password" and the note about Google accounts without a password appear only on
        // the plain sign-in step, not during registration.
        lfForgot.Visible = loginMode == "email";
        lfNoPw.Visible = loginMode == "email";
        int y;
        if (buttons) {
            Place(lTitle, x, 98, w, 34);
            Place(bLoginTg, x, 190, w, 44);
            Place(lTgHint, x, 236, w, 18);
            Place(bLoginGoogle, x, 262, w, 40);
            Place(lGoogleHint, x, 304, w, 32);
            Place(bLoginEmail, x, 342, w, 40);
            Place(lSiteSub, x, 388, w, 18);
            // On the choice screen the status label sits just below the lSiteSub label.
            y = 412;
        } else {
            Place(lTitle, x, 24, w, 34);
            // Outside the choice screen, the Telegram and Google buttons shrink into one row with
            // an 8-unit gap. For a width of 300 units, each button is 146 units wide and the
            // Google button starts 154 units after x.
            int half = (w - 8) / 2;                       // два выбора способа входа рядом
            Place(bLoginTg, x, 68, half, 40);
            Place(bLoginGoogle, x + half + 8, 68, w - half - 8, 40);
            Place(lfHead, x, 122, w, 22);                 // «Почта и пароль» / «Создать аккаунт»
            if (code) {
                lfCodeText.Text = EmailAuth.CodeHead(lfCodeSent, lfMail, L.En);
                // Письмо не ушло: строки «код отправлен» нет, и поле кода с
                // кнопкой поднимаются к заголовку.
                int up = lfCodeSent ? 0 : 42;
                Place(lfCodeText, x, 150, w, lfCodeSent ? 36 : 0);
                Place(lfCodeCap, x, 192 - up, w, 16);
                Place(fCode, x, 210 - up, w, 34);
                lfSubmit.Text = L.T("lf_confirm");
                Place(lfSubmit, x, 256 - up, w, 40);
                lfResend.Width = lfResend.PreferredW;
                lfResend.Location = new Point(D(x), D(304 - up));
                // Resend becomes available only after lfResendAt and while nothing is in flight;
                // LoginFormTick turns it on later if the wait runs out while the step is on
                // screen.
                lfResend.Enabled = !lfBusy && DateTime.Now >= lfResendAt;
                lfBack.Width = lfBack.PreferredW;
                // Right-aligns the back button: its right edge is D(x + w), and its own width is
                // taken away from that.
                lfBack.Location = new Point(D(x + w) - lfBack.Width, D(304 - up));
                y = 334 - up;
            } else {
                Place(lfEmailCap, x, 150, w, 16);
                Place(fEmail, x, 168, w, 34);
                Place(lfPassCap, x, 208, w, 16);
                Place(fPass, x, 226, w, 34);
                y = 268;
                if (register) {
                    Place(lfPass2Cap, x, 266, w, 16);
                    Place(fPass2, x, 284, w, 34);
                    int ry = 326;                     // две независимые галочки
                    Place(lfConsent, x, ry + 2, 18, 18);
                    Place(lfConsentText, x + 26, ry, w - 26, lfConsentH);
                    // Each consent row advances by its text height plus 6, and never by less than
                    // 22. With a first height of 36 and a second of 18, ry goes from 326 to 368
                    // and then to 392, and the submit button lands at y = 398.
                    ry += Math.Max(22, lfConsentH + 6);
                    Place(lfConsentPd, x, ry + 2, 18, 18);
                    Place(lfConsentPdText, x + 26, ry, w - 26, lfConsentPdH);
                    ry += Math.Max(22, lfConsentPdH + 6);
                    y = ry + 6;
                }
                lfSubmit.Text = L.T(register ? "lf_create" : "lf_signin");
                Place(lfSubmit, x, y, w, 40);
                lfAlt.Text = L.T(register ? "lf_signin" : "lf_create");
                lfAlt.Width = lfAlt.PreferredW;
                lfAlt.Location = new Point(D(x), D(y + 48));
                lfForgot.Width = lfForgot.PreferredW;
                lfForgot.Location = new Point(D(x + w) - lfForgot.Width, D(y + 48));
                // The 78 units cover the 40-unit submit button, the gap, and the row at y + 48
                // that holds the alternate and forgot buttons.
                y += 78;
                if (!register) { Place(lfNoPw, x, y, w, 32); y += 38; }
            }
        }
        Place(loginStatus, x, y, w, 54);
        // The card is never shorter than mainH - 16. It grows so that the status (54) plus 10
        // units and the 84 units kept for the two bottom buttons all fit. Those buttons are pinned
        // at h - 84 and h - 54, and loginH records the card height plus 16.
        int h = Math.Max(mainH - 16, y + 54 + 10 + 84);
        loginCard.Height = D(h);
        noAccBtn.Location = new Point(D(28), D(h - 84));
        lnkSkip.Location = new Point(D(28), D(h - 54));
        loginH = h + 16;
        SubmitEnabled();
        // Repaints every child so that frames and buttons reflect the new visibility and enabled
        // state.
        foreach (Control c in loginCard.Controls) c.Invalidate();
    }

    // Форма почты в окне. Начатый вход через Telegram или сайт отменяется:
    // одна попытка входа за раз.
    private void ShowEmailForm(string mode) {
        // Any mode other than "register" becomes "email". The call is ignored while a form request
        // is in flight, and a pending Telegram or site login in loginTok is cancelled first.
        if (mode != "register") mode = "email";
        if (lfBusy) return;
        if (loginTok != null) {
            Log.W("вход: начатый вход через Telegram/сайт отменён — выбран вход по почте");
            CancelLogin();
        }
        loginMode = mode;
        lfTicket = null;
        lfCodeSent = true;      // свежая форма: строка «код отправлен» бывает только после ответа запроса
        SetLoginStatus(null);
        LayoutLogin();
        Relayout();
        Log.W("вход: форма почты в окне (" + (mode == "register" ? "регистрация" : "вход") + ")");
        // Focuses the password box when an email is already filled in, and the email box
        // otherwise.
        FocusField(fEmail.Box.Text.Trim().Length > 0 ? fPass : fEmail);
    }

    // Сброс формы почты к выбору способа входа. Номер попытки растёт: ответ
    // запроса, отправленного до сброса, уже не применяется.
    private void LoginFormReset() {
        // Raising lfSeq makes any reply still in flight stale, because LfDone compares it with the
        // number captured at send time. All form state, typed passwords, consents and the resend
        // timer then return to their starting values.
        lfSeq++;
        loginMode = "buttons";
        lfTicket = lfVerifyEmail = lfMail = null;
        lfCodeSent = true;
        lfEmailKeep = "";
        lfConsentOn = lfPdOn = false;
        lfConsentLinks = null;
        if (lfConsent != null && !lfConsent.IsDisposed) {
            lfConsent.Checked = false;
            ConsentText();              // ссылки согласия в исходное состояние
        }
        if (lfConsentPd != null && !lfConsentPd.IsDisposed) lfConsentPd.Checked = false;
        lfResendAt = DateTime.MinValue;
        if (fEmail != null) { fEmail.Box.Text = ""; fPass.Box.Text = ""; fPass2.Box.Text = ""; fCode.Box.Text = ""; }
        LfBusy(false);
        // Turns the sign-in buttons back on, because they may have been disabled when a login was
        // cancelled.
        if (bLoginTg != null && !bLoginTg.IsDisposed) SetLoginButtons(true);   // отмена входа могла выключить
        LayoutLogin();
    }

    // «Продолжить без входа»: вход отменяется, форма сбрасывается, следующий
    // вход начинается с выбора способа.
    private void LoginSkip() {
        // hadPw and hadBusy are captured before the reset only so that the log line can report
        // them; the fields are cleared whatever they held.
        bool hadPw = fPass != null && (fPass.Box.Text.Length > 0 || fPass2.Box.Text.Length > 0);
        bool hadBusy = lfBusy;
        CancelLogin();
        LoginFormReset();
        SetLoginStatus(null);
        Log.W("вход: «Продолжить без входа» — форма сброшена (пароль в полях был: "
            + (hadPw ? "да" : "нет") + ", очищено" + (hadBusy ? "; запрос формы шёл — его ответ не применим" : "") + ")");
        ShowView("main");
    }

    // Запрос формы в полёте: поля и кнопки выключены до ответа.
    private void LfBusy(bool on) {
        // Turns the fields, form buttons, Telegram and Google buttons and consent checkboxes off
        // while a request runs and back on after. Resend also honours lfResendAt. Only switching
        // on sets a status ("checking"); switching off leaves the status to the caller.
        lfBusy = on;
        foreach (var f in new[] { fEmail, fPass, fPass2, fCode }) if (f != null && !f.IsDisposed) f.Enabled = !on;
        foreach (var b in new[] { lfSubmit, lfAlt, lfForgot, lfBack }) if (b != null && !b.IsDisposed) b.Enabled = !on;
        foreach (var b in new[] { bLoginTg, bLoginGoogle }) if (b != null && !b.IsDisposed) b.Enabled = !on;
        if (lfResend != null && !lfResend.IsDisposed) lfResend.Enabled = !on && DateTime.Now >= lfResendAt;
        if (lfConsent != null && !lfConsent.IsDisposed) lfConsent.Enabled = !on;
        if (lfConsentPd != null && !lfConsentPd.IsDisposed) lfConsentPd.Enabled = !on;
        SubmitEnabled();
        if (on) SetLoginStatus(new Msg("s_checking"));
    }

    // Кнопка «Войти» / «Создать аккаунт» / «Подтвердить» по шагу экрана.
    private void LoginFormSubmit() {
        // Does nothing while busy or on the choice screen. The code step has its own path in
        // SubmitCode.
        if (lfBusy || loginMode == "buttons") return;
        if (loginMode == "code") { SubmitCode(); return; }
        bool reg = loginMode == "register";
        // A null from CleanEmail means the address was rejected. Each failed check focuses the
        // field at fault and returns without sending.
        string email = EmailAuth.CleanEmail(fEmail.Box.Text);
        if (email == null) { FocusField(fEmail); return; }
        if (fPass.Box.Text.Length == 0) { FocusField(fPass); return; }
        if (reg && fPass2.Box.Text.Length == 0) { FocusField(fPass2); return; }
        if (reg && !LfConsentAll) return;   // без обеих галочек «Создать аккаунт» и так выключена
        // Runs before seq is captured, so the captured value is the number it just raised;
        // capturing earlier would make LfDone drop this request's own reply.
        FormTakesLogin();
        var body = reg ? EmailAuth.RegisterBody(email, fPass.Box.Text, fPass2.Box.Text, LfConsentAll)
            : EmailAuth.LoginBody(email, fPass.Box.Text);
        // The password boxes are emptied as soon as the body is built, before the request goes
        // out, whatever the result turns out to be.
        fPass.Box.Text = ""; fPass2.Box.Text = "";
        string path = reg ? EmailAuth.RegisterPath : EmailAuth.LoginPath;
        LfBusy(true);
        int seq = lfSeq;                                                // на часы: см. LoginFormReset
        // SendClear runs on a pool thread, and Post brings the result back for LfDone, which
        // applies it only if lfSeq still equals seq.
        ThreadPool.QueueUserWorkItem(delegate {
            var r = EmailAuth.SendClear(path, body, null, email);
            Post(delegate { LfDone(seq, r, email, reg ? "register" : "login"); });
        });
    }

    // Код на шаге «Код»: подтверждение входа по ticket или подтверждение почты.
    private void SubmitCode() {
        // A ticket from a two-factor reply takes priority over a pending email verification. When
        // neither exists, the form goes back to the email step.
        string code = EmailAuth.CleanCode(fCode.Box.Text);
        if (code == null) { FocusField(fCode); return; }
        if (lfTicket == null && lfVerifyEmail == null) { ShowEmailForm("email"); return; }
        fCode.Box.Text = "";
        var body = lfTicket != null ? EmailAuth.TwoFaBody(lfTicket, code) : EmailAuth.VerifyBody(lfVerifyEmail, code);
        string path = lfTicket != null ? EmailAuth.TwoFaPath : EmailAuth.VerifyPath;
        // em is null for two-factor confirmation; only email verification sends an address.
        string em = lfVerifyEmail;
        FormTakesLogin();
        LfBusy(true);
        int seq = lfSeq;                                                // на часы: см. LoginFormReset
        ThreadPool.QueueUserWorkItem(delegate {
            var r = EmailAuth.SendClear(path, body, null, em);
            Post(delegate { LfDone(seq, r, em, "code"); });
        });
    }

    // Запрос формы забирает окно у входа через Telegram или сайт: одна попытка
    // за раз. Ответ прежней попытки после этого не применяется (LfDone
    // сверяет номер попытки).
    private void FormTakesLogin() {
        // Cancels any pending Telegram or site login and raises lfSeq, so earlier form replies are
        // no longer applied.
        if (loginTok != null) {
            Log.W("вход: начатый вход через Telegram/сайт отменён — отправлена форма почты");
            CancelLogin();
        }
        lfSeq++;
    }

    // Отправка кода ещё раз (тот же ticket или тот же email).
    private void LoginFormResend() {
        // Refuses while busy, outside the code step, or before lfResendAt. Unlike submit, it does
        // not raise lfSeq, so its reply matches the current attempt.
        if (lfBusy || loginMode != "code" || DateTime.Now < lfResendAt) return;
        if (lfTicket == null && lfVerifyEmail == null) return;
        var body = EmailAuth.ResendBody(lfVerifyEmail, lfTicket);
        string em = lfVerifyEmail;
        LfBusy(true);
        int seq = lfSeq;                                                // на часы: см. LoginFormReset
        ThreadPool.QueueUserWorkItem(delegate {
            var r = EmailAuth.SendClear(EmailAuth.ResendPath, body, null, em);
            Post(delegate { LfDone(seq, r, em, "resend"); });
        });
    }

    // Ссылка «Создать аккаунт» / «Войти» переключает вход ↔ регистрация.
    private void LoginFormAlt() {
        // Switches between sign-in and registration only; on the code step or the choice screen it
        // does nothing.
        if (loginMode == "email") ShowEmailForm("register");
        else if (loginMode == "register") ShowEmailForm("email");
    }

    // «Забыли пароль?» — сброс пароля на сайте.
    private void LoginFormForgot() {
        Log.W("вход по почте: «Забыли пароль?» — сброс пароля на сайте");
        // Chooses the English or the default account page of the website according to L.En.
        OpenUrl(L.En ? "https://dalrotec.com/en/account/" : "https://dalrotec.com/account/");
    }

    // Ответ формы на ветке Post.
    private void LfDone(int seq, AuthRes r, string email, string what) {
        // Drops the reply when the attempt number has changed or a token already exists, meaning
        // the user signed in some other way. Only a current reply clears the busy state here.
        if (seq != lfSeq || token != null) {
            Log.W("вход по почте: ответ (" + EmailAuth.Describe(r)
                  + ") пришёл после сброса формы («Продолжить без входа», выход) или входа другим способом — не применяем");
            return;
        }
        LfBusy(false);
        LfResult(r, email, what);
    }

    // Вердикт формы.
    private void LfResult(AuthRes r, string email, string what) {
        var now = DateTime.Now;
        switch (r.Kind) {
            case AuthKind.Ok:                                     // вошли
                // On success LoginDone takes over, and the method returns before the relayout at
                // the end.
                LoginDone(r.DeviceToken, r.Me, "почта и пароль в программе");
                return;
            case AuthKind.TwoFa:                                  // подтверждение входа
                lfTicket = r.Ticket; lfVerifyEmail = null;
                lfMail = r.Email;
                // A positive RetryAfter from the server sets the resend wait; otherwise
                // EmailAuth.ResendDefault is used.
                lfResendAt = now.AddSeconds(r.RetryAfter > 0 ? r.RetryAfter : EmailAuth.ResendDefault);
                lfCodeSent = true;
                loginMode = "code";
                SetLoginStatus(null);
                break;
            case AuthKind.NeedVerify:                             // вошли, но почту надо подтвердить
                // Keeps the ticket only for a resend reply; a new sign-in or code answer clears
                // it. The address prefers the reply's email, then the one sent, then the one
                // already stored.
                lfTicket = what == "resend" ? lfTicket : null;
                lfVerifyEmail = email ?? lfVerifyEmail;
                lfMail = r.Email ?? email ?? lfMail;
                // Письмо не ушло: ждать повтора незачем, и экран не должен
                // показывать «Мы отправили код».
                lfResendAt = r.RetryAfter > 0 ? now.AddSeconds(r.RetryAfter)
                    : (r.CodeSent ? now.AddSeconds(EmailAuth.ResendDefault) : now);
                loginMode = "code";
                lfCodeSent = r.CodeSent;
                if (!r.CodeSent) {
                    Log.W("вход по почте: письмо с кодом не ушло — экран кода без «Мы отправили код», повтор — «Отправить код ещё раз»");
                    SetLoginStatus(EmailAuth.CodeNotSentMsg(r.Text));
                } else {
                    // A successful resend reports where the code went; a first send leaves the
                    // status empty, because the code-step text already says it.
                    SetLoginStatus(what == "resend" ? new Msg("lf_code_sent", lfMail ?? "") : null);
                }
                break;
            case AuthKind.OwnerTgOnly:                            // владелец без пароля
                SetLoginStatus(new Msg("lf_owner_tg"));
                break;
            case AuthKind.Sent:                                   // «Отправить ещё раз» сработало
                if (r.Email != null) lfMail = r.Email;
                lfCodeSent = true;
                lfResendAt = now.AddSeconds(r.RetryAfter > 0 ? r.RetryAfter : EmailAuth.ResendDefault);
                SetLoginStatus(new Msg("lf_code_sent", lfMail ?? ""));
                break;
            case AuthKind.Limited:                                // попыток слишком много
                // Only a resend reply moves the resend timer; a limited sign-in or code attempt
                // leaves it as it was.
                if (what == "resend" && r.RetryAfter > 0) lfResendAt = now.AddSeconds(r.RetryAfter);
                SetLoginStatus(r.Text != null ? new Msg("u_err_other", r.Text) : new Msg("e_429"));
                break;
            case AuthKind.Fallback:                               // ответ не того вида
                Log.W("вход по почте в программе пока недоступен — открываем сайт");
                // Returns to the choice screen and starts the external email login through
                // StartLogin, returning before the common relayout below.
                loginMode = "buttons";
                LayoutLogin();
                Relayout();
                StartLogin("email");
                return;
            case AuthKind.Net:
                SetLoginStatus(new Msg("e_net"));
                break;
            default:                                              // отказ, текст на языке программы
                // Согласия устарели: ссылки берутся из ответа сервера, галочки
                // снимаются, согласие даётся заново.
                if (r.NeedConsent) {
                    lfConsentLinks = EmailAuth.ConsentLinks(r.Raw, L.En);
                    ConsentText();
                    lfConsentOn = lfPdOn = false;
                    if (lfConsent != null && !lfConsent.IsDisposed) lfConsent.Checked = false;
                    if (lfConsentPd != null && !lfConsentPd.IsDisposed) lfConsentPd.Checked = false;
                    LayoutLogin();   // высота согласия зависит от его текста
                    SubmitEnabled();
                }
                // A 410 during a code or resend step that used a ticket drops the ticket and
                // returns to the email step, so the next attempt starts from the password.
                if (r.Code == 410) {                              // истёк шаг — сначала почта
                    if ((what == "code" || what == "resend") && lfTicket != null) {
                        lfTicket = null; loginMode = "email";
                    }
                }
                SetLoginStatus(r.Text != null ? new Msg("u_err_other", r.Text) : new Msg("e_code", r.Code));
                break;
        }
        LayoutLogin();
        Relayout();
        if (loginMode == "code") FocusField(fCode);
        else if (loginMode != "buttons") FocusField(r.Kind == AuthKind.Error ? fPass : fEmail);  // вердикт виден: поле попытки
    }

    // Часы формы: кнопка «Отправить ещё раз» возвращается по истечении срока.
    private void LoginFormTick(DateTime now) {
        // Acts only while the login view is showing the code step; the enabled property is set
        // only when its value changes.
        if (view != "login" || loginMode != "code" || lfResend == null || lfResend.IsDisposed) return;
        bool en = !lfBusy && now >= lfResendAt;
        if (lfResend.Enabled != en) lfResend.Enabled = en;
    }

    // Файл лицензий: нет файла — запись в журнал; не открылся — Блокнот.
    private void OpenLicenses() {
        string path = Licenses.NoticesPath;
        // A missing file is only logged; nothing is shown to the user.
        if (!File.Exists(path)) { Log.W("лицензии: нет файла THIRD-PARTY-NOTICES.txt в папке программы (" + Opt.ExeDir + ")"); return; }
        try {
            // Opens the file with its associated program through the shell. If that throws,
            // Notepad is started with the path in quotes, and a Notepad failure is ignored.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            Log.W("лицензии: открыт THIRD-PARTY-NOTICES.txt");
        } catch (Exception e) {
            Log.W("лицензии: файл не открылся (" + e.Message + ") — Блокнот");
            try { Process.Start("notepad.exe", "\"" + path + "\""); } catch (Exception) { }
        }
    }

    // Разрешение отчёта о качестве по конфигурации; сообщение — в журнал.
    private void ApplyReportGate(object cfgJson) {
        // Apply returns a message to log, or null when there is nothing to report.
        string msg = reportGate.Apply(cfgJson);
        if (msg != null) Log.W(msg);
    }
    // Сброс отчёта и новый снимок состояния.
    private void ReportReset() {
        // Resets the gate first, then builds a new report stamped with the current UTC time.
        reportGate.Reset();
        report.Build(DateTime.UtcNow, ReportContext());
    }

    // Состояние маршрута и среды для отчёта.
    private ReportCtx ReportContext() {
        var c = new ReportCtx();
        // Route off gives "off"; otherwise ad.Active gives "direct", then ad.Udp gives "udp", and
        // anything else gives "tcp". Vpn is 2 when vpnWarnName is set, 1 when only vpnName is, and
        // 0 otherwise.
        c.Mode = !st.RouteOn ? "off" : ad.Active ? "direct" : ad.Udp ? "udp" : "tcp";
        c.Entry = route.ActiveNode;
        c.Net = Route.NetKind();
        c.Vpn = vpnWarnName != null ? 2 : (vpnName != null ? 1 : 0);
        c.Bypass = route.BoundIp != null;
        c.SysProxy = sysProxy != null;
        c.Restarts = route.Restarts;
        c.Os = QualityReport.OsLine();
        // Each entry has the form "Id:state", with the enum name lowercased, and follows the order
        // of terms.
        foreach (TermInfo ti in terms) {
            // At most eight terminals are reported, and only those with a slug and a state other
            // than NotRunning.
            if (ti.Slug != null && ti.State != TermState.NotRunning && c.Terms.Count < 8)
                c.Terms.Add(ti.Id + ":" + ti.State.ToString().ToLowerInvariant());
        }
        return c;
    }
}
