using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;

// Запросы к серверу DalroTec: тело — JSON (Json.Write), ответ разбирается Json.Parse.
// Токен устройства — в Authorization, отпечаток устройства (Fp) — в заголовках X-Fp-*.
// Исключений наружу нет: всё, что случилось, лежит в HttpRes (Code 0 — ответа нет).
static class Api
{
    //  адрес сервера (--api)
    public static string Base { get { return Opt.Api; } }

    //  последний запрос и его итог — для отчёта (d_api_path)
    public static string LastPath = "—";

    //  once — запрос, повтор которого сервер засчитал бы второй раз (пароль, код, письмо,
    //  проба, сводка, отчёт): без ответа он повторяется, только если точно не ушёл (Unsent).
    //  Остальные без ответа повторяются один раз сразу (оборванное соединение keep-alive).
    public static HttpRes Req(string method, string path, object body, string bearer, int timeoutMs, bool once = false)
    {
        HttpRes r = Send(method, path, body, bearer, timeoutMs);
        if (r.Code == 0 && (r.Unsent || !once))
            r = Send(method, path, body, bearer, timeoutMs);
        LastPath = method + " " + path + " — " + Describe(r);
        return r;
    }

    static HttpRes Send(string method, string path, object body, string bearer, int timeoutMs)
    {
        var r = new HttpRes();
        bool sent = false;
        try
        {
            var q = (HttpWebRequest)WebRequest.Create(Base + path);
            q.Method = method;
            q.Timeout = q.ReadWriteTimeout = timeoutMs;
            q.Accept = "application/json";
            q.UserAgent = "DalroTec/" + Opt.Version;
            q.ServicePoint.Expect100Continue = false;
            if (bearer != null) q.Headers["Authorization"] = "Bearer " + bearer;
            // отпечаток — только хэши; пока не собран, запрос идёт без него
            string dev = Fp.Dev, usr = Fp.Usr, tz = Fp.Tz();
            if (dev != null) q.Headers["X-Fp-Dev"] = dev;
            if (usr != null) q.Headers["X-Fp-Usr"] = usr;
            if (tz != null) q.Headers["X-Fp-Tz"] = tz;
            if (body != null)
            {
                byte[] b = new UTF8Encoding(false).GetBytes(Json.Write(body));
                q.ContentType = "application/json; charset=utf-8";
                q.ContentLength = b.Length;
                using (Stream s = q.GetRequestStream()) { sent = true; s.Write(b, 0, b.Length); }
            }
            using (var resp = (HttpWebResponse)q.GetResponse()) Fill(r, resp);
        }
        catch (WebException e)
        {
            r = new HttpRes();
            var resp = e.Response as HttpWebResponse;
            if (resp != null) { try { using (resp) Fill(r, resp); } catch (Exception x) { r = new HttpRes { Error = x.GetType().Name }; } }
            else
            {
                r.Error = e.Status.ToString();
                // нет связи — не тайм-аут: сервер не достигнут или связь оборвалась
                r.NetFail = e.Status != WebExceptionStatus.Timeout;
                // до соединения запрос не ушёл никуда
                r.Unsent = !sent && (e.Status == WebExceptionStatus.NameResolutionFailure || e.Status == WebExceptionStatus.ConnectFailure
                    || e.Status == WebExceptionStatus.ProxyNameResolutionFailure || e.Status == WebExceptionStatus.SecureChannelFailure
                    || e.Status == WebExceptionStatus.TrustFailure);
            }
        }
        catch (Exception e) { r = new HttpRes { Error = e.GetType().Name + ": " + e.Message }; }
        return r;
    }

    static void Fill(HttpRes r, HttpWebResponse resp)
    {
        r.Code = (int)resp.StatusCode;
        r.RetryAfter = RetryAfter(resp.Headers["Retry-After"]);
        using (var rd = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) r.Text = rd.ReadToEnd();
        // не JSON (страница прокси, пустое тело) — Json пустой, текст остаётся
        try { r.Json = Json.Parse(r.Text); } catch (Exception) { r.Json = null; }
    }

    //  Retry-After: секунды или дата HTTP; иначе 0.
    static int RetryAfter(string v)
    {
        if (string.IsNullOrEmpty(v)) return 0;
        int s;
        if (int.TryParse(v.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out s)) return s;
        DateTime at;
        if (DateTime.TryParse(v, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out at))
            return (int)Math.Max(0, Math.Ceiling((at - DateTime.UtcNow).TotalSeconds));
        return 0;
    }

    //  Итог для журнала: код и текст сервера, без тела запроса и без токена.
    public static string Describe(HttpRes r)
    {
        if (r.Code == 0)
            return (r.NetFail ? "нет связи с сервером" : "нет ответа") + (r.Error != null ? " (" + r.Error + ")" : "")
                + (r.Unsent ? ", запрос не ушёл" : "");
        string s = "код " + r.Code;
        string err = Safe.ShowText(Json.Get(r.Json, "error") as string, 200);
        if (err != null) s += ": " + err;
        else if (r.Json == null && !string.IsNullOrEmpty(r.Text)) s += ", ответ не JSON";
        if (r.RetryAfter > 0) s += ", повтор через " + r.RetryAfter + " с";
        return s;
    }

    //  Текст для пользователя (e_*).
    public static Msg UiError(HttpRes r)
    {
        switch (r.Code)
        {
            case 0: return new Msg(r.NetFail ? "e_net" : "e_no_answer");
            case 401: return new Msg("e_401");
            case 403: return new Msg("e_403");
            case 410: return new Msg("e_410");
            case 429: return new Msg("e_429");
        }
        return new Msg(r.Code >= 500 ? "e_code" : "e_code_short", r.Code);
    }
}
