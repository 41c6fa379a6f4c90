using System.Collections.Generic;

// Отложенный logout. Окончательный ответ сервера (200 или 4xx, кроме 429) — revoke.dat убирается.
static class Revoker
{
    /// <summary>
    /// 429 means try later, so it is not final; other 2xx codes, 5xx and network failures keep the
    /// pending revoke.
    /// </summary>
    static bool Final(HttpRes r) { return r.Code == 200 || (r.Code >= 400 && r.Code < 500 && r.Code != 429); }

    static HttpRes Post(string tok, bool all, int timeoutMs)
    {
        var b = new Dictionary<string,object>();
        if (all) b["all"] = true;
        return Api.Req("POST", "/api/app/logout", b, tok, timeoutMs);
    }

    // true — сервер дал окончательный ответ.
    // false — не дошло: сохранили в revoke.dat, повторим сами.
    public static bool Send(string tok, bool all, int timeoutMs)
    {
        HttpRes r = Post(tok, all, timeoutMs);
        Log.W("выход из аккаунта: logout" + (all ? " (все устройства)" : "") + " — " + Api.Describe(r));
        if (Final(r)) return true;
        // A failed write is only logged, so false can come back with no revoke.dat on disk.
        Store.SaveRevoke(tok, all);
        Log.W("отзыв токена не дошёл до сервера — повтор при запуске и каждые 10 минут (revoke.dat)");
        return false;
    }

    // Повторяет отзыв из revoke.dat. Окончательный ответ — файл стирается.
    public static void Retry()
    {
        bool all;
        string tok = Store.LoadRevoke(out all);
        if (tok == null) return;
        // Fixed 15-second timeout, whatever timeout Send used.
        HttpRes r = Post(tok, all, 15000);
        Log.W("повтор отзыва токена" + (all ? " (все устройства)" : "") + " — " + Api.Describe(r));
        if (Final(r)) Store.DeleteRevoke();
    }
}
