using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

//  Вход по почте, регистрация, второй шаг, подтверждение и пробный период. Чистые функции
//  тел запросов и разбор ответов; пароль и код в журнал не попадают.
internal static class EmailAuth
{
    //  пути API
    public const string LoginPath    = "/api/app/login/email";
    public const string TwoFaPath    = "/api/app/login/2fa";
    public const string RegisterPath = "/api/app/register";
    public const string VerifyPath   = "/api/app/email/verify";
    public const string ResendPath   = "/api/app/email/resend";
    public const string TrialPath    = "/api/app/trial";           //  пробный период

    public const int ResendDefault = 60;                     //  сколько ждать, если сервер не сказал

    public const int TextMax = 300;                          //  предел длины текста ошибки сервера

    //  Сведения об устройстве.
    static Dictionary<string, object> Dev(Dictionary<string, object> b)
    {
        // Written after the caller's keys, so these three always overwrite same-named ones.
        b["name"] = Environment.MachineName; b["os"] = "win"; b["version"] = Opt.Version;
        return b;
    }

    //  Тело входа: email+password и сведения об устройстве.
    public static Dictionary<string, object> LoginBody(string email, string pw)
    {
        var b = new Dictionary<string, object>();
        b["email"] = email; b["password"] = pw;
        return Dev(b);
    }

    //  Тело регистрации: consent=true только если пользователь поставил галочку.
    public static Dictionary<string, object> RegisterBody(string email, string pw, string pw2, bool consent)
    {
        var b = new Dictionary<string, object>();
        b["email"] = email; b["password"] = pw; b["password2"] = pw2;
        // Without the tick the key is left out entirely, not sent as false.
        if (consent) b["consent"] = true;
        return Dev(b);
    }

    //  Три документа согласия: ссылки сервера, если они на своём сайте, иначе ссылки по умолчанию.
    public static string[] ConsentLinks(object resp, bool en)
    {
        string l = "https://dalrotec.com/" + (en ? "en/" : "");
        string[] r = new string[3] { l + "terms/", l + "privacy/", l + "consent/" };
        string[] keys = new string[3] { "terms", "privacy", "consent" };
        for (int i = 0; i < 3; i++)
        {
            string s = Safe.Url(Json.Get(resp, keys[i]) as string);
            // Prefix compared with its trailing slash, so only these exact hosts count. A missing
            // or non-string value keeps the default.
            if (s != null && (s.StartsWith("https://dalrotec.com/", StringComparison.Ordinal) || s.StartsWith("https://www.dalrotec.com/", StringComparison.Ordinal)))
                r[i] = s;
        }
        return r;
    }

    //  Тело второго шага: ровно ticket+code.
    public static Dictionary<string, object> TwoFaBody(string ticket, string code)
    {
        var b = new Dictionary<string, object>();
        b["ticket"] = ticket; b["code"] = code;
        return b;
    }

    //  Код из письма: email+code и сведения об устройстве.
    public static Dictionary<string, object> VerifyBody(string email, string code)
    {
        var b = new Dictionary<string, object>();
        b["email"] = email; b["code"] = code;
        return Dev(b);
    }

    //  Повторная рассылка: ticket, если он есть, иначе адрес из поля.
    public static Dictionary<string, object> ResendBody(string email, string ticket)
    {
        var b = new Dictionary<string, object>();
        // A ticket takes priority; the email is then not sent at all.
        if (ticket != null) b["ticket"] = ticket; else b["email"] = email;
        return b;
    }

    //  Код: без пробелов и дефисов, 4–12 латинских букв и цифр, иначе null.
    public static string CleanCode(string s)
    {
        if (s == null) return null;
        // Example: "12 34-56" becomes "123456" before the pattern check.
        string d = Regex.Replace(s, @"[\s-]", "");
        if (!CodeRe.IsMatch(d)) return null;
        return d;
    }

    //  Адрес почты из поля: без краёв, с @ не в начале и не в конце, без пробелов и управляющих символов.
    public static string CleanEmail(string s)
    {
        if (s == null) return null;
        string e = s.Trim();
        // Length 3–254. The first '@' may be neither the first nor the last char. Example: "a@b"
        // passes, "@b" and "a@" do not.
        if (e.Length < 3 || e.Length > 254 || e.IndexOf('@') <= 0 || e.IndexOf('@') == e.Length - 1) return null;
        foreach (char c in e) if (char.IsWhiteSpace(c) || char.IsControl(c)) return null;
        return e;
    }

    //  Разбор ответа одного вызова.
    public static AuthRes Parse(HttpRes r, string typedEmail)
    {
        var a = new AuthRes(); a.Code = r.Code; a.RetryAfter = r.RetryAfter;
        // Code 0 means no HTTP response at all.
        if (r.Code == 0) { a.Kind = AuthKind.Net; return a; }
        // A missing route or a 200 without an object body is Fallback. Send turns it into Error
        // except for login, register and trial.
        if (r.Code == 404 || r.Code == 405 || (r.Code == 200 && Json.Obj(r.Json) == null)) { a.Kind = AuthKind.Fallback; return a; }

        a.Text = Safe.ShowText(Json.Get(r.Json, "error") as string, TextMax);
        a.ErrCode = Json.Get(r.Json, "code") as string;
        // retry_after is preferred, with resend_in as the fallback.
        long ra = Json.Long(r.Json, "retry_after", Json.Long(r.Json, "resend_in", 0));
        // A positive r.RetryAfter wins over the body value. The body value is capped at an hour:
        // 7200 becomes 3600.
        if (a.RetryAfter <= 0 && ra > 0) a.RetryAfter = (int)Math.Min(ra, 3600);
        // The address from the response is preferred; the typed one is only a fallback.
        string mail = Safe.ShowText(Json.Get(r.Json, "email") as string, 100) ?? Safe.ShowText(typedEmail, 100);
        if (Json.Obj(Json.Get(r.Json, "me")) != null) a.Me = Json.Get(r.Json, "me");
        a.Renew = Json.Get(r.Json, "renew") as string;
        a.NeedConsent = Json.Bool(r.Json, "need_consent", false);
        a.Raw = r.Json;

        // Checked before need_verify, so an owner account never reaches the code step.
        if (r.Code == 403 && Json.Bool(r.Json, "owner_tg_only", false))
        { a.Kind = AuthKind.OwnerTgOnly; return a; }
        // need_verify is accepted on 200, 403 and 502. On 502 the code is treated as not sent,
        // whatever "sent" says.
        if ((r.Code == 200 || r.Code == 403 || r.Code == 502) && Json.Bool(r.Json, "need_verify", false))
        { a.Kind = AuthKind.NeedVerify; a.Email = mail; a.CodeSent = r.Code != 502 && Json.Bool(r.Json, "sent", true); return a; }
        if (r.Code == 429) { a.Kind = AuthKind.Limited; return a; }
        // Past this point only a 200 with an object body remains.
        if (r.Code != 200 || Json.Obj(r.Json) == null)
        { a.Kind = AuthKind.Error; return a; }

        // A device token wins over the 2FA flags. A malformed one becomes Error with the server
        // text cleared.
        object dt = Json.Get(r.Json, "device_token");
        if (dt != null)
        {
            string tok = dt as string;
            if (tok == null || !TokenRe.IsMatch(tok)) { a.Kind = AuthKind.Error; a.Text = null; return a; }
            a.Kind = AuthKind.Ok; a.DeviceToken = tok; return a;
        }
        if (Json.Bool(r.Json, "twofa", false) || Json.Bool(r.Json, "need_2fa", false))
        {
            string tk = Json.Get(r.Json, "ticket") as string;
            if (tk == null || !TicketRe.IsMatch(tk)) { a.Kind = AuthKind.Error; a.Text = null; return a; }
            a.Kind = AuthKind.TwoFa; a.Ticket = tk; a.Email = mail; return a;
        }
        // Only the response email is used here, never the typed one.
        a.Kind = AuthKind.Sent; a.Email = Safe.ShowText(Json.Get(r.Json, "email") as string, 100);
        return a;
    }

    //  Вызов; в журнал идёт только итог, без тела.
    public static AuthRes Send(string path, Dictionary<string, object> body, string bearer, string typedEmail)
    {
        HttpRes req = Api.Req("POST", path, body, bearer, 20000, true);
        AuthRes res = Parse(req, typedEmail);
        if (res.Kind == AuthKind.Fallback && path != LoginPath && path != RegisterPath && path != TrialPath) res.Kind = AuthKind.Error;
        // Only the last path segment and the outcome are logged.
        Log.W("вход по почте: " + path.Substring(path.LastIndexOf('/') + 1) + " — " + Describe(res));
        return res;
    }

    //  Вызов без исключений наружу: сбой — как «нет ответа»; тело после вызова очищается.
    public static AuthRes SendClear(string path, Dictionary<string, object> body, string bearer, string typedEmail)
    {
        try { return Send(path, body, bearer, typedEmail); }
        catch (Exception e) { Log.W("вход по почте: сбой запроса " + path.Substring(path.LastIndexOf('/') + 1) + " (" + e.GetType().Name + ") — как «нет ответа»"); return new AuthRes { Kind = AuthKind.Net }; }
        finally { if (body != null) body.Clear(); }
    }

    //  Итог для журнала — без тела и без кода
    public static string Describe(AuthRes a)
    {
        switch (a.Kind)
        {
            case AuthKind.Ok:           return "вход выполнен (код 200)";
            case AuthKind.TwoFa:        return "нужен код 2FA (код 200)";
            case AuthKind.NeedVerify:   return "нужен код из письма (код " + a.Code + ")";
            case AuthKind.OwnerTgOnly:  return "учётка владельца — только Telegram (код 403)";
            case AuthKind.Sent:         return "готово (код 200)";
            case AuthKind.Limited:      return "слишком часто (код 429" + (a.RetryAfter > 0 ? ", повтор через " + a.RetryAfter + " с" : "") + ")";
            case AuthKind.Fallback:     return "ручки нет на сервере (код " + a.Code + ")";
            case AuthKind.Net:          return "нет ответа";
            default:                    return "отказ (код " + a.Code + (a.ErrCode != null ? ", " + a.ErrCode : "") + ")";
        }
    }

    //  Заголовок «код выслан»; если код не ушёл — пусто.
    public static string CodeHead(bool codeSent, string mail, bool en)
    {
        // Returns an empty string, not null.
        if (!codeSent) return "";
        return L.Fmt("lf_code_sent", en, new object[] { mail ?? "" });
    }

    //  Сообщение «код не отправлен»: текст сервера, если он есть.
    public static Msg CodeNotSentMsg(string serverText)
    {
        if (serverText == null) return new Msg("lf_code_not_sent");
        return new Msg("u_err_other", serverText);
    }

    static readonly Regex TokenRe  = new Regex(@"\A[A-Za-z0-9_-]{16,256}\z");
    static readonly Regex TicketRe = new Regex(@"\A[A-Za-z0-9_.:-]{8,256}\z");
    static readonly Regex CodeRe   = new Regex(@"\A[0-9A-Za-z]{4,12}\z");
}
