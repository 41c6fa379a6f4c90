using System;
using System.Text.RegularExpressions;

//  Ссылки на вход через сайт: к ссылке сервера добавляется способ входа &m=google или &m=email.
//  Принимается только свой хост, иначе ссылка возвращается как есть.
internal static class LoginLinks
{
    /// <summary>
    /// Anchored with \A and \z: exact scheme, host, path and a 16–64 char app id, with nothing
    /// after it.
    /// </summary>
    static readonly Regex SiteRe = new Regex(@"\Ahttps://(dalrotec\.com|www\.dalrotec\.com)/account/\?app=([A-Za-z0-9_-]{16,64})\z");

    //  mode — "google" или "email"; en — английская версия сайта.
    public static string Site(string serverSite, string mode, bool en)
    {
        if (serverSite == null || (mode != "google" && mode != "email")) return serverSite;
        Match m = SiteRe.Match(serverSite);
        if (!m.Success) return serverSite;
        // Rebuilt only from the captured parts. An existing m= can't survive, and nothing
        // unmatched is carried over.
        return "https://" + m.Groups[1].Value + (en ? "/en" : "") + "/account/?app=" + m.Groups[2].Value + "&m=" + mode;
    }

    //  Короткая подпись для журнала: адрес без query и способ входа.
    public static string Describe(string url)
    {
        if (url == null) return "нет ссылки";
        // Everything from the first '?' on is dropped, so the app id never reaches the log.
        string noQuery = url.Split('?')[0];
        Match m = Regex.Match(url, @"[?&]m=(google|email)(&|\z)");
        return noQuery + (m.Success ? ", способ " + m.Groups[1].Value : ", без способа");
    }
}
